/*
 * Converts bookmark items into a tree of OutlineNode and writes such a tree into a PDF as its
 * outline. Replace opens the bytes for editing, removes the catalog's existing outline entry, adds
 * each top-level node through the recursive Add and returns the saved bytes. Page indexes are
 * checked twice: From raises negatives to 0, and Add clamps them to the document's last page.
 */
using ObneVia.Core.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace ObneVia.Core.Services;

/// <summary>
/// A bookmark with its target page resolved.
/// </summary>
public sealed class OutlineNode
{
    public string Title { get; set; } = string.Empty;
    public int PageIndex { get; set; }
    public bool IsOpen { get; set; } = true;
    public List<OutlineNode> Children { get; } = [];

    /// <summary>
    /// Recurses depth-first and keeps child order; a page index of -3 becomes 0, but no upper bound
    /// is applied here.
    /// </summary>
    public static List<OutlineNode> From(IEnumerable<BookmarkItem> items) =>
        items.Select(item =>
        {
            var node = new OutlineNode
            {
                Title = item.Title,
                PageIndex = Math.Max(item.PageIndex, 0),
                IsOpen = item.IsOpen
            };
            node.Children.AddRange(From(item.Children));
            return node;
        }).ToList();
}

public static class BookmarkService
{
    /// <summary>
    /// Replaces the whole outline tree.
    /// </summary>
    public static byte[] Replace(byte[] pdf, IReadOnlyList<OutlineNode> outline)
    {
        using var document = PdfSharpIO.OpenForEdit(pdf);

        document.Internals.Catalog.Elements.Remove("/Outlines");
        foreach (var node in outline)
        {
            Add(document, document.Outlines, node);
        }

        // Only a non-empty outline makes the document open with the bookmark pane shown; an empty
        // list leaves the page mode as it was.
        if (outline.Count > 0)
        {
            document.PageMode = PdfPageMode.UseOutlines;
        }

        return PdfSharpIO.Save(document);
    }

    static void Add(PdfDocument document, PdfOutlineCollection parent, OutlineNode node)
    {
        // A document with no pages has no target page, so the node and its whole subtree are
        // skipped without error.
        if (document.PageCount == 0)
        {
            return;
        }

        // An index past the end goes to the last page, e.g. 12 in a 5-page document becomes 4.
        var target = document.Pages[Math.Clamp(node.PageIndex, 0, document.PageCount - 1)];
        var entry = parent.Add(string.IsNullOrWhiteSpace(node.Title) ? "Untitled" : node.Title, target, node.IsOpen);

        foreach (var child in node.Children)
        {
            // Children are added under the entry just created, which reproduces the nesting of the
            // node tree.
            Add(document, entry.Outlines, child);
        }
    }
}
