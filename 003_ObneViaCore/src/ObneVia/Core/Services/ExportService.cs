/*
 * Renders selected PDF pages to image files, a multipage TIFF, plain text or a minimal Word
 * document, and writes each result through FileHelpers.WriteAllBytesSafely. Every image path
 * renders a page at the requested DPI with annotations, form fields and print flags set, so the
 * output matches printed appearance. The text exports read each page's text from the same
 * PdfiumDocument. For Word, Paragraphs rejoins wrapped lines, Xml makes the text safe for markup,
 * and Add writes the package parts into an in-memory zip.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Security;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Services;
public static class ExportService
{
    public static IReadOnlyList<string> ExportImages(PdfiumDocument document, IReadOnlyList<int> pages,double dpi,ImageExportFormat format,int jpegQuality,string folder,string baseName,IProgress<int>? progress=null,CancellationToken cancellationToken=default)
    {
        Directory.CreateDirectory(folder);
        // Page numbers are zero-padded to the digit count of the highest one-based page, with at
        // least three digits, so names sort in page order: a highest index of 1233 gives width 4
        // and "_0007", and page 7 alone gives "_007". With no pages the loop never runs and an
        // empty list is returned.
        int width=Math.Max(3,(pages.Count==0?1:pages.Max()+1).ToString().Length);var paths=new List<string>();
        for(int i=0;i<pages.Count;i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var image=document.RenderAtDpi(pages[i],dpi,RenderFlags.Annotations|RenderFlags.Forms|RenderFlags.Printing);
            var path=Path.Combine(folder,baseName+"_"+(pages[i]+1).ToString().PadLeft(width,'0')+Imaging.Extension(format));
            // Progress reports the count of finished pages, not a page index.
            FileHelpers.WriteAllBytesSafely(path,Imaging.Encode(image,format,jpegQuality));paths.Add(path);progress?.Report(i+1);
        }
        return paths;
    }
    public static void ExportMultipageTiff(PdfiumDocument document,IReadOnlyList<int> pages,double dpi,string path)
    {
        var encoder=new TiffBitmapEncoder{Compression=TiffCompressOption.Lzw};
        // Every frame stays in memory until Save, and the whole file is built in a MemoryStream
        // before anything is written. There is no progress or cancellation here.
        foreach(var page in pages)encoder.Frames.Add(BitmapFrame.Create(Imaging.Opaque(document.RenderAtDpi(page,dpi,RenderFlags.Annotations|RenderFlags.Forms|RenderFlags.Printing))));
        using MemoryStream stream=new();encoder.Save(stream);FileHelpers.WriteAllBytesSafely(path,stream.ToArray());
    }
    public static string ExtractText(PdfiumDocument document,IReadOnlyList<int>? pages=null,bool pageHeadings=true)
    {
        var builder=new StringBuilder();
        // A null page list means every page in document order. Text line breaks are converted to
        // the platform newline, and a blank line follows each page.
        foreach(var page in pages??Enumerable.Range(0,document.PageCount)){if(pageHeadings)builder.Append("--- Page ").Append(page+1).AppendLine(" ---");builder.AppendLine(document.GetPageText(page).Replace("\r\n",Environment.NewLine));builder.AppendLine();}
        return builder.ToString();
    }
    public static void ExportTextDocx(PdfiumDocument document,string path)
    {
        var body=new StringBuilder();
        for(int page=0;page<document.PageCount;page++)
        {
            // A break paragraph goes between pages only, never before the first one.
            if(page>0)body.Append("<w:p><w:r><w:br w:type=\"page\"/></w:r></w:p>");
            foreach(var text in Paragraphs(document.GetPageText(page))) body.Append("<w:p><w:r><w:t xml:space=\"preserve\">").Append(Xml(text)).Append("</w:t></w:r></w:p>");
        }
        using MemoryStream buffer=new();using(var zip=new ZipArchive(buffer,ZipArchiveMode.Create,true))
        {
            // These three parts (content types, package relationships and the main document) are
            // the minimum a reader needs to open the file.
            Add(zip,"[Content_Types].xml","<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Types xmlns=\"http://schemas.openxmlformats.org/package/2006/content-types\"><Default Extension=\"rels\" ContentType=\"application/vnd.openxmlformats-package.relationships+xml\"/><Default Extension=\"xml\" ContentType=\"application/xml\"/><Override PartName=\"/word/document.xml\" ContentType=\"application/vnd.openxmlformats-officedocument.wordprocessingml.document.main+xml\"/></Types>");
            Add(zip,"_rels/.rels","<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Type=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships/officeDocument\" Target=\"word/document.xml\"/></Relationships>");
            Add(zip,"word/document.xml","<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?><w:document xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:body>"+body+"<w:sectPr/></w:body></w:document>");
        }
        FileHelpers.WriteAllBytesSafely(path,buffer.ToArray());
    }
    private static IEnumerable<string> Paragraphs(string pageText)
    {
        var current=new StringBuilder();
        foreach(var raw in pageText.Replace("\r\n","\n").Split('\n'))
        {
            var line=raw.Trim();if(line.Length==0){if(current.Length>0)yield return current.ToString();current.Clear();continue;}
            // A line joins the open paragraph only when that paragraph does not end in . ! ? : ;
            // and the line starts lowercase. "exam-" then "ple" becomes "example" because the
            // hyphen is removed. "the quick" then "brown" becomes "the quick brown". "Done." then
            // "next" starts a new paragraph.
            if(current.Length>0){var last=current[^1];if(!".!?:;".Contains(last) && char.IsLower(line[0])){current.Append(last=='-'?string.Empty:" ");if(last=='-')current.Length--;}else{yield return current.ToString();current.Clear();}}
            current.Append(line);
        }
        if(current.Length>0)yield return current.ToString();
    }
    /// <summary>
    /// Drops control characters other than tab, CR and LF, plus U+FFFE and U+FFFF, because XML 1.0
    /// forbids them. It then escapes markup characters.
    /// </summary>
    private static string Xml(string text)=>SecurityElement.Escape(new string(text.Where(c=>c is '\t'or'\n'or'\r' || (c>=' ' && c!='\uFFFE' && c!='\uFFFF')).ToArray()))??string.Empty;
    /// <summary>
    /// Disposing the writer flushes and closes the entry stream, and the UTF-8 output has no
    /// byte-order mark.
    /// </summary>
    private static void Add(ZipArchive zip,string name,string content){using var writer=new StreamWriter(zip.CreateEntry(name,CompressionLevel.Optimal).Open(),new UTF8Encoding(false));writer.Write(content);}
}
