/*
 * Records a text hit by page, start, length, rectangles and context.
 */
namespace ObneVia.Core.Pdfium;


public sealed record TextMatch(int PageIndex, int Start, int Length,
    IReadOnlyList<PdfRect> Rects, string Context);
