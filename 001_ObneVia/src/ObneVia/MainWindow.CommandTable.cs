/*
 * Maps command names to handlers and implements the file-level commands behind them: creating a
 * blank document, opening files, creating a PDF from files, combining files, printing, switching
 * tabs and building the File menu. BuildCommands returns a table where every handler returns a
 * Task, so synchronous and asynchronous commands can be invoked the same way. The File menu
 * entries use the same command keys as the table. Most handlers act on the active tab held in
 * _active, or on the Session, View and Document of that tab, and do nothing when there is none.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ObneVia.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace ObneVia;

public partial class MainWindow : Window
{
    private const string ReadOnlyReason = "Changing documents is part of ObneVia Pro.";
    private bool? _showingPro;
    private const string PageDragFormat = "ObneVia.Pages";
    private bool _updatingOptions;
    private int _commentGeneration;
    private CancellationTokenSource? _searchCancellation;
    private bool _suppressBookmarkNavigation;
    private Point _dragOrigin;
    private PageThumbnail? _dragCandidate;
    private readonly Dictionary<string, Func<Task>> _commands;
    /// <summary>
    /// Filter entries come in label|pattern pairs joined by "|". The first pair groups every
    /// supported extension so the dialog shows all of them by default, and the last pair lets any
    /// file be picked.
    /// </summary>
    public const string OpenFilter = "All supported files|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.txt;*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx" + "|PDF documents (*.pdf)|*.pdf" + "|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" + "|Office documents|*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx" + "|Text files (*.txt)|*.txt" + "|All files (*.*)|*.*";
    private const string PdfFilter = "PDF documents (*.pdf)|*.pdf";
    private DocumentTab? _active;
    private bool _organizing;
    private bool _syncingPages;
    private CancellationTokenSource? _busyCancellation;
    private int _busyDepth;
    private bool _updatingZoomBox;
    /// <summary>
    /// Keys are set with the indexer initializer, so a repeated key would silently replace the
    /// earlier handler rather than throw. Async methods such as SanitizeAsync are stored directly
    /// because they already match Func&lt;Task&gt;.
    /// </summary>
    private Dictionary<string, Func<Task>> BuildCommands()
    {
        // Runs the action when the delegate is invoked and returns an already-completed task. The
        // delegate is not async, so an exception from the action is thrown straight from the call
        // instead of being stored in a faulted task.
        Func<Task> Sync(Action action)
        {
            return delegate
            {
                action();
                return Task.CompletedTask;
            };
        }
        return new Dictionary<string, Func<Task>>
        {
            ["New"] = Sync(NewDocument),
            ["Open"] = delegate
            {
                return OpenAsync();
            },
            ["Create"] = delegate
            {
                return CreateAsync();
            },
            ["Combine"] = () => CombineAsync(null),
            ["Save"] = Sync(delegate
            {
                // Copying _active into a local means the null check and the Save call refer to the
                // same tab.
                DocumentTab? active = _active;
                if (active != null)
                {
                    Save(active, saveAs: false);
                }
            }),
            ["SaveAs"] = Sync(delegate
            {
                DocumentTab? active = _active;
                if (active != null)
                {
                    Save(active, saveAs: true);
                }
            }),
            ["Print"] = Sync(Print),
            ["Close"] = Sync(delegate
            {
                DocumentTab? active = _active;
                if (active != null)
                {
                    CloseTab(active);
                }
            }),
            ["Exit"] = Sync(Close),
            ["Properties"] = Sync(ShowProperties),
            ["Settings"] = Sync(ShowSettings),
            ["About"] = Sync(ShowAbout),
            ["Licence"] = Sync(delegate
            {
                PromptUpgrade();
            }),
            ["NextTab"] = Sync(delegate
            {
                CycleTab(1);
            }),
            ["PreviousTab"] = Sync(delegate
            {
                CycleTab(-1);
            }),
            ["Undo"] = Sync(delegate
            {
                // With no session the conditional call yields null, which is not equal to true, so
                // no status message is shown.
                if (Session?.Undo() == true)
                {
                    ShowStatus("Undone.");
                }
            }),
            ["Redo"] = Sync(delegate
            {
                if (Session?.Redo() == true)
                {
                    ShowStatus("Redone.");
                }
            }),
            ["ZoomIn"] = Sync(delegate
            {
                View?.ZoomIn();
            }),
            ["ZoomOut"] = Sync(delegate
            {
                View?.ZoomOut();
            }),
            ["FitWidth"] = Sync(delegate
            {
                View?.FitWidth();
            }),
            ["FitPage"] = Sync(delegate
            {
                View?.FitPage();
            }),
            ["ActualSize"] = Sync(delegate
            {
                View?.SetZoom(1.0);
            }),
            ["PreviousPage"] = Sync(delegate
            {
                View?.PreviousPage();
            }),
            ["NextPage"] = Sync(delegate
            {
                View?.NextPage();
            }),
            ["Find"] = Sync(delegate
            {
                OpenSearch();
            }),
            ["SearchNext"] = Sync(delegate
            {
                StepSearch(1);
            }),
            ["SearchPrevious"] = Sync(delegate
            {
                StepSearch(-1);
            }),
            ["TogglePanel"] = Sync(delegate
            {
                // Toggles the side panel: if it is currently visible it is hidden, otherwise it is
                // shown.
                SetPanelVisible(SidePanel.Visibility != Visibility.Visible);
            }),
            ["DeleteSelection"] = Sync(delegate
            {
                View?.DeleteSelection();
            }),
            ["EditSelection"] = Sync(delegate
            {
                View?.EditSelected();
            }),
            ["ReadSelection"] = Sync(delegate
            {
                View?.EditSelected();
            }),
            ["CopySelection"] = Sync(delegate
            {
                View?.CopySelection();
            }),
            ["HighlightSelection"] = Sync(delegate
            {
                View?.MarkupSelection(PdfAnnotationKind.Highlight);
            }),
            ["PlaceImage"] = Sync(delegate
            {
                // The tool changes only when ChooseImage reports a chosen image. ChangeImage below
                // calls UpdateUi whatever the result.
                if (ChooseImage())
                {
                    SetTool(ViewerTool.PlaceImage);
                }
            }),
            ["AddImage"] = Sync(delegate
            {
                if (ChooseImage())
                {
                    SetTool(ViewerTool.AddImage);
                }
            }),
            ["ChangeImage"] = Sync(delegate
            {
                ChooseImage();
                UpdateUi();
            }),
            ["ShowComments"] = Sync(delegate
            {
                ShowPanel("Comments");
            }),
            ["ExportComments"] = Sync(ExportComments),
            ["FlattenComments"] = Sync(FlattenComments),
            ["DeleteComment"] = Sync(DeleteSelectedComment),
            ["Watermark"] = Sync(AddWatermark),
            ["HeaderFooter"] = Sync(AddHeaderFooter),
            ["PageNumbers"] = Sync(AddPageNumbers),
            ["Bates"] = Sync(AddBatesNumbers),
            ["Attach"] = Sync(AttachFile),
            ["ShowBookmarks"] = Sync(delegate
            {
                ShowPanel("Bookmarks");
            }),
            ["Organize"] = Sync(delegate
            {
                SetOrganizing(!_organizing);
            }),
            ["RotateLeft"] = Sync(delegate
            {
                RotatePages(-1);
            }),
            ["RotateRight"] = Sync(delegate
            {
                RotatePages(1);
            }),
            ["DeletePages"] = Sync(DeletePages),
            ["DuplicatePages"] = Sync(delegate
            {
                // EditPages receives a factory that, given a list of page indexes, returns the
                // edit to run on the PdfiumDocument. The indexes are captured in the closure.
                EditPages("Duplicate pages", (IReadOnlyList<int> pages) => delegate(PdfiumDocument document)
                {
                    document.DuplicatePages(pages);
                });
            }),
            ["ReversePages"] = Sync(ReversePages),
            ["InsertBlank"] = Sync(InsertBlankPages),
            ["InsertFile"] = Sync(InsertFromFile),
            ["ReplacePages"] = Sync(ReplacePages),
            ["ExtractPages"] = Sync(ExtractPages),
            ["Split"] = Sync(SplitDocument),
            ["CropMargins"] = Sync(CropMargins),
            ["PageSize"] = Sync(ChangePageSize),
            ["NUp"] = Sync(MakeNUp),
            ["Sign"] = Sync(ShowSignMenu),
            ["HighlightFields"] = Sync(ToggleFieldHighlight),
            ["FlattenForm"] = Sync(FlattenForm),
            ["Encrypt"] = Sync(SetPassword),
            ["RemoveSecurity"] = Sync(RemoveSecurity),
            ["Unlock"] = Sync(Unlock),
            ["FindRedact"] = Sync(FindAndRedact),
            ["ApplyRedactions"] = Sync(ApplyRedactions),
            ["ClearRedactions"] = Sync(delegate
            {
                View?.ClearRedactions();
            }),
            ["Sanitize"] = SanitizeAsync,
            ["ShowSignatures"] = Sync(delegate
            {
                ShowPanel("Signatures");
            }),
            ["DigitalId"] = Sync(CreateDigitalId),
            ["Ocr"] = OcrAsync,
            ["Compress"] = CompressAsync,
            ["Compare"] = CompareAsync,
            ["ExportWord"] = ExportWordAsync,
            ["ExportImages"] = ExportImagesAsync,
            ["ExportText"] = Sync(ExportText),
            ["ExtractImages"] = ExtractImagesAsync,
            ["FlattenPages"] = Sync(FlattenSelectedPages),
            ["ShowAttachments"] = Sync(delegate
            {
                ShowPanel("Attachments");
            }),
            ["BookmarkAdd"] = Sync(AddBookmark),
            ["BookmarkRename"] = Sync(RenameBookmark),
            ["BookmarkDelete"] = Sync(DeleteBookmark),
            ["BookmarkUp"] = Sync(delegate
            {
                MoveBookmark(-1);
            }),
            ["BookmarkDown"] = Sync(delegate
            {
                MoveBookmark(1);
            }),
            ["BookmarkIndent"] = Sync(IndentBookmark),
            ["BookmarkOutdent"] = Sync(OutdentBookmark),
            ["AttachmentSave"] = Sync(SaveAttachment),
            ["AttachmentOpen"] = Sync(OpenAttachment),
            ["AttachmentDelete"] = Sync(DeleteAttachment)
        };
    }
    /// <summary>
    /// The menu is built again on each click, so enabled states and the recent list match the
    /// current tab and settings at the moment it opens.
    /// </summary>
    private void FileMenu_Click(object sender, RoutedEventArgs e)
    {
        ContextMenu menu = new ContextMenu
        {
            PlacementTarget = FileButton,
            Placement = PlacementMode.Bottom
        };
        bool hasDocument = _active != null;
        menu.Items.Add(Item("New blank document", "New", "Ctrl+N", enabled: true));
        menu.Items.Add(Item("Open…", "Open", "Ctrl+O", enabled: true));
        MenuItem recent = new MenuItem
        {
            Header = "Open recent"
        };
        // Recent paths that no longer exist on disk are skipped before the first 12 are taken, so
        // deleted files do not use up slots.
        foreach (string path in App.Settings.RecentFiles.Where(File.Exists).Take(12))
        {
            MenuItem recentItem = new MenuItem
            {
                Header = path.Replace("_", "__"),
                ToolTip = path
            };
            // Each foreach iteration has its own path variable, so each handler opens its own
            // file.
            recentItem.Click += delegate
            {
                OpenFile(path);
            };
            recent.Items.Add(recentItem);
        }
        // With no existing recent files, the submenu is left in place but disabled.
        recent.IsEnabled = recent.Items.Count > 0;
        menu.Items.Add(recent);
        menu.Items.Add(Item("Create PDF from files…", "Create", null, enabled: true));
        menu.Items.Add(Item("Combine files…", "Combine", null, enabled: true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Save", "Save", "Ctrl+S", hasDocument));
        menu.Items.Add(Item("Save as…", "SaveAs", "Ctrl+Shift+S", hasDocument));
        menu.Items.Add(Item("Export to Word…", "ExportWord", null, hasDocument));
        menu.Items.Add(Item("Export as images…", "ExportImages", null, hasDocument));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Print…", "Print", "Ctrl+P", hasDocument));
        menu.Items.Add(Item("Document properties…", "Properties", "Ctrl+D", hasDocument));
        menu.Items.Add(Item("Settings…", "Settings", null, enabled: true));
        // The same Licence command is used either way; only the label changes with the licence
        // state.
        menu.Items.Add(Item(App.License.IsPro ? "Licence…" : "Upgrade to Pro…", "Licence", null, enabled: true));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Close document", "Close", "Ctrl+W", hasDocument));
        menu.Items.Add(Item("Exit", "Exit", null, enabled: true));
        menu.IsOpen = true;
    }
    /// <summary>
    /// Adding Count before the modulo keeps the dividend non-negative, because C# % keeps the sign
    /// of the left operand. With 3 tabs and the first active, direction -1 gives (0 - 1 + 3) % 3 =
    /// 2, so it wraps to the last tab. With fewer than two tabs nothing happens.
    /// </summary>
    private void CycleTab(int direction)
    {
        if (_tabs.Count >= 2 && _active != null)
        {
            int index = (_tabs.IndexOf(_active) + direction + _tabs.Count) % _tabs.Count;
            ShowTab(_tabs[index]);
        }
    }
    private void NewDocument()
    {
        OptionsDialog optionsDialog = new OptionsDialog("New blank document", null, "Create").Choice("size", "Page size", PaperSizes.Select(p => p.Label), 0).Choice("orientation", "Orientation", ["Portrait", "Landscape"], 0).Number("pages", "Number of pages", 1.0, 1.0, 500.0);
        if (!optionsDialog.ShowFor(this))
        {
            return;
        }
        // Math.Max turns a negative choice into index 0, so the first paper size is used instead
        // of indexing out of range.
        var size = PaperSizes[Math.Max(0, optionsDialog.GetChoice("size"))];
        double width = size.W;
        double height = size.H;
        // Choice 1 is "Landscape" in the list above. Swapping the sides turns, for example, W 612
        // by H 792 into a 792 by 612 page.
        if (optionsDialog.GetChoice("orientation") == 1)
        {
            double swap = height;
            height = width;
            width = swap;
        }
        AddTab(DocumentSession.CreateBlank(width, height, optionsDialog.GetInt("pages")));
    }
    /// <summary>
    /// Several files can be picked at once, and all of them go to OpenFilesAsync together.
    /// </summary>
    private async Task OpenAsync()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Filter = OpenFilter,
            Multiselect = true,
            InitialDirectory = App.Settings.LastFolder
        };
        if (Prompts.Ask(dialog, this))
        {
            await OpenFilesAsync(dialog.FileNames);
        }
    }
    /// <summary>
    /// The filter repeats the extensions of OpenFilter with shorter labels.
    /// </summary>
    private async Task CreateAsync()
    {
        OpenFileDialog dialog = new OpenFileDialog
        {
            Title = "Choose files to turn into a PDF",
            Filter = "Supported files|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.txt;*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx" + "|PDF documents|*.pdf" + "|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" + "|Office documents|*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx" + "|Text files|*.txt" + "|All files|*.*",
            Multiselect = true,
            InitialDirectory = App.Settings.LastFolder
        };
        if (!Prompts.Ask(dialog, this))
        {
            return;
        }
        // A single file of any type, or any number of image-only files, is opened directly. Any
        // other mix of several files goes to the combine flow. For example, two PNGs open
        // directly, while a PNG plus a DOCX goes to CombineAsync.
        if (dialog.FileNames.Length == 1 || dialog.FileNames.All(CreateService.IsImageFile))
        {
            await OpenFilesAsync(dialog.FileNames);
        }
        else
        {
            await CombineAsync(dialog.FileNames);
        }
    }
    /// <summary>
    /// When paths is null, the list is seeded with the active document, if any. Otherwise only the
    /// given files are loaded. The user then arranges everything in MergeDialog.
    /// </summary>
    private async Task CombineAsync(IReadOnlyList<string>? paths)
    {
        List<MergeDialog.Entry> entries = new List<MergeDialog.Entry>();
        if (paths == null)
        {
            DocumentSession? session = _active?.Session;
            // A session for which KeepsOriginalEncryption is true is not offered as an entry.
            // Pending form changes are committed first so that Snapshot includes values typed into
            // fields.
            if (session != null && !session.KeepsOriginalEncryption)
            {
                session.CommitPendingFormChanges();
                entries.Add(new MergeDialog.Entry
                {
                    Name = session.DisplayName,
                    Bytes = session.Snapshot,
                    PageCount = session.Document.PageCount,
                    Source = "open document"
                });
            }
        }
        // Each file is loaded separately. A failure is reported by name and that file is skipped,
        // so the rest can still be combined. A null entry is skipped without a message.
        foreach (string path in paths ?? Array.Empty<string>())
        {
            try
            {
                MergeDialog.Entry entry = MergeDialog.LoadEntry(path, this);
                if (entry != null)
                {
                    entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                HandleError(ex, "\"" + Path.GetFileName(path) + "\" could not be added.");
            }
        }
        MergeDialog mergeDialog = new MergeDialog(entries);
        mergeDialog.Owner = this;
        // The lifted ! on a bool? gives null when Hook is unset, so ?? falls through to showing
        // the dialog modally, where a null result counts as cancel. When Hook is set, its false
        // result cancels instead.
        if (!MergeDialog.Hook?.Invoke(mergeDialog) ?? !mergeDialog.ShowDialog().GetValueOrDefault())
        {
            return;
        }
        IReadOnlyList<MergeInput> inputs = mergeDialog.Inputs;
        MergeOptions options = mergeDialog.Options;
        // The merge runs on the thread pool while the busy state is shown. The cancellation token
        // is not passed into the merge.
        byte[] bytes = await this.RunBusyAsync("Combining " + Wording.Count(inputs.Count, "file") + "…", (CancellationToken _) => Task.Run(() => MergeService.Merge(inputs, options)));
        // The merged bytes become a new document session in a new tab. Nothing is written to disk
        // until the user saves.
        AddTab(DocumentSession.FromNewContent(bytes));
        // Document is read after AddTab, so the page count is taken from whatever document is
        // current at that point.
        ShowStatus(string.Format("Combined {0} into {1}. Save to keep the result.", Wording.Count(inputs.Count, "file"), Wording.Count(Document.PageCount, "page")));
    }
    private void Print()
    {
        // Both Session and Document must be present; otherwise the command silently does nothing.
        if (Session != null && Document != null)
        {
            RequirePermission(PdfPermissions.PrintHighQuality);
            // Form edits still pending are committed before printing so the printed pages show the
            // typed values.
            Session.CommitPendingFormChanges();
            // View.CurrentPage is passed along with the document. The status message appears only
            // when PrintService.Print returns true.
            if (PrintService.Print(this, Document, Session.DisplayName, View.CurrentPage))
            {
                ShowStatus("Sent to the printer.");
            }
        }
    }
}
