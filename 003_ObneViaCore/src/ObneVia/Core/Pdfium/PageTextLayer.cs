namespace ObneVia.Core.Pdfium;

public sealed class PageTextLayer
{
    /// <summary>
    /// Boxes[i] is meant to pair with Text[i]; the two lengths are not compared here.
    /// </summary>
    internal PageTextLayer(string text, PdfRect[] boxes)
    {
        Text = text;
        Boxes = boxes;
    }

    /// <summary>The page's characters in reading order.</summary>
    public string Text { get; }

    /// <summary>The rectangle for each UTF-16 position in <see cref="Text"/>.</summary>
    public IReadOnlyList<PdfRect> Boxes { get; }

    /// <summary>True if the page has selectable text (false for a pure scan with no OCR text layer).</summary>
    public bool HasText => Text.Any(c => !char.IsWhiteSpace(c));
}
