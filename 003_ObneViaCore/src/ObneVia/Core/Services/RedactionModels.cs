using System.Windows.Media;
using ObneVia.Core.Pdfium;

namespace ObneVia.Core.Services;

/// <summary>
/// A region to destroy on the page at PageIndex.
/// </summary>
public sealed record RedactionMark(int PageIndex, PdfRect Area);

/// <summary>
/// At the default 300 dpi, a 612-point-wide page rasterizes to 2550 pixels across (612 / 72 × 300).
/// </summary>
public sealed record RedactionOptions
{
    /// <summary>Rasterization resolution for the flattened page image.</summary>
    public double Dpi { get; init; } = 300;

    public Color Fill { get; init; } = Colors.Black;

    public bool KeepSearchableText { get; init; } = true;

    public int JpegQuality { get; init; } = 92;
}
