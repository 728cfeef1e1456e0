/*
 * Event data that pairs a page index with a PdfRect on that page. Both values are fixed at
 * construction.
 */
using System.Windows;
using System.Windows.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;

namespace ObneVia.Views;

public sealed class PageRectEventArgs : EventArgs
{
    public PageRectEventArgs(int pageIndex, PdfRect rect)
    {
        PageIndex = pageIndex; Rect = rect;
    }

    public int PageIndex { get; }
    public PdfRect Rect { get; }
}
