/*
 * Holds the lookup tables and short handlers behind the window's named commands. Most handlers act
 * on the active tab, the session or the viewer, and do nothing when that object is null. Menu
 * items built by Item pass their command name to RunCommandAsync when clicked. CursorScope shows
 * the wait cursor for as long as it is held and restores the previous cursor when disposed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ObneVia.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Licensing;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;

namespace ObneVia;

/// <summary>The ObneVia window.</summary>
public partial class MainWindow
{
    /// <summary>
    /// Sizes are in PDF points at 72 per inch, so Letter is 8.5 × 72 = 612 wide and 11 × 72 = 792
    /// tall, and A4 is 210 / 25.4 × 72 ≈ 595.28 wide.
    /// </summary>
    private static readonly (string Label, double W, double H)[] PaperSizes =
    {
        ("Letter (8.5 × 11 in)", 612, 792),
        ("Legal (8.5 × 14 in)", 612, 1008),
        ("Tabloid (11 × 17 in)", 792, 1224),
        ("A5 (148 × 210 mm)", 419.53, 595.28),
        ("A4 (210 × 297 mm)", 595.28, 841.89),
        ("A3 (297 × 420 mm)", 841.89, 1190.55),
    };

    /// <summary>
    /// The nine labels run row by row through a 3 × 3 grid, from top left to bottom right.
    /// </summary>
    private static readonly string[] Positions =
    {
        "Top left", "Top centre", "Top right",
        "Middle left", "Centre", "Middle right",
        "Bottom left", "Bottom centre", "Bottom right",
    };

    private static readonly string[] FontNames =
    {
        "Sans serif (Helvetica)",
        "Serif (Times)",
        "Monospace (Courier)",
    };

    /// <summary>
    /// Keys are matched ordinally, so case must match exactly. Several commands share one
    /// description, such as the three image commands.
    /// </summary>
    private static readonly Dictionary<string, string> CommandFeatureNames = new(StringComparer.Ordinal)
    {
        ["New"] = "Creating new documents",
        ["Create"] = "Creating PDFs",
        ["Combine"] = "Combining files",
        ["Organize"] = "Organizing pages",
        ["DeleteSelection"] = "Deleting comments and objects",
        ["EditSelection"] = "Editing comments and text",
        ["HighlightSelection"] = "Highlighting",
        ["PlaceImage"] = "Adding images",
        ["AddImage"] = "Adding images",
        ["ChangeImage"] = "Adding images",
        ["DeleteComment"] = "Deleting comments",
        ["DeletePages"] = "Deleting pages",
        ["DuplicatePages"] = "Duplicating pages",
        ["ReversePages"] = "Reordering pages",
        ["InsertBlank"] = "Inserting pages",
        ["InsertFile"] = "Inserting pages",
        ["ReplacePages"] = "Replacing pages",
        ["ExtractPages"] = "Extracting pages",
        ["FlattenPages"] = "Flattening pages",
        ["ClearRedactions"] = "Redaction",
        ["BookmarkAdd"] = "Editing bookmarks",
        ["BookmarkRename"] = "Editing bookmarks",
        ["BookmarkDelete"] = "Editing bookmarks",
        ["BookmarkUp"] = "Editing bookmarks",
        ["BookmarkDown"] = "Editing bookmarks",
        ["BookmarkIndent"] = "Editing bookmarks",
        ["BookmarkOutdent"] = "Editing bookmarks",
        ["AttachmentDelete"] = "Removing attachments",
    };

    /// <summary>
    /// Uses the default string comparer, which is ordinal and case-sensitive, like
    /// CommandFeatureNames.
    /// </summary>
    private static readonly HashSet<string> AlwaysAvailable = new()
    {
        "Open", "Create", "Combine", "New", "Settings", "About", "Compare", "DigitalId"
    };

    /// <summary>Wraps a synchronous action as an asynchronous command.</summary>
    internal static Func<Task> FromAction(Action action) => () =>
    {
        // The action runs when the returned function is invoked, so any exception it throws comes
        // straight out of that call rather than as a faulted task.
        action();
        return Task.CompletedTask;
    };

    /// <summary>Starts combining files.</summary>
    private Task CombineCommand() => CombineAsync(null);
    /// <summary>
    /// The pattern reads _active once into t and skips the call when no tab is active.
    /// </summary>
    private void SaveCommand() { if (_active is { } t) Save(t); }
    private void SaveAsCommand() { if (_active is { } t) Save(t, saveAs: true); }
    private void CloseCommand() { if (_active is { } t) CloseTab(t); }

    private void UpgradeCommand() => PromptUpgrade();

    private void NextTabCommand() => CycleTab(+1);
    private void PreviousTabCommand() => CycleTab(-1);
    /// <summary>
    /// Comparing with true treats a null Session and a failed Undo alike, so the status shows only
    /// after an undo that succeeded.
    /// </summary>
    private void UndoCommand() { if (Session?.Undo() == true) ShowStatus("Undone."); }
    private void RedoCommand() { if (Session?.Redo() == true) ShowStatus("Redone."); }

    private void ZoomInCommand() => View?.ZoomIn();
    private void ZoomOutCommand() => View?.ZoomOut();

    private void FitWidthCommand() => View?.FitWidth();
    private void FitPageCommand() => View?.FitPage();
    private void ActualSizeCommand() => View?.SetZoom(1);

    private void PreviousPageCommand() => View?.PreviousPage();
    private void NextPageCommand() => View?.NextPage();

    private void FindNextCommand() => StepSearch(+1);
    private void FindPreviousCommand() => StepSearch(-1);
    /// <summary>
    /// A Hidden or Collapsed panel is shown, and a Visible one is hidden.
    /// </summary>
    private void TogglePanelCommand() => SetPanelVisible(SidePanel.Visibility != Visibility.Visible);

    private void DeleteSelectionCommand() => View?.DeleteSelection();
    private void EditSelectionCommand() => View?.EditSelected();
    private void EditCommentCommand() => View?.EditSelected();
    private void CopySelectionCommand() => View?.CopySelection();
    private void HighlightSelectionCommand() => View?.MarkupSelection(PdfAnnotationKind.Highlight);
    /// <summary>
    /// The tool changes only when ChooseImage returns true, so a cancelled choice leaves the
    /// current tool in place.
    /// </summary>
    private void PlaceImageCommand() { if (ChooseImage()) SetTool(ViewerTool.PlaceImage); }
    private void AddImageCommand() { if (ChooseImage()) SetTool(ViewerTool.AddImage); }
    /// <summary>
    /// Ignores ChooseImage's result and refreshes the UI either way.
    /// </summary>
    private void ChangeImageCommand() { ChooseImage(); UpdateUi(); }
    private void ShowCommentsCommand() => ShowPanel("Comments");
    private void ShowBookmarksCommand() => ShowPanel("Bookmarks");
    private void ToggleOrganizeCommand() => SetOrganizing(!_organizing);
    private void RotateLeftCommand() => RotatePages(-1);
    private void RotateRightCommand() => RotatePages(+1);
    /// <summary>
    /// Gives EditPages a label and a curried function: given the pages, it returns the edit that
    /// runs DuplicatePages on a document.
    /// </summary>
    private void DuplicatePagesCommand() => EditPages("Duplicate pages", pages => d => d.DuplicatePages(pages));
    private void ClearRedactionsCommand() => View?.ClearRedactions();
    private void ShowSignaturesCommand() => ShowPanel("Signatures");
    private void ShowAttachmentsCommand() => ShowPanel("Attachments");
    private void BookmarkUpCommand() => MoveBookmark(-1);
    private void BookmarkDownCommand() => MoveBookmark(+1);

    // ==> Menu helpers

    private MenuItem Item(string header, string command, string? gesture = null, bool enabled = true)
    {
        // A null gesture becomes an empty string. In WPF, InputGestureText is display text only
        // and binds no key.
        var item = new MenuItem { Header = header, InputGestureText = gesture ?? string.Empty, IsEnabled = enabled };
        // Each click runs the named command through RunCommandAsync. The handler awaits it, so the
        // rest of the command runs after Click returns.
        item.Click += async (_, _) => await RunCommandAsync(command);
        return item;
    }

    /// <summary>Shortens a text to a length, ending it with an ellipsis.</summary>
    internal static string Truncate(string value, int length) =>
        value.Length <= length ? value.Trim() : value[..length].Trim() + "…";

    // ==> Small visual helpers

    private sealed class CursorScope : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the old cursor is saved
        /// before Wait replaces it. Disposing puts that cursor back, so nested scopes unwind in
        /// order.
        /// </summary>
        private readonly Cursor? _previous = Mouse.OverrideCursor;

        public CursorScope() => Mouse.OverrideCursor = Cursors.Wait;
        public void Dispose() => Mouse.OverrideCursor = _previous;
    }
}
