/*
 * Stamps text and images onto chosen pages of an open PdfiumDocument. Each public method walks a
 * list of page indexes, reads that page's geometry, builds StampText or StampImage entries with a
 * point and an anchor, and passes them to AddStamps once per page. Watermarks are placed on a 3×3
 * grid or a staggered tiling, while headers, footers and Bates labels sit against a page edge
 * inside a margin. Page labels are built by FormatNumber and ExpandTokens. The class keeps no
 * state between calls, and Bates numbering returns its next counter so a later call can continue
 * the sequence.
 */
using ObneVia.Core.Pdfium;
using System.Globalization;
using System.Windows;

namespace ObneVia.Core.Services;

/// <summary>
/// Stamps applied to an existing file: watermarks, page numbers, headers, footers and
/// Bates numbering.
/// </summary>
public static class StampService
{
    // --- watermark ---

    /// <summary>Stamps the same watermark onto every selected page.</summary>
    public static void AddWatermark(PdfiumDocument document, IEnumerable<int> pages, WatermarkOptions options)
    {
        // Geometry is read for each page, so the mark size and positions are recomputed for pages
        // of differing sizes.
        foreach (var index in pages)
        {
            var geometry = document.GetPageGeometry(index);
            var texts = new List<StampText>();
            var images = new List<StampImage>();

            Size mark;
            if (options.Image is { } image)
            {
                // Image width is a clamped fraction of the page width, and the height keeps the
                // bitmap's aspect ratio. For example, a 612-point page with scale 0.5 gives 306
                // points, and a 400×200 pixel image is then 153 points tall. Max(…,1) stops a zero
                // pixel width from dividing by zero.
                var width = geometry.Width * Math.Clamp(options.ImageScale, 0.02, 4);
                mark = new Size(width, width * image.PixelHeight / Math.Max(image.PixelWidth, 1));
            }
            else
            {
                // The measured size drives both the tile spacing and the inset that keeps a
                // grid-placed mark inside the margin.
                mark = PdfiumDocument.MeasureText(options.Text, options.Style);
            }

            // Each point is the centre of one mark, since text marks use the Center anchor.
            // Without tiling, exactly one point comes from the grid with a fixed 36-point margin.
            foreach (var point in options.Tiled
                         ? TileCenters(geometry, mark)
                         : new[] { PositionPoint(geometry, options.Position, mark, 36) })
            {
                if (options.Image is { } bitmap)
                    images.Add(new StampImage(bitmap, point, mark, options.Opacity, options.AngleDegrees));
                else
                    texts.Add(new StampText(options.Text, options.Style, point, TextAnchor.Center, options.Opacity, options.AngleDegrees));
            }

            document.AddStamps(index, texts, images, options.BehindContent);
        }
    }

    // --- page numbers, headers and footers ---

    public static void AddHeaderFooter(PdfiumDocument document, IReadOnlyList<int> pages,
        HeaderFooterOptions options, string fileName)
    {
        var total = document.PageCount;
        var now = DateTime.Now;

        // ordinal counts positions in the selected list, not page indexes. With FirstPageNumber 5
        // and pages [2, 7], the labels are 5 and 6, while total still holds the whole document's
        // page count.
        for (var ordinal = 0; ordinal < pages.Count; ordinal++)
        {
            var index = pages[ordinal];
            var geometry = document.GetPageGeometry(index);

            var number = FormatNumber(options.FirstPageNumber + ordinal, options.NumberStyle);
            string Expand(string template) => ExpandTokens(template, number, total, fileName, now);

            // Top rows use MarginY and bottom rows use Height − MarginY, so y grows down the page
            // in this space.
            var left = options.MarginX;
            var right = geometry.Width - options.MarginX;
            var center = geometry.Width / 2;
            var top = options.MarginY;
            var bottom = geometry.Height - options.MarginY;

            // All six slots are added on every page. An empty template expands to an empty string.
            var stamps = new List<StampText>
            {
                new(Expand(options.HeaderLeft),   options.Style, new Point(left,   top),    TextAnchor.TopLeft,     1, 0),
                new(Expand(options.HeaderCenter), options.Style, new Point(center, top),    TextAnchor.TopCenter,   1, 0),
                new(Expand(options.HeaderRight),  options.Style, new Point(right,  top),    TextAnchor.TopRight,    1, 0),
                new(Expand(options.FooterLeft),   options.Style, new Point(left,   bottom), TextAnchor.BottomLeft,  1, 0),
                new(Expand(options.FooterCenter), options.Style, new Point(center, bottom), TextAnchor.BottomCenter,1, 0),
                new(Expand(options.FooterRight),  options.Style, new Point(right,  bottom), TextAnchor.BottomRight, 1, 0),
            };

            document.AddStamps(index, stamps, null, behindContent: false);
        }
    }

