using System.Text;
using PdfSharp.Pdf;

namespace ObneVia.Core.Tests;

/// <summary>Small PDFs for the tests, written with PDFsharp: one page per string, one text line per '\n'.</summary>
internal static class TestPdf
{
    public const double Width = 300, Height = 400;

    public static byte[] Make(params string[] pages)
    {
        using var document = new PdfDocument();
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

    /// <summary>Each page's text as PDFium extracts it, trimmed.</summary>
    public static string[] Texts(byte[] pdf)
    {
        using var document = Pdfium.PdfiumDocument.Load(pdf);
        return Enumerable.Range(0, document.PageCount).Select(i => document.GetPageText(i).Trim()).ToArray();
    }
}
