using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using ObneVia.Core.Pdfium;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using WinRT;
using OcrWord = ObneVia.Core.Pdfium.OcrWord;

namespace ObneVia.Core.Services;

/// <summary>
/// Summary of an OCR pass, for status-bar / log reporting.
/// </summary>
public sealed record OcrSummary(int PagesProcessed, int PagesSkipped, int WordsAdded);

/// <summary>
/// OCR via the operating system's built-in engine (Windows.Media.Ocr) — no
/// bundled model or native library required, but an OCR language must be
/// installed.
/// </summary>
public static class OcrService
{
    /// <summary>True if the Windows OCR engine is present and has at least one
    /// installed language.</summary>
    public static bool IsAvailable
    {
        get
        {
            // Only these exception types mean the engine is unavailable and return false; any
            // other exception propagates.
            try { return OcrEngine.AvailableRecognizerLanguages.Count > 0; }
            catch (Exception e) when (e is COMException or TypeLoadException or PlatformNotSupportedException) { return false; }
        }
    }

    /// <summary>All OCR languages installed on this machine, as (BCP-47 tag, display name) pairs.</summary>
    public static IReadOnlyList<(string Tag, string DisplayName)> Languages
        => OcrEngine.AvailableRecognizerLanguages.Select(l => (l.LanguageTag, l.DisplayName)).ToList();

    /// <summary>
    /// Recognizes the text in a rendered page image (at <paramref name="pixelsPerPoint"/>
    /// scale). Returns each recognized word as a <see cref="OcrWord"/> with a
    /// bounding rectangle in PDF page coordinates (points).
    /// </summary>
    public static async Task<IReadOnlyList<OcrWord>> RecognizeAsync(
        BitmapSource image, double pixelsPerPoint,
        string? languageTag, CancellationToken cancellationToken = default)
    {
        // Only null selects the profile languages; any other value, an empty string included, goes
        // to TryCreateFromLanguage.
        var engine = languageTag is null
            ? OcrEngine.TryCreateFromUserProfileLanguages()
            : OcrEngine.TryCreateFromLanguage(new Windows.Globalization.Language(languageTag));
        if (engine == null)
            throw new InvalidOperationException("No OCR language is installed. Add one in Windows Settings > Time & language > Language & region.");

        // The engine limits image size, so oversized renders are shrunk before recognition.
        int maxDim = (int)OcrEngine.MaxImageDimension;
        var capped = Imaging.Downscale(image, maxDim);
        // Pixels per point of the shrunk image. A 2550 px page at 300 dpi (4.1667 px/pt) shrunk to
        // 2000 px gives 4.1667 × 2000 / 2550 ≈ 3.27.
        var scale = pixelsPerPoint * capped.PixelWidth / image.PixelWidth;

        var bgra = PdfiumImages.ToBgra(capped, out int width, out int height, out _, out _);
        SoftwareBitmap? bitmap = null;
        try
        {
            // Bgra8 with premultiplied alpha must match the buffer ToBgra produces, sized from the
            // shrunk image.
            bitmap = new SoftwareBitmap(BitmapPixelFormat.Bgra8, width, height, BitmapAlphaMode.Premultiplied);
            bitmap.CopyFromBuffer(bgra.AsBuffer());
            var result = await engine.RecognizeAsync(bitmap).AsTask(cancellationToken).ConfigureAwait(false);

            var words = new List<OcrWord>();
            foreach (var line in result.Lines)
                foreach (var word in line.Words)
                {
                    var r = word.BoundingRect;
                    // The boxes are only scaled to points. Y still counts down from the top edge,
                    // as in the image.
                    words.Add(new OcrWord(word.Text, new Rect(r.X / scale, r.Y / scale, r.Width / scale, r.Height / scale)));
                }
            return words;
        }
        finally
        {
            // The bitmap holds native memory, so it is released even when recognition fails or is
            // cancelled.
            bitmap?.Dispose();
        }
    }

    /// <summary>
    /// Runs OCR over <paramref name="pages"/> (e.g. <c>PdfiumDocument.PageIndices</c>)
    /// at <paramref name="options"/>.Dpi. Returns pdfium page index → recognized
    /// words; pages skipped due to <see cref="OcrOptions.SkipPagesWithText"/> are
    /// omitted. Reports progress as <c>(pagesDone, pagesTotal)</c>.
    /// </summary>
    public static async Task<IReadOnlyDictionary<int, IReadOnlyList<OcrWord>>> RecognizeDocumentAsync(
        PdfiumDocument document, IReadOnlyList<int> pages, OcrOptions options,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var results = new Dictionary<int, IReadOnlyList<OcrWord>>();
        for (int i = 0; i < pages.Count; i++)
        {
            // Cancellation is checked before each page; the page in progress sees the token
            // through the calls below.
            cancellationToken.ThrowIfCancellationRequested();
            int index = pages[i];

            // The text check always runs off the calling thread, even when skipping is turned off.
            bool hasText = await Task.Run(() => document.GetTextLayer(index).HasText, cancellationToken).ConfigureAwait(false);
            if (options.SkipPagesWithText && hasText)
            {
                // Skipped pages still advance progress, so Done reaches Total.
                progress?.Report((i + 1, pages.Count));
                continue;
            }

            var image = await Task.Run(() => document.RenderAtDpi(index, options.Dpi), cancellationToken).ConfigureAwait(false);
            // PDF has 72 points per inch, so Dpi / 72 is the render's pixels per point.
            results[index] = await RecognizeAsync(image, options.Dpi / 72.0, options.LanguageTag, cancellationToken).ConfigureAwait(false);

            progress?.Report((i + 1, pages.Count));
        }
        return results;
    }

    /// <summary>
    /// The whole "make scanned PDF searchable" operation: <see cref="RecognizeDocumentAsync"/>
    /// then writes the recognized words back into the document as an invisible
    /// text layer (<see cref="PdfiumDocument.AddInvisibleText"/>). The caller
    /// still needs to save the document.
    /// </summary>
    public static async Task<OcrSummary> MakeSearchableAsync(
        PdfiumDocument document, IReadOnlyList<int> pages, OcrOptions options,
        IProgress<(int Done, int Total)>? progress = null, CancellationToken cancellationToken = default)
    {
        var recognized = await RecognizeDocumentAsync(document, pages, options, progress, cancellationToken).ConfigureAwait(false);
        foreach (var (index, words) in recognized)
            document.AddInvisibleText(index, words);
        return new OcrSummary(recognized.Count, pages.Count - recognized.Count, recognized.Values.Sum(w => w.Count));
    }
}
