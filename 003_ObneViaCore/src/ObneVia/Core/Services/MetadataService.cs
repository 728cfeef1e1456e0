/*
 * Rewrites or clears a PDF's document information fields and removes related catalog and page
 * entries. Write copies the five text fields from a DocumentProperties record, stamps the
 * modification date and drops the XMP stream. Sanitize blanks the same five fields, drops
 * metadata, PieceInfo and page thumbnails, and, depending on its flags, removes open and
 * additional actions, the embedded-files name tree and the JavaScript name tree. Both methods open
 * the bytes through PdfSharpIO.OpenForEdit and return the saved result.
 */
using PdfSharp.Pdf;

namespace ObneVia.Core.Services;

public sealed record DocumentProperties(
    string Title,
    string Author,
    string Subject,
    string Keywords,
    string Creator);

public static class MetadataService
{
    public static byte[] Write(byte[] pdf, DocumentProperties properties)
    {
        using var document = PdfSharpIO.OpenForEdit(pdf);
        var info = document.Info;

        info.Title = properties.Title;
        info.Author = properties.Author;
        info.Subject = properties.Subject;
        info.Keywords = properties.Keywords;
        info.Creator = properties.Creator;
        // DateTime.Now uses the local clock of the machine doing the write.
        info.ModificationDate = DateTime.Now;

        // An XMP stream carrying old values would otherwise win in readers that honor it.
        document.Internals.Catalog.Elements.Remove("/Metadata");

        return PdfSharpIO.Save(document);
    }

    /// <summary>
    /// Clears document metadata and optionally removes embedded attachments and scripts, while
    /// leaving the page content untouched.
    /// </summary>
    public static byte[] Sanitize(byte[] pdf, bool removeAttachments = true, bool removeJavaScript = true)
    {
        using var document = PdfSharpIO.OpenForEdit(pdf);

        var info = document.Info;
        // The chained assignment sets all five fields to empty strings; the creation and
        // modification dates are not changed here.
        info.Title = info.Author = info.Subject = info.Keywords = info.Creator = string.Empty;

        var catalog = document.Internals.Catalog;
        catalog.Elements.Remove("/Metadata");
        catalog.Elements.Remove("/PieceInfo");

        // The open action is removed whether or not it runs script, so a plain initial-view
        // destination stored there is lost as well.
        if (removeJavaScript)
        {
            catalog.Elements.Remove("/OpenAction");
            catalog.Elements.Remove("/AA");
            foreach (var page in document.Pages)
            {
                page.Elements.Remove("/AA");
            }
        }

        // When the catalog has no /Names dictionary, this block is skipped and neither flag has
        // anything to remove.
        if (catalog.Elements.GetDictionary("/Names") is { } names)
        {
            if (removeAttachments)
            {
                names.Elements.Remove("/EmbeddedFiles");
            }

            if (removeJavaScript)
            {
                names.Elements.Remove("/JavaScript");
            }
        }

        // This runs regardless of both flags.
        foreach (var page in document.Pages)
        {
            page.Elements.Remove("/PieceInfo");
            page.Elements.Remove("/Thumb");
        }

        return PdfSharpIO.Save(document);
    }
}
