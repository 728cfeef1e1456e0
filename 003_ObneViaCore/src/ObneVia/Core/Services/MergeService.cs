using ObneVia.Core.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.AcroForms;
using PdfSharp.Pdf.Advanced;

namespace ObneVia.Core.Services;

/// <summary>One entry in a merge: a document and, optionally, just some of its pages.</summary>
public sealed record MergeInput(
    string DisplayName,
    byte[] Bytes,
    string? Password = null,
    IReadOnlyList<int>? Pages = null);   // null = every page

/// <summary>What to carry across and what marker to add.</summary>
public sealed record MergeOptions
{
    /// <summary>Add a bookmark per input file. On by default.</summary>
    public bool BookmarkEachFile { get; init; } = true;

    /// <summary>Copy each input's own outline across (nested under its file bookmark when
    /// <see cref="BookmarkEachFile"/> is on).</summary>
    public bool KeepBookmarks { get; init; } = true;

    /// <summary>Rebuild the AcroForm field list of the merged document so every form field
    /// is listed at the top level. On by default.</summary>
    public bool KeepFormFields { get; init; } = true;
}

/// <summary>
/// Combines several PDFs into one, in the order given, preserving each file's outline.
///
/// Pages are merged inside a native PDFium document; only the finished bytes are handed to
/// PdfSharp for the bookmark tree and the form field list.
/// </summary>
public static class MergeService
{
    /// <returns>Bytes of the combined document.</returns>
    public static byte[] Merge(IReadOnlyList<MergeInput> inputs, MergeOptions? options = null)
    {
        options ??= new MergeOptions();
        if (inputs.Count == 0) throw new ArgumentException("Choose at least one document to combine.");

        var topOutline = new List<OutlineNode>();

        byte[] merged;
        using (var combined = PdfiumDocument.CreateNew())
        {
            foreach (var input in inputs)
            {
                using var source = PdfiumDocument.Load(input.Bytes, input.Password);
                // Indices outside the source are dropped without error, and duplicates are kept,
                // so a page listed twice is imported twice.
                var pages = input.Pages switch
                {
                    { } list => list.Where(p => p >= 0 && p < source.PageCount).ToList(),
                    _ => Enumerable.Range(0, source.PageCount).ToList(),
                };
                // An input with no usable pages adds neither pages nor a file bookmark.
                if (pages.Count == 0) continue;

                // Pages are appended, so this input's first page lands at the current page count.
                int firstNew = combined.PageCount;
                combined.ImportPages(source, pages, firstNew);

                var newIndex = new Dictionary<int, int>();
                // TryAdd keeps the first copy of a repeated page for bookmarks: Pages [2, 0, 2] at
                // firstNew 5 map 2→5 and 0→6.
                for (int i = 0; i < pages.Count; i++) newIndex.TryAdd(pages[i], firstNew + i);

                var subtree = options.KeepBookmarks ? Remap(source.GetBookmarks(), newIndex) : new List<OutlineNode>();
                if (options.BookmarkEachFile)
                {
                    // The file bookmark points at this input's first imported page and starts
                    // collapsed.
                    var fileNode = new OutlineNode { Title = input.DisplayName, PageIndex = firstNew, IsOpen = false };
                    fileNode.Children.AddRange(subtree);
                    topOutline.Add(fileNode);
                }
                else
                    topOutline.AddRange(subtree);
            }

            // Every input was skipped, and a document with no pages is not produced.
            if (combined.PageCount == 0) throw new InvalidOperationException("None of the chosen pages exist.");

            merged = combined.Save(false);
        }

        // Bookmarks and form fields are written by PdfSharp on the saved bytes, once the native
        // document has been released.
        if (topOutline.Count > 0) merged = BookmarkService.Replace(merged, topOutline);
        if (options.KeepFormFields) merged = RebuildFieldTree(merged);
        return merged;
    }

