using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;

namespace ObneVia;

/// <summary>The side panel, the page lists and the tool options bar.</summary>
public partial class MainWindow
{
    /// <summary>Binds the bookmark tree and selects the panel last shown.</summary>
    private void InitializePanels()
    {
        BookmarkTree.ItemsSource = _bookmarks;
        PanelTabs.SelectedItem = PanelTab(_panel);
        PanelTabs.SelectionChanged += PanelTabs_SelectionChanged;
        RefreshPanels(content: true, comments: false, thumbnails: false);
    }

    private TabItem PanelTab(string panel) => PanelTabs.Items.OfType<TabItem>().First(tab => (string)tab.Tag == panel);

    /// <summary>Opens the side panel at one of its panels: Pages, Bookmarks, Comments, Search, Attachments or Signatures.</summary>
    private void ShowPanel(string panel)
    {
        PanelTabs.SelectedItem = PanelTab(panel);
        _panel = panel;
        SetPanelVisible(true);
        // A tab builds its content on the next layout; callers focus what is in it right away.
        PanelTabs.UpdateLayout();
    }

    private void PanelTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The lists inside the panels raise the same event; only the panel choice counts here.
        if (!ReferenceEquals(e.OriginalSource, PanelTabs) || PanelTabs.SelectedItem is not TabItem { Tag: string panel }) return;
        _panel = panel;
        RefreshPanel(panel);
    }

    /// <summary>Shows or hides the side panel, keeping its width for when it comes back.</summary>
    private void SetPanelVisible(bool visible)
    {
        if (SidePanel.Visibility == Visibility.Visible && PanelColumn.Width.Value > 40) _panelWidth = PanelColumn.Width.Value;
        SidePanel.Visibility = PanelSplitter.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        PanelColumn.Width = new GridLength(visible ? _panelWidth : 0);
        App.Settings.ShowNavigationPanel = visible;
        if (visible) RefreshPanel(_panel);
    }

    /// <summary>
    /// Brings the panels up to date after a change: <paramref name="content"/> for everything the
    /// document holds, <paramref name="comments"/> for the comment list, <paramref name="thumbnails"/>
    /// for the page list (the tab rebuilds its thumbnails itself; the current page is selected again,
    /// also after a content change, which may have rebuilt them).
    /// A panel that is not showing is only marked, and loaded when it is shown.
    /// </summary>
    private void RefreshPanels(bool content, bool comments, bool thumbnails)
    {
        // Page changes move what the other panels point at, so they are reloaded too.
        if (content || thumbnails) _stalePanels.UnionWith(["Bookmarks", "Comments", "Attachments", "Signatures"]);
        if (comments) _stalePanels.Add("Comments");
        if (SidePanel.Visibility == Visibility.Visible) RefreshPanel(_panel);
        if (content || thumbnails) SyncThumbnailSelection();
    }

    private void RefreshPanel(string panel)
    {
        if (!_stalePanels.Remove(panel)) return;
        switch (panel)
        {
            case "Comments": LoadComments(); break;
            case "Attachments": LoadAttachments(); break;
            case "Signatures": LoadSignatures(); break;
            case "Bookmarks":
                _suppressBookmarkNavigation = true;
                _bookmarks.Clear();
                if (Document is { } document)
                    foreach (var node in BookmarkNode.From(document.GetBookmarks())) _bookmarks.Add(node);
                _suppressBookmarkNavigation = false;
                break;
        }
    }

    /// <summary>The bookmark selected in the tree, if any.</summary>
    private BookmarkNode? SelectedBookmark => BookmarkTree.SelectedItem as BookmarkNode;

    private void BookmarkTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        if (_suppressBookmarkNavigation || e.NewValue is not BookmarkNode node || View is null) return;
        View.GoToPage(node.PageIndex, node.Top);
    }

    // ---- Page lists

    /// <summary>Selects the current page in the page list, unless the list itself moved the view.</summary>
    private void SyncThumbnailSelection()
    {
        if (_syncingPages || View is not { } view || view.CurrentPage >= ThumbList.Items.Count) return;
        _syncingPages = true;
        try
        {
            ThumbList.SelectedIndex = view.CurrentPage;
            ThumbList.ScrollIntoView(ThumbList.SelectedItem);
        }
        finally { _syncingPages = false; }
    }

    /// <summary>Selects the given pages again after an edit rebuilt the page list.</summary>
    private void ReselectPages(IReadOnlyList<int> pages)
    {
        var list = _organizing ? OrganizeList : ThumbList;
        _syncingPages = true;
        try
        {
            list.SelectedItems.Clear();
            foreach (var index in pages.Where(i => i >= 0 && i < list.Items.Count))
                list.SelectedItems.Add(list.Items[index]);
        }
        finally { _syncingPages = false; }
    }

    /// <summary>Names a set of pages for a question, such as "page 3" or "5 pages".</summary>
    private static string DescribePages(IReadOnlyList<int> pages) =>
        pages.Count == 1 ? $"page {pages[0] + 1}" : Wording.Count(pages.Count, "page");

    private void PageList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingPages || View is null || e.AddedItems.OfType<PageThumbnail>().LastOrDefault() is not { } page) return;
        _syncingPages = true;
        View.GoToPage(page.Index);
        // The view scrolls on its next layout; the page it then reports must not move this selection.
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () => _syncingPages = false);
    }

    // ---- Moving pages in the page grid by dragging

    private void OrganizeList_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragOrigin = e.GetPosition(OrganizeList);
        _dragCandidate = ThumbnailAt(e.OriginalSource);
        // A plain press on one of several selected pages keeps them selected, so all of them can be dragged.
        if (_dragCandidate is { } page && OrganizeList.SelectedItems.Count > 1 && OrganizeList.SelectedItems.Contains(page)
            && Keyboard.Modifiers == ModifierKeys.None)
            e.Handled = true;
    }

    private void OrganizeList_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragCandidate is not { } candidate || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(OrganizeList) - _dragOrigin;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;

        _dragCandidate = null;
        IReadOnlyList<int> pages = OrganizeList.SelectedItems.Contains(candidate) ? SelectedPages() : [candidate.Index];
        DragDrop.DoDragDrop(OrganizeList, new DataObject(PageDragFormat, pages.ToArray()), DragDropEffects.Move);
    }

    private void OrganizeList_DragOver(object sender, DragEventArgs e)
    {
        if (!e.Data.GetDataPresent(PageDragFormat)) return;
        e.Effects = DragDropEffects.Move;
        e.Handled = true;
    }

    private void OrganizeList_Drop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(PageDragFormat) is not int[] pages || Document is not { } document) return;
        e.Handled = true;

        // Dropped on a page: before it, or after it when on its right half; elsewhere: at the end.
        var target = document.PageCount;
        if (ThumbnailAt(e.OriginalSource) is { } over
            && OrganizeList.ItemContainerGenerator.ContainerFromItem(over) is FrameworkElement item)
            target = over.Index + (e.GetPosition(item).X > item.ActualWidth / 2 ? 1 : 0);
        var destination = target - pages.Count(p => p < target);

        try
        {
            Edit(pages.Length == 1 ? "Move page" : "Move pages", DocumentChange.Page, d => d.MovePages(pages, destination));
            ReselectPages(Enumerable.Range(destination, pages.Length).ToList());
        }
        catch (Exception ex) { HandleError(ex); }
    }

    private static PageThumbnail? ThumbnailAt(object source)
    {
        for (var element = source as DependencyObject; element != null; element = VisualTreeHelper.GetParent(element))
            if (element is ListBoxItem { DataContext: PageThumbnail thumbnail }) return thumbnail;
        return null;
    }

    // ---- Tool options

    /// <summary>Shows the groups of the tool options bar that the current tool uses.</summary>
    private void UpdateOptionsBar()
    {
        var tool = View?.Tool ?? ViewerTool.Select;
        var drawing = tool is ViewerTool.Ink or ViewerTool.Rectangle or ViewerTool.Ellipse or ViewerTool.Line or ViewerTool.Arrow;
        Show(StrokeOptions, drawing || tool is ViewerTool.Underline or ViewerTool.StrikeOut or ViewerTool.Squiggly);
        Show(HighlightOptions, tool is ViewerTool.Highlight or ViewerTool.Note);
        Show(FillOptions, tool is ViewerTool.Rectangle or ViewerTool.Ellipse or ViewerTool.TextBox);
        Show(WidthOptions, drawing);
        Show(OpacityOptions, drawing);
        Show(TextOptions, tool is ViewerTool.TextBox or ViewerTool.AddText or ViewerTool.CheckMark or ViewerTool.CrossMark
            or ViewerTool.DotMark or ViewerTool.DateText);
        Show(StampOptions, tool == ViewerTool.Stamp);
        Show(OptionsBar, OptionsPanel.Children.OfType<UIElement>().Any(group => group.Visibility == Visibility.Visible));

        static void Show(UIElement element, bool visible) =>
            element.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    // ---- Certificate signing

    private async void View_SignatureBoxRequested(object? sender, PageRectEventArgs e)
    {
        try { await SignWithCertificateAsync(e.PageIndex, e.Rect); }
        catch (Exception ex) { HandleError(ex); }
        finally { UpdateUi(); }
    }
}
