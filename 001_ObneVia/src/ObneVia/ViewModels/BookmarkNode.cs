/*
 * Holds one bookmark of a document outline as a bindable tree node. From builds nodes recursively
 * from BookmarkItem records, and ToOutline walks the node tree back into OutlineNode objects.
 */
using System.Collections.ObjectModel;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;

namespace ObneVia.ViewModels;

public sealed class BookmarkNode : ObservableObject
{
    private string _title = string.Empty;
    private bool _isExpanded;
    private bool _isSelected;

    public ObservableCollection<BookmarkNode> Children { get; } = [];
    public string Title { get => _title; set => Set(ref _title, value); }
    public int PageIndex { get; set; }
    public double? Top { get; set; }
    public bool IsExpanded { get => _isExpanded; set => Set(ref _isExpanded, value); }
    public bool IsSelected { get => _isSelected; set => Set(ref _isSelected, value); }
    public string PageLabel => $"p. {PageIndex + 1}";
    public override string ToString() => Title;

    public static ObservableCollection<BookmarkNode> From(IEnumerable<BookmarkItem> items) =>
        new(items.Select(item =>
        {
            // Negative page indexes are clamped to 0, so an item with index -1 shows as "p. 1".
            var node = new BookmarkNode { Title = item.Title, PageIndex = Math.Max(item.PageIndex, 0), Top = item.Top, IsExpanded = item.IsOpen };
            foreach (var child in From(item.Children)) node.Children.Add(child);
            return node;
        }));

    public OutlineNode ToOutline()
    {
        // Top is not copied here; only the title, the page and the expanded state reach the
        // outline node.
        var node = new OutlineNode { Title = Title, PageIndex = PageIndex, IsOpen = IsExpanded };
        node.Children.AddRange(Children.Select(child => child.ToOutline()));
        return node;
    }
}
