/*
 * Lists a page's hyperlinks through PDFium's link enumeration, keeping only links that lead to a
 * page of this document or to a URI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace ObneVia.Core.Pdfium;

public sealed partial class PdfiumDocument
{
    public IReadOnlyList<PdfLinkTarget> GetLinks(int pageIndex)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var links = new List<PdfLinkTarget>();
            var start = 0;
            // Capped so a malformed page cannot enumerate forever.
            while (links.Count < 5000 && Native.FPDFLink_Enumerate(page, ref start, out var link))
            {
                var target = DescribeLink(link);
                if (target is not null) links.Add(target);
            }
            return links;
        }
    }

    /// <summary>Link rectangle plus the page it jumps to or the address it points at.</summary>
    private PdfLinkTarget? DescribeLink(IntPtr link)
    {
        var rect = Native.FPDFLink_GetAnnotRect(link, out var r) ? PdfRect.FromNative(r) : default;
        // ResolveDestination is given both the link's destination and its action. A negative
        // target page with no URI leaves nothing usable, so the link is dropped.
        var (targetPage, top, uri) = ResolveDestination(Native.FPDFLink_GetDest(_doc, link), Native.FPDFLink_GetAction(link));
        return targetPage < 0 && uri is null ? null : new PdfLinkTarget(rect, targetPage, top, uri);
    }
}
