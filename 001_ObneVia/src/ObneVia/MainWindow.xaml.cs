/*
 * Manages the open document tabs in the main window, routes ribbon clicks to named commands and
 * viewer tools, opens dropped or chosen files, and saves the window layout on close. The
 * constructor restores the saved size and panel width, then walks the ribbon once to collect its
 * tool toggles and command buttons. ShowTab is the one place that moves event subscriptions from
 * the old tab's view and session to the new one, and CloseTab and window closing ask about unsaved
 * changes before anything is disposed. OpenFilesAsync merges all image paths into one new PDF and
 * opens every other path by its extension.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using ObneVia.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;

namespace ObneVia;

public partial class MainWindow : Window
{
    private readonly Dictionary<string, string> _ribbonLabels = new(StringComparer.Ordinal);
    private readonly List<(FrameworkElement Control, bool Enabled)> _editionControls = new();
    private readonly DispatcherTimer _licenseTimer = new() { Interval = TimeSpan.FromMinutes(30) };
    private readonly ObservableCollection<BookmarkNode> _bookmarks = new();
    private readonly HashSet<string> _stalePanels = new();
    private string _panel = "Pages";
    private double _panelWidth = 250;
    private List<CommentItem> _allComments = new();
    private IReadOnlyList<TextMatch> _searchMatches = Array.Empty<TextMatch>();
    private string _lastSearch = string.Empty;
    private readonly ObservableCollection<DocumentTab> _tabs = new();
    private readonly ToolSettings _tool = new();
    /// <summary>
    /// Filled by CollectRibbonControls with every ribbon toggle whose tag starts with "Tool:" or
    /// "Field:"; SyncToolToggles rewrites their checked state from the active view.
    /// </summary>
    private readonly List<ToggleButton> _toolToggles = new();
    /// <summary>
    /// Every ribbon button with a string tag that is not in AlwaysAvailable.
    /// </summary>
    private readonly List<ButtonBase> _documentCommands = new();
    /// <summary>
    /// One-shot: the tick handler stops the timer, so the status text falls back to the default
    /// eight seconds after the last start.
    /// </summary>
    private readonly DispatcherTimer _statusTimer = new() { Interval = TimeSpan.FromSeconds(8) };

    public MainWindow()
    {
        // Named elements such as TabStrip and PanelColumn exist only after InitializeComponent, so
        // it must run first.
        InitializeComponent();
        _commands = BuildCommands();
        TabStrip.ItemsSource = _tabs;

        var settings = App.Settings;
        // Saved sizes are kept between the window minimum and the virtual screen, e.g. a saved
        // width of 5000 on a 1920-wide desktop becomes 1920.
        Width = Math.Clamp(settings.WindowWidth, MinWidth, SystemParameters.VirtualScreenWidth);
        Height = Math.Clamp(settings.WindowHeight, MinHeight, SystemParameters.VirtualScreenHeight);
        if (settings.WindowMaximized) WindowState = WindowState.Maximized;
        // A saved panel width of 100 becomes 160 and one of 900 becomes 520.
        PanelColumn.Width = new GridLength(Math.Clamp(settings.NavigationPanelWidth, 160, 520));
        if (!settings.ShowNavigationPanel) SetPanelVisible(false);

        CollectRibbonControls();
        InitializeOptionsBar();
        InitializePanels();
        RefreshRecentFiles();
        InitializeLicensing();

        _statusTimer.Tick += (_, _) => { _statusTimer.Stop(); StatusText.Text = DefaultStatus(); };
        PreviewKeyDown += OnWindowPreviewKeyDown;
        DragOver += OnWindowDragOver;
        Drop += OnWindowDrop;
        Closing += OnWindowClosing;

        // Runs with no tab open, so the UI starts in its empty-document state.
        UpdateUi();
    }

    // Exposed to extension partial classes, which target the active tab.
    internal DocumentView? View => _active?.View;
    internal DocumentSession? Session => _active?.Session;
    internal IReadOnlyList<DocumentTab> Tabs => _tabs;
    /// <summary>
    /// Null whenever no tab is active.
    /// </summary>
    private PdfiumDocument? Document => _active?.Session.Document;

    private void CollectRibbonControls()
    {
        // A RibbonToggle is tested before the else-if, so the RibbonButton branch only sees
        // non-toggles; one toggle can land in both the tool list and the document command list.
        foreach (var tab in Ribbon.Items.OfType<TabItem>())
            foreach (var element in Descendants(tab.Content as DependencyObject))
            {
                if (element is RibbonToggle toggle && toggle.Tag is string tag && (tag.StartsWith("Tool:") || tag.StartsWith("Field:")))
                    _toolToggles.Add(toggle);

                if (element is RibbonToggle labeled && labeled.Tag is string toggleTag) RegisterEditionControl(labeled, toggleTag, labeled.Label);
                else if (element is RibbonButton ribbonButton && ribbonButton.Tag is string buttonTag) RegisterEditionControl(ribbonButton, buttonTag, ribbonButton.Label);

                if (element is ButtonBase { Tag: string tagName } button && !AlwaysAvailable.Contains(tagName))
                    _documentCommands.Add(button);
            }
    }

    /// <summary>
    /// Depth-first walk over the logical tree, yielding each node before its children; a null root
    /// yields nothing, and template-generated visuals are not visited because only logical children
    /// are followed.
    /// </summary>
    private static IEnumerable<DependencyObject> Descendants(DependencyObject? root)
    {
        if (root == null) yield break;
        yield return root;
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
            foreach (var inner in Descendants(child))
                yield return inner;
    }

    // ---- Commands

    private async void Command_Click(object sender, RoutedEventArgs e)
    {
        // The element's string Tag is the command name.
        if (sender is FrameworkElement { Tag: string name }) await RunCommandAsync(name);
    }

    /// <summary>
    /// Unknown names and names blocked by the edition are ignored without a message; any exception
    /// from the command goes to HandleError, and UpdateUi runs in the finally block even after a
    /// failure.
    /// </summary>
    internal async Task RunCommandAsync(string name)
    {
        if (!_commands.TryGetValue(name, out var command)) return;
        if (!AllowedInEdition(name)) return;
        try { await command(); }
        catch (Exception ex) { HandleError(ex); }
        finally { UpdateUi(); }
    }

    private void Tool_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement { Tag: string tag } || View == null)
        {
            // Resyncing undoes the check WPF just toggled on, so the ribbon doesn't show a tool
            // that was never set.
            SyncToolToggles();
            return;
        }
        var (tool, field) = ParseToolTag(tag);
        // Clicking the active tool again turns it off; for form fields the kind must also match,
        // so clicking a different field kind switches kinds instead of returning to Select.
        var already = View.Tool == tool && (tool != ViewerTool.FormField || field == _tool.FieldKind);
        // Select clicked again stays Select.
        SetTool(already && tool != ViewerTool.Select ? ViewerTool.Select : tool, field);
    }

    /// <summary>
    /// "Field:" is six characters and "Tool:" five, so "Tool:Hand" parses "Hand"; a "Field:" tag
    /// whose kind fails to parse is sliced at five, giving ":" plus the kind, which fails too and
    /// yields Select.
    /// </summary>
    private static (ViewerTool Tool, FieldKind Field) ParseToolTag(string tag)
    {
        if (tag.StartsWith("Field:") && Enum.TryParse(tag[6..], out FieldKind field))
            return (ViewerTool.FormField, field);
        return Enum.TryParse<ViewerTool>(tag[5..], out var parsed) ? (parsed, default) : (ViewerTool.Select, default);
    }

    internal void SetTool(ViewerTool tool, FieldKind field = default)
    {
        if (View == null || Session == null) return;
        // Edition is checked before document permissions; both refusals resync the toggles so they
        // match the unchanged tool.
        if (!AllowedInEdition(tool, field))
        {
            SyncToolToggles();
            return;
        }
        var permission = PermissionForTool(tool);
        if (permission != PdfPermissions.None && !Session.Allows(permission))
        {
            OfferUnlock(new PermissionDeniedException(permission, "The author of this document does not allow " + DescribePermission(permission) + "."));
            SyncToolToggles();
            return;
        }
        // Any tool other than Select leaves page organizing mode.
        if (_organizing && tool != ViewerTool.Select) SetOrganizing(false);
        _tool.FieldKind = field;
        View.Tool = tool;
        UpdateUi();
        View.FocusViewer();
    }

    /// <summary>
    /// Viewing tools need no permission, content-changing tools need Modify, Crop needs Assemble,
    /// and every other tool falls back to Annotate.
    /// </summary>
    private static PdfPermissions PermissionForTool(ViewerTool tool) => tool switch
    {
        ViewerTool.Select or ViewerTool.Hand or ViewerTool.Measure => PdfPermissions.None,
        ViewerTool.CheckMark or ViewerTool.CrossMark or ViewerTool.DotMark or ViewerTool.DateText
            or ViewerTool.EditContent or ViewerTool.AddText or ViewerTool.AddImage
            or ViewerTool.Whiteout or ViewerTool.Link or ViewerTool.Redact or ViewerTool.FormField
            => PdfPermissions.Modify,
        ViewerTool.Crop => PdfPermissions.Assemble,
        _ => PdfPermissions.Annotate,
    };

    /// <summary>
    /// The combined Assemble | Copy arm matches only that exact pair of flags; any other
    /// combination reads "this action".
    /// </summary>
    private static string DescribePermission(PdfPermissions permission) => permission switch
    {
        PdfPermissions.Modify => "changing its content",
        PdfPermissions.Annotate => "adding comments",
        PdfPermissions.Assemble => "changing its pages",
        PdfPermissions.FillForms => "filling in its form",
        PdfPermissions.Copy => "copying its content",
        PdfPermissions.Print => "printing it",
        PdfPermissions.Assemble | PdfPermissions.Copy => "extracting its pages",
        _ => "this action",
    };

    private void SyncToolToggles()
    {
        // With no view every toggle ends up unchecked, because the View != null test fails for
        // each.
        var current = View?.Tool ?? ViewerTool.Select;
        foreach (var toggle in _toolToggles)
        {
            var (tool, field) = ParseToolTag((string)toggle.Tag);
            toggle.IsChecked = View != null && tool == current && (current != ViewerTool.FormField || field == _tool.FieldKind);
        }
    }

    // ---- Documents

    private DocumentTab AddTab(DocumentSession session)
    {
        // New documents take the author name and form highlighting from the app settings before
        // the tab wraps them.
        session.Document.AnnotationAuthor = App.Settings.AuthorName;
        session.Document.HighlightFields = App.Settings.HighlightFormFields;
        var tab = new DocumentTab(session, _tool);
        ApplyEdition(tab);
        _tabs.Add(tab);
        ShowTab(tab);
        // The notice appears only when the author's encryption is kept and it actually restricts
        // something.
        if (session.KeepsOriginalEncryption && session.IsRestricted)
            ShowStatus("This document has restrictions set by its author. Some tools are unavailable until it is unlocked.");
        return tab;
    }

    private void ShowTab(DocumentTab? tab)
    {
        // Reselecting the active tab only refreshes the UI and leaves the handlers as they are.
        if (ReferenceEquals(_active, tab)) { UpdateUi(); return; }
        if (_active != null)
        {
            // Every handler is removed from the old view and session so a background tab no longer
            // drives the window, and its tool is reset to Select.
            var old = _active.View;
            old.CurrentPageChanged -= View_CurrentPageChanged;
            old.ZoomChanged -= View_ZoomChanged;
            old.SelectionChanged -= View_StateChanged;
            old.ToolChanged -= View_StateChanged;
            old.RedactionsChanged -= View_StateChanged;
            old.StatusMessage -= View_StatusMessage;
            old.CropRequested -= View_CropRequested;
            old.LinkRequested -= View_LinkRequested;
            old.FormFieldRequested -= View_FormFieldRequested;
            old.SignatureBoxRequested -= View_SignatureBoxRequested;
            old.PermissionDenied -= View_PermissionDenied;
            old.EditBlocked -= View_EditBlocked;
            _active.Session.Changed -= Session_Changed;
            _active.Session.DocumentReplaced -= Session_DocumentReplaced;
            if (_active.View.Tool != ViewerTool.Select) _active.View.Tool = ViewerTool.Select;
        }

        // _active changes before the new handlers are attached, so the View and Session properties
        // already point at the new tab.
        _active = tab;
        if (tab != null)
        {
            var view = tab.View;
            view.CurrentPageChanged += View_CurrentPageChanged;
            view.ZoomChanged += View_ZoomChanged;
            view.SelectionChanged += View_StateChanged;
            view.ToolChanged += View_StateChanged;
            view.RedactionsChanged += View_StateChanged;
            view.StatusMessage += View_StatusMessage;
            view.CropRequested += View_CropRequested;
            view.LinkRequested += View_LinkRequested;
            view.FormFieldRequested += View_FormFieldRequested;
            view.SignatureBoxRequested += View_SignatureBoxRequested;
            view.PermissionDenied += View_PermissionDenied;
            view.EditBlocked += View_EditBlocked;
            tab.Session.Changed += Session_Changed;
            tab.Session.DocumentReplaced += Session_DocumentReplaced;

            DocumentHost.Content = view;
            // Setting SelectedItem raises TabStrip_SelectionChanged again; the ReferenceEquals
            // check above ends that second call at once.
            TabStrip.SelectedItem = tab;
            ThumbList.ItemsSource = tab.Thumbnails;
            OrganizeList.ItemsSource = tab.Thumbnails;
            // Focus is queued at Input priority instead of set here, so it runs after this
            // handler, once the view sits in DocumentHost.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, view.FocusViewer);
        }
        else
        {
            DocumentHost.Content = null;
            ThumbList.ItemsSource = null;
            OrganizeList.ItemsSource = null;
            // With no tab left the host and both thumbnail lists are emptied and organizing mode
            // is switched off.
            SetOrganizing(false);
        }

        // A different document has different results; never carry the old ones over.
        ClearSearch();
        RefreshPanels(content: true, comments: false, thumbnails: false);
        SyncThumbnailSelection();
        UpdateUi();
    }

    private void TabStrip_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (TabStrip.SelectedItem is DocumentTab tab) ShowTab(tab);
    }

    private void CloseTab_Click(object sender, RoutedEventArgs e)
    {
        // Handled stops the close click from bubbling further up the tab strip.
        if (sender is FrameworkElement { Tag: DocumentTab tab }) CloseTab(tab);
        e.Handled = true;
    }

    /// <summary>Closes one document, asking first if it has unsaved changes. Returns false if the user cancels.</summary>
    private bool CloseTab(DocumentTab tab)
    {
        if (!ConfirmClose(tab)) return false;

        // The index is taken before removal, since the replacement is chosen by position.
        var index = _tabs.IndexOf(tab);
        if (ReferenceEquals(tab, _active))
        {
            // The neighbour to the left is shown, or the right one when closing the first: closing
            // index 2 of 3 shows index 1, closing index 0 shows index 1, and closing the only tab
            // shows none. The switch happens before Remove and Dispose, so _active never refers to
            // a disposed tab.
            var replacement = _tabs.Count > 1 ? _tabs[index > 0 ? index - 1 : 1] : null;
            ShowTab(replacement);
        }
        _tabs.Remove(tab);
        tab.Dispose();
        UpdateUi();
        return true;
    }

    private bool ConfirmClose(DocumentTab tab)
    {
        // Pending form edits are committed first so IsDirty includes them; a PDFium or IO failure
        // is logged and the close goes on.
        try { tab.Session.CommitPendingFormChanges(); }
        catch (Exception ex) when (ex is PdfiumException or IOException) { Log.Error(ex); }
        if (!tab.Session.IsDirty) return true;
        // The tab is brought to the front so the prompt's document is visible.
        ShowTab(tab);
        var result = Prompts.Show(this, $"Save changes to \"{tab.Title}\" before closing?",
            "ObneVia", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes closes only if the save succeeds; Cancel or dismissing the box keeps the tab.
        return result switch
        {
            MessageBoxResult.Yes => Save(tab, saveAs: false),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    private void OnWindowClosing(object? sender, CancelEventArgs e)
    {
        // The first tab the user cancels stops the whole close; tabs confirmed before it are not
        // closed here.
        foreach (var tab in _tabs.ToList())
            if (!ConfirmClose(tab)) { e.Cancel = true; return; }

        // Everything is settled by this point, so nothing may make a final paint read
        // native memory the session is about to free.
        var settings = App.Settings;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Size is stored only in the Normal state, so a maximized window does not overwrite the
        // restore size.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = ActualWidth;
            settings.WindowHeight = ActualHeight;
        }
        // A panel narrower than 40, such as a hidden one, leaves the previously saved width in
        // place.
        if (PanelColumn.ActualWidth > 40) settings.NavigationPanelWidth = PanelColumn.ActualWidth;
        settings.Save();

        ShutDownLicensing();
        _statusTimer.Stop();
        _searchCancellation?.Cancel();
        _commentGeneration++;
        _active = null;
        DocumentHost.Content = null;
        foreach (var tab in _tabs) tab.Dispose();
        _tabs.Clear();
    }

    // ---- File lifecycle

    public void OpenFile(string path) => _ = OpenFilesAsync(new[] { path });

    private async Task OpenFilesAsync(IReadOnlyList<string> paths)
    {
        // Without Pro, one upgrade prompt is shown and only the PDF paths are kept.
        if (!App.License.IsPro && paths.Any(p => !IsPdfPath(p)))
        {
            PromptUpgrade("Creating PDFs from images and documents");
            paths = paths.Where(IsPdfPath).ToList();
        }
        // Images are held back and merged later, so dropping a.pdf, b.png and c.jpg opens a.pdf
        // and then one new two-page-source PDF from the two images.
        var images = paths.Where(CreateService.IsImageFile).ToList();
        foreach (var path in paths.Where(p => !images.Contains(p)))
        {
            try
            {
                // The extension is lowercased, so ".PDF" opens as a PDF; an extension that is not
                // text or an Office type is also tried as a PDF.
                var extension = Path.GetExtension(path).ToLowerInvariant();
                if (extension == ".pdf") { OpenPdf(path); continue; }
                if (extension == ".txt")
                {
                    var text = await File.ReadAllTextAsync(path);
                    AddTab(DocumentSession.FromNewContent(CreateService.FromText(text)));
                    continue;
                }
                if (OfficeService.AppFor(path) != null) { await ConvertOfficeFileAsync(path); continue; }
                OpenPdf(path);
            }
            catch (Exception ex)
            {
                // Each file fails on its own, so one bad path does not stop the rest.
                HandleError(ex, $"\"{Path.GetFileName(path)}\" could not be opened.");
            }
        }

        if (images.Count > 0)
        {
            try
            {
                // The merge runs on the thread pool while the busy indicator shows.
                var bytes = await RunBusyAsync($"Creating a PDF from {Wording.Count(images.Count, "image")}…",
                    _ => Task.Run(() => CreateService.FromImages(images)), false);
                AddTab(DocumentSession.FromNewContent(bytes));
            }
            catch (Exception ex) { HandleError(ex, "The images could not be turned into a PDF."); }
        }
    }

    private static bool IsPdfPath(string path) => string.Equals(Path.GetExtension(path), ".pdf", StringComparison.OrdinalIgnoreCase);

    private void OpenPdf(string path)
    {
        // The full path lets the same file reached through different relative paths match an open
        // tab, compared without regard to case.
        var full = Path.GetFullPath(path);
        var existing = _tabs.FirstOrDefault(t => string.Equals(t.Session.FilePath, full, StringComparison.OrdinalIgnoreCase));
        if (existing != null) { ShowTab(existing); return; }

        DocumentSession session;
        // The callback gets retry set after a wrong password; a cancelled prompt surfaces as
        // OperationCanceledException and ends the open silently.
        try { session = DocumentSession.Open(full, retry => AskPassword(Path.GetFileName(full), retry)); }
        catch (OperationCanceledException) { return; }

        AddTab(session);
        // Only PDFs opened from disk enter the recent list; text, image and converted documents
        // have no file path yet.
        App.Settings.AddRecent(full);
        RefreshRecentFiles();
        ShowStatus($"Opened {Path.GetFileName(full)} ({Wording.Count(session.Document.PageCount, "page")})");
    }

    private async Task ConvertOfficeFileAsync(string path)
    {
        // Callers reach this only after AppFor returned a value, which the ! relies on.
        var app = OfficeService.AppFor(path)!.Value;
        if (!OfficeService.IsInstalled(app))
        {
            ShowMessage($"Converting {Path.GetExtension(path)} files needs Microsoft {app}, which isn't installed on this computer.",
                MessageBoxImage.Warning);
            return;
        }

        // A GUID gives each conversion its own temp file, which the finally block deletes whether
        // conversion succeeds, fails or is cancelled.
        var temp = Path.Combine(Path.GetTempPath(), $"obnevo-{Guid.NewGuid():N}.pdf");
        try
        {
            await RunBusyAsync($"Converting {Path.GetFileName(path)} with Microsoft {app}…",
                ct => OfficeService.ConvertToPdfAsync(path, temp, ct), true);
            // The whole PDF is read into memory before the finally block deletes the temp file.
            var session = DocumentSession.FromNewContent(await File.ReadAllBytesAsync(temp));
            AddTab(session);
            ShowStatus($"Converted {Path.GetFileName(path)}. Save it to keep the PDF.");
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private string? AskPassword(string name, bool retry)
    {
        var dialog = new OptionsDialog("Password required",
            retry ? $"That password is not correct. Try again to open \"{name}\"."
                  : $"\"{name}\" is protected. Enter its password to open it.",
            "Open").Password("password", "Password");
        // Cancelling the dialog returns null.
        return dialog.ShowFor(this) ? dialog.GetString("password") : null;
    }

    // ---- Recent files

    private void RefreshRecentFiles()
    {
        // Missing files are skipped before the first ten are taken, so a stale entry never hides a
        // live one.
        var items = App.Settings.RecentFiles.Where(File.Exists).Take(10).Select(p => new RecentItem(p)).ToList();
        RecentList.ItemsSource = items;
        NoRecentText.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Recent_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: RecentItem item }) OpenFile(item.Path);
    }

    // ---- Drag and drop

    private void OnWindowDragOver(object sender, DragEventArgs e)
    {
        // A drag already handled by an inner element keeps its own effect; only file drops are
        // accepted as copies.
        if (e.Handled) return;
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        e.Handled = true;   // otherwise a bubbled handler from the document view overrides this
    }

    private async void OnWindowDrop(object sender, DragEventArgs e)
    {
        // Only file drops are opened; Activate brings the window forward before the files load.
        if (e.Handled || e.Data.GetData(DataFormats.FileDrop) is not string[] paths) return;
        e.Handled = true;
        Activate();
        await OpenFilesAsync(paths);
    }
}
