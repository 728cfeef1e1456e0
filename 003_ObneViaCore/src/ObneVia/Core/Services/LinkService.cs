using ObneVia.Core.Pdfium;
using PdfSharp.Pdf;

namespace ObneVia.Core.Services;

/// <summary>
/// Adds clickable link annotations. Links are not attached to existing page content; they
/// are <c>/Link</c> annotation dictionaries appended to the page's <c>/Annots</c> array.
/// </summary>
public static class LinkService
{
    /// <param name="rect">The link's area, in PDF page coordinates.</param>
    /// <param name="uri">Web address — mutually exclusive with <paramref name="targetPageIndex"/>.</param>
    /// <param name="targetPageIndex">Page to jump to; ignored when <paramref name="uri"/> is given.</param>
    public static byte[] AddLink(byte[] pdf, int pageIndex, PdfRect rect,
        string? uri, int? targetPageIndex)
    {
        // A whitespace-only address counts as no address; with no target page as well there is
        // nothing to link to.
        if (string.IsNullOrWhiteSpace(uri) && targetPageIndex == null)
            throw new ArgumentException("A link needs a web address or a page to go to.");

        using var document = PdfSharpIO.OpenForEdit(pdf);
        if (pageIndex < 0 || pageIndex >= document.PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var page = document.Pages[pageIndex];

        var r = rect.Normalize();   // PDF rectangle: [left bottom right top]

        var annot = new PdfDictionary(document);
        // The annotation must be an indirect object, because /Annots below stores its reference
        // rather than the dictionary itself.
        document.Internals.AddObject(annot);
        annot.Elements.SetName("/Type", "/Annot");
        annot.Elements.SetName("/Subtype", "/Link");
        annot.Elements["/Rect"] = new PdfArray(document,
            new PdfReal(r.Left), new PdfReal(r.Bottom), new PdfReal(r.Right), new PdfReal(r.Top));
        // No visible border. /F 4 is the Print flag.
        annot.Elements["/Border"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfInteger(0));
        annot.Elements.SetInteger("/F", Native.FPDF_ANNOT_FLAG_PRINT);

        // When both are given the web address wins and the target page is never read.
        if (!string.IsNullOrWhiteSpace(uri))
        {
            var action = new PdfDictionary(document);
            action.Elements.SetName("/S", "/URI");
            action.Elements.SetString("/URI", uri.Trim());
            annot.Elements["/A"] = action;
        }
        else
        {
            // A target page out of range is clamped rather than rejected: page 10 in a four-page
            // document jumps to the last page (index 3).
            var target = document.Pages[Math.Clamp(targetPageIndex!.Value, 0, document.PageCount - 1)];
            // [page /Fit] — fit the whole target page in the window.
            annot.Elements["/Dest"] = new PdfArray(document, target.Reference, new PdfName("/Fit"));
        }

        var annots = page.Elements.GetArray("/Annots");
        // A page with no links or other annotations yet has no /Annots array, so one is created
        // and attached.
        if (annots == null)
        {
            annots = new PdfArray(document);
            page.Elements["/Annots"] = annots;
        }
        annots.Elements.Add(annot.Reference);

        return PdfSharpIO.Save(document);
    }
}
