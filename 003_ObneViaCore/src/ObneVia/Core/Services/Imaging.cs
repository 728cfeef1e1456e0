/*
 * Converts WPF bitmaps to and from encoded bytes and makes simple pixel edits. Encode picks an
 * encoder by export format, passes JPEG and BMP through Opaque to drop alpha, and writes one frame
 * to memory, while Extension gives the matching file suffix. Decode turns bytes back into a frozen
 * frame. PaintRectangles fills rectangles in a BGRA copy, and Downscale shrinks by one uniform
 * factor. Each bitmap these methods create is frozen before it is returned.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Services;

/// <summary>Encoding and lightweight image helpers shared by the viewer, the export
/// dialog and the thumbnail panel.</summary>
public static class Imaging
{
    public static byte[] Encode(BitmapSource bitmap, ImageExportFormat format, int jpegQuality = 90)
    {
        // Any format not listed falls to PNG. JPEG quality is clamped, so 0 becomes 1 and 150
        // becomes 100.
        BitmapEncoder encoder = format switch
        {
            ImageExportFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = Math.Clamp(jpegQuality, 1, 100) },
            ImageExportFormat.Tiff => new TiffBitmapEncoder { Compression = TiffCompressOption.Lzw },
            ImageExportFormat.Bmp => new BmpBitmapEncoder(),
            _ => new PngBitmapEncoder(),
        };

        var toSave = format is ImageExportFormat.Jpeg or ImageExportFormat.Bmp ? Opaque(bitmap) : bitmap;
        encoder.Frames.Add(BitmapFrame.Create(toSave));

        // The encoder writes into memory, and ToArray copies the bytes out before the stream is
        // disposed.
        using var stream = new MemoryStream();
        encoder.Save(stream);
        return stream.ToArray();
    }

    public static string Extension(ImageExportFormat format) => format switch
    {
        ImageExportFormat.Jpeg => ".jpg",
        ImageExportFormat.Tiff => ".tif",
        ImageExportFormat.Bmp => ".bmp",
        _ => ".png",
    };

    /// <summary>Drop the alpha channel (JPEG and BMP have none).</summary>
    public static BitmapSource Opaque(BitmapSource bitmap)
    {
        // Formats that already lack alpha are returned as they are, without a conversion.
        if (bitmap.Format == PixelFormats.Bgr32 || bitmap.Format == PixelFormats.Bgr24 || bitmap.Format == PixelFormats.Rgb24)
            return bitmap;

        var converted = new FormatConvertedBitmap(bitmap, PixelFormats.Bgr24, null, 0);
        converted.Freeze();
        return converted;
    }

    public static BitmapSource Decode(byte[] data)
    {
        using var stream = new MemoryStream(data, writable: false);
        // OnLoad reads all pixels at once, so the frame stays usable after the using block
        // disposes the stream. PreservePixelFormat keeps the stored pixel format.
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }

    /// <summary>Fill opaque rectangles of <paramref name="color"/> over <paramref name="bitmap"/>
    /// (any pixel format, converted to BGRA). Coordinates are device pixels in the bitmap's own space.</summary>
    public static BitmapSource PaintRectangles(BitmapSource bitmap, IEnumerable<Int32Rect> rectangles, Color color)
    {
        var source = bitmap.Format == PixelFormats.Bgra32
            ? bitmap
            : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);

        int width = source.PixelWidth, height = source.PixelHeight;
        // Four bytes per BGRA pixel, with no row padding.
        int stride = width * 4;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);

        foreach (var rect in rectangles)
        {
            // Edges are clamped, so parts outside the bitmap are cut off. For X = -5 and Width =
            // 10 on a bitmap 100 pixels wide, x0 = 0 and x1 = 5, and a rectangle lying fully
            // outside gives an empty loop.
            int x0 = Math.Clamp(rect.X, 0, width), y0 = Math.Clamp(rect.Y, 0, height);
            int x1 = Math.Clamp(rect.X + rect.Width, 0, width), y1 = Math.Clamp(rect.Y + rect.Height, 0, height);
            for (int y = y0; y < y1; y++)
            {
                int row = y * stride;
                for (int x = x0; x < x1; x++)
                {
                    int i = row + x * 4;                 // BGRA
                    pixels[i] = color.B;
                    pixels[i + 1] = color.G;
                    pixels[i + 2] = color.R;
                    // Alpha is forced to 255, so filled areas are fully opaque.
                    pixels[i + 3] = 0xFF;
                }
            }
        }

        // The result always has 96 DPI, whatever the source had.
        var output = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, pixels, stride);
        output.Freeze();
        return output;
    }

    /// <summary>Scale a bitmap down so its longest side is at most <paramref name="maxSide"/>.</summary>
    public static BitmapSource Downscale(BitmapSource bitmap, int maxSide)
    {
        int longest = Math.Max(bitmap.PixelWidth, bitmap.PixelHeight);
        // If the bitmap is already small enough, it is returned as it is. The zero check also
        // guards the division below.
        if (longest <= maxSide || longest == 0) return bitmap;

        // Example: 4000×3000 with maxSide 400 gives a scale of 0.1, so the result is 400×300.
        double scale = (double)maxSide / longest;
        var result = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));
        result.Freeze();
        return result;
    }
}
