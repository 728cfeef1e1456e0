using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using System;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Services;

/// <summary>
/// PDF-Größe reduzieren: überhohe Rastergrafiken neu komprimieren, Seitenvorschaubilder (/Thumb) entfernen, optional Metadaten loeschen.
/// </summary>
public sealed record OptimizeOptions
{
    /// <summary>Hoechste effektive Aufloesung fuer Bilder; darueber wird auf MaxImageDpi (bezogen auf die groesste Seitenkante) heruntergerechnet. 150 ist fuer Schirm/Druck allgemein ausreichend, ohne unnoetig grosse Dateien zu lassen.</summary>
    public double MaxImageDpi { get; init; } = 150;
    /// <summary>JPEG-Qualitaet fuer neu komprimierte Bilder (10-100). 75 ist ein guter Kompromiss aus Groesse und sichtbarem Qualitaetsverlust.</summary>
    public int JpegQuality { get; init; } = 75;
    /// <summary>Dokument-Info-Woerterbuch leeren.</summary>
    public bool RemoveMetadata { get; init; }
    /// <summary>Per-Seite-Vorschaubilder (/Thumb) entfernen.</summary>
    public bool RemovePageThumbnails { get; init; } = true;
}

/// <summary>
/// Saving is the fraction removed. 1000 bytes down to 600 gives 0.4. It is negative when the output
/// grew and 0 for an empty original.
/// </summary>
public sealed record OptimizeResult(byte[] Bytes, int ImagesRecompressed, long OriginalSize)
{
    public long NewSize => Bytes.Length;
    public double Saving => OriginalSize == 0 ? 0 : 1 - (double)NewSize / OriginalSize;
}

public static class OptimizeService
{
    public static OptimizeResult Optimize(byte[] pdf, OptimizeOptions? options = null)
    {
        options ??= new OptimizeOptions();
        using var document = PdfSharpIO.OpenForEdit(pdf);

        // groesste Seitenkante (in Zoll) bestimmt die maximale Pixel-Groesse eines Bildes; ohne Seiten gilt Letter-Laenge (11 Zoll) als Annahme.
        double pageSideInches = document.Pages.Cast<PdfPage>()
            .Select(p => Math.Max(p.Width.Point, p.Height.Point) / 72.0)
            .DefaultIfEmpty(11)
            .Max();
        // For A4, 841.89 pt / 72 ≈ 11.69 in × 150 ≈ 1754 pixels on the longest image side. The
        // result never goes below 64.
        int maxPixels = Math.Max(64, (int)Math.Round(pageSideInches * options.MaxImageDpi));

        int recompressed = 0;
        // All indirect objects are scanned, so each image stream is visited once however often it
        // is referenced.
        foreach (PdfObject? memberObject in document.Internals.GetAllObjects())
        {
            if (memberObject is not PdfDictionary { Stream: not null } image) continue;
            if (image.Elements.GetName("/Subtype") != "/Image") continue;
            try
            {
                // Only the listed exception types leave an image unchanged; any other exception
                // aborts the whole run.
                if (Recompress(image, maxPixels, options.JpegQuality)) recompressed++;
            }
            catch (Exception ex) when (ex is NotSupportedException or FileFormatException or ArgumentException or InvalidOperationException or IOException)
            {
                // Bild nicht dekodierbar, bleibt unveraendert
            }
        }

        foreach (var page in document.Pages)
        {
            if (options.RemovePageThumbnails) page.Elements.Remove("/Thumb");
            // /PieceInfo is removed whatever the options say.
            page.Elements.Remove("/PieceInfo");
        }

        if (options.RemoveMetadata)
        {
            document.Internals.Catalog.Elements.Remove("/Metadata");
            document.Info.Title = document.Info.Author = document.Info.Subject = document.Info.Keywords = string.Empty;
        }

        return new OptimizeResult(PdfSharpIO.Save(document), recompressed, pdf.Length);
    }