    /// <summary>
    /// Rebuild the document's AcroForm <c>/Fields</c> array from the widgets on its pages.
    ///
    /// Every widget annotation is followed up its <c>/Parent</c> chain to its top-most field,
    /// and each such field is listed once, in page and array order. Clashing top-level names
    /// get a numeric suffix. An <c>/AcroForm</c> dictionary is created when missing, and a
    /// default appearance and Helvetica resource are added when absent. A document without
    /// widgets is returned unchanged.
    /// </summary>
    public static byte[] RebuildFieldTree(byte[] pdf)
    {
        using var document = PdfSharpIO.OpenForEdit(pdf);

        // Widgets, in page and array order, climbed to their top-most field.
        var fields = new List<PdfDictionary>();
        // Identity comparison, so one parent field reached from several widgets is listed only
        // once.
        var seen = new HashSet<PdfDictionary>(ReferenceEqualityComparer.Instance);
        foreach (var page in document.Pages)
        {
            var annotations = page.Elements.GetArray("/Annots");
            if (annotations == null) continue;

            for (int i = 0; i < annotations.Elements.Count; i++)
            {
                if (annotations.Elements.GetDictionary(i) is not { } annot) continue;
                if (annot.Elements.GetName("/Subtype") != "/Widget") continue;

                var topField = annot;
                // The depth cap ends the climb on a /Parent chain that loops; a longer chain stops
                // at its 32nd ancestor.
                for (int depth = 0; depth < 32; depth++)
                {
                    if (topField.Elements.GetDictionary("/Parent") is not { } parent) break;
                    topField = parent;
                }
                if (seen.Add(topField)) fields.Add(topField);
            }
        }
        // The original bytes come back untouched, with no re-save.
        if (fields.Count == 0) return pdf;

        var acroForm = document.Internals.Catalog.Elements.GetDictionary("/AcroForm");
        if (acroForm == null)
        {
            acroForm = new PdfDictionary(document);
            document.Internals.AddObject(acroForm);
            document.Internals.Catalog.Elements["/AcroForm"] = acroForm.Reference;
        }

        // Top-level names must be unique: a clashing name gets a numeric suffix.
        var topLevel = new PdfArray(document);
        var used = new HashSet<string>(StringComparer.Ordinal);
        foreach (var field in fields)
        {
            // /Fields holds references, so a field that is not yet an indirect object is
            // registered first.
            if (field.Reference == null) document.Internals.AddObject(field);
            var name = field.Elements.GetString("/T");
            // Unnamed fields are never renamed and reserve no name. Three fields named "A" become
            // "A", "A_2" and "A_3".
            if (!string.IsNullOrEmpty(name) && !used.Add(name))
            {
                int suffix = 2;
                while (!used.Add($"{name}_{suffix}")) suffix++;
                field.Elements.SetString("/T", $"{name}_{suffix}");
            }
            topLevel.Elements.Add(field.Reference!);
        }

        // Any existing /Fields array is replaced outright, not merged.
        acroForm.Elements["/Fields"] = topLevel;
        // /Helv refers to the font entry placed in /DR below.
        if (!acroForm.Elements.ContainsKey("/DA")) acroForm.Elements.SetString("/DA", "/Helv 0 Tf 0 g");

        if (acroForm.Elements.GetDictionary("/DR") == null)
        {
            var font = new PdfDictionary(document);
            font.Elements.SetName("/Type", "/Font");
            font.Elements.SetName("/Subtype", "/Type1");
            font.Elements.SetName("/BaseFont", "/Helvetica");
            font.Elements.SetName("/Encoding", "/WinAnsiEncoding");
            var fonts = new PdfDictionary(document);
            fonts.Elements["/Helv"] = font;
            var resources = new PdfDictionary(document);
            resources.Elements["/Font"] = fonts;
            acroForm.Elements["/DR"] = resources;
        }

        return PdfSharpIO.Save(document);
    }

    private static List<OutlineNode> Remap(IEnumerable<BookmarkItem> items, IReadOnlyDictionary<int, int> newIndex)
    {
        var result = new List<OutlineNode>();
        foreach (var item in items)
        {
            var children = Remap(item.Children, newIndex);
            // Children are remapped first so they survive even when this item's own page was not
            // imported; they move up one level.
            if (newIndex.TryGetValue(item.PageIndex, out var page))
            {
                var node = new OutlineNode { Title = item.Title, PageIndex = page, IsOpen = item.IsOpen };
                node.Children.AddRange(children);
                result.Add(node);
            }
            else
                result.AddRange(children);   // target page was dropped — keep the subtree
        }
        return result;
    }
}