    // --- Bates numbering ---

    /// <summary>Stamps incrementing numbers and returns the value the next page would receive.</summary>
    public static int AddBatesNumbers(PdfiumDocument document, IReadOnlyList<int> pages, BatesOptions options)
    {
        // The format string is a run of zeros, clamped to 1–15, which pads values with leading
        // zeros. With Digits 6, 42 becomes "000042", and a value longer than the padding is
        // printed in full.
        var value = options.Start;
        var digits = new string('0', Math.Clamp(options.Digits, 1, 15));

        foreach (var index in pages)
        {
            var label = options.Prefix + value.ToString(digits, CultureInfo.InvariantCulture) + options.Suffix;
            var (point, anchor) = EdgeAnchor(document.GetPageGeometry(index), options.Position, options.Margin);
            document.AddStamps(index, [new StampText(label, options.Style, point, anchor, 1, 0)], null, behindContent: false);
            value++;
        }

        // This is Start + pages.Count, the label the next page would get.
        return value;
    }

    // --- shared helpers ---

    /// <summary>
    /// <c>{page}</c>/<c>{n}</c> current page number, <c>{pages}</c>/<c>{total}</c> page count,
    /// <c>{date}</c>, <c>{time}</c>, <c>{file}</c>/<c>{filename}</c>.
    /// </summary>
    public static string ExpandTokens(string template, string pageNumber, int totalPages, string fileName, DateTime now)
    {
        // Tokens are replaced one after another on the same builder. "{page}" cannot match inside
        // "{pages}", and "{file}" cannot match inside "{filename}", because the closing brace
        // differs. Date and time use the current culture's short formats.
        if (string.IsNullOrEmpty(template)) return string.Empty;
        var total = totalPages.ToString(CultureInfo.InvariantCulture);
        return new System.Text.StringBuilder(template)
            .Replace("{page}", pageNumber)
            .Replace("{n}", pageNumber)
            .Replace("{pages}", total)
            .Replace("{total}", total)
            .Replace("{date}", now.ToString("d", CultureInfo.CurrentCulture))
            .Replace("{time}", now.ToString("t", CultureInfo.CurrentCulture))
            .Replace("{file}", fileName)
            .Replace("{filename}", fileName)
            .ToString();
    }