    /// <summary>
    /// Ein uebergrosses Rasterbild in ein skaliertes, neu mit JPEG komprimiertes Bild ersetzen. Nur fuer 8-Bit Grau/RGB umgesetzt (keine Masken),
    /// CMYK- oder 1-Bit-Bilder, Masken oder JPEG2000 bleiben unveraendert. Das neue JPEG muss kleiner als 90% der bisherigen Stream-Groesse sein, ein Bild, das
    /// JPEG nicht kleiner macht, bleibt wie es war.
    /// </summary>
    private static bool Recompress(PdfDictionary image, int maxPixels, int quality)
    {
        PdfDictionary.DictionaryElements elements = image.Elements;
        // Masks, decode arrays and decode parameters mean the stored samples cannot be re-encoded
        // as plain 8-bit pixels.
        if (elements.GetBoolean("/ImageMask") || elements.ContainsKey("/Decode") || elements.ContainsKey("/DecodeParms")) return false;
        if (elements.GetInteger("/BitsPerComponent") != 8) return false;
        int components = Components(elements["/ColorSpace"]);
        if (components is not (1 or 3)) return false;
        int pixelWidth = elements.GetInteger("/Width");
        int pixelHeight = elements.GetInteger("/Height");
        if (pixelWidth <= 0 || pixelHeight <= 0) return false;
        string filter = FilterName(elements["/Filter"]);
        if (filter is not ("" or "/FlateDecode" or "/DCTDecode")) return false;
        byte[] raw = image.Stream.Value;
        bool oversized = Math.Max(pixelWidth, pixelHeight) > maxPixels;
        // Oversize is judged on the longest side in pixels.
        if (filter == "/DCTDecode" && !oversized) return false; // bereits JPEG in passender Aufloesung, nichts tun

        BitmapSource pixels;
        if (filter == "/DCTDecode")
        {
            BitmapFrame decoded = BitmapDecoder.Create(new MemoryStream(raw), BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            // CMYK JPEGs are kept because only one or three components are handled.
            if (decoded.Format == PixelFormats.Cmyk32) return false;
            pixels = decoded;
        }
        else
        {
            // Flate: von PdfSharp entpackte Rohdaten verwenden
            byte[] byteAligned = filter == "/FlateDecode" ? image.Stream.UnfilteredValue : raw;
            // Rows must be tightly packed, so a 100×50 RGB image needs at least 15000 bytes.
            int stride = pixelWidth * components;
            if (byteAligned.Length < stride * pixelHeight) return false; // Puffer zu kurz, nicht behandelt
            pixels = BitmapSource.Create(pixelWidth, pixelHeight, 96, 96, components == 3 ? PixelFormats.Rgb24 : PixelFormats.Gray8, null, byteAligned, stride);
        }
        if (oversized) pixels = Imaging.Downscale(pixels, maxPixels);
        // Downscaling may change the pixel format. Grey stays single-channel so the unchanged
        // /ColorSpace still matches.
        if (components == 1 && pixels.Format != PixelFormats.Gray8) pixels = new FormatConvertedBitmap(pixels, PixelFormats.Gray8, null, 0); // Graubilder als Gray8 kodieren

        var encoder = new JpegBitmapEncoder { QualityLevel = Math.Clamp(quality, 10, 100) };
        encoder.Frames.Add(BitmapFrame.Create(pixels));
        using var jpeg = new MemoryStream();
        encoder.Save(jpeg);
        // The JPEG must be under 90% of the stored stream, so a 100000-byte stream needs less than
        // 90000. /ColorSpace is left as it is.
        if (jpeg.Length >= raw.Length * 0.9) return false;
        image.Stream.Value = jpeg.ToArray();
        elements.SetName("/Filter", "/DCTDecode");
        elements.SetInteger("/Width", pixels.PixelWidth);
        elements.SetInteger("/Height", pixels.PixelHeight);
        elements.SetInteger("/BitsPerComponent", 8);
        return true;
    }

    /// <summary>Zahl der Farbkomponenten je Pixel (1 Grau, 3 RGB, bei ICCBased der Wert /N, 0 nicht unterstuetzter Farbraum wie CMYK oder Indexed).</summary>
    private static int Components(PdfItem colorSpace)
    {
        if (colorSpace is PdfReference refc) colorSpace = refc.Value;
        switch (colorSpace)
        {
            case PdfName { Value: "/DeviceRGB" or "/CalRGB" }:
                return 3;
            case PdfName { Value: "/DeviceGray" or "/CalGray" }:
                return 1;
            // For ICCBased the component count comes from /N in the profile stream.
            case PdfArray { Elements.Count: >= 2 } array when array.Elements[0] is PdfName { Value: var type }:
                if (type == "/ICCBased" && array.Elements.GetDictionary(1) is { } profile) return profile.Elements.GetInteger("/N");
                if (type == "/CalRGB") return 3;
                if (type == "/CalGray") return 1;
                return 0; // Indexed, CMYK, Lab, Separation
            default:
                return 0;
        }
    }

    /// <summary>Name eines einzelnen Filters, leer ohne Filter, "?" bei Filterketten oder unbekannter Angabe.</summary>
    private static string FilterName(PdfItem filter)
    {
        if (filter is PdfReference refc) filter = refc.Value;
        return filter switch
        {
            PdfName name => name.Value,
            PdfArray { Elements.Count: 1 } array when array.Elements[0] is PdfName name => name.Value,
            PdfArray { Elements.Count: 0 } or null => string.Empty,
            _ => "?" // mehrfache Filter-Kette oder unbekannte Definition, nicht behandelt
        };
    }
}
