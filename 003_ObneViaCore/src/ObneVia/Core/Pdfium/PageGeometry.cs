using System.Windows;
using System.Windows.Media;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// One page's transform between PDF point space (y-up, bottom-left origin — <see cref="PdfRect"/>) and
/// the WPF display pixel space of the rendered bitmap (<see cref="Matrix"/>).
/// </summary>
public sealed class PageGeometry
{
    internal PageGeometry(int index, double width, double height, int rotation,
        PdfRect mediaBox, PdfRect cropBox, Matrix pageToDisplay)
    {
        Index = index;
        Width = width;
        Height = height;
        Rotation = rotation;
        MediaBox = mediaBox;
        CropBox = cropBox;
        PageToDisplay = pageToDisplay;
        // Matrix is a struct, so Invert changes only this copy and PageToDisplay keeps the forward
        // transform. WPF's Invert throws if the matrix is singular.
        var inverse = pageToDisplay;
        inverse.Invert();
        DisplayToPage = inverse;
    }

    public int Index { get; }
    public double Width { get; }
    public double Height { get; }
    public int Rotation { get; }
    public PdfRect MediaBox { get; }
    public PdfRect CropBox { get; }

    public Matrix PageToDisplay { get; }
    public Matrix DisplayToPage { get; }

    public Point ToDisplay(double pageX, double pageY) => PageToDisplay.Transform(new Point(pageX, pageY));

    public Point ToPage(Point display) => DisplayToPage.Transform(display);

    public Rect ToDisplay(PdfRect rect)
    {
        // The bottom-left and top-right page corners. Rect(Point, Point) takes their bounding box,
        // so the y-flip and rotation still give a positive size.
        var a = ToDisplay(rect.Left, rect.Bottom);
        var c = ToDisplay(rect.Right, rect.Top);
        return new Rect(a, c);
    }

    public PdfRect ToPage(Rect display)
    {
        var a = ToPage(display.TopLeft);
        var c = ToPage(display.BottomRight);
        // Normalize because after the y-flip the display top-left maps to a page corner with Top
        // below Bottom.
        return new PdfRect(a.X, a.Y, c.X, c.Y).Normalize();
    }

    /// <summary>The page-space vector pointing toward display +x — used to lay stamped text along the
    /// reading direction of rotated pages.</summary>
    public Vector PageRight => DisplayToPage.Transform(new Vector(1, 0));

    /// <summary>The page-space vector pointing "up" on screen.</summary>
    public Vector PageUp => DisplayToPage.Transform(new Vector(0, -1));
}
