/*
 * Owns one PDFium document handle and the unmanaged copy of its bytes, plus per-page caches of
 * page handles and geometry that the other partials use. Every entry point takes the library-wide
 * Sync lock, so calls on different documents are serialised as well. GetPageHandle loads pages on
 * demand and announces them to the form module. ReleasePages closes them all after structural
 * changes, TrimPageCache closes unneeded ones, and MarkPageChanged drops one page's derived caches
 * and bumps Revision. Dispose tears down in order: commit focus, close pages, close fonts, exit
 * forms, close the document, free the buffer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Wraps a single PDF opened by PDFium. All calls into PDFium go through one shared lock.
/// </summary>
public sealed partial class PdfiumDocument : IDisposable
{
    private IntPtr _doc;
    /// <summary>
    /// Holds the file bytes while the document is open, because PDFium reads from this memory; it
    /// is zero for documents made by CreateNew or the N-up copy.
    /// </summary>
    private IntPtr _buffer;
    private readonly Dictionary<int, IntPtr> _pages = new();
    private readonly Dictionary<int, PageGeometry> _geometry = new();
    private bool _disposed;

    /// <summary>
    /// One lock for the whole library, shared by every document.
    /// </summary>
    private static object Sync => PdfiumLibrary.Sync;

    /// <summary>Bumps each time the content or form state changes, so cached renders can tell.</summary>
    public int Revision { get; private set; }

    private PdfiumDocument(IntPtr doc, IntPtr buffer)
    {
        _doc = doc;
        _buffer = buffer;
        // Forms are set up straight away, so every instance has tried to open a form environment
        // before it is returned.
        InitializeForms();
    }

    public static PdfiumDocument Load(byte[] bytes, string? password = null)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        PdfiumLibrary.EnsureInitialized();

        lock (Sync)
        {
            // At least one byte is allocated, so empty input still has a valid pointer. PDFium
            // then fails on it, and the memory is freed below.
            var mem = Marshal.AllocHGlobal(Math.Max(bytes.Length, 1));
            Marshal.Copy(bytes, 0, mem, bytes.Length);
            // An empty password is passed as null, meaning no password.
            var doc = Native.FPDF_LoadMemDocument64(mem, (UIntPtr)bytes.Length, string.IsNullOrEmpty(password) ? null : password!);

            if (doc != IntPtr.Zero)
                return new PdfiumDocument(doc, mem);

            // The error code is read before the memory is freed or anything else can change it.
            var error = (int)Native.FPDF_GetLastError();
            Marshal.FreeHGlobal(mem);

            // The password exception is told whether a password was supplied, so callers can tell
            // a wrong password from a missing one.
            throw error switch
            {
                Native.FPDF_ERR_FILE => new PdfiumException("The file could not be read."),
                Native.FPDF_ERR_FORMAT => new PdfiumException("The file is not a PDF, or it is too badly damaged to open."),
                Native.FPDF_ERR_PASSWORD => new PdfPasswordException(!string.IsNullOrEmpty(password)),
                Native.FPDF_ERR_SECURITY => new PdfiumException("This document uses a security handler that is not supported."),
                _ => new PdfiumException($"The document could not be opened (PDFium error {error}).")
            };
        }
    }

    public static PdfiumDocument Load(string path, string? password = null) => Load(File.ReadAllBytes(path), password);

    /// <summary>Create an empty document with no backing memory.</summary>
    public static PdfiumDocument CreateNew()
    {
        PdfiumLibrary.EnsureInitialized();
        lock (Sync)
        {
            var doc = Native.FPDF_CreateNewDocument();
            if (doc == IntPtr.Zero) throw new PdfiumException("PDFium could not create a document.");
            return new PdfiumDocument(doc, IntPtr.Zero);
        }
    }

    /// <summary>True if the file opens only with a user password.</summary>
    public static bool RequiresPassword(byte[] bytes)
    {
        try
        {
            // The whole document is opened just to probe it; any failure other than a password
            // error propagates.
            using var doc = Load(bytes, null);
            return false;
        }
        catch (PdfPasswordException)
        {
            return true;
        }
    }

    public void Dispose()
    {
        lock (Sync)
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;

            // Commit any form field still being edited before the form module goes away.
            if (_form != IntPtr.Zero) Native.FORM_ForceToKillFocus(_form);

            ReleasePages();
            // Fonts loaded for text objects are closed before the document they belong to.
            foreach (var font in _loadedFonts.Values) Native.FPDFFont_Close(font);
            _loadedFonts.Clear();
            ShutdownForms();
            Native.FPDF_CloseDocument(_doc);
            _doc = IntPtr.Zero;
            if (_buffer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(_buffer);
                _buffer = IntPtr.Zero;
            }
        }
    }

    private void ThrowIfDisposed() => ObjectDisposedException.ThrowIf(_disposed, this);

    public int PageCount
    {
        get { lock (Sync) { ThrowIfDisposed(); return Native.FPDF_GetPageCount(_doc); } }
    }

    public bool IsEncrypted
    {
        // A revision of -1 means there is no security handler; any revision from 0 up counts as
        // encrypted.
        get { lock (Sync) { ThrowIfDisposed(); return Native.FPDF_GetSecurityHandlerRevision(_doc) >= 0; } }
    }

    public int SecurityRevision
    {
        get { lock (Sync) { ThrowIfDisposed(); return Native.FPDF_GetSecurityHandlerRevision(_doc); } }
    }

    /// <summary>True when opened with full rights (owner password, or an unencrypted file).</summary>
    public bool HasFullAccess
    {
        get
        {
            // Full access means every bit of PdfPermissions.All is set in the document's
            // permissions.
            lock (Sync) { ThrowIfDisposed(); return (Native.FPDF_GetDocPermissions(_doc) & (uint)PdfPermissions.All) == (uint)PdfPermissions.All; }
        }
    }

    public PdfPermissions UserPermissions
    {
        get
        {
            lock (Sync)
            {
                ThrowIfDisposed();
                // An unencrypted file grants every right.
                if (Native.FPDF_GetSecurityHandlerRevision(_doc) < 0) return PdfPermissions.All;
                var raw = (PdfPermissions)(Native.FPDF_GetDocUserPermissions(_doc) & (uint)PdfPermissions.All);
                // Revision 2 handlers have no separate bits for these rights; the older bit grants them.
                if (Native.FPDF_GetSecurityHandlerRevision(_doc) < 3)
                {
                    if (raw.HasFlag(PdfPermissions.Annotate)) raw |= PdfPermissions.FillForms;
                    if (raw.HasFlag(PdfPermissions.Modify)) raw |= PdfPermissions.Assemble;
                    if (raw.HasFlag(PdfPermissions.Print)) raw |= PdfPermissions.PrintHighQuality;
                    if (raw.HasFlag(PdfPermissions.Copy)) raw |= PdfPermissions.Accessibility;
                }
                return raw;
            }
        }
    }

    public PdfDocumentInfo GetInfo()
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // The version arrives as an integer such as 17 and is shown as 1.7; "?" means PDFium
            // could not report it.
            var version = Native.FPDF_GetFileVersion(_doc, out var v) ? $"{v / 10}.{v % 10}" : "?";
            return new PdfDocumentInfo(
                GetMetaText("Title"),
                GetMetaText("Author"),
                GetMetaText("Subject"),
                GetMetaText("Keywords"),
                GetMetaText("Creator"),
                GetMetaText("Producer"),
                PdfDate.Parse(GetMetaText("CreationDate")),
                PdfDate.Parse(GetMetaText("ModDate")),
                Native.FPDF_GetPageCount(_doc),
                version,
                Native.FPDF_GetSecurityHandlerRevision(_doc) >= 0,
                Native.FPDF_GetDocPermissions(_doc),
                Native.FPDF_GetFormType(_doc) != Native.FORMTYPE_NONE,
                GetSignatures().Count);
        }
    }

    public string? GetMetaText(string tag)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            return PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDF_GetMetaText(_doc, tag, buf, len));
        }
    }

    public string? GetPageLabel(int pageIndex)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            return PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDF_GetPageLabel(_doc, pageIndex, buf, len));
        }
    }

    // ---- page handles ----

    internal IntPtr GetPageHandle(int index)
    {
        // The caller must hold the lock. A cached handle is returned without re-checking the
        // range; new loads are checked against the current page count.
        ThrowIfDisposed();
        if (_pages.TryGetValue(index, out var existing)) return existing;

        if (index < 0 || index >= Native.FPDF_GetPageCount(_doc))
            throw new ArgumentOutOfRangeException(nameof(index), $"Page {index + 1} does not exist.");

        var page = Native.FPDF_LoadPage(_doc, index);
        if (page == IntPtr.Zero) throw new PdfiumException($"Page {index + 1} could not be loaded.");

        // The form module needs to be told a page exists before it will paint that page's widgets.
        if (_form != IntPtr.Zero) Native.FORM_OnAfterLoadPage(page, _form);
        // The handle stays cached until ReleasePages or TrimPageCache closes it.
        _pages[index] = page;
        return page;
    }

    internal int IndexOfPage(IntPtr page)
    {
        // Linear search of the cache, so only loaded pages are found; callbacks use it to map a
        // page handle back to its index.
        foreach (var (i, p) in _pages)
            if (p == page) return i;
        return -1;
    }

    internal void ReleasePages()
    {
        // Text pages are closed before the pages they come from, and each page is announced to the
        // form module before it closes. Every cached index becomes stale afterwards, so structural
        // edits call this.
        foreach (var page in _textPages.Values)
            Native.FPDFText_ClosePage(page);
        _textPages.Clear();
        _textLayers.Clear();

        foreach (var page in _pages.Values)
        {
            if (_form != IntPtr.Zero) Native.FORM_OnBeforeClosePage(page, _form);
            Native.FPDF_ClosePage(page);
        }
        _pages.Clear();
        _geometry.Clear();
    }

    /// <summary>
    /// Close cached page handles outside the keep set, leaving the page that holds the focused
    /// form field open. Does nothing while the lock is busy or only a few pages are open.
    /// </summary>
    public void TrimPageCache(ISet<int> keep)
    {
        // TryEnter instead of lock, so trimming is skipped rather than waited for when the lock is
        // busy.
        if (!Monitor.TryEnter(Sync)) return;
        try
        {
            // Nothing is trimmed until more than four pages beyond the keep set are open; for
            // example, with 3 pages kept, trimming starts at 8 cached pages.
            if (_disposed || _pages.Count <= keep.Count + 4) return;

            var focused = -1;
            if (_form != IntPtr.Zero && Native.FORM_GetFocusedAnnot(_form, out var focusedPage, out var focusedAnnot) && focusedAnnot != IntPtr.Zero)
            {
                // Only the focused page's index is needed, so the annotation handle that comes
                // with it is closed at once.
                Native.FPDFPage_CloseAnnot(focusedAnnot);
                focused = focusedPage;
            }

            // ToList copies the entries, so the dictionary can change inside the loop.
            foreach (var (index, handle) in _pages.ToList())
            {
                if (keep.Contains(index) || index == focused) continue;
                InvalidateText(index);
                if (_form != IntPtr.Zero) Native.FORM_OnBeforeClosePage(handle, _form);
                Native.FPDF_ClosePage(handle);
                _pages.Remove(index);
                _geometry.Remove(index);
            }
        }
        finally
        {
            Monitor.Exit(Sync);
        }
    }

    internal void MarkPageChanged(int pageIndex)
    {
        // The page's text and geometry are dropped, but its page handle stays cached.
        InvalidateText(pageIndex);
        _geometry.Remove(pageIndex);
        Revision++;
    }

    /// <summary>
    /// Page size, rotation, boxes and the page-to-display matrix, measured once per page and cached.
    /// </summary>
    public PageGeometry GetPageGeometry(int index)
    {
        lock (Sync)
        {
            if (_geometry.TryGetValue(index, out var cached)) return cached;

            var page = GetPageHandle(index);
            var width = Native.FPDF_GetPageWidthF(page);
            var height = Native.FPDF_GetPageHeightF(page);
            // The rotation is folded into 0..3 even if PDFium reports a negative or larger value.
            var rotation = ((Native.FPDFPage_GetRotation(page) % 4) + 4) % 4;

            var mediaBox = Native.FPDFPage_GetMediaBox(page, out var mediaLeft, out var mediaBottom, out var mediaRight, out var mediaTop)
                ? new PdfRect(mediaLeft, mediaBottom, mediaRight, mediaTop).Normalize()
                : new PdfRect(0, 0, 612, 792);
            var cropBox = Native.FPDFPage_GetCropBox(page, out var cropLeft, out var cropBottom, out var cropRight, out var cropTop)
                ? new PdfRect(cropLeft, cropBottom, cropRight, cropTop).Normalize()
                : mediaBox;

            // Measure PDFium's page-to-device mapping at 64 device pixels per point, from a corner
            // of the page's bounding box and from points 1000 units along each page axis.
            Native.FPDF_GetPageBoundingBox(page, out var bounds);
            // The device size is the page at 64 pixels per point, at least 1 pixel each way; for
            // example, 612 by 792 gives 39168 by 50688.
            var highX = Math.Max(1, (int)Math.Round(width * 64d));
            var highY = Math.Max(1, (int)Math.Round(height * 64d));
            double originX = Math.Min(bounds.Left, bounds.Right);
            double originY = Math.Min(bounds.Bottom, bounds.Top);
            Native.FPDF_PageToDevice(page, 0, 0, highX, highY, 0,
                originX, originY, out var overX0, out var overY0);
            Native.FPDF_PageToDevice(page, 0, 0, highX, highY, 0,
                originX + 1000, originY, out var overX1, out var overY1);
            Native.FPDF_PageToDevice(page, 0, 0, highX, highY, 0,
                originX, originY + 1000, out var overX2, out var overY2);

            // Device coordinates are whole pixels; snapping removes the rounding left in the axes.
            var dPdx = Snap((overX1 - overX0) / 64000.0);
            var dPdy = Snap((overY1 - overY0) / 64000.0);
            var dPux = Snap((overX2 - overX0) / 64000.0);
            var dPuy = Snap((overY2 - overY0) / 64000.0);

            // The translation is the measured origin in display units minus the linear part
            // applied to that origin. The matrix therefore maps any page point, not only points
            // relative to the bounding-box corner.
            var matrix = new System.Windows.Media.Matrix(dPdx, dPdy, dPux, dPuy,
                overX0 / 64.0 - dPdx * originX - dPux * originY,
                overY0 / 64.0 - dPdy * originX - dPuy * originY);

            var geometry = new PageGeometry(index, width, height, rotation, mediaBox, cropBox, matrix);
            _geometry[index] = geometry;
            return geometry;
        }
    }

    /// <summary>
    /// Values within 0.01 of a whole number are rounded; for example, 0.9999 becomes 1 while 0.5
    /// stays 0.5.
    /// </summary>
    private static double Snap(double value) =>
        Math.Abs(value - Math.Round(value)) < 0.01 ? Math.Round(value) : value;

    /// <summary>Unrotated page size in points, without loading the page.</summary>
    public Size GetPageSize(int index)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // Cached geometry is used only when the page is already loaded; other pages are
            // measured by index without loading them. If that fails, 612 by 792 is assumed.
            if (_pages.ContainsKey(index))
            {
                var geometry = GetPageGeometry(index);
                return new Size(geometry.Width, geometry.Height);
            }
            return Native.FPDF_GetPageSizeByIndexF(_doc, index, out var size) ? new Size(size.Width, size.Height) : new Size(612, 792);
        }
    }
}
