/*
 * Turns WPF bitmaps into 32-bit BGRA pixel buffers and hands them, or raw JPEG bytes, to PDFium
 * image page objects. SetBitmap pins the converted buffer so PDFium can wrap it as a bitmap,
 * embeds it, then destroys the wrapper before unpinning. SetJpeg passes the array through a GC
 * handle inside a file-access struct, and PDFium pulls byte ranges from it through the GetBlock
 * callback.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

internal static class PdfiumImages
{
    /// <summary>The BGRA bytes of an image, converting whatever pixel format it has.</summary>
    public static byte[] ToBgra(BitmapSource source, out int width, out int height,
        out int stride, out bool hasAlpha)
    {
        // Any other format is converted so every later step can assume 4 bytes per pixel.
        var bgra = source.Format == PixelFormats.Bgra32
            ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        width = bgra.PixelWidth;
        height = bgra.PixelHeight;
        // Rows are tightly packed: 100 px wide gives a 400-byte stride, and 100x50 px a
        // 20,000-byte buffer.
        stride = width * 4;

        var data = new byte[stride * height];
        bgra.CopyPixels(data, stride, 0);

        hasAlpha = false;
        // Starts at index 3, the first pixel's alpha byte, steps one pixel at a time and stops at
        // the first alpha below 255.
        for (var i = 3; i < data.Length; i += 4)
        {
            if (data[i] != 255) { hasAlpha = true; break; }
        }
        return data;
    }

    /// <summary>Draws an image into a page object's image slot.</summary>
    public static void SetBitmap(IntPtr imageObject, BitmapSource source)
    {
        var pixels = ToBgra(source, out var width, out var height, out var stride, out var hasAlpha);
        // Pinned so the address handed to PDFium stays fixed while its bitmap refers to these
        // bytes.
        var pin = GCHandle.Alloc(pixels, GCHandleType.Pinned);
        try
        {
            var bitmap = Native.FPDFBitmap_CreateEx(
                width, height, hasAlpha ? Native.FPDFBitmap_BGRA : Native.FPDFBitmap_BGRx,
                pin.AddrOfPinnedObject(), stride);
            if (bitmap == IntPtr.Zero)
                throw new PdfiumException("The image could not be prepared.");

            try
            {
                if (!Native.FPDFImageObj_SetBitmap(IntPtr.Zero, 0, imageObject, bitmap))
                    throw new PdfiumException("The image could not be embedded.");
            }
            finally
            {
                // Runs whether embedding succeeded or threw; the managed array still owns the
                // pixel memory.
                Native.FPDFBitmap_Destroy(bitmap);
            }
        }
        finally
        {
            // Unpinned only after the bitmap wrapper has been destroyed.
            pin.Free();
        }
    }

    /// <summary>Embeds JPEG bytes as they are, without decoding and re-encoding them.</summary>
    public static unsafe void SetJpeg(IntPtr imageObject, byte[] jpeg)
    {
        var handle = GCHandle.Alloc(jpeg);
        try
        {
            var access = new FPDF_FILEACCESS
            {
                FileLen = (uint)jpeg.Length,
                GetBlock = &GetBlock,
                Param = GCHandle.ToIntPtr(handle)
            };
            // The inline variant copies the bytes, so nothing needs to outlive this call.
            if (!Native.FPDFImageObj_LoadJpegFileInline(IntPtr.Zero, 0, imageObject, ref access))
                throw new PdfiumException("The JPEG image could not be embedded.");
        }
        finally
        {
            handle.Free();
        }
    }

    /// <summary>Feeds a stream's bytes to PDFium without copying the source whole.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(System.Runtime.CompilerServices.CallConvCdecl)])]
    private static unsafe int GetBlock(IntPtr param, uint position, byte* buffer, uint size)
    {
        try
        {
            var source = (byte[])GCHandle.FromIntPtr(param).Target!;
            // Widening to ulong keeps position plus size from overflowing; with a 10-byte array,
            // position 8 and size 4 give 12 > 10, so 0 reports failure.
            if ((ulong)position + size > (uint)source.Length)
                return 0;
            new ReadOnlySpan<byte>(source, (int)position, (int)size)
                .CopyTo(new Span<byte>(buffer, (int)size));
            return 1;
        }
        catch
        {
            // An exception must not cross the unmanaged boundary, so any error becomes 0.
            return 0;
        }
    }

    /// <summary>Whether encoded image bytes are JPEG.</summary>
    public static bool IsJpeg(byte[]? data) =>
        data != null && data.Length > 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF;
}
