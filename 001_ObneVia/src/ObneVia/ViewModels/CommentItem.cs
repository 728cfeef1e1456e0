using System.Windows.Media;
using ObneVia.Core.Pdfium;
using ObneVia.Infrastructure;

namespace ObneVia.ViewModels;

/// <summary>One comment in the list, flattened from a <see cref="PdfAnnotationInfo"/>
/// into the shape the template binds to directly.</summary>
public sealed class CommentItem
{
    public CommentItem(PdfAnnotationInfo info, string markedText)
    {
        Info = info;
        MarkedText = markedText;
    }

    public PdfAnnotationInfo Info { get; }

    /// <summary>The text the annotation was laid over, if any.</summary>
    public string MarkedText { get; }

    public string Heading => $"{Info.DisplayKind}  ·  Page {Info.PageIndex + 1}";
    public string Author => string.IsNullOrEmpty(Info.Author) ? "Unknown author" : Info.Author!;
    public string Date => Info.Modified?.LocalDateTime.ToString("g") ?? string.Empty;

    /// <summary>
    /// Contents wins when it has non-blank text; otherwise the marked text is shown in curly
    /// quotes, e.g. "abc" becomes “abc”.
    /// </summary>
    public string Body => string.IsNullOrWhiteSpace(Info.Contents)
        ? string.IsNullOrWhiteSpace(MarkedText) ? string.Empty : "“" + MarkedText + "”"
        : Info.Contents!;

    /// <summary>
    /// False only when both Contents and the marked text are blank.
    /// </summary>
    public bool HasBody => Body.Length > 0;

    public Brush ColorBrush
    {
        get
        {
            SolidColorBrush brush = new(Info.Color ?? Colors.Gray);
            // Freezing makes this new brush immutable and usable across threads.
            brush.Freeze();
            return brush;
        }
    }
}
