using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

public sealed partial class PdfiumDocument
{
    /// <summary>
    /// width and height are the full page size in pixels. region picks the tile of that page to
    /// draw, so the bitmap is only as large as the tile. The result is frozen so it can be used
    /// from another thread.
    /// </summary>
    public BitmapSource Render(int pageIndex, int width, int height, RenderFlags flags = RenderFlags.Default, Int32Rect? region = null)
    {
        // With no region the tile is the whole page, at width by height pixels.
        var area = region ?? new Int32Rect(0, 0, width, height);
        if (area.Width <= 0 || area.Height <= 0) throw new ArgumentException("Render area is empty.");

        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            // Alpha 0 asks PDFium for a 4-byte BGRx bitmap, which matches the Bgr32 format used
            // below.
            var bitmap = Native.FPDFBitmap_Create(area.Width, area.Height, 0);
            if (bitmap == IntPtr.Zero) throw new OutOfMemoryException($"Could not allocate a {area.Width}x{area.Height} bitmap.");

            try
            {
                // Paint the tile white first; page rendering draws on top of whatever the bitmap
                // already holds.
                Native.FPDFBitmap_FillRect(bitmap, 0, 0, area.Width, area.Height, 0xFFFFFFFF);

                // Only these three wrapper flags map to PDFium render bits; Forms is handled by
                // the separate widget pass below.
                var renderFlags = 0;
                if (flags.HasFlag(RenderFlags.Annotations)) renderFlags |= Native.FPDF_ANNOT;
                if (flags.HasFlag(RenderFlags.Printing)) renderFlags |= Native.FPDF_PRINTING;
                if (flags.HasFlag(RenderFlags.Grayscale)) renderFlags |= Native.FPDF_GRAYSCALE;

                // The page and its form widgets are positioned in page space; shifting that space
                // by the region origin draws just the requested tile.
                Native.FPDF_RenderPageBitmap(bitmap, page, -area.X, -area.Y, width, height, 0, renderFlags);

                // Widgets are drawn by the form module after the page, with the same offset and
                // size so they line up with the page content.
                if (flags.HasFlag(RenderFlags.Forms) && _form != IntPtr.Zero)
                {
                    // Printed output never shows field backgrounds (only the widgets), so the
                    // tint is switched off for the print render and back on afterwards.
                    var skipTint = flags.HasFlag(RenderFlags.Printing) && _fieldHighlight;
                    // The tint is only touched when highlighting is on, and FieldHighlightAlpha is
                    // written back straight after the draw.
                    if (skipTint) Native.FPDF_SetFormFieldHighlightAlpha(_form, 0);
                    Native.FPDF_FFLDraw(_form, bitmap, page, -area.X, -area.Y, width, height, 0, renderFlags);
                    if (skipTint) Native.FPDF_SetFormFieldHighlightAlpha(_form, FieldHighlightAlpha);
                }

                // Rows can be padded, so the copy uses PDFium's stride rather than width * 4.
                var stride = Native.FPDFBitmap_GetStride(bitmap);
                // BitmapSource.Create copies the pixels, so the native bitmap can be destroyed in
                // the finally block.
                var source = BitmapSource.Create(area.Width, area.Height, 96, 96, PixelFormats.Bgr32, null,
                    Native.FPDFBitmap_GetBuffer(bitmap), stride * area.Height, stride);
                source.Freeze();
                return source;
            }
            finally
            {
                // The native bitmap is freed on every path, including when rendering throws.
                Native.FPDFBitmap_Destroy(bitmap);
            }
        }
    }

    /// <summary>Render at the given resolution, sized from the page's unrotated size in points.</summary>
    public BitmapSource RenderAtDpi(int pageIndex, double dpi, RenderFlags flags = RenderFlags.Default)
    {
        var size = GetPageSize(pageIndex);
        // Points are 1/72 inch. Example: a 612 pt wide page at 150 dpi gives 612 * 150 / 72 = 1275
        // px. Each side is at least 1 px.
        var width = Math.Max(1, (int)Math.Round(size.Width * dpi / 72));
        var height = Math.Max(1, (int)Math.Round(size.Height * dpi / 72));
        return Render(pageIndex, width, height, flags);
    }

    /// <summary>A small preview with a bounded longest edge, preserving the page's own shape.</summary>
    public BitmapSource RenderThumbnail(int pageIndex, int maxEdge, RenderFlags flags = RenderFlags.Default)
    {
        var size = GetPageSize(pageIndex);
        // The longest side maps to maxEdge, and the floor of 1 avoids dividing by zero. Example:
        // 612x792 with maxEdge 200 gives scale 0.2525, so the thumbnail is 155x200.
        var scale = maxEdge / Math.Max(Math.Max(size.Width, size.Height), 1);
        return Render(pageIndex, Math.Max(1, (int)Math.Round(size.Width * scale)), Math.Max(1, (int)Math.Round(size.Height * scale)), flags);
    }

    /// <summary>
    /// The document as PDF bytes. With <paramref name="removeSecurity"/> the copy is written without
    /// encryption (needs full access); otherwise an encrypted document keeps its encryption.
    /// </summary>
    public unsafe byte[] Save(bool removeSecurity)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // Commit the field being edited so its text is part of the saved bytes.
            CommitFormFocus();
            using var output = new MemoryStream();
            // The GCHandle lets the native callback find the stream. It is freed in finally, and
            // only after PDFium has stopped calling back.
            var handle = GCHandle.Alloc(output);
            try
            {
                // FPDF_FILEWRITE: version, the write callback, then the context WriteBlock reads.
                var block = stackalloc IntPtr[3];
                block[0] = 1;
                block[1] = (IntPtr)(delegate* unmanaged[Cdecl]<IntPtr, IntPtr, uint, int>)&WriteBlock;
                block[2] = GCHandle.ToIntPtr(handle);
                // Without removeSecurity, the file is still written as a full rewrite rather than
                // appended as an incremental update.
                var flags = removeSecurity ? Native.FPDF_REMOVE_SECURITY : Native.FPDF_NO_INCREMENTAL;
                if (!Native.FPDF_SaveAsCopy(_doc, (IntPtr)block, flags))
                    throw new PdfiumException("The document could not be saved.");
            }
            finally
            {
                handle.Free();
            }
            // The stream is read after the save call returns; it is disposed when the method
            // exits.
            return output.ToArray();
        }
    }

    /// <summary>
    /// Write callback for saving: appends each block PDFium writes to the memory stream whose
    /// handle is stored after the callback in the write structure.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int WriteBlock(IntPtr self, IntPtr data, uint size)
    {
        // Exceptions must not cross back into native code. Returning 0 tells PDFium the write
        // failed, which makes FPDF_SaveAsCopy return false.
        try
        {
            var handle = Marshal.ReadIntPtr(self, 2 * IntPtr.Size);   // context is field 3, after the version and callback slots
            var target = GCHandle.FromIntPtr(handle).Target;
            ((MemoryStream)target!).Write(new ReadOnlySpan<byte>((void*)data, checked((int)size)));
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    // ---- outline ----

    public IReadOnlyList<BookmarkItem> GetBookmarks()
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // Real catalogs occasionally contain a child that is also its own ancestor;
            // the seen-set and the total cap stop such loops from running forever.
            var seen = new HashSet<IntPtr>();
            var total = 0;
            // A zero parent handle asks for the first top-level bookmark.
            return ReadBookmarks(Native.FPDFBookmark_GetFirstChild(_doc, IntPtr.Zero), 0, seen, ref total);
        }
    }

    private List<BookmarkItem> ReadBookmarks(IntPtr first, int depth, HashSet<IntPtr> seen, ref int total)
    {
        var items = new List<BookmarkItem>();
        // Depth is capped at 64. The total count is shared by reference across every recursion
        // level and capped at 20000.
        for (var current = first; current != IntPtr.Zero && depth < 64 && total < 20000; current = Native.FPDFBookmark_GetNextSibling(_doc, current))
        {
            // A handle already seen means the sibling chain loops; stop this level instead of
            // repeating it.
            if (!seen.Add(current)) break;
            total++;
            var title = PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFBookmark_GetTitle(current, buf, len));
            var (page, top, uri) = ResolveDestination(Native.FPDFBookmark_GetDest(_doc, current), Native.FPDFBookmark_GetAction(current));
            // A positive count marks an outline item that is shown expanded.
            var item = new BookmarkItem { Title = title, PageIndex = page, Top = top, Uri = uri, IsOpen = Native.FPDFBookmark_GetCount(current) > 0 };
            item.Children.AddRange(ReadBookmarks(Native.FPDFBookmark_GetFirstChild(_doc, current), depth + 1, seen, ref total));
            items.Add(item);
        }
        return items;
    }

    /// <summary>
    /// Page is -1 when there is no in-document target. Uri is only set for URI actions, and Top
    /// only when the destination gives a vertical position.
    /// </summary>
    private (int Page, double? Top, string? Uri) ResolveDestination(IntPtr dest, IntPtr action)
    {
        // An explicit destination takes precedence; the action is only consulted when there is
        // none.
        if (dest == IntPtr.Zero && action != IntPtr.Zero)
        {
            switch (Native.FPDFAction_GetType(action))
            {
                case Native.PDFACTION_GOTO:
                    dest = Native.FPDFAction_GetDest(_doc, action);
                    break;
                case Native.PDFACTION_URI:
                {
                    // The URI path is read as ASCII bytes, not UTF-16.
                    var address = PdfiumLibrary.ReadBytes((b, l) => Native.FPDFAction_GetURIPath(_doc, action, b, l), Encoding.ASCII);
                    return (-1, null, address);
                }
            }
        }
        if (dest == IntPtr.Zero) return (-1, null, null);
        var page = Native.FPDFDest_GetDestPageIndex(_doc, dest);
        double? top = Native.FPDFDest_GetLocationInPage(dest, out _, out var hasTop, out _, out var x, out var y, out var zoom) && hasTop ? y : null;
        return (page, top, null);
    }

    // ---- links ----

    /// <summary>Link under a display point, already resolved to its destination page.</summary>
    public PdfLinkTarget? GetLinkAt(int pageIndex, double x, double y)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var link = Native.FPDFLink_GetLinkAtPoint(page, x, y);
            return link == IntPtr.Zero ? null : DescribeLink(link);
        }
    }

    // ---- attachments ----

    public IReadOnlyList<PdfAttachmentInfo> GetAttachments()
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            var count = Native.FPDFDoc_GetAttachmentCount(_doc);
            var list = new List<PdfAttachmentInfo>();
            for (var i = 0; i < count; i++)
            {
                var att = Native.FPDFDoc_GetAttachment(_doc, i);
                // Skipped entries keep their index i, so Index still matches GetAttachmentData and
                // DeleteAttachment.
                if (att == IntPtr.Zero) continue;
                var name = PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFAttachment_GetName(att, buf, len));
                // A null buffer only queries the size.
                Native.FPDFAttachment_GetFile(att, null, 0, out var size);
                list.Add(new PdfAttachmentInfo(i, name, size));
            }
            return list;
        }
    }

    public byte[] GetAttachmentData(int index)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            var att = Native.FPDFDoc_GetAttachment(_doc, index);
            if (att == IntPtr.Zero) throw new PdfiumException("That attachment does not exist.");
            // If the size query fails, the caller gets an empty array rather than an exception.
            if (!Native.FPDFAttachment_GetFile(att, null, 0, out var size)) return Array.Empty<byte>();
            var buffer = new byte[size];
            Native.FPDFAttachment_GetFile(att, buffer, size, out _);
            return buffer;
        }
    }

    public void AddAttachment(string name, byte[] data)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            var att = Native.FPDFDoc_AddAttachment(_doc, name);
            if (att == IntPtr.Zero) throw new PdfiumException($"Could not attach \"{name}\" - a file with that name may already be attached.");
            if (!Native.FPDFAttachment_SetFile(att, _doc, data, (uint)data.Length))
                throw new PdfiumException($"Could not store the contents of \"{name}\".");
            Revision++;
        }
    }

    public void DeleteAttachment(int index)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            if (!Native.FPDFDoc_DeleteAttachment(_doc, index)) throw new PdfiumException("The attachment could not be removed.");
            Revision++;
        }
    }

    // ---- digital signatures ----

    public IReadOnlyList<PdfSignatureInfo> GetSignatures()
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // Index i is the signature slot number, kept even when unsigned slots are skipped.
            var count = Native.FPDF_GetSignatureCount(_doc);
            var list = new List<PdfSignatureInfo>();
            for (var i = 0; i < count; i++)
            {
                var sig = Native.FPDF_GetSignatureObject(_doc, i);
                // A signature field that is not signed yet has no contents.
                if (sig == IntPtr.Zero || Native.FPDFSignatureObj_GetContents(sig, null, 0) == 0) continue;
                var reason = PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFSignatureObj_GetReason(sig, buf, len));
                var timeText = PdfiumLibrary.ReadBytes((buf, len) => Native.FPDFSignatureObj_GetTime(sig, buf, len), Encoding.ASCII);
                var subFilter = PdfiumLibrary.ReadBytes((buf, len) => Native.FPDFSignatureObj_GetSubFilter(sig, buf, len), Encoding.ASCII);
                list.Add(new PdfSignatureInfo(i, reason, PdfDate.Parse(timeText), subFilter));
            }
            return list;
        }
    }

    /// <summary>
    /// The signatures with their raw contents and byte ranges, for verification.
    /// </summary>
    public IReadOnlyList<PdfSignatureData> GetSignatureData()
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            var count = Native.FPDF_GetSignatureCount(_doc);
            var list = new List<PdfSignatureData>();
            for (var i = 0; i < count; i++)
            {
                var sig = Native.FPDF_GetSignatureObject(_doc, i);
                if (sig == IntPtr.Zero) continue;
                // A zero contents length marks an unsigned field and is skipped, the same rule
                // GetSignatures uses.
                var contents = new byte[Native.FPDFSignatureObj_GetContents(sig, null, 0)];
                if (contents.Length == 0) continue;
                Native.FPDFSignatureObj_GetContents(sig, contents, (uint)contents.Length);
                // The byte range is read as a list of integers; a signature without one gets an
                // empty array.
                var range = new int[Native.FPDFSignatureObj_GetByteRange(sig, null, 0)];
                if (range.Length > 0) Native.FPDFSignatureObj_GetByteRange(sig, range, (uint)range.Length);
                var reason = PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFSignatureObj_GetReason(sig, buf, len));
                var timeText = PdfiumLibrary.ReadBytes((buf, len) => Native.FPDFSignatureObj_GetTime(sig, buf, len), Encoding.ASCII);
                var subFilter = PdfiumLibrary.ReadBytes((buf, len) => Native.FPDFSignatureObj_GetSubFilter(sig, buf, len), Encoding.ASCII);
                list.Add(new PdfSignatureData(i, contents, range, reason, PdfDate.Parse(timeText), subFilter));
            }
            return list;
        }
    }
}
