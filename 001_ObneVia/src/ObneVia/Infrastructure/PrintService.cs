/*
 * Shows a print dialog limited to the document's pages and turns the user's choice into zero-based
 * page indices. It then hands them to a paginator that WPF printing calls page by page. For each
 * page, the paginator renders a bitmap at a fixed resolution and centres it on the printable area.
 * The bitmap is turned a quarter turn when its orientation differs from the paper's, and it is
 * shrunk to fit but never enlarged.
 */
using System.Windows;
using System.Windows.Controls;
using ObneVia.Core.Pdfium;

namespace ObneVia.Infrastructure;

/// <summary>Asks for printer, pages and paper handling, then sends the pages to windows printing.</summary>
public static class PrintService
{
    public static bool Print(Window owner, PdfiumDocument document, string jobName, int currentPage)
    {
        var pageCount = document.PageCount;
        var dialog = new PrintDialog
        {
            UserPageRangeEnabled = true,
            CurrentPageEnabled = true,
            MinPage = 1,
            MaxPage = (uint)pageCount,
            PageRange = new PageRange(1, pageCount)
        };
        if (dialog.ShowDialog() != true)
        {
            return false;
        }

        // The dialog's range is one-based, so it is clamped to 1..pageCount and shifted down by
        // one. With 10 pages, 8–15 gives indices 7, 8, 9, while 12–15 gives a count of max(0,
        // 10−12+1) = 0.
        var pageIndices = dialog.PageRangeSelection switch
        {
            PageRangeSelection.CurrentPage => [Math.Clamp(currentPage, 0, pageCount - 1)],
            PageRangeSelection.UserPages => Enumerable
                .Range(Math.Max(dialog.PageRange.PageFrom, 1) - 1,
                       Math.Max(0, Math.Min(dialog.PageRange.PageTo, pageCount) - Math.Max(dialog.PageRange.PageFrom, 1) + 1))
                .ToList(),
            _ => Enumerable.Range(0, pageCount).ToList(),
        };
        // An empty selection reports false, the same as a cancel, and nothing is printed.
        if (pageIndices.Count == 0)
        {
            return false;
        }

        var pageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
        // A missing print ticket counts as colour.
        var grayScale = dialog.PrintTicket?.OutputColor is System.Printing.OutputColor.Grayscale or System.Printing.OutputColor.Monochrome;
        var cursor = owner.Cursor;
        owner.Cursor = System.Windows.Input.Cursors.Wait;
        try
        {
            dialog.PrintDocument(new PdfPaginator(document, pageIndices, pageSize, grayScale), jobName);
        }
        finally
        {
            // Restored in finally, so a failed print still clears the wait cursor.
            owner.Cursor = cursor;
        }
        return true;
    }

    private sealed class PdfPaginator(PdfiumDocument document, IReadOnlyList<int> pages, Size pageSize, bool grayScale)
        : System.Windows.Documents.DocumentPaginator
    {
        /// <summary>300 dpi is the common print resolution at paper size; the driver scales the result down to the page as needed.</summary>
        private const double Dpi = 300;

        public override bool IsPageCountValid => true;
        public override int PageCount => pages.Count;
        public override Size PageSize { get; set; } = pageSize;
        public override System.Windows.Documents.IDocumentPaginatorSource? Source => null;

        public override System.Windows.Documents.DocumentPage GetPage(int pageNumber)
        {
            var page = pages[pageNumber];
            var pdfSize = document.GetPageSize(page);
            // PDF sizes are in points (72 per inch) and WPF sizes in 96 per inch, so a 612×792
            // page becomes 816×1056.
            var dipSize = new Size(pdfSize.Width * 96 / 72, pdfSize.Height * 96 / 72);
            var rotate = dipSize.Width > dipSize.Height != PageSize.Width > PageSize.Height;
            var imageSize = rotate ? new Size(dipSize.Height, dipSize.Width) : dipSize;
            // Capped at 1, so pages only shrink. An 816×1056 page on a 793×1122 area scales by
            // 793/816 ≈ 0.97.
            var scale = Math.Min(1, Math.Min(PageSize.Width / imageSize.Width, PageSize.Height / imageSize.Height));
            imageSize = new Size(imageSize.Width * scale, imageSize.Height * scale);

            var flags = RenderFlags.Annotations | RenderFlags.Forms | RenderFlags.Printing | (grayScale ? RenderFlags.Grayscale : 0);
            var image = document.RenderAtDpi(page, Dpi, flags);
            var visual = new System.Windows.Media.DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                var left = (PageSize.Width - imageSize.Width) / 2;
                var top = (PageSize.Height - imageSize.Height) / 2;
                if (rotate)
                {
                    // After the 90° turn, the image drawn at the origin extends leftward by its
                    // width, so translating by left plus width lands it at the centred spot. Both
                    // pushes are popped in reverse order.
                    context.PushTransform(new System.Windows.Media.TranslateTransform(left + imageSize.Width, top));
                    context.PushTransform(new System.Windows.Media.RotateTransform(90));
                    context.DrawImage(image, new Rect(0, 0, imageSize.Height, imageSize.Width));
                    context.Pop();
                    context.Pop();
                }
                else
                {
                    context.DrawImage(image, new Rect(left, top, imageSize.Width, imageSize.Height));
                }
            }
            // The content and bleed boxes both cover the whole printable area.
            var pageArea = new Rect(PageSize);
            return new System.Windows.Documents.DocumentPage(visual, PageSize, pageArea, pageArea);
        }
    }
}
