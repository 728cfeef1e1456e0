/*
 * Initializes PDFium once under the shared Sync lock. It also reads strings from PDFium's
 * size-then-fill getters: a call with a null buffer gives the byte count, and a second call fills
 * a buffer of that size, from which trailing NULs are trimmed.
 */
using System.Text;

namespace ObneVia.Core.Pdfium;

public static class PdfiumLibrary
{
    public static readonly object Sync = new();
    /// <summary>
    /// Only read or written while holding Sync.
    /// </summary>
    private static bool _initialized;

    public static void EnsureInitialized()
    {
        lock (Sync)
        {
            if (_initialized) return;
            Native.FPDF_InitLibrary();
            _initialized = true;
        }
    }

    // PDFium's two string conventions. UTF-16 getters include a trailing wchar NUL in the byte count;
    // 8-bit getters include a trailing char NUL.
    internal delegate uint BufferCall(byte[]? buffer, uint length);

    internal static string ReadUtf16(BufferCall call)
    {
        uint byteLength = call(null, 0);
        // Two bytes or fewer hold nothing but the terminator.
        if (byteLength <= 2) return string.Empty;
        var buffer = new byte[(int)byteLength];
        // Min caps the count at the buffer size; 10 bytes give 5 units, and trimming the NUL
        // leaves 4.
        int chars = (int)Math.Min(byteLength, call(buffer, byteLength)) / 2;
        while (chars > 0 && buffer[(chars - 1) * 2] == 0 && buffer[(chars - 1) * 2 + 1] == 0) chars--;
        return Encoding.Unicode.GetString(buffer, 0, chars * 2);
    }

    internal static string ReadBytes(BufferCall call, Encoding? encoding = null)
    {
        uint byteLength = call(null, 0);
        // One byte or fewer is just the terminator.
        if (byteLength <= 1) return string.Empty;
        var buffer = new byte[(int)byteLength];
        int length = (int)Math.Min(byteLength, call(buffer, byteLength));
        while (length > 0 && buffer[length - 1] == 0) length--;
        return (encoding ?? Encoding.UTF8).GetString(buffer, 0, length);
    }
}
