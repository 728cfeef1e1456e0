/*
 * Lets the user build an ordered list of files to join, each with the pages to take from it; once
 * the dialog closes with DialogResult true, the caller reads the result through Inputs and
 * Options. LoadEntry turns a path into an Entry. It converts text, image and Office files to PDF
 * bytes, opens the bytes with PDFium to count the pages, and keeps asking for a password until one
 * opens the file or the user cancels. Every add, move or remove changes _entries and then rebuilds
 * all rows through ShowEntries, while typing in a page box writes straight into its Entry. Accept
 * refuses to close while any entry's pages parse to no page.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;

namespace ObneVia.Dialogs;

/// <summary>"Combine files": the documents to join, in order, each with the pages to take from it.</summary>
public sealed class MergeDialog : Window
{
    /// <summary>
    /// The list belongs to the dialog, but the Entry objects are the caller's, so page edits made
    /// here reach them as well.
    /// </summary>
    private readonly List<Entry> _entries;
    private readonly StackPanel _list = new() { Margin = new Thickness(20, 12, 20, 4) };
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 10), Visibility = Visibility.Collapsed };
    private readonly CheckBox _bookmarkEachFile = new() { Content = "Add a bookmark for each file", IsChecked = true, Margin = new Thickness(0, 0, 0, 4) };
    private readonly CheckBox _keepBookmarks = new() { Content = "Keep the files' own bookmarks", IsChecked = true, Margin = new Thickness(0, 0, 0, 4) };
    private readonly CheckBox _keepFormFields = new() { Content = "Keep form fields", IsChecked = true };
    private readonly Button _combine = new() { Content = "Combine", IsDefault = true };

    public MergeDialog(IEnumerable<Entry> entries)
    {
        _entries = entries.ToList();
        DialogParts.Dress(this, "Combine files", 620);

        _combine.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Cancel", IsCancel = true };
        var add = new Button { Content = "Add files…", Padding = new Thickness(10, 2, 10, 2) };
        add.Click += (_, _) => AddFiles();

        var options = new StackPanel { Margin = new Thickness(20, 8, 20, 14) };
        options.Children.Add(_bookmarkEachFile);
        options.Children.Add(_keepBookmarks);
        options.Children.Add(_keepFormFields);

        var header = DialogParts.Header(this, "Combine files",
            "The files are joined in this order. Type page ranges such as 1-3, 5 to take only some pages.");
        var list = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height * 0.5,
            MinHeight = 120,
            Content = _list,
        };
        // The footer sits at the very bottom, the options above it and _message above those; the
        // file list fills the rest.
        Content = DialogParts.Frame(header, list, DialogParts.Footer(this, add, _combine, cancel), options, _message);

        // Draws the rows given at construction and enables Combine only if there are any.
        ShowEntries();
    }

    /// <summary>Tests answer the dialog here instead of showing it.</summary>
    internal static Func<MergeDialog, bool>? Hook { get; set; }

    /// <summary>What to combine, in order, with the pages chosen for each.</summary>
    public IReadOnlyList<MergeInput> Inputs =>
        _entries.Select(e => new MergeInput(e.Name, e.Bytes, e.Password, PageRanges.Parse(e.Pages, e.PageCount))).ToList();

    public MergeOptions Options => new()
    {
        BookmarkEachFile = _bookmarkEachFile.IsChecked == true,
        KeepBookmarks = _keepBookmarks.IsChecked == true,
        KeepFormFields = _keepFormFields.IsChecked == true,
    };

    /// <summary>
    /// Reads a file to combine. A PDF that needs a password asks for it; images, text files and Office
    /// documents are first turned into a PDF.
    /// </summary>
    /// <returns>Null when the user cancels the password prompt.</returns>
    public static Entry? LoadEntry(string path, Window owner)
    {
        var name = Path.GetFileName(path);
        // The first case that fits wins, so a .txt file is always read as text; a file that no
        // case claims is taken to be a PDF already.
        var bytes = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".txt" => CreateService.FromText(File.ReadAllText(path)),
            _ when CreateService.IsImageFile(path) => CreateService.FromImages([path]),
            _ when OfficeService.AppFor(path) is not null => ConvertWithOffice(path),
            _ => File.ReadAllBytes(path),
        };

        string? password = null;
        // Loops until the bytes open, the user cancels or some other error escapes to the caller.
        // The first pass tries no password; later passes only change the wording of the prompt.
        for (var retry = false; ; retry = true)
        {
            try
            {
                // Opened only to read the page count; the entry keeps the bytes and the password.
                using var document = PdfiumDocument.Load(bytes, password);
                return new Entry { Name = name, Bytes = bytes, PageCount = document.PageCount, Source = path, Password = password };
            }
            catch (PdfPasswordException)
            {
                var dialog = new OptionsDialog("Password required",
                    retry ? $"That password is not correct. Try again to add \"{name}\"."
                          : $"\"{name}\" is protected. Enter its password to add it.",
                    "Add").Password("password", "Password");
                if (!dialog.ShowFor(owner))
                {
                    // Cancelling abandons this file: null comes back, and AddFiles adds nothing
                    // for it.
                    return null;
                }
                password = dialog.GetString("password");
            }
        }
    }

    private static byte[] ConvertWithOffice(string path)
    {
        // A fresh name on every call, so two conversions never share a temp file.
        var temp = Path.Combine(Path.GetTempPath(), $"obnevo-{Guid.NewGuid():N}.pdf");
        try
        {
            // Waits for the Office conversion to finish before reading its output. The finally
            // block removes the temp file whether or not this succeeds.
            OfficeService.ConvertToPdfAsync(path, temp).GetAwaiter().GetResult();
            return File.ReadAllBytes(temp);
        }
        finally
        {
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    private void ShowEntries()
    {
        _list.Children.Clear();
        // Each row's buttons capture its index, so the rows are rebuilt after every change to keep
        // those indices matching the list.
        for (var i = 0; i < _entries.Count; i++)
        {
            _list.Children.Add(Row(_entries[i], i));
        }
        if (_entries.Count == 0)
        {
            _list.Children.Add(new TextBlock { Text = "Add the files to combine.", Foreground = (Brush)FindResource("SubtleTextBrush") });
        }
        // Combine stays disabled while the list is empty.
        _combine.IsEnabled = _entries.Count > 0;
    }

    private Grid Row(Entry entry, int index)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock { Text = UntrustedFiles.DisplayName(entry.Name), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
        names.Children.Add(new TextBlock
        {
            Text = $"{entry.Source} · {Wording.Count(entry.PageCount, "page")}",
            Foreground = (Brush)FindResource("SubtleTextBrush"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        row.Children.Add(names);

        var pages = new TextBox { Text = entry.Pages, Width = 110, Margin = new Thickness(12, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center, ToolTip = "Pages to take" };
        // Writes each keystroke into the entry without a rebuild, so the box keeps focus while the
        // user types.
        pages.TextChanged += (_, _) => entry.Pages = pages.Text;
        Grid.SetColumn(pages, 1);
        row.Children.Add(pages);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Move up is disabled on the first row and Move down on the last, so Move never gets an
        // index outside the list.
        buttons.Children.Add(RowButton("\uE70E", "Move up", index > 0, () => Move(index, index - 1)));
        buttons.Children.Add(RowButton("\uE70D", "Move down", index < _entries.Count - 1, () => Move(index, index + 1)));
        buttons.Children.Add(RowButton("\uE711", "Remove", true, () =>
        {
            _entries.RemoveAt(index);
            ShowEntries();
        }));
        Grid.SetColumn(buttons, 2);
        row.Children.Add(buttons);
        return row;
    }

    private Button RowButton(string glyph, string name, bool enabled, Action action)
    {
        var button = new Button
        {
            Content = glyph,
            FontFamily = (FontFamily)FindResource("IconFont"),
            ToolTip = name,
            IsEnabled = enabled,
            Width = 28,
            Height = 26,
            Margin = new Thickness(2, 0, 0, 0),
        };
        button.Click += (_, _) => action();
        return button;
    }

    private void Move(int from, int to)
    {
        (_entries[from], _entries[to]) = (_entries[to], _entries[from]);
        ShowEntries();
    }

    private void AddFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add files to combine",
            Filter = MainWindow.OpenFilter,
            Multiselect = true,
        };
        if (!Prompts.Ask(dialog, this))
        {
            return;
        }
        // Each file is loaded on its own: a failure shows a warning for that file, and the rest
        // are still added.
        foreach (var path in dialog.FileNames)
        {
            try
            {
                if (LoadEntry(path, this) is { } entry)
                {
                    _entries.Add(entry);
                }
            }
            catch (Exception ex)
            {
                Prompts.Show(this, $"\"{Path.GetFileName(path)}\" could not be added. {ex.Message}", "ObneVia",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
        // Redrawn once, after all the files.
        ShowEntries();
    }

    private void Accept()
    {
        // Checks the entries in list order and names only the first one whose pages parse to
        // nothing; the dialog stays open.
        if (_entries.FirstOrDefault(e => PageRanges.Parse(e.Pages, e.PageCount).Count == 0) is { } bad)
        {
            DialogParts.ShowMessage(_message,
                $"\"{bad.Pages.Trim()}\" names no page of {bad.Name}. Use page numbers from 1 to {bad.PageCount}, such as 1-3, 5.");
            return;
        }
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        DialogResult = true;
    }

    /// <summary>One file to combine.</summary>
    public sealed class Entry
    {
        /// <summary>The file name, used for its bookmark.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>The PDF itself (converted when the file was not a PDF).</summary>
        public byte[] Bytes { get; set; } = [];

        /// <summary>
        /// Read when the file was loaded; page ranges are parsed against it.
        /// </summary>
        public int PageCount { get; set; }

        /// <summary>Where it came from: a path, or "open document".</summary>
        public string Source { get; set; } = string.Empty;

        /// <summary>The password that opens it, when it has one.</summary>
        public string? Password { get; set; }

        /// <summary>The pages to take, as typed.</summary>
        public string Pages { get; set; } = "all";
    }
}
