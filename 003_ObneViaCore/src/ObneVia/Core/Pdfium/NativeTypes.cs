using System.Runtime.InteropServices;

namespace ObneVia.Core.Pdfium;

// Field order follows PDFium's public headers (fpdfview.h); the code fills these with named
// initialisers, so the declaration order is what PDFium sees.

/// <summary>A rectangle as PDFium passes it: left, top, right, bottom.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_RECTF
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}

/// <summary>A page size in points.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_SIZEF
{
    public float Width;
    public float Height;
}

/// <summary>A point in page space.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_POINTF
{
    public float X;
    public float Y;
}

/// <summary>The four corners of a markup quad, x and y interleaved.</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_QUADPOINTSF
{
    public float X1;
    public float Y1;
    public float X2;
    public float Y2;
    public float X3;
    public float Y3;
    public float X4;
    public float Y4;
}

/// <summary>A transformation matrix (a b c d e f).</summary>
[StructLayout(LayoutKind.Sequential)]
internal struct FS_MATRIX
{
    /// <summary>
    /// Maps (x, y) to (A·x + C·y + E, B·x + D·y + F); the identity is 1 0 0 1 0 0.
    /// </summary>
    public float A;
    public float B;
    public float C;
    public float D;
    public float E;
    public float F;
}

/// <summary>
/// A block reader PDFium pulls file bytes through: the length, the read callback and its context.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal unsafe struct FPDF_FILEACCESS
{
    /// <summary>
    /// This is 32 bits, so a file of 4 GiB or more cannot be described.
    /// </summary>
    public uint FileLen;
    /// <summary>
    /// PDFium passes Param, the offset, the buffer and the byte count; return non-zero once the
    /// buffer is filled, or zero on failure.
    /// </summary>
    public delegate* unmanaged[Cdecl]<IntPtr, uint, byte*, uint, int> GetBlock;
    public IntPtr Param;
}
