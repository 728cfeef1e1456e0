using System.Globalization;
using System.Windows.Media;

namespace ObneVia.Core.Pdfium;


/// <summary>
/// Opacity is clamped to 0–1 and scales alpha. For example, A = 255 at opacity 0.5 gives 127.5,
/// which rounds to even: 128.
/// </summary>
internal static class ColorExtensions
{
    /// <summary>A WPF color as the RGBA quad PDFium expects, with <paramref name="opacity"/> folded into alpha.</summary>
    public static (uint r, uint g, uint b, uint a) ToNative(this Color color, double opacity = 1)
        => (color.R, color.G, color.B, (uint)Math.Round(Math.Clamp(opacity, 0, 1) * color.A));

    /// <summary>The color as a PDF content-stream RGB triple in 0–1 range.</summary>
    public static string ToPdfRgb(this Color c)
        => string.Create(CultureInfo.InvariantCulture, $"{c.R / 255.0:0.###} {c.G / 255.0:0.###} {c.B / 255.0:0.###}");
}
