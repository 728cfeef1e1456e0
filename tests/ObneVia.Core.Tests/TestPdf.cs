/*
 * Builds the small PDFs the tests run on and reads results back out of them. Make writes raw PDF
 * objects through PDFsharp: one shared Helvetica font, and for each page a 300 by 400 media box
 * and a content stream of text lines. WithAnnotations parses a small subset of PDF dictionary text
 * into annotation objects on the first page. Annotations reads those objects back with PDFsharp,
 * while Texts reads page text through PDFium.
 */
using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace ObneVia.Core.Tests;

/// <summary>Small PDFs for the tests, written with PDFsharp: one page per string, one text line per '\n'.</summary>
internal static class TestPdf
{
    public const double Width = 300, Height = 400;

    public static byte[] Make(params string[] pages)
    {
        using var document = new PdfDocument();
        // One font object is shared by the /F1 resource of every page.
        var font = new PdfDictionary(document);
        font.Elements.SetName("/Type", "/Font");
        font.Elements.SetName("/Subtype", "/Type1");
        font.Elements.SetName("/BaseFont", "/Helvetica");
        font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
        document.Internals.AddObject(font);
        foreach (var text in pages)
        {
            var page = document.AddPage();
            page.Elements["/MediaBox"] = new PdfArray(document, new PdfInteger(0), new PdfInteger(0), new PdfReal(Width), new PdfReal(Height));
            var fonts = new PdfDictionary(document);
            fonts.Elements["/F1"] = font.Reference;
            var resources = new PdfDictionary(document);
            resources.Elements["/Font"] = fonts;
            page.Elements["/Resources"] = resources;
            // Text starts 20 units in and 30 below the top, in 12-point type. The T* after each
            // line moves down by the 14-unit leading set by TL.
            var content = new StringBuilder($"BT /F1 12 Tf 14 TL 20 {Height - 30} Td ");
            foreach (var line in text.Split('\n')) content.Append('(').Append(line).Append(") Tj T* ");
            var stream = new PdfDictionary(document);
            stream.CreateStream(Encoding.ASCII.GetBytes(content.Append("ET").ToString()));
            document.Internals.AddObject(stream);
            page.Elements["/Contents"] = stream.Reference;
        }
        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>Adds annotation dictionaries, written as PDF text, to the first page; "9 0 R" refers to the one after.</summary>
    public static byte[] WithAnnotations(byte[] pdf, params string[] annotations)
    {
        using var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Modify);
        var page = document.Pages[0];
        var annots = new PdfArray(document);
        PdfDictionary? previous = null;
        foreach (var text in annotations)
        {
            var annotation = new PdfDictionary(document);
            document.Internals.AddObject(annotation);
            annotation.Elements.SetName("/Type", "/Annot");
            // Each match is a key followed by an array, a name or the 9 0 R marker; nested arrays
            // end in several closing brackets. The << and >> around the pairs are never matched.
            foreach (var match in Regex.Matches(text, @"/(\w+)(\[[^\]]*\]+|/\w+|\s*9 0 R)").Cast<Match>())
            {
                var key = "/" + match.Groups[1].Value;
                var value = match.Groups[2].Value.Trim();
                // A 9 0 R value gets a placeholder dictionary, which is swapped for a real
                // reference once the next annotation exists.
                if (value.StartsWith('/')) annotation.Elements.SetName(key, value);
                else if (value == "9 0 R") annotation.Elements[key] = new PdfDictionary(document);
                else annotation.Elements[key] = Array(document, value);
            }
            // When the previous annotation still holds a placeholder /Popup, this annotation
            // becomes its popup and points back through /Parent. Once linked, /Popup is a
            // reference, so the pair is not linked again.
            if (previous?.Elements["/Popup"] is PdfDictionary)
            {
                previous.Elements["/Popup"] = annotation.Reference;
                annotation.Elements["/Parent"] = previous.Reference;
            }
            annots.Elements.Add(annotation.Reference!);
            previous = annotation;
        }
        page.Elements["/Annots"] = annots;
        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>The first page's annotation dictionaries.</summary>
    public static List<PdfDictionary> Annotations(byte[] pdf)
    {
        // Import mode only reads, and the list keeps the order of /Annots.
        var document = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var annots = document.Pages[0].Elements.GetArray("/Annots")!;
        return Enumerable.Range(0, annots.Elements.Count).Select(i => annots.Elements.GetDictionary(i)!).ToList();
    }

    private static PdfArray Array(PdfDocument document, string text)
    {
        var array = new PdfArray(document);
        // Strips the outer brackets. Nested arrays are parsed one bracket group at a time, and
        // anything else is read as space-separated numbers stored as reals.
        var inner = text[1..^1].Trim();
        if (inner.StartsWith('['))
            foreach (Match part in Regex.Matches(inner, @"\[[^\]]*\]")) array.Elements.Add(Array(document, part.Value));
        else
            foreach (var number in inner.Split(' ', StringSplitOptions.RemoveEmptyEntries)) array.Elements.Add(new PdfReal(double.Parse(number)));
        return array;
    }

    /// <summary>Each page's text as PDFium extracts it, trimmed.</summary>
    public static string[] Texts(byte[] pdf)
    {
        using var document = Pdfium.PdfiumDocument.Load(pdf);
        return Enumerable.Range(0, document.PageCount).Select(i => document.GetPageText(i).Trim()).ToArray();
    }
}
