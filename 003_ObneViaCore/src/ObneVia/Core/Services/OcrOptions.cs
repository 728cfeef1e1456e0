using ObneVia.Core.Pdfium;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace ObneVia.Core.Services;

public sealed record OcrOptions
{
    /// <summary>
    /// Render resolution; pixels per point is Dpi / 72, so 300 gives about 4.17.
    /// </summary>
    public double Dpi { get; init; } = 300;
    /// <summary>BCP-47 tag; empty = use the host's profile languages first, then the first supported one.</summary>
    public string LanguageTag { get; init; } = "";
    /// <summary>
    /// Pages whose text layer already reports text are not recognized again.
    /// </summary>
    public bool SkipPagesWithText { get; init; } = true;
}
