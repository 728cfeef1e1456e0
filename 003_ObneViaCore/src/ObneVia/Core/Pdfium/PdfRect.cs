/*
 * Immutable PDF-space rectangle with value helpers. Normalize, Inflate, Offset and Union each
 * return a new rect. FromPoints builds a bounding box, and ToNative and FromNative convert to
 * PDFium's float rect, normalizing it on the way in.
 */
using System.Windows;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// A rectangle in PDF user space — points, origin at the page's bottom-left, y-up. This is the library's
/// page coordinate system; only <see cref="PageGeometry"/> knows about WPF's y-down display space.
/// </summary>
public readonly record struct PdfRect(double Left, double Bottom, double Right, double Top)
{
    public double Width => Right - Left;
    public double Height => Top - Bottom;
    /// <summary>
    /// A rect whose edges are inverted has negative size and counts as empty until normalized.
    /// </summary>
    public bool IsEmpty => Width <= 0 || Height <= 0;

    public PdfRect Normalize() => new(Math.Min(Left, Right), Math.Min(Bottom, Top),
        Math.Max(Left, Right), Math.Max(Bottom, Top));

    public PdfRect Inflate(double amount) => new(Left - amount, Bottom - amount, Right + amount, Top + amount);

    public PdfRect Offset(double dx, double dy) => new(Left + dx, Bottom + dy, Right + dx, Top + dy);

    public PdfRect Union(PdfRect other) => new(Math.Min(Left, other.Left), Math.Min(Bottom, other.Bottom),
        Math.Max(Right, other.Right), Math.Max(Top, other.Top));

    /// <summary>
    /// Contains includes the edges, but IntersectsWith compares strictly, so rects that only touch
    /// do not intersect.
    /// </summary>
    public bool Contains(double x, double y) => x >= Left && x <= Right && y >= Bottom && y <= Top;

    public bool IntersectsWith(PdfRect other) => other.Left < Right && other.Right > Left
        && other.Bottom < Top && other.Top > Bottom;

    public static PdfRect FromPoints(IEnumerable<Point> points)
    {
        // With no points, left stays above right and the default all-zero rect is returned.
        double left = double.MaxValue, bottom = double.MaxValue, right = double.MinValue, top = double.MinValue;
        foreach (var p in points)
        {
            left = Math.Min(left, p.X); right = Math.Max(right, p.X);
            bottom = Math.Min(bottom, p.Y); top = Math.Max(top, p.Y);
        }
        return left > right ? default : new PdfRect(left, bottom, right, top);
    }

    /// <summary>
    /// Narrows to float, so precision can be lost.
    /// </summary>
    internal FS_RECTF ToNative() => new() { Left = (float)Left, Bottom = (float)Bottom, Right = (float)Right, Top = (float)Top };

    /// <summary>
    /// Normalizing ensures Left ≤ Right and Bottom ≤ Top whatever edge order the native rect has.
    /// </summary>
    internal static PdfRect FromNative(FS_RECTF r) => new PdfRect(r.Left, r.Bottom, r.Right, r.Top).Normalize();
}
