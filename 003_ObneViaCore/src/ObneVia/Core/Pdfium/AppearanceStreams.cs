/*
 * Builds PDF content-stream operator strings for annotation appearances: text markup, ink, square
 * or ellipse, and a note icon. Every number passes through N. All methods except Note begin with
 * /GS gs, which selects a graphics-state resource named GS that the appearance's resources must
 * define.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Content-stream operators (page coordinate space, y up) for annotation appearances.
/// </summary>
internal static class AppearanceStreams
{
    /// <summary>
    /// Uses at most three decimals and the invariant culture, so a comma-decimal locale cannot
    /// break operands; for example, 1.23456 becomes 1.235 and 2.0 becomes 2.
    /// </summary>
    private static string N(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Appends one drawing per rect in list order, so an empty list yields only the graphics-state
    /// operator. Highlight fills each rect, and the other kinds stroke a line.
    /// </summary>
    public static string TextMarkup(PdfAnnotationKind kind, IReadOnlyList<PdfRect> rects, Color color)
    {
        var cs = new StringBuilder("/GS gs ");
        foreach (var r in rects)
        {
            switch (kind)
            {
                case PdfAnnotationKind.Highlight:
                    cs.Append($"{color.ToPdfRgb()} rg {N(r.Left)} {N(r.Bottom)} {N(r.Width)} {N(r.Height)} re f ");
                    break;
                case PdfAnnotationKind.Underline:
                {
                    var y = r.Bottom + r.Height * 0.08;
                    // The line width is 7% of the height but at least 0.5, so a 10-unit rect gets
                    // width 0.7, placed 0.8 above the bottom.
                    cs.Append($"{color.ToPdfRgb()} RG {N(Math.Max(r.Height * 0.07, 0.5))} w {N(r.Left)} {N(y)} m {N(r.Right)} {N(y)} l S ");
                    break;
                }
                case PdfAnnotationKind.StrikeOut:
                {
                    var y = r.Bottom + r.Height * 0.45;
                    cs.Append($"{color.ToPdfRgb()} RG {N(Math.Max(r.Height * 0.07, 0.5))} w {N(r.Left)} {N(y)} m {N(r.Right)} {N(y)} l S ");
                    break;
                }
                default: // squiggly
                {
                    // The amplitude doubles as the horizontal step. For height 10 it is 1.5, and
                    // the zigzag alternates between bottom+1.5 and bottom+3, stopping at the last
                    // step not past Right.
                    var amp = Math.Max(r.Height * 0.12, 1.5);
                    var y = r.Bottom + amp;
                    cs.Append($"{color.ToPdfRgb()} RG 0.8 w {N(r.Left)} {N(y)} m ");
                    var up = true;
                    for (var x = r.Left + amp; x <= r.Right; x += amp)
                    {
                        cs.Append($"{N(x)} {N(up ? y + amp : y)} l ");
                        up = !up;
                    }
                    cs.Append("S ");
                    break;
                }
            }
        }
        return cs.ToString();
    }

    public static string Ink(IReadOnlyList<IReadOnlyList<Point>> strokes, Color color, double width)
    {
        var cs = new StringBuilder(
            $"/GS gs {color.ToPdfRgb()} RG {N(width)} w 1 J 1 j ");
        foreach (var stroke in strokes)
        {
            // A path must open with m, so an empty stroke emits nothing.
            if (stroke.Count == 0) continue;
            cs.Append($"{N(stroke[0].X)} {N(stroke[0].Y)} m ");
            foreach (var p in stroke.Skip(1))
            {
                cs.Append($"{N(p.X)} {N(p.Y)} l ");
            }
            cs.Append("S ");
        }
        return cs.ToString();
    }

    public static string Shape(PdfAnnotationKind kind, PdfRect rect, Color stroke, Color? fill, double width)
    {
        // Inflating by minus half the width keeps the centred stroke inside rect.
        var r = rect.Inflate(-width / 2d);
        var cs = new StringBuilder($"/GS gs {stroke.ToPdfRgb()} RG {N(width)} w ");
        if (fill is { } f) cs.Append($"{f.ToPdfRgb()} rg ");
        if (kind == PdfAnnotationKind.Square)
        {
            cs.Append($"{N(r.Left)} {N(r.Bottom)} {N(r.Width)} {N(r.Height)} re ");
        }
        else
        {
            // Ellipse from four cubic Bézier arcs.
            var cx = (r.Left + r.Right) / 2;
            var cy = (r.Bottom + r.Top) / 2;
            var rx = r.Width / 2;
            var ry = r.Height / 2;
            // This is the usual Bézier control factor for a quarter ellipse; the four arcs run
            // counter-clockwise from the rightmost point.
            const double k = 0.5523;
            cs.Append($"{N(cx + rx)} {N(cy)} m ");
            cs.Append($"{N(cx + rx)} {N(cy + ry * k)} {N(cx + rx * k)} {N(cy + ry)} {N(cx)} {N(cy + ry)} c ");
            cs.Append($"{N(cx - rx * k)} {N(cy + ry)} {N(cx - rx)} {N(cy + ry * k)} {N(cx - rx)} {N(cy)} c ");
            cs.Append($"{N(cx - rx)} {N(cy - ry * k)} {N(cx - rx * k)} {N(cy - ry)} {N(cx)} {N(cy - ry)} c ");
            cs.Append($"{N(cx + rx * k)} {N(cy - ry)} {N(cx + rx)} {N(cy - ry * k)} {N(cx + rx)} {N(cy)} c ");
        }
        // B fills and strokes the path, while S only strokes it.
        cs.Append(fill is null ? "S" : "B");
        return cs.ToString();
    }

    public static string Note(PdfRect r, Color color)
        => $"{color.ToPdfRgb()} rg 0 G 0.6 w {N(r.Left + 1)} {N(r.Bottom + 1)} {N(r.Width - 2)} {N(r.Height - 2)} re B " +
           $"1 w {N(r.Left + 5)} {N(r.Top - 6)} m {N(r.Right - 5)} {N(r.Top - 6)} l " +
           $"{N(r.Left + 5)} {N(r.Top - 10)} m {N(r.Right - 5)} {N(r.Top - 10)} l " +
           $"{N(r.Left + 5)} {N(r.Top - 14)} m {N(r.Right - 8)} {N(r.Top - 14)} l S";
}
