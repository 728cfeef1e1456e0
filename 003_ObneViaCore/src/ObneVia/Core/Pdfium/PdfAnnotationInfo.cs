/*
 * Holds the properties read from one PDF annotation on a page and derives from them whether it is
 * hidden, whether it counts as a comment, which edits it allows, and the label to show for it.
 */
using System.Windows.Media;

namespace ObneVia.Core.Pdfium;

public sealed record PdfAnnotationInfo(
    int PageIndex,
    int Index,
    PdfAnnotationKind Kind,
    PdfRect Rect,
    Color? Color,
    string? Contents,
    string? Author,
    DateTimeOffset? Modified,
    string? Name,
    int Flags,
    string? Subject,
    string? FieldName,
    TextStyle? Style)
{
    /// <summary>
    /// Either the hidden or the no-view bit alone makes the annotation hidden; other bits in Flags
    /// are ignored here.
    /// </summary>
    public bool IsHidden => (Flags & (Native.FPDF_ANNOT_FLAG_HIDDEN | Native.FPDF_ANNOT_FLAG_NOVIEW)) != 0;

    /// <summary>
    /// Every kind except unknown, link, popup and the two form-widget kinds counts as a comment.
    /// </summary>
    public bool IsComment
        => Kind
            is not PdfAnnotationKind.Unknown
            and not PdfAnnotationKind.Link
            and not PdfAnnotationKind.Popup
            and not PdfAnnotationKind.Widget
            and not PdfAnnotationKind.XfaWidget;

    public bool CanMove
        => Kind is PdfAnnotationKind.Text
            or PdfAnnotationKind.FreeText
            or PdfAnnotationKind.Line
            or PdfAnnotationKind.Square
            or PdfAnnotationKind.Circle
            or PdfAnnotationKind.Polygon
            or PdfAnnotationKind.Polyline
            or PdfAnnotationKind.Stamp
            or PdfAnnotationKind.Ink;

    /// <summary>
    /// Every kind here also passes CanMove, so a resizable annotation is always movable.
    /// </summary>
    public bool CanResize
        => Kind is PdfAnnotationKind.FreeText
            or PdfAnnotationKind.Square
            or PdfAnnotationKind.Circle
            or PdfAnnotationKind.Stamp;

    /// <summary>
    /// A non-empty Subject wins over the kind; otherwise listed kinds get friendly names and any
    /// other kind falls back to its enum name, so a Line with an empty Subject shows "Line".
    /// </summary>
    public string DisplayKind
        => !string.IsNullOrEmpty(Subject)
            ? Subject!
            : Kind switch
            {
                PdfAnnotationKind.Text => "Sticky note",
                PdfAnnotationKind.FreeText => "Text box",
                PdfAnnotationKind.Square => "Rectangle",
                PdfAnnotationKind.Circle => "Ellipse",
                PdfAnnotationKind.StrikeOut => "Strikethrough",
                PdfAnnotationKind.Ink => "Drawing",
                PdfAnnotationKind.FileAttachment => "File attachment",
                _ => Kind.ToString()
            };
}
