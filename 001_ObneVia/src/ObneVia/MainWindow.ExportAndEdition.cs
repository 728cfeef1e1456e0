/*
 * These MainWindow members export pages as images or text, extract embedded pictures, add links
 * and form fields at a picked page rectangle, gate features by Free or Pro edition, and drive the
 * annotation options bar. The export and extract commands share one pattern: bail out without an
 * open Session and Document, demand copy permission, collect choices from an OptionsDialog, run
 * the heavy work in Task.Run under RunBusyAsync, and then report the result. Licence changes flow
 * through License_Changed into ApplyEdition, which sets Pro badges on the registered controls and
 * sets the read-only state of each open tab. The options bar keeps the controls and the _tool
 * settings in step in both directions, and the _updatingOptions flag stops programmatic updates
 * from being written back.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Win32;
using ObneVia.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using ObneVia.Licensing;
using ObneVia.Dialogs;
using ObneVia.ViewModels;
using ObneVia.Views;

namespace ObneVia;

public partial class MainWindow : Window
{
    /// <summary>
    /// Format indexes follow the dialog's list: 0 PNG, 1 JPEG, 2 TIFF per page, 3 multi-page TIFF,
    /// 4 BMP. Index 3 takes its own single-file path, and the others share ExportImages.
    /// </summary>
    async Task ExportImagesAsync()
    {
        if (Session is null || Document is null) return;
        RequirePermission(PdfPermissions.Copy);
        var dlg = new OptionsDialog("Export pages as images", null, "Export")
            .Pages("pages", "Pages", Document.PageCount)
            .Choice("format", "Format", ["PNG", "JPEG", "TIFF (one file per page)", "TIFF (single multi-page file)", "BMP"], 0)
            .Number("dpi", "Resolution (dpi)", 150, 36, 1200, 0)
            .Number("quality", "JPEG quality (1-100)", 90, 1, 100, 0)
            .FolderPath("folder", "Save into folder", SuggestFolder());
        if (!dlg.ShowFor(this)) return;

        var pages = dlg.GetPages("pages", Document.PageCount);
        var dpi = dlg.GetDouble("dpi");
        var quality = dlg.GetInt("quality");
        var folder = dlg.GetString("folder");
        // Splitting on invalid file-name characters and joining with "_" swaps each such character
        // for an underscore, so a display name of "a:b.pdf" gives the base name "a_b".
        var baseName = string.Join("_", Path.GetFileNameWithoutExtension(Session!.DisplayName).Split(Path.GetInvalidFileNameChars()));
        // This runs on the UI thread before Document is handed to the background task that renders
        // the pages.
        Session.CommitPendingFormChanges();

        var choice = dlg.GetChoice("format");
        // The multi-page TIFF branch writes one file, passes no progress, and its lambda ignores
        // the cancellation token.
        if (choice == 3)
        {
            var path = FileHelpers.UniquePath(Path.Combine(folder, baseName + ".tif"));
            await RunBusyAsync("Exporting…", _ => Task.Run(() => ExportService.ExportMultipageTiff(Document, pages, dpi, path)), false);
            ShowStatus($"Saved {Path.GetFileName(path)}.");
            return;
        }
        // Index 2 becomes per-page TIFF here, while 0 and any unlisted index fall through to PNG.
        var format = choice switch { 1 => ImageExportFormat.Jpeg, 2 => ImageExportFormat.Tiff, 4 => ImageExportFormat.Bmp, _ => ImageExportFormat.Png };
        // Progress<int> is created on the UI thread, so each report is posted back to it and shows
        // the count done out of pages.Count.
        var progress = new Progress<int>(done => ReportProgress(done, pages.Count, null));
        var saved = await RunBusyAsync("Exporting pages…", ct => Task.Run(() =>
            ExportService.ExportImages(Document, pages, dpi, format, quality, folder, baseName, progress, ct), ct));
        ShowStatus($"Exported {Wording.Count(saved.Count, "image")} to {folder}.");
        // Shell execution of a folder path opens it in the system file browser.
        if (Confirm($"Exported {Wording.Count(saved.Count, "image")}. Open the folder?", "OK"))
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// The text is extracted twice. The first extraction is written as UTF-8. The second, without
    /// page headings, is used only to judge whether the document held real text.
    /// </summary>
    void ExportText()
    {
        if (Session is null || Document is null) return;
        RequirePermission(PdfPermissions.Copy);
        var dlg = new SaveFileDialog { Filter = "Text file|*.txt", FileName = SuggestFileName(".txt"), InitialDirectory = SuggestFolder() };
        if (!Prompts.Ask(dlg, this)) return;

        // The wait cursor scope covers both extractions and the file write, ending when the using
        // block exits.
        using (WaitCursor())
        {
            var text = ExportService.ExtractText(Document);
            FileHelpers.WriteAllBytesSafely(dlg.FileName, Encoding.UTF8.GetBytes(text));
            // The threshold is five letters or digits per page, so a 10-page file with fewer than
            // 50 gives the hint about recognizing scanned text.
            ShowStatus(ExportService.ExtractText(Document, null, pageHeadings: false).Count(char.IsLetterOrDigit) < Document.PageCount * 5
                ? "Exported, but there was little text. If this is a scan, run Tools › Recognize text first."
                : $"Exported the text to {Path.GetFileName(dlg.FileName)}.");
        }
    }

    /// <summary>
    /// Embedded images are pulled page by page, and each one is saved as PNG under a name built
    /// from the document name, the 1-based page number and the image's position on that page.
    /// </summary>
    async Task ExtractImagesAsync()
    {
        if (Session is null || Document is null) return;
        RequirePermission(PdfPermissions.Copy);
        var dlg = new OptionsDialog("Extract images", "Saves the pictures embedded in the pages at their original resolution.", "Extract")
            .Pages("pages", "Pages", Document.PageCount).Number("min", "Skip images smaller than (pixels)", 32, 1, 2000, 0)
            .FolderPath("folder", "Save into folder", SuggestFolder());
        if (!dlg.ShowFor(this)) return;

        var pages = dlg.GetPages("pages", Document.PageCount);
        // Images smaller than this pixel count are not returned by ExtractImages.
        var minimum = dlg.GetInt("min");
        var folder = dlg.GetString("folder");
        var baseName = string.Join("_", Path.GetFileNameWithoutExtension(Session!.DisplayName).Split(Path.GetInvalidFileNameChars()));

        var saved = await RunBusyAsync("Extracting images…", ct => Task.Run(() =>
        {
            var count = 0;
            foreach (var page in pages)
            {
                // Cancellation is checked once per page, so a page that has started still writes
                // all its images.
                ct.ThrowIfCancellationRequested();
                var images = Document.ExtractImages(page, minimum);
                for (var i = 0; i < images.Count; i++)
                {
                    // For page index 0 and its second image, a base name of "report" gives
                    // "report-p1-2.png" before UniquePath is applied.
                    FileHelpers.WriteAllBytesSafely(FileHelpers.UniquePath(Path.Combine(folder, $"{baseName}-p{page + 1}-{i + 1}.png")),
                        Imaging.Encode(images[i], ImageExportFormat.Png, 90));
                    count++;
                }
            }
            return count;
        }, ct));
        // The count returned from the worker decides between the "nothing found" message and the
        // offer to open the folder.
        if (saved == 0)
            ShowMessage("No images were found on those pages.", MessageBoxImage.Information);
        else if (Confirm($"Saved {Wording.Count(saved, "image")}. Open the folder?", "OK"))
            Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true });
    }

    /// <summary>
    /// Shows the add-link dialog for the rectangle the view reported. Any failure, including a
    /// rejected address, goes to HandleError.
    /// </summary>
    void View_LinkRequested(object? sender, PageRectEventArgs e)
    {
        try
        {
            if (Document is null) return;
            RequireFullAccess("Add link");
            var dlg = new OptionsDialog("Add link", null, "Add")
                .Choice("kind", "Link to", ["A web page", "A page in this document"], 0)
                .Text("url", "Web address", "https://", multiline: false)
                .Number("page", "Page number", Math.Min(Document.PageCount, e.PageIndex + 2), 1, Document.PageCount, 0);
            if (!dlg.ShowFor(this)) return;
            string? uri = null;
            int? page = null;
            if (dlg.GetChoice("kind") == 0)
            {
                uri = dlg.GetString("url").Trim();
                // Only absolute http, https or mailto addresses pass, so "example.com" with no
                // scheme is refused.
                if (!(Uri.TryCreate(uri, UriKind.Absolute, out var asUri) && asUri.Scheme is "http" or "https" or "mailto"))
                    throw new InvalidOperationException("Enter a full web address starting with http://, https:// or mailto:.");
            }
            else page = dlg.GetInt("page") - 1;
            // Exactly one of uri and page is set, depending on the chosen kind, and the other
            // stays null.
            Transform("Add link", bytes => LinkService.AddLink(bytes, e.PageIndex, e.Rect, uri, page));
        }
        catch (Exception ex) { HandleError(ex); }
    }

    /// <summary>
    /// Builds a FieldDefinition from the current field tool and the clicked rectangle, showing only
    /// the options that suit the field kind.
    /// </summary>
    void View_FormFieldRequested(object? sender, PageRectEventArgs e)
    {
        try
        {
            if (Document is null) return;
            RequireFullAccess("Add form field");
            var kind = _tool.FieldKind;
            // Fields are counted on every page, one GetFormFields call per page, to number the
            // default name.
            var existing = Enumerable.Range(0, Document.PageCount).Sum(p => Document.GetFormFields(p).Count);
            var dlg = new OptionsDialog($"Add {DescribeField(kind)}", $"Page {e.PageIndex + 1}", "Add")
                .Text("name", "Field name", $"{kind}{existing + 1}", false, true)
                .Text("tooltip", "Tooltip (shown when hovering)", string.Empty, multiline: false);
            if (kind is FieldKind.Dropdown or FieldKind.ListBox)
                dlg.Text("options", "Choices (one per line)", "Option 1\nOption 2\nOption 3", multiline: true);
            if (kind is FieldKind.Text or FieldKind.MultilineText or FieldKind.Dropdown or FieldKind.ListBox)
                dlg.Number("size", "Font size (0 = automatic)", 0, 0, 72, 0);
            // Signature fields get no Required option, and other kinds all do.
            if (kind is not FieldKind.Signature) dlg.Check("required", "Required field", false);
            if (!dlg.ShowFor(this)) return;
            // Choice lines are trimmed and blank ones dropped, so "A\n\n B " yields ["A", "B"].
            var options = dlg.GetString("options").Split('\n').Select(o => o.Trim()).Where(o => o.Length > 0).ToList();
            var field = new FieldDefinition(kind, dlg.GetString("name"), e.PageIndex, e.Rect)
            {
                Options = options,
                Value = kind == FieldKind.Dropdown && options.Count > 0 ? options[0] : string.Empty,
                FontSize = dlg.GetDouble("size"),
                Required = dlg.GetBool("required"),
                Tooltip = dlg.GetString("tooltip")
            };
            Transform($"Add {DescribeField(kind)}", bytes => FormDesignService.AddFields(bytes, [field]));
            ShowStatus("Field added. Keep clicking to add more, or press Esc to finish. Use the Select tool to fill it in.");
        }
        catch (Exception ex) { HandleError(ex); }
    }

    /// <summary>
    /// Text and any kind not listed fall through to "text field".
    /// </summary>
    static string DescribeField(FieldKind kind) => kind switch
    {
        FieldKind.MultilineText => "multi-line text field",
        FieldKind.CheckBox => "check box",
        FieldKind.Dropdown => "dropdown",
        FieldKind.ListBox => "list box",
        FieldKind.Signature => "signature field",
        _ => "text field"
    };

    static IDisposable WaitCursor() => new CursorScope();

    /// <summary>
    /// Each start-page button whose Tag is a string is registered for edition badges. Licence
    /// checks then run on every timer tick and once when the window loads, and ApplyEdition sets
    /// the initial state.
    /// </summary>
    void InitializeLicensing()
    {
        foreach (var button in Descendants(StartPage).OfType<ButtonBase>())
        {
            if (button.Tag is not string tag) continue;
            RegisterEditionControl(button, tag);
        }
        _licenseTimer.Tick += async (_, _) => await CheckLicenseAsync();
        App.License.Changed += License_Changed;
        _licenseTimer.Start();
        Loaded += async (_, _) => await CheckLicenseAsync();
        ApplyEdition();
    }

    /// <summary>
    /// This undoes the timer start and the Changed subscription made in InitializeLicensing.
    /// </summary>
    void ShutDownLicensing()
    {
        _licenseTimer.Stop();
        App.License.Changed -= License_Changed;
    }

    /// <summary>
    /// Tags starting with "Tool:" are judged by their parsed tool. Tags starting with "Field:" are
    /// never free, and any other tag is looked up as a feature name.
    /// </summary>
    void RegisterEditionControl(FrameworkElement control, string tag, string? label = null)
    {
        var free = tag.StartsWith("Tool:", StringComparison.Ordinal)
            ? Features.IsFree(ParseToolTag(tag).Tool)
            : !tag.StartsWith("Field:", StringComparison.Ordinal) && Features.IsFree(tag);
        _editionControls.Add((control, free));
        // TryAdd keeps the first label registered for a tag, and later ones are ignored.
        if (!string.IsNullOrWhiteSpace(label)) _ribbonLabels.TryAdd(tag, label);
    }

    /// <summary>
    /// Refreshes only when the licence reports it needs a check. Errors are logged and not shown to
    /// the user.
    /// </summary>
    async Task CheckLicenseAsync()
    {
        if (!App.License.NeedsCheck) return;
        try { await App.License.RefreshAsync(); }
        catch (Exception ex) { Log.Error(ex); }
    }

    void License_Changed(object? sender, EventArgs e)
    {
        // Changed may be raised off the UI thread, so the handler re-posts itself to the
        // Dispatcher before it touches any controls.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => License_Changed(sender, e));
            return;
        }
        var wasPro = _showingPro;
        ApplyEdition();
        // A status message appears only when the shown edition actually flips between Pro and
        // Free, compared against the value recorded by the previous ApplyEdition.
        if (wasPro == true && !App.License.IsPro)
            ShowStatus("ObneVia is now in Free mode: you can read, search, copy and print.");
        else if (wasPro == false && App.License.IsPro)
            ShowStatus("ObneVia Pro is active. Every tool is unlocked.");
    }

    /// <summary>
    /// Records the edition now shown, then updates badges, open tabs, the edition button and the
    /// Free card, and ends with UpdateUi.
    /// </summary>
    void ApplyEdition()
    {
        var license = App.License;
        var pro = license.IsPro;
        _showingPro = pro;
        foreach (var (control, free) in _editionControls)
            Glyph.SetProBadge(control, !pro && !free);
        foreach (var tab in _tabs) ApplyEdition(tab);

        EditionText.Text = pro ? "Pro" : "Upgrade to Pro";
        EditionIcon.Text = pro ? "\uE73E" : "\uE735";
        EditionButton.ToolTip = pro
            ? (license.Claims is { } claims ? $"ObneVia Pro, licensed to {claims.Licensee}" : "ObneVia Pro")
            : "Unlock editing, comments, forms, signatures and more";
        FreeCard.Visibility = pro ? Visibility.Collapsed : Visibility.Visible;
        FreeCardProblem.Text = license.Problem ?? string.Empty;
        // The licence problem text is visible only in Free mode when a problem is set.
        FreeCardProblem.Visibility = !pro && license.Problem is not null ? Visibility.Visible : Visibility.Collapsed;
        UpdateUi();
    }

    /// <summary>
    /// In Free mode the tab's session gets ReadOnlyReason and its view becomes read-only, and Pro
    /// clears both.
    /// </summary>
    static void ApplyEdition(DocumentTab tab)
    {
        var pro = App.License.IsPro;
        tab.Session.EditingDisabledReason = pro ? null : ReadOnlyReason;
        tab.View.ReadOnly = !pro;
    }

    /// <summary>Shows the licence dialog for a feature the current edition does not include.</summary>
    internal void PromptUpgrade(string? feature = null)
    {
        LicenseDialog.ShowFor(this, App.License, feature);
        UpdateUi();
    }

    bool AllowedInEdition(string command)
    {
        // Returns true at once for Pro or a free command. Otherwise it shows the upgrade dialog
        // and rechecks, so activating a licence inside that dialog lets the command go ahead.
        if (App.License.IsPro || Features.IsFree(command)) return true;
        PromptUpgrade(_ribbonLabels.GetValueOrDefault(command) ?? CommandFeatureNames.GetValueOrDefault(command));
        return App.License.IsPro;
    }

    bool AllowedInEdition(ViewerTool tool, FieldKind field)
    {
        if (App.License.IsPro || Features.IsFree(tool)) return true;
        // Tags are built in the same "Field:" and "Tool:" form used at registration, so that
        // ribbon labels can be found.
        var tag = tool == ViewerTool.FormField ? $"Field:{field}" : $"Tool:{tool}";
        PromptUpgrade(_ribbonLabels.GetValueOrDefault(tag) ?? (tool == ViewerTool.FormField ? "Creating form fields" : null));
        return App.License.IsPro;
    }

    void View_EditBlocked(object? sender, string? feature) => PromptUpgrade(feature);

    void EditionButton_Click(object? sender, RoutedEventArgs e) => PromptUpgrade(null);

    string EditionTitle => App.License.IsPro ? "ObneVia Pro" : "ObneVia";

    /// <summary>
    /// Fills the option lists, wires each control to the matching _tool setting, and finally loads
    /// the current settings into the controls.
    /// </summary>
    void InitializeOptionsBar()
    {
        foreach (var width in new[] { "0.5", "1", "2", "3", "4", "6", "8", "12" }) WidthBox.Items.Add(width);
        foreach (var size in new[] { 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 72 })
            FontSizeBox.Items.Add(size.ToString(CultureInfo.CurrentCulture));
        FontFamilyBox.ItemsSource = new[] { "Sans serif", "Serif", "Monospace" };
        StampBox.ItemsSource = new[] { "APPROVED", "REVIEWED", "RECEIVED", "COMPLETED", "FINAL", "DRAFT", "CONFIDENTIAL",
            "NOT APPROVED", "REJECTED", "VOID", "FOR COMMENT", "PAID", "URGENT", "SIGN HERE" };

        // A null picker colour keeps the previous stroke, highlight or stamp colour. Fill takes
        // null as given, and text colour falls back to black.
        StrokeColorPicker.ColorChanged += (_, _) => _tool.StrokeColor = StrokeColorPicker.SelectedColor ?? _tool.StrokeColor;
        HighlightColorPicker.ColorChanged += (_, _) => _tool.HighlightColor = HighlightColorPicker.SelectedColor ?? _tool.HighlightColor;
        FillColorPicker.ColorChanged += (_, _) => _tool.FillColor = FillColorPicker.SelectedColor;
        TextColorPicker.ColorChanged += (_, _) => _tool.TextColor = TextColorPicker.SelectedColor ?? Colors.Black;
        StampColorPicker.ColorChanged += (_, _) => _tool.StampColor = StampColorPicker.SelectedColor ?? _tool.StampColor;

        // Width and font size are applied on list selection, on losing focus, and on Enter, so
        // typed values take effect as well.
        WidthBox.SelectionChanged += (_, _) =>
        {
            if (!_updatingOptions && WidthBox.SelectedItem is string width) ApplyNumber(width, v => _tool.StrokeWidth = v);
        };
        WidthBox.LostKeyboardFocus += (_, _) => ApplyNumber(WidthBox.Text, v => _tool.StrokeWidth = v);
        WidthBox.KeyDown += (_, e) => { if (e.Key == Key.Return) ApplyNumber(WidthBox.Text, v => _tool.StrokeWidth = v); };

        FontSizeBox.SelectionChanged += (_, _) =>
        {
            if (!_updatingOptions && FontSizeBox.SelectedItem is string size) ApplyNumber(size, v => _tool.FontSize = v);
        };
        FontSizeBox.LostKeyboardFocus += (_, _) => ApplyNumber(FontSizeBox.Text, v => _tool.FontSize = v);
        FontSizeBox.KeyDown += (_, e) => { if (e.Key == Key.Return) ApplyNumber(FontSizeBox.Text, v => _tool.FontSize = v); };

        FontFamilyBox.SelectionChanged += (_, _) =>
        {
            // The selected index is cast straight to FontFamilyKind, so the list order must match
            // the enum order.
            if (!_updatingOptions && FontFamilyBox.SelectedIndex >= 0) _tool.FontFamily = (FontFamilyKind)FontFamilyBox.SelectedIndex;
        };
        OpacitySlider.ValueChanged += (_, e) =>
        {
            // The slider works in percent and the tool in fractions, so 75 becomes 0.75. The label
            // updates even during a sync.
            OpacityText.Text = $"{e.NewValue:0}%";
            if (!_updatingOptions) _tool.Opacity = e.NewValue / 100;
        };
        RoutedEventHandler boldChanged = (_, _) => { if (!_updatingOptions) _tool.Bold = BoldToggle.IsChecked == true; };
        RoutedEventHandler italicChanged = (_, _) => { if (!_updatingOptions) _tool.Italic = ItalicToggle.IsChecked == true; };
        BoldToggle.Checked += boldChanged; BoldToggle.Unchecked += boldChanged;
        ItalicToggle.Checked += italicChanged; ItalicToggle.Unchecked += italicChanged;
        // The editable combo box's inner text box raises TextChanged, which is caught here with
        // AddHandler. Blank text is ignored.
        StampBox.AddHandler(TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler((_, _) => { if (!_updatingOptions && !string.IsNullOrWhiteSpace(StampBox.Text)) _tool.StampText = StampBox.Text.Trim(); }));

        SyncOptionsFromSettings();
    }

    /// <summary>
    /// Setting _updatingOptions makes every handler skip writing back while the controls are
    /// loaded. The finally block clears it even if a setter throws.
    /// </summary>
    void SyncOptionsFromSettings()
    {
        _updatingOptions = true;
        try
        {
            StrokeColorPicker.SelectedColor = _tool.StrokeColor;
            HighlightColorPicker.SelectedColor = _tool.HighlightColor;
            FillColorPicker.SelectedColor = _tool.FillColor;
            TextColorPicker.SelectedColor = _tool.TextColor;
            StampColorPicker.SelectedColor = _tool.StampColor;
            WidthBox.Text = _tool.StrokeWidth.ToString(CultureInfo.CurrentCulture);
            FontSizeBox.Text = _tool.FontSize.ToString(CultureInfo.CurrentCulture);
            FontFamilyBox.SelectedIndex = (int)_tool.FontFamily;
            OpacitySlider.Value = _tool.Opacity * 100;
            OpacityText.Text = $"{_tool.Opacity * 100:0}%";
            BoldToggle.IsChecked = _tool.Bold;
            ItalicToggle.IsChecked = _tool.Italic;
            StampBox.Text = _tool.StampText;
        }
        finally { _updatingOptions = false; }
    }

    /// <summary>
    /// Trailing "p", "t" and spaces are stripped, so "12 pt" parses as 12. Unparsable text and
    /// values of zero or less are ignored.
    /// </summary>
    void ApplyNumber(string text, Action<double> apply)
    {
        if (_updatingOptions) return;
        if (double.TryParse(text.Trim().TrimEnd('p', 't', ' '), System.Globalization.NumberStyles.Float, CultureInfo.CurrentCulture, out var value) && value > 0)
            apply(value);
    }
}