    public static string FormatNumber(int value, NumberStyle style) => style switch
    {
        NumberStyle.RomanUpper => ToRoman(value),
        NumberStyle.RomanLower => ToRoman(value).ToLowerInvariant(),
        NumberStyle.LettersUpper => ToLetters(value),
        NumberStyle.LettersLower => ToLetters(value).ToLowerInvariant(),
        _ => value.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Outside 1–3999 the number is returned in decimal.
    /// </summary>
    private static string ToRoman(int value)
    {
        if (value <= 0 || value > 3999) return value.ToString(CultureInfo.InvariantCulture); // no standard form
        var symbols = new (int Value, string Glyph)[]
        {
            (1000, "M"), (900, "CM"), (500, "D"), (400, "CD"), (100, "C"), (90, "XC"),
            (50, "L"), (40, "XL"), (10, "X"), (9, "IX"), (5, "V"), (4, "IV"), (1, "I"),
        };
        var sb = new System.Text.StringBuilder();
        // Greedy subtraction from the largest symbol. For 1994 this yields M, CM, XC, IV, giving
        // "MCMXCIV".
        foreach (var (number, glyph) in symbols)
            while (value >= number) { sb.Append(glyph); value -= number; }
        return sb.ToString();
    }

    /// <summary>1 → A, 26 → Z, 27 → AA (spreadsheet column style).</summary>
    private static string ToLetters(int value)
    {
        // Non-positive values fall back to decimal.
        if (value <= 0) return value.ToString(CultureInfo.InvariantCulture);
        var sb = new System.Text.StringBuilder();
        for (; value > 0; value /= 26)
        {
            // Decrementing before each digit gives bijective base 26 with no zero digit. For 28:
            // 27 % 26 = 1 gives 'B', then 27 / 26 = 1, and after the next decrement 0 gives 'A',
            // so the result is "AB".
            value--;
            sb.Insert(0, (char)('A' + value % 26));
        }
        return sb.ToString();
    }

    /// <summary>Centre point for a 3×3 position grid.</summary>
    private static Point PositionPoint(PageGeometry geometry, StampPosition position, Size mark, double margin)
    {
        // The position's integer value splits into row and column, which depends on StampPosition
        // running row by row from 0. Edge columns inset by half the mark, so its edge meets the
        // margin. For example, page width 612, mark 200 and margin 36 give x = 476 for column 2.
        var (row, column) = Math.DivRem((int)position, 3);
        var x = column switch { 0 => margin + mark.Width / 2, 2 => geometry.Width - margin - mark.Width / 2, _ => geometry.Width / 2 };
        var y = row switch { 0 => margin + mark.Height / 2, 2 => geometry.Height - margin - mark.Height / 2, _ => geometry.Height / 2 };
        return new Point(x, y);
    }

    /// <summary>Point and anchor for text that sits beside the page edge (header, footer, Bates).</summary>
    private static (Point Point, TextAnchor Anchor) EdgeAnchor(PageGeometry geometry, StampPosition position, double margin)
    {
        // The point sits on the margin itself and the anchor aligns the text's edge to it, so no
        // text size is needed. Any unlisted position lands bottom right.
        var right = geometry.Width - margin;
        var bottom = geometry.Height - margin;
        var middleX = geometry.Width / 2;
        var middleY = geometry.Height / 2;

        return position switch
        {
            StampPosition.TopLeft => (new Point(margin, margin), TextAnchor.TopLeft),
            StampPosition.TopCenter => (new Point(middleX, margin), TextAnchor.TopCenter),
            StampPosition.TopRight => (new Point(right, margin), TextAnchor.TopRight),
            StampPosition.MiddleLeft => (new Point(margin, middleY), TextAnchor.MiddleLeft),
            StampPosition.Center => (new Point(middleX, middleY), TextAnchor.Center),
            StampPosition.MiddleRight => (new Point(right, middleY), TextAnchor.MiddleRight),
            StampPosition.BottomLeft => (new Point(margin, bottom), TextAnchor.BottomLeft),
            StampPosition.BottomCenter => (new Point(middleX, bottom), TextAnchor.BottomCenter),
            _ => (new Point(right, bottom), TextAnchor.BottomRight),
        };
    }

    /// <summary>Positions for a staggered tiling.</summary>
    private static IEnumerable<Point> TileCenters(PageGeometry geometry, Size mark)
    {
        // Steps are 1.4× the mark width and 3× its height, each at least 80 points. A 200×30 mark
        // gives stepX 280 and stepY 90.
        var stepX = Math.Max(mark.Width * 1.4, 80);
        var stepY = Math.Max(mark.Height * 3, 80);

        // Offset alternate rows half a step
        var row = 0;
        // Rows start half a step down and run until half a step past the bottom, so marks near the
        // edges can extend off the page.
        for (double y = stepY / 2; y < geometry.Height + stepY / 2; y += stepY, row++)
        {
            // Even rows start at half a step and odd rows at a full step (140 and 280 in the
            // example above), which staggers neighbouring rows by half a step.
            var offset = row % 2 == 0 ? stepX / 2 : stepX;
            for (double x = offset; x < geometry.Width + stepX / 2; x += stepX)
                yield return new Point(x, y);
        }
    }
}
