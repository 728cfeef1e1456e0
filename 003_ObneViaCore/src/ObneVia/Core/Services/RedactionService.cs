using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media.Imaging;
using ObneVia.Core.Pdfium;

namespace ObneVia.Core.Services;

/// <summary>Finds occurrences of text and destroys them by rasterising the page.</summary>
public static class RedactionService
{
    /// <summary>Pages under attacker control: a pathological pattern must not freeze the app.</summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Finds every occurrence of a string or pattern and returns one mark per text rectangle, so a two-line
    /// match produces two highlight and removal rectangles.
    /// </summary>
    public static IReadOnlyList<RedactionMark> FindText(PdfiumDocument document, string query, bool matchCase = false, bool wholeWord = false, bool useRegex = false)
    {
        List<RedactionMark> marks = [];
        // An empty query returns no marks.
        if (string.IsNullOrEmpty(query)) return marks;
        // An invalid pattern throws ArgumentException, and a match that exceeds the timeout throws
        // RegexMatchTimeoutException to the caller.
        Regex? pattern = useRegex
            ? new Regex(query, (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase) | RegexOptions.CultureInvariant, RegexTimeout)
            : null;
        for (int page = 0; page < document.PageCount; page++)
        {
            if (pattern is null)
            {
                foreach (TextMatch match in document.Find(page, query, matchCase, wholeWord))
                    marks.AddRange(match.Rects.Select(r => new RedactionMark(page, r.Inflate(0.5))));
                continue;
            }

            string pageText = document.GetTextLayer(page).Text;
            // Match indices refer to the text-layer string, which GetTextRects maps back to
            // character boxes.
            foreach (Match match in pattern.Matches(pageText))
            {
                // A zero-length match has nothing to highlight or remove, and a pathological expression can
                // emit these at scale, linearly bloating the mark list and the caller's UI marshalling.
                if (match.Length == 0) continue;
                marks.AddRange(document.GetTextRects(page, match.Index, match.Length).Select(r => new RedactionMark(page, r.Inflate(0.5))));
            }
        }
        return marks;
    }

    /// <remarks>
    /// Destructive: every page holding a mark is replaced by a rendered image.
    /// </remarks>
    public static int Apply(PdfiumDocument document, IReadOnlyList<RedactionMark> marks, RedactionOptions? options = null)
    {
        options ??= new RedactionOptions();
        int redacted = 0;
        // Marks with empty areas are dropped. Grouping by page renders each page once however many
        // marks it has, and the return value counts replaced pages.
        foreach (IGrouping<int, RedactionMark> page in marks.Where(m => !m.Area.IsEmpty).GroupBy(m => m.PageIndex))
        {
            List<PdfRect> areas = page.Select(m => m.Area.Normalize()).ToList();
            PageGeometry geometry = document.GetPageGeometry(page.Key);
            // Words outside the marked areas are captured before the page is replaced.
            List<OcrWord> preserved = options.KeepSearchableText
                ? Words(document.GetTextLayer(page.Key))
                    .Where(w => !areas.Any(a => a.IntersectsWith(w.Box)))
                    .Select(w => new OcrWord(w.Text, geometry.ToDisplay(w.Box))).ToList()
                : [];
            // Annotations touching a marked area are removed before the page is rasterised.
            foreach (PdfRect area in areas) document.RemoveAnnotationsIntersecting(page.Key, area);
            // Converts page units to pixels, for example 150 dpi gives about 2.083 pixels per
            // unit.
            double scale = options.Dpi / 72d;
            BitmapSource rendered = document.RenderAtDpi(page.Key, options.Dpi, RenderFlags.Default);
            // Floor and ceiling widen each rectangle outward, so display edges 10.2 to 20.5 at
            // scale 2 give pixel left 20 and width 21.
            IEnumerable<Int32Rect> rectangles = areas.Select(a =>
            {
                Rect display = geometry.ToDisplay(a);
                int left = (int)Math.Floor(display.Left * scale), top = (int)Math.Floor(display.Top * scale);
                return new Int32Rect(left, top, (int)Math.Ceiling(display.Right * scale) - left, (int)Math.Ceiling(display.Bottom * scale) - top);
            });
            BitmapSource destroyed = Imaging.PaintRectangles(rendered, rectangles, options.Fill);
            // A JpegQuality of zero or less passes no encoded bytes.
            byte[]? encoded = options.JpegQuality > 0 ? Imaging.Encode(destroyed, ImageExportFormat.Jpeg, options.JpegQuality) : null;
            document.ReplacePageWithImage(page.Key, destroyed, encoded);
            if (preserved.Count > 0) document.AddInvisibleText(page.Key, preserved);
            redacted++;
        }
        return redacted;
    }

    /// <summary>Rejoins character boxes into words, breaking at whitespace, control characters, empty boxes and line changes.</summary>
    internal static IEnumerable<(string Text, PdfRect Box)> Words(PageTextLayer layer)
    {
        StringBuilder text = new();
        PdfRect box = default;
        for (int i = 0; i < layer.Text.Length; i++)
        {
            char character = layer.Text[i];
            PdfRect charBox = layer.Boxes[i];
            // A line change is a bottom shift of more than 60% of the current word's height, for
            // example over 6 for a word 10 high.
            bool separator = char.IsWhiteSpace(character) || char.IsControl(character) || charBox.IsEmpty
                || text.Length > 0 && Math.Abs(charBox.Bottom - box.Bottom) > box.Height * 0.6;
            if (separator && text.Length > 0)
            {
                yield return (text.ToString(), box);
                text.Clear();
            }
            if (char.IsWhiteSpace(character) || char.IsControl(character) || charBox.IsEmpty) continue;
            box = text.Length == 0 ? charBox : box.Union(charBox);
            text.Append(character);
        }
        if (text.Length > 0) yield return (text.ToString(), box);
    }
}
