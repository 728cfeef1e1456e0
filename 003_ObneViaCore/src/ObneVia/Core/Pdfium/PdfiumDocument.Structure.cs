using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Whole-document and whole-page operations: deleting, moving, rotating, creating and resizing
/// pages, page boxes, flattening, N-up imposition and extraction. Everything here rewrites the
/// open document in place; save afterwards to persist it.
/// </summary>
public sealed partial class PdfiumDocument
{
    public void DeletePages(IEnumerable<int> indices)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            CommitFormFocus();
            // Cached handles, text and geometry are keyed by index and become stale once pages
            // shift, so they are all dropped first.
            ReleasePages();
            var count = Native.FPDF_GetPageCount(_doc);
            // Duplicates and out-of-range indices are dropped. Deleting from the highest index
            // down keeps the remaining indices valid.
            foreach (var i in indices.Distinct().Where(i => i >= 0 && i < count).OrderByDescending(i => i))
                Native.FPDFPage_Delete(_doc, i);
            Revision++;
        }
    }

    /// <summary>Move the given pages, in their current order, to <paramref name="destinationIndex"/>.</summary>
    public void MovePages(IReadOnlyList<int> indices, int destinationIndex)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            CommitFormFocus();
            ReleasePages();
            var count = Native.FPDF_GetPageCount(_doc);
            // Keeps the moved block inside the document. Example: moving 3 of 10 pages allows
            // destinations 0..7.
            destinationIndex = Math.Clamp(destinationIndex, 0, count - indices.Count);
            if (!Native.FPDF_MovePages(_doc, indices.ToArray(), (uint)indices.Count, destinationIndex))
                throw new PdfiumException("The pages could not be moved.");
            Revision++;
        }
    }

    /// <summary>Adds <paramref name="quarterTurns"/> to each listed page's rotation.</summary>
    public void RotatePages(IEnumerable<int> indices, int quarterTurns)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            foreach (var i in indices.Distinct())
            {
                var page = GetPageHandle(i);
                var current = Native.FPDFPage_GetRotation(page);
                // The double modulo keeps the result in 0..3 for negative turns. Example: rotation
                // 0 plus -1 gives 3.
                Native.FPDFPage_SetRotation(page, ((current + quarterTurns) % 4 + 4) % 4);
            }
            // The rotated pages' cached geometry is stale, so every cached page is released.
            ReleasePages();
            Revision++;
        }
    }

    public void SetPageRotation(int index, int quarterTurns)
    {
        lock (Sync)
        {
            var page = GetPageHandle(index);
            Native.FPDFPage_SetRotation(page, ((quarterTurns % 4) + 4) % 4);
            ReleasePages();
            Revision++;
        }
    }

    /// <summary>
    /// Insert a blank page of the given size (points) at <paramref name="index"/>,
    /// clamped to the valid insertion range 0..PageCount.
    /// </summary>
    public void InsertBlankPage(int index, double width, double height)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            ReleasePages();
            index = Math.Clamp(index, 0, Native.FPDF_GetPageCount(_doc));
            var page = Native.FPDFPage_New(_doc, index, width, height);
            if (page == IntPtr.Zero) throw new PdfiumException("A blank page could not be created.");
            // Only the handle is closed; the new page stays in the document.
            Native.FPDF_ClosePage(page);
            Revision++;
        }
    }

    /// <summary>
    /// Copy pages from another document into this one at the given position.
    /// <paramref name="indices"/> given in their original order; null copies every page.
    /// </summary>
    public void ImportPages(PdfiumDocument source, IReadOnlyList<int>? indices, int insertAt)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            // Importing from the same document is refused here; DuplicatePages copies from a saved
            // snapshot instead.
            if (ReferenceEquals(source, this)) throw new ArgumentException("Use DuplicatePages to copy pages within a document.", nameof(source));
            CommitFormFocus();
            // Both documents commit pending field edits so the imported pages carry current
            // values.
            source.CommitFormFocus();
            ReleasePages();
            insertAt = Math.Clamp(insertAt, 0, Native.FPDF_GetPageCount(_doc));
            var pages = indices?.ToArray();
            // A null index array with count 0 imports every page of the source.
            if (!Native.FPDF_ImportPagesByIndex(_doc, source._doc, pages, (uint)(pages?.Length ?? 0), insertAt))
                throw new PdfiumException("The pages could not be imported.");
            Revision++;
        }
    }

    /// <summary>
    /// Insert a copy of each listed page right after it. The copies come from a saved snapshot
    /// and are inserted from the highest index down, so the remaining indices stay valid.
    /// </summary>
    public void DuplicatePages(IReadOnlyList<int> indices)
    {
        lock (Sync)
        {
            // Sync is re-entrant for the same thread, so the nested Save and ImportPages calls do
            // not block. Saving with removeSecurity lets the snapshot open without a password.
            using var source = PdfiumDocument.Load(Save(true));
            // Insert from the highest index down so the earlier indices still point at the
            // original pages.
            foreach (var index in indices.Distinct().OrderByDescending(i => i))
                ImportPages(source, new[] { index }, index + 1);
        }
    }

    /// <summary>A new document containing only the given pages, in the given order.</summary>
    public byte[] ExtractPages(IReadOnlyList<int> indices)
    {
        lock (Sync)
        {
            using var target = CreateNew();
            target.ImportPages(this, indices, 0);
            Native.FPDF_CopyViewerPreferences(target._doc, _doc);
            return target.Save(false);
        }
    }

    /// <summary>
    /// Set a page crop box (display rectangle given in PDF points with origin at the bottom-left
    /// of the unrotated page).
    /// </summary>
    public void SetCropBox(int index, PdfRect box)
    {
        lock (Sync)
        {
            var b = box.Normalize();
            var page = GetPageHandle(index);
            Native.FPDFPage_SetCropBox(page, (float)b.Left, (float)b.Bottom, (float)b.Right, (float)b.Top);
            ReleasePages();
            Revision++;
        }
    }

    /// <summary>Scales and offsets the page's existing content to fit the new box.</summary>
    public void ResizePage(int index, double width, double height, bool matchOrientation = true)
    {
        lock (Sync)
        {
            CommitFormFocus();
            var current = GetPageGeometry(index);
            // Swap the target sides when its orientation differs from the current page's.
            if (matchOrientation && (current.Width > current.Height) != (width > height))
                (width, height) = (height, width);

            // A rotated page has its sides swapped in its own space.
            if (current.Rotation % 2 == 1) (width, height) = (height, width);

            var crop = current.CropBox;
            // Fit the crop box inside the new size and centre it. Example: a 612x792 crop to
            // 595x842 gives scale 0.972, offsetX 0 and offsetY 36.
            var scale = Math.Min(width / crop.Width, height / crop.Height);
            // Subtracting the scaled crop origin moves the crop box's corner to 0,0.
            var offsetX = (width - crop.Width * scale) / 2 - crop.Left * scale;
            var offsetY = (height - crop.Height * scale) / 2 - crop.Bottom * scale;

            var page = GetPageHandle(index);
            var matrix = new FS_MATRIX { A = (float)scale, D = (float)scale, E = (float)offsetX, F = (float)offsetY };
            // Keep everything inside the new page rather than spilling into an oversized canvas.
            var clip = new FS_RECTF { Left = 0, Bottom = 0, Right = (float)width, Top = (float)height };

            // Annotations are transformed separately so they stay on the moved content.
            if (Native.FPDFPage_CountObjects(page) > 0 && !Native.FPDFPage_TransFormWithClip(page, ref matrix, ref clip))
                throw new PdfiumException($"Page {index + 1} could not be resized.");
            Native.FPDFPage_TransformAnnots(page, scale, 0, 0, scale, offsetX, offsetY);

            var w = (float)width;
            var h = (float)height;
            // Every page box is reset to the new size at origin 0,0, so no old box keeps clipping
            // the page.
            Native.FPDFPage_SetMediaBox(page, 0, 0, w, h);
            Native.FPDFPage_SetCropBox(page, 0, 0, w, h);
            Native.FPDFPage_SetTrimBox(page, 0, 0, w, h);
            Native.FPDFPage_SetBleedBox(page, 0, 0, w, h);
            Native.FPDFPage_SetArtBox(page, 0, 0, w, h);
            ReleasePages();
            Revision++;
        }
    }

    /// <returns>True when PDFium flattened the page; false when it failed or found nothing to flatten.</returns>
    public bool FlattenPage(int index, bool forPrint = false)
    {
        lock (Sync)
        {
            CommitFormFocus();
            var result = Native.FPDFPage_Flatten(GetPageHandle(index), forPrint ? Native.FLAT_PRINT : Native.FLAT_NORMALDISPLAY);
            // The flattened page is reloaded fresh on next access instead of reusing a handle from
            // before the change.
            ReleasePages();
            Revision++;
            return result == 1; // success
        }
    }

    /// <summary>
    /// Impose this document's pages onto sheets of the given size, <paramref name="across"/> by
    /// <paramref name="down"/> per sheet, and return the result as a new file.
    /// </summary>
    public byte[] CreateNUp(double sheetWidth, double sheetHeight, int across, int down)
    {
        lock (Sync)
        {
            ThrowIfDisposed();
            CommitFormFocus();
            var doc = Native.FPDF_ImportNPagesToOne(_doc, (float)sheetWidth, (float)sheetHeight, (UIntPtr)across, (UIntPtr)down);
            if (doc == IntPtr.Zero) throw new PdfiumException("The N-up document could not be created.");
            // The N-up document was built by PDFium, not loaded from a buffer, so there is no
            // memory to free. It is saved and then closed.
            using var result = new PdfiumDocument(doc, IntPtr.Zero);
            return result.Save(false);
        }
    }
}
