/*
 * Drives the window's side panels: the bookmark tree, the comment list, text search, attachments
 * and signature checks. Each bookmark command edits the `_bookmarks` tree in place, then
 * `SaveBookmarks` writes the whole tree back as the document outline through `Transform` and
 * reselects the same node by its index path. Comment loading and search each loop over every page
 * on a background task. A generation counter (comments) or a cancellation token (search) lets a
 * newer run discard an older one. Search results live in `_searchMatches`, which `RunSearchAsync`
 * fills and `StepSearch`, the results selection handler and `ClearSearch` all share.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.Licensing;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;
using WindowsPoint = System.Windows.Point;

namespace ObneVia;

public partial class MainWindow : Window
{
    private void AddBookmark()
    {
        if (View is null) return;
        RequireFullAccess("Add bookmark");
        // Line breaks in the selection become spaces so the suggested title stays on one line.
        var selectedText = View.HasTextSelection ? View.SelectedText.Replace('\n', ' ').Replace('\r', ' ').Trim() : string.Empty;
        // An empty or over-long selection falls back to a 1-based page title, so `CurrentPage` 4
        // gives "Page 5".
        if (selectedText.Length > 120 || selectedText.Length == 0) selectedText = $"Page {View.CurrentPage + 1}";
        var dialog = new OptionsDialog("Add bookmark", $"Links to page {View.CurrentPage + 1}.", "Add")
            .Text("title", "Title", selectedText)
            .Check("child", "Add inside the selected bookmark");
        if (!dialog.ShowFor(this)) return;

        var node = new BookmarkNode { Title = dialog.GetString("title").Trim(), PageIndex = View.CurrentPage };
        // With no selected bookmark the new node is appended at top level. Otherwise it becomes
        // the selected bookmark's last child, or its next sibling in whichever list holds it.
        var parent = SelectedBookmark;
        if (parent is not null)
        {
            if (dialog.GetBool("child"))
            {
                parent.Children.Add(node);
                parent.IsExpanded = true;
            }
            else
            {
                var (list, _) = LocationOf(parent);
                list.Insert(list.IndexOf(parent) + 1, node);
            }
        }
        else _bookmarks.Add(node);
        // Marking the new node selected lets `SaveBookmarks` record its path and select it again
        // after saving.
        node.IsSelected = true;
        SaveBookmarks("Add bookmark");
    }

    private void RenameBookmark()
    {
        if (SelectedBookmark is not { } node || Document is not { } document) return;
        RequireFullAccess("Edit bookmark");
        var dialog = new OptionsDialog("Edit bookmark", primaryCaption: "Save")
            .Text("title", "Title", node.Title)
            .Number("page", "Page", node.PageIndex + 1, 1, document.PageCount)
            .Check("current", $"Point to the current page ({View.CurrentPage + 1}) instead");
        if (!dialog.ShowFor(this)) return;
        node.Title = dialog.GetString("title").Trim();
        // The dialog shows 1-based page numbers while the node stores a 0-based index, so page 3
        // is stored as 2.
        node.PageIndex = dialog.GetBool("current") ? View.CurrentPage : dialog.GetInt("page") - 1;
        // Any stored vertical position is dropped on every edit, even when the page is unchanged.
        node.Top = null;
        SaveBookmarks("Edit bookmark");
    }

    private void DeleteBookmark()
    {
        if (SelectedBookmark is not { } node) return;
        RequireFullAccess("Delete bookmark");
        // Confirmation is only asked for when the node has children. Removing the node takes its
        // whole subtree with it, because the children hang off `node.Children`.
        if (node.Children.Count > 0 && !Confirm($"Delete \"{node.Title}\" and the {Wording.Count(node.Children.Count, "bookmark")} inside it?"))
            return;
        LocationOf(node).List.Remove(node);
        SaveBookmarks("Delete bookmark");
    }

    private void MoveBookmark(int direction)
    {
        if (SelectedBookmark is not { } node) return;
        RequireFullAccess("Move bookmark");
        var (list, _) = LocationOf(node);
        var index = list.IndexOf(node);
        var target = index + direction;
        // Moves stay within the node's own sibling list. A step past either end does nothing
        // rather than crossing into the parent level.
        if (target < 0 || target >= list.Count) return;
        list.Move(index, target);
        SaveBookmarks("Move bookmark");
    }

    private void IndentBookmark()
    {
        if (SelectedBookmark is not { } node) return;
        RequireFullAccess("Move bookmark");
        var (list, _) = LocationOf(node);
        var index = list.IndexOf(node);
        // The first sibling has nothing above it to nest under. For siblings [A, B, C], indenting
        // C makes it B's last child.
        if (index <= 0) return;
        var newParent = list[index - 1];
        list.RemoveAt(index);
        newParent.Children.Add(node);
        newParent.IsExpanded = true;
        SaveBookmarks("Move bookmark");
    }

    private void OutdentBookmark()
    {
        if (SelectedBookmark is not { } node) return;
        RequireFullAccess("Move bookmark");
        var (list, parent) = LocationOf(node);
        // Top-level nodes cannot be outdented. Otherwise the node, with its children, lands
        // directly after its former parent in the grandparent's list.
        if (parent is null) return;
        var (grandList, _) = LocationOf(parent);
        list.Remove(node);
        grandList.Insert(grandList.IndexOf(parent) + 1, node);
        SaveBookmarks("Move bookmark");
    }

    /// <summary>
    /// Serialises the bookmark tree back into the open document's outline, so the
    /// panel and the file can never disagree, and restores the selected bookmark afterwards.
    /// </summary>
    private void SaveBookmarks(string description)
    {
        var outline = _bookmarks.Select(b => b.ToOutline()).ToList();
        // The selection is saved as an index path rather than a node reference, so `NodeAt` can
        // find it again in `_bookmarks` once `Transform` has run.
        var selectedPath = _bookmarks.SelectMany(Flatten).FirstOrDefault(node => node.IsSelected) is { } selected
            ? PathOf(selected) : null;
        Transform(description, bytes => BookmarkService.Replace(bytes, outline));
        if (selectedPath is not null && NodeAt(selectedPath) is { } node)
        {
            // The flag is raised only while the selection is restored and is lowered straight
            // after.
            _suppressBookmarkNavigation = true;
            node.IsSelected = true;
            _suppressBookmarkNavigation = false;
        }
    }

    private (ObservableCollection<BookmarkNode> List, BookmarkNode? Parent) LocationOf(BookmarkNode node)
    {
        // Top level is checked first, then every node depth-first. A node found nowhere yields the
        // top-level list with no parent, so callers' `IndexOf` then returns -1.
        if (_bookmarks.Contains(node)) return (_bookmarks, null);
        foreach (var parent in _bookmarks.SelectMany(Flatten))
            if (parent.Children.Contains(node)) return (parent.Children, parent);
        return (_bookmarks, null);
    }

    private static IEnumerable<BookmarkNode> Flatten(BookmarkNode node)
        => node.Children.SelectMany(Flatten).Prepend(node);

    private List<int> PathOf(BookmarkNode node)
    {
        // The path is built from the node upward, inserting each level at the front. The third
        // child of the second top-level bookmark gives [1, 2].
        var path = new List<int>();
        var current = node;
        while (true)
        {
            var (list, parent) = LocationOf(current);
            path.Insert(0, list.IndexOf(current));
            if (parent is null) break;
            current = parent;
        }
        return path;
    }

    private BookmarkNode? NodeAt(IReadOnlyList<int> path)
    {
        IList<BookmarkNode> nodes = _bookmarks;
        BookmarkNode? node = null;
        foreach (var index in path)
        {
            // An out-of-range index stops the walk and returns the deepest node reached so far, or
            // null if the first index fails. [1, 5] against a node with three children returns
            // that node.
            if (index < 0 || index >= nodes.Count) return node;
            node = nodes[index];
            nodes = node.Children;
        }
        return node;
    }

    /// <summary>
    /// Gathers the document's annotations off the UI thread, page by page, and
    /// reads the text each markup comment points at so the list can show a quoted
    /// snippet. Superseded runs are discarded, so a flurry of edits can't leave a
    /// stale list on screen.
    /// </summary>
    private async void LoadComments()
    {
        // Each call bumps the generation. A run that sees a newer value stops between pages, and
        // its partial list is thrown away at the check after the await.
        var generation = ++_commentGeneration;
        if (Document is not { } document)
        {
            _allComments = new List<CommentItem>();
            ApplyCommentFilter();
            return;
        }
        List<CommentItem> comments;
        try
        {
            comments = await Task.Run(() =>
            {
                var result = new List<CommentItem>();
                for (var page = 0; page < document.PageCount; page++)
                {
                    if (generation != _commentGeneration) return result;
                    foreach (var annotation in document.GetAnnotations(page).Where(a => a.IsComment && !a.IsHidden))
                    {
                        // Only text-markup annotations get a quoted snippet, read from the text
                        // under their rectangle. Every other kind gets an empty string.
                        var quoted = annotation.Kind is PdfAnnotationKind.Highlight or PdfAnnotationKind.Underline
                                         or PdfAnnotationKind.StrikeOut or PdfAnnotationKind.Squiggly
                                     ? document.GetTextInRect(page, annotation.Rect)
                                     : string.Empty;
                        result.Add(new CommentItem(annotation, quoted));
                    }
                }
                return result;
            });
        }
        catch (Exception ex) when (ex is ObjectDisposedException or PdfiumException)
        {
            // A disposed document or a PDFium failure abandons this run and leaves the previous
            // list on screen.
            return;
        }
        if (generation != _commentGeneration) return;
        _allComments = comments;
        ApplyCommentFilter();
    }

    private void CommentFilter_TextChanged(object sender, TextChangedEventArgs e) => ApplyCommentFilter();

    private void ApplyCommentFilter()
    {
        var filter = CommentFilter.Text.Trim();
        // An empty filter shows every comment. Otherwise body, author and heading are matched
        // case-insensitively in the current culture.
        var visible = filter.Length == 0
            ? _allComments
            : _allComments.Where(c => c.Body.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                      || c.Author.Contains(filter, StringComparison.CurrentCultureIgnoreCase)
                                      || c.Heading.Contains(filter, StringComparison.CurrentCultureIgnoreCase)).ToList();
        CommentList.ItemsSource = visible;
        // The heading counts all comments, not just the filtered ones.
        CommentsTitle.Text = _allComments.Count == 0 ? "Comments" : $"Comments ({_allComments.Count})";
        NoCommentsText.Visibility = visible.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The empty-state text tells "no comments at all" apart from "none match".
        NoCommentsText.Text = _allComments.Count == 0
            ? "No comments yet. Use the Comment tab to highlight, draw or add notes."
            : "No comments match the filter.";
    }

    private void CommentList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CommentList.SelectedItem is CommentItem comment)
            View?.RevealAnnotation(comment.Info);
    }

    private void CommentList_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (CommentList.SelectedItem is CommentItem)
            View?.EditSelected();
    }

    private void CommentList_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Delete) return;
        e.Handled = true;
        DeleteSelectedComment();
    }

    private void DeleteSelectedComment()
    {
        // With no comment selected in the list, Delete acts on the viewer's own selection instead.
        if (CommentList.SelectedItem is not CommentItem comment)
        {
            View?.DeleteSelection();
            return;
        }
        try
        {
            Edit("Delete comment", DocumentChange.Annotations,
                d => d.RemoveAnnotation(comment.Info.PageIndex, comment.Info.Index),
                pages: [comment.Info.PageIndex]);
            View?.ClearSelection();
        }
        catch (Exception ex)
        {
            // Any failure from the edit goes to `HandleError` rather than escaping the key
            // handler.
            HandleError(ex);
        }
    }

    private void OpenSearch()
    {
        if (View is null) return;
        ShowPanel("Search");
        // A short selection is the likeliest thing they meant to search for.
        if (View.HasTextSelection && View.SelectedText.Trim() is { Length: > 0 and < 80 } selected
            && !selected.Contains('\n'))
            SearchBox.Text = selected;
        // Focus is skipped when the view runs headless, but the text is still selected.
        if (!DocumentView.Headless) SearchBox.Focus();
        SearchBox.SelectAll();
    }

    private async void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Enter:
                e.Handled = true;
                var query = SearchBox.Text;
                // Enter on an unchanged query with results steps through them, backward with
                // Shift. A changed query starts a new search.
                if (query == _lastSearch && _searchMatches.Count > 0)
                    StepSearch(Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1);
                else
                    await RunSearchAsync(query);
                break;
            case Key.Escape:
                e.Handled = true;
                ClearSearch();
                View?.FocusViewer();
                break;
        }
    }

    private async Task RunSearchAsync(string query)
    {
        // The previous search is cancelled before the old results are cleared, so it cannot
        // publish over the new one.
        _searchCancellation?.Cancel();
        ClearSearch(keepText: true);
        if (Document is not { } document || View is null || string.IsNullOrWhiteSpace(query)) return;

        // The new source is stored in the field so the next search or a clear can cancel it.
        var cancellation = _searchCancellation = new CancellationTokenSource();
        var matchCase = MatchCaseBox.IsChecked == true;
        var wholeWord = WholeWordBox.IsChecked == true;
        // The page is captured before the background work, so later scrolling does not move the
        // starting match.
        var start = View.CurrentPage;
        var progress = new Progress<int>(page => SearchSummary.Text = $"Searching page {page} of {document.PageCount}…");
        List<TextMatch> matches;
        try
        {
            matches = await Task.Run(() =>
            {
                var found = new List<TextMatch>();
                for (var page = 0; page < document.PageCount; page++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    found.AddRange(document.Find(page, query, matchCase, wholeWord));
                    // Progress is reported every 20 pages, as 1, 21, 41 and so on. `Progress<int>`
                    // created here posts those updates back to the UI thread.
                    if (page % 20 == 0) ((IProgress<int>)progress).Report(page + 1);
                }
                return found;
            }, cancellation.Token);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or PdfiumException)
        {
            return;
        }
        // Cancellation can arrive after the task has already finished, so results are checked once
        // more before they are published.
        if (cancellation.IsCancellationRequested) return;

        _lastSearch = query;
        _searchMatches = matches;
        SearchResults.ItemsSource = matches.Select(match => new SearchResultItem(match)).ToList();
        var pages = matches.Select(match => match.PageIndex).Distinct().Count();
        SearchSummary.Text = matches.Count switch
        {
            0 => $"No results for “{query}”.",
            1 => "1 result.",
            _ => $"{Wording.Count(matches.Count, "result")} on {Wording.Count(pages, "page")}.",
        };

        if (matches.Count == 0)
        {
            // If none of the first five pages (or fewer) has a text layer, a hint about running
            // text recognition is added.
            if (Enumerable.Range(0, Math.Min(document.PageCount, 5)).All(p => !document.GetTextLayer(p).HasText))
                SearchSummary.Text += " This looks like a scan — run Tools › Recognize text to make it searchable.";
            return;
        }
        // Start at the first match on or after the current page so the search continues forward.
        var first = matches.FindIndex(m => m.PageIndex >= start);
        SearchResults.SelectedIndex = first < 0 ? 0 : first;
    }

    private void StepSearch(int direction)
    {
        if (_searchMatches.Count == 0)
        {
            OpenSearch();
            return;
        }
        var index = SearchResults.SelectedIndex < 0
            ? 0 : (SearchResults.SelectedIndex + direction + _searchMatches.Count) % _searchMatches.Count;
        SearchResults.SelectedIndex = index;
        SearchResults.ScrollIntoView(SearchResults.SelectedItem);
    }

    private void SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (SearchResults.SelectedItem is not SearchResultItem item || View is null) return;
        View.ShowSearchResults(_searchMatches, item.Match);
        // This replaces the "N results" summary with the position of the chosen match.
        SearchSummary.Text = $"Result {SearchResults.SelectedIndex + 1} of {_searchMatches.Count:N0}";
    }

    private void ClearSearch(bool keepText = false)
    {
        _searchCancellation?.Cancel();
        _searchMatches = Array.Empty<TextMatch>();
        _lastSearch = string.Empty;
        SearchResults.ItemsSource = null;
        SearchSummary.Text = string.Empty;
        // The search box keeps its text when asked to, or whenever `_active` is set.
        if (!keepText && _active is null) SearchBox.Text = string.Empty;
        View?.ShowSearchResults(Array.Empty<TextMatch>());
    }

    private void LoadAttachments()
    {
        // With no document the list is empty, so the empty-state text is shown.
        var attachments = Document?.GetAttachments().Select(attachment => new AttachmentItem(attachment)).ToList()
            ?? new List<AttachmentItem>();
        AttachmentList.ItemsSource = attachments;
        NoAttachmentsText.Visibility = attachments.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AttachmentList_MouseDoubleClick(object sender, MouseButtonEventArgs e) => SaveAttachment();

    private void LoadSignatures()
    {
        SignatureList.ItemsSource = null;
        var session = Session;
        // Missing session and unsigned document share one message.
        if (session is null || session.Document.GetSignatures().Count == 0)
        {
            NoSignaturesText.Text = "This document has no digital signatures. Use Protect › Certificate sign to add one.";
            NoSignaturesText.Visibility = Visibility.Visible;
            return;
        }
        // Any form of encryption or protection skips validation entirely and only reports how many
        // signatures there are.
        if (session.KeepsOriginalEncryption || session.KeepsOwnProtection || session.Security is not null)
        {
            NoSignaturesText.Text = $"This document has {Wording.Count(session.Document.GetSignatures().Count, "signature")}, but signatures in encrypted files can't be checked here.";
            NoSignaturesText.Visibility = Visibility.Visible;
            return;
        }
        IReadOnlyList<SignatureValidation> results;
        using (WaitCursor())
            results = DigitalSignatureService.Validate(session.Snapshot);
        SignatureList.ItemsSource = results.Select(r => new SignatureItem(r)).ToList();
        NoSignaturesText.Visibility = Visibility.Collapsed;
        // The note appears because a dirty session's snapshot contains unsaved edits.
        if (session.IsDirty)
            ShowStatus("Signatures are checked against the document as it is now, including your unsaved changes.");
    }
}
