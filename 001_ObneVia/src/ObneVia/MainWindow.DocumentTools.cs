/*
 * Runs the main window's document commands: the properties dialog, settings, the about box, image
 * and signature picking, comment export and flattening, and the watermark, header/footer,
 * page-number and Bates tools. Most commands follow the same path. They return early when no
 * document is open, build an OptionsDialog, and stop if ShowFor returns false. They then read the
 * answers back by the same string keys used to build the dialog and pack them into an options
 * object. Finally they hand a change to Edit, or raw bytes to Transform, under a label.
 * App.Settings, _tabs and _tool.PendingImage/PendingJpeg are the state the methods share.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;

namespace ObneVia;

public partial class MainWindow
{
    // ------------------------------------------------------------ properties

    private void ShowProperties()
    {
        // Both a session and an open document are needed, because the dialog reads file facts from
        // the session and PDF facts from the document.
        if (Session is not { } session || Document is not { } doc)
            return;

        var info = doc.GetInfo();
        var page = doc.GetPageSize(View.CurrentPage);
        var size = session.Snapshot.Length;
        // When neither the original encryption nor the session's own protection is kept, the text
        // describes the Security the file will be saved with, or "None" if there is none.
        // Otherwise it reports kept encryption and lists restrictions only when the permissions
        // differ from All.
        var encryption = !session.KeepsOriginalEncryption && !session.KeepsOwnProtection
            ? session.Security is { } security
                ? $"Will be saved with {security.Level} encryption{(security.RequiresPasswordToOpen ? " and a password to open" : string.Empty)}"
                : "None"
            : "Encrypted (original protection kept)" + (doc.UserPermissions != PdfPermissions.All
                ? "; " + DescribeRestrictions(doc.UserPermissions)
                : string.Empty);

        var detailsText = new System.Text.StringBuilder()
            .AppendLine($"File: {session.FilePath ?? "(not saved)"}")
            .AppendLine($"Size: {FormatBytes(size)}    PDF version: {info.Version}    Pages: {info.PageCount}")
            .AppendLine($"Page {View.CurrentPage + 1}: {page.Width / 72:0.##} × {page.Height / 72:0.##} in ({page.Width:0} × {page.Height:0} pt)")
            .AppendLine($"Producer: {Or(info.Producer)}")
            .AppendLine($"Created: {info.Created?.LocalDateTime.ToString("g") ?? "unknown"}    Modified: {info.Modified?.LocalDateTime.ToString("g") ?? "unknown"}")
            .AppendLine($"Security: {encryption}")
            .AppendLine($"Form: {(info.HasForm ? "yes" : "no")}    Digital signatures: {info.SignatureCount}    Attachments: {doc.GetAttachments().Count}")
            .ToString();

        // Editing needs both an unlocked document and a Pro licence. The note checks the licence
        // first, so a non-Pro user with a locked file sees the Pro message.
        bool canEdit = !session.KeepsOriginalEncryption && App.License.IsPro;
        string editNote = !App.License.IsPro
            ? "\nChanging document properties is part of ObneVia Pro."
            : "\nUnlock the document to change its properties.";

        // With canEdit false the primary button reads Close and the fields are shown only for
        // reading.
        var dialog = new OptionsDialog("Document properties", primaryCaption: canEdit ? "Save" : "Close")
            .Text("title", "Title", info.Title)
            .Text("author", "Author", info.Author)
            .Text("subject", "Subject", info.Subject)
            .Text("keywords", "Keywords", info.Keywords)
            .Text("creator", "Application", info.Creator)
            .Divider()
            .Note(detailsText + (canEdit ? string.Empty : editNote));

        // A confirmed dialog still writes nothing unless canEdit is true.
        if (!dialog.ShowFor(this) || !canEdit)
            return;

        var properties = new DocumentProperties(
            dialog.GetString("title"),
            dialog.GetString("author"),
            dialog.GetString("subject"),
            dialog.GetString("keywords"),
            dialog.GetString("creator"));

        // The edited values are compared with a DocumentProperties built from the values the
        // dialog opened with; when they are equal, no transform runs.
        if (properties == new DocumentProperties(info.Title, info.Author, info.Subject, info.Keywords, info.Creator))
            return;

        // Transform receives the current file bytes, and MetadataService.Write produces the new
        // bytes with the properties applied.
        Transform("Change document properties", bytes => MetadataService.Write(bytes, properties));
        return;

        // A local function declared after the return and used by the details text above; blank or
        // whitespace values display as "unknown".
        static string Or(string value) => string.IsNullOrWhiteSpace(value) ? "unknown" : value;
    }

    /// <summary>
    /// Uses binary units: 1536 bytes gives "1.5 KB", and 5,242,880 gives "5 MB". Anything under
    /// 1024 is shown as whole bytes.
    /// </summary>
    private static string FormatBytes(long bytes) => bytes switch
    {
        < 1024 => $"{bytes} B",
        < 1024 * 1024 => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes / (1024.0 * 1024):0.##} MB",
    };

    // ------------------------------------------------------------ settings / help

    private void ShowSettings()
    {
        var settings = App.Settings;
        // When OCR is unavailable the list is empty, so the only choice is the Windows display
        // language.
        var languages = OcrService.IsAvailable ? OcrService.Languages : Array.Empty<(string, string)>();
        var choices = new List<string> { "Windows display language" };
        choices.AddRange(languages.Select(l => $"{l.DisplayName} ({l.Tag})"));
        // Choice 0 is the display language, and language i sits at choice i + 1. If the saved tag
        // is not found, FindIndex gives -1, which becomes choice 0. Example: with [en-US, de-DE]
        // and de-DE saved, FindIndex gives 1 and the choice is 2.
        int currentLanguage = settings.OcrLanguage is null ? 0 : languages.ToList().FindIndex(l => l.Tag == settings.OcrLanguage) + 1;

        var dialog = new OptionsDialog("Settings", primaryCaption: "Save")
            .Text("author", "Your name (used for comments and stamps)", settings.AuthorName, false, true)
            .Check("highlight", "Highlight fillable form fields", settings.HighlightFormFields)
            .Choice("ocr", "Text recognition language", choices, Math.Max(0, currentLanguage))
            .Check("clearRecent", "Clear the recent files list", false);

        if (!dialog.ShowFor(this))
            return;

        settings.AuthorName = dialog.GetString("author").Trim();
        settings.HighlightFormFields = dialog.GetBool("highlight");
        int language = dialog.GetChoice("ocr");
        // This reverses the +1 offset; 0, or a negative "no selection", stores null, meaning the
        // display language.
        settings.OcrLanguage = language <= 0 ? null : languages[language - 1].Tag;
        if (dialog.GetBool("clearRecent"))
            settings.RecentFiles.Clear();
        settings.Save();

        // New settings are pushed into every open tab's document and each view is redrawn, so they
        // take effect without reopening files.
        foreach (var tab in _tabs)
        {
            tab.Session.Document.AnnotationAuthor = settings.AuthorName;
            tab.Session.Document.HighlightFields = settings.HighlightFormFields;
            tab.View.RefreshAll();
        }
        // Called after a possible clear so the recent-files list matches what was saved.
        RefreshRecentFiles();
    }

    private void ShowAbout()
    {
        // ToString(3) keeps major.minor.build; "1.0" is used only when the assembly has no
        // version.
        string version = typeof(MainWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0";
        ShowMessage(
            EditionTitle + " " + version + "\n\n" +
            (App.License is { Claims: { } claims } ? "Licensed to " + claims.Licensee + ".\n\n" : string.Empty) +
            "A PDF editor for Windows: view, comment, edit text and images, organize pages, fill and create forms, sign, protect, redact, OCR, compare and convert.\n\n" +
            "Built with Google PDFium (rendering, editing, forms), PDFsharp (security, signatures, structure) and the Windows OCR engine.\n\n" +
            "Settings and logs: " + AppSettings.Folder,
            MessageBoxImage.Information);
    }

    // ------------------------------------------------------------ images and signatures

    private bool ChooseImage()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose an image",
            Filter = "Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|All files|*.*",
            InitialDirectory = App.Settings.LastFolder,
        };
        if (!Prompts.Ask(dialog, this))
            return false;
        var bytes = File.ReadAllBytes(dialog.FileName);
        // The decoded image becomes the pending image for the next placement.
        _tool.PendingImage = Imaging.Decode(bytes);
        // The original bytes are kept only when the file starts with the JPEG start-of-image
        // marker FF D8; any other format leaves PendingJpeg null.
        _tool.PendingJpeg = bytes.Length > 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 ? bytes : null;
        return true;
    }

    private void ShowSignMenu()
    {
        if (View is null)
            return;
        var menu = new ContextMenu();
        // Each saved signature becomes a menu item that shows its image; its own right-click menu
        // offers deletion by the stored path.
        foreach (var saved in SignatureStore.All())
        {
            var item = new MenuItem
            {
                Header = new Image { Source = saved.Image, Height = 36, MaxWidth = 180, Stretch = Stretch.Uniform, Margin = new Thickness(0, 2, 0, 2) },
                ToolTip = "Click to place this signature",
            };
            item.Click += (_, _) => UseSignature(saved.Image);
            var delete = new MenuItem { Header = "Delete this signature" };
            delete.Click += (_, _) =>
            {
                SignatureStore.Delete(saved.Path);
                ShowStatus("Signature deleted.");
            };
            item.ContextMenu = new ContextMenu { Items = { delete } };
            menu.Items.Add(item);
        }
        // The separator is added only when there are saved signatures above the create commands.
        if (menu.Items.Count > 0)
            menu.Items.Add(new Separator());

        var draw = new MenuItem { Header = "Add signature…" };
        draw.Click += (_, _) => CreateSignature(initials: false);
        menu.Items.Add(draw);
        var drawInitials = new MenuItem { Header = "Add initials…" };
        drawInitials.Click += (_, _) => CreateSignature(initials: true);
        menu.Items.Add(drawInitials);
        // The hint about deleting is shown only when the store has at least one signature.
        if (SignatureStore.All().Count > 0)
            menu.Items.Add(new MenuItem { Header = "Right-click a saved signature to delete it", IsEnabled = false });

        menu.IsOpen = true;
    }

    private void CreateSignature(bool initials)
    {
        var dialog = new SignatureDialog(initials) { Owner = this };
        // Cancelling, or closing without drawing, leaves the current tool unchanged.
        if (dialog.ShowDialog() != true || dialog.Signature is not { } image)
            return;
        // Saving is optional, but the new signature is placed either way.
        if (dialog.SaveForLater)
            SignatureStore.Save(image);
        UseSignature(image);
    }

    private void UseSignature(System.Windows.Media.Imaging.BitmapSource signature)
    {
        _tool.PendingImage = signature;
        // PendingJpeg is cleared because ChooseImage may have left JPEG bytes that do not belong
        // to this signature image.
        _tool.PendingJpeg = null;
        SetTool(ViewerTool.PlaceSignature);
    }

    // ------------------------------------------------------------ comments

    private void ExportComments()
    {
        if (Document is not { } doc)
            return;
        // Exporting comment text is gated on the document's Copy permission.
        RequirePermission(PdfPermissions.Copy);

        var text = new System.Text.StringBuilder("Comments in " + Session!.DisplayName).AppendLine().AppendLine();
        int count = 0;
        for (int page = 0; page < doc.PageCount; page++)
        {
            // Only visible annotations flagged as comments are exported; the count decides below
            // whether there is anything to save.
            foreach (var annotation in doc.GetAnnotations(page).Where(a => a.IsComment && !a.IsHidden))
            {
                count++;
                text.Append($"Page {page + 1} — {annotation.DisplayKind}");
                if (!string.IsNullOrEmpty(annotation.Author))
                    text.Append($" — {annotation.Author}");
                if (annotation.Modified is { } modified)
                    text.Append($" — {modified.LocalDateTime:g}");
                text.AppendLine();
                // For the four text-markup kinds, the page text under the annotation's rectangle
                // is quoted, so highlights without a note still carry the words they mark.
                if (annotation.Kind is PdfAnnotationKind.Highlight or PdfAnnotationKind.Underline or PdfAnnotationKind.StrikeOut or PdfAnnotationKind.Squiggly)
                {
                    var covered = doc.GetTextInRect(page, annotation.Rect);
                    if (covered.Length > 0)
                        text.AppendLine($"    “{covered}”");
                }
                // Multi-line contents are split on LF and each line is indented; the trailing CR
                // is trimmed so CRLF text does not leave stray carriage returns.
                if (!string.IsNullOrWhiteSpace(annotation.Contents))
                    foreach (var line in annotation.Contents.Split('\n'))
                        text.AppendLine("    " + line.TrimEnd('\r'));
                text.AppendLine();
            }
        }

        // With nothing found, the user is told so and no save dialog opens.
        if (count == 0)
        {
            ShowMessage("This document has no comments.", MessageBoxImage.Information);
            return;
        }

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Text file|*.txt",
            FileName = SuggestFileName("-comments.txt"),
            InitialDirectory = SuggestFolder(),
        };
        if (!Prompts.Ask(dialog, this))
            return;
        // The export is written as UTF-8 so the typographic dashes and quotes survive.
        FileHelpers.WriteAllBytesSafely(dialog.FileName, System.Text.Encoding.UTF8.GetBytes(text.ToString()));
        ShowStatus("Exported " + Wording.Count(count, "comment") + ".");
    }

    private void FlattenComments()
    {
        if (Document is null)
            return;
        if (!Confirm("Merge every comment, drawing and stamp into the page content?\n\nThey will look the same but can no longer be edited or removed. Form fields are flattened too.", "OK"))
            return;
        using (WaitCursor())
            Edit("Flatten comments", DocumentChange.None, d =>
            {
                for (int page = 0; page < d.PageCount; page++)
                    d.FlattenPage(page, false);
            });
    }

    private void FlattenSelectedPages()
    {
        // An empty selection does nothing and asks no question.
        var pages = SelectedPages();
        if (pages.Count == 0)
            return;
        if (!Confirm($"Merge the comments and form fields on {DescribePages(pages)} into the page content?", "OK"))
            return;
        Edit("Flatten pages", DocumentChange.None, d =>
        {
            foreach (int page in pages)
                d.FlattenPage(page, false);
        });
    }

    private void FlattenForm()
    {
        // The HasForm pattern also fails when no document is open, which shows the same message.
        if (Document is not { HasForm: true })
        {
            ShowMessage("This document has no form fields.", MessageBoxImage.Information);
            return;
        }
        if (!Confirm("Make the form's current values permanent?\n\nThe fields (and any comments) become part of the page and can no longer be changed.", "OK"))
            return;
        // The using declaration keeps the wait cursor until the method returns, covering the whole
        // Edit.
        using var _ = WaitCursor();
        Edit("Flatten form", DocumentChange.None, d =>
        {
            for (int page = 0; page < d.PageCount; page++)
                d.FlattenPage(page, false);
        });
    }

    private void ToggleFieldHighlight()
    {
        // Flips the setting and applies it to every open tab at once.
        App.Settings.HighlightFormFields = !App.Settings.HighlightFormFields;
        foreach (var tab in _tabs)
        {
            tab.Session.Document.HighlightFields = App.Settings.HighlightFormFields;
            tab.View.RefreshAll();
        }
    }

    // ------------------------------------------------------------ watermark / header / footer / numbers

    private void AddWatermark()
    {
        if (Document is not { } doc)
            return;
        var dialog = new OptionsDialog("Add watermark", "Text or a picture repeated across pages.", "Add")
            .Text("text", "Text", "CONFIDENTIAL")
            .FilePath("image", "Or use an image (optional)", "Images|*.png;*.jpg;*.jpeg;*.bmp", false)
            .Choice("font", "Font", FontNames)
            .Number("size", "Font size (pt)", 72, 6, 400, 0)
            .ColorChoice("color", "Colour", Color.FromRgb(0xDC, 0x26, 0x26))
            .Slider("opacity", "Opacity (%)", 25, 5, 100)
            .Number("angle", "Rotation (degrees)", 45, -180, 180, 0)
            .Choice("position", "Position", Positions.Append("Tiled across the page"), 4)
            .Number("scale", "Image width (% of page)", 50, 5, 200, 0)
            .Check("behind", "Place behind the page content", false)
            .Pages("pages", "Pages", doc.PageCount);
        if (!dialog.ShowFor(this))
            return;

        // An empty path means text only; a chosen image is read and decoded before the check
        // below.
        var imagePath = dialog.GetString("image");
        var image = imagePath is { Length: > 0 }
            ? Imaging.Decode(File.ReadAllBytes(imagePath))
            : null;
        // At least one of text or image must be given; the thrown exception carries the message
        // for the user.
        if (imagePath is not { Length: > 0 } && string.IsNullOrWhiteSpace(dialog.GetString("text")))
            throw new InvalidOperationException("Enter watermark text or choose an image.");

        // Indexes below 9 are cast straight to StampPosition. Index 9, the appended "Tiled" entry,
        // becomes Center with Tiled set.
        int position = dialog.GetChoice("position");
        var options = new WatermarkOptions
        {
            Text = dialog.GetString("text"),
            Image = image,
            Style = new TextStyle((FontFamilyKind)Math.Max(0, dialog.GetChoice("font")), dialog.GetDouble("size"), true, false, dialog.GetColor("color")),
            Opacity = dialog.GetDouble("opacity") / 100,
            AngleDegrees = dialog.GetDouble("angle"),
            Position = position >= 9 ? StampPosition.Center : (StampPosition)position,
            Tiled = position >= 9,
            ImageScale = dialog.GetDouble("scale") / 100,
            BehindContent = dialog.GetBool("behind"),
        };
        // The page set is passed both to the watermark service and to Edit.
        var pages = dialog.GetPages("pages", doc.PageCount);
        using (WaitCursor())
            Edit("Add watermark", DocumentChange.None, d => StampService.AddWatermark(d, pages, options), pages);
    }

    private void AddHeaderFooter()
    {
        if (Document is not { } doc)
            return;
        var dialog = new OptionsDialog("Add header & footer", "Tokens: {page} page number, {pages} page count, {date}, {time}, {file} file name.", "Add")
            .Text("hl", "Header left", "")
            .Text("hc", "Header centre", "")
            .Text("hr", "Header right", "")
            .Text("fl", "Footer left", "")
            .Text("fc", "Footer centre", "Page {page} of {pages}")
            .Text("fr", "Footer right", "")
            .Divider()
            .Choice("font", "Font", FontNames)
            .Number("size", "Font size (pt)", 10, 4, 72, 0)
            .ColorChoice("color", "Colour", Colors.Black)
            .Number("mx", "Left/right margin (pt)", 36, 0, 400, 0)
            .Number("my", "Top/bottom margin (pt)", 28, 0, 400, 0)
            .Number("start", "First page number", 1, -100000, 100000, 0)
            .Choice("style", "Numbering", new[] { "1, 2, 3", "I, II, III", "i, ii, iii", "A, B, C", "a, b, c" })
            .Pages("pages", "Pages", doc.PageCount);
        if (!dialog.ShowFor(this))
            return;

        var options = new HeaderFooterOptions
        {
            HeaderLeft = dialog.GetString("hl"), HeaderCenter = dialog.GetString("hc"), HeaderRight = dialog.GetString("hr"),
            FooterLeft = dialog.GetString("fl"), FooterCenter = dialog.GetString("fc"), FooterRight = dialog.GetString("fr"),
            Style = new TextStyle((FontFamilyKind)Math.Max(0, dialog.GetChoice("font")), dialog.GetDouble("size"), Color: dialog.GetColor("color")),
            MarginX = dialog.GetDouble("mx"), MarginY = dialog.GetDouble("my"),
            FirstPageNumber = dialog.GetInt("start"),
            NumberStyle = (NumberStyle)Math.Max(0, dialog.GetChoice("style")),
        };
        var pages = dialog.GetPages("pages", doc.PageCount);
        // The display name is captured before the lambda so the {file} token has a value.
        string name = Session!.DisplayName;
        using (WaitCursor())
            Edit("Add header & footer", DocumentChange.None, d => StampService.AddHeaderFooter(d, pages, options, name), pages);
    }

    private void AddPageNumbers()
    {
        if (Document is not { } doc)
            return;
        var dialog = new OptionsDialog("Add page numbers", "Use {page} for the number and {pages} for the total.", "Add")
            .Text("format", "Format", "{page}")
            .Choice("position", "Position", Positions.Where((_, index) => index / 3 != 1), 4)
            .Number("start", "Start at", 1, -100000, 100000, 0)
            .Choice("style", "Numbering", new[] { "1, 2, 3", "I, II, III", "i, ii, iii", "A, B, C", "a, b, c" })
            .Number("size", "Font size (pt)", 10, 4, 72, 0)
            .Number("margin", "Distance from the edge (pt)", 28, 0, 300, 0)
            .Pages("pages", "Pages", doc.PageCount);
        if (!dialog.ShowFor(this))
            return;

        string template = dialog.GetString("format");
        int choice = Math.Max(0, dialog.GetChoice("position"));
        // Maps the filtered index back to the grid: 0–2 stay as they are and 3–5 gain 3. Example:
        // choice 4 becomes 7, so row 2, column 1.
        var position = (StampPosition)(choice < 3 ? choice : choice + 3);
        int column = (int)position % 3, row = (int)position / 3;
        // Only the slot matching the chosen row and column gets the template and every other slot
        // stays empty; row 2, column 1 fills FooterCenter.
        string Part(int targetRow, int targetColumn) => row == targetRow && column == targetColumn ? template : string.Empty;
        var options = new HeaderFooterOptions
        {
            HeaderLeft = Part(0, 0), HeaderCenter = Part(0, 1), HeaderRight = Part(0, 2),
            FooterLeft = Part(2, 0), FooterCenter = Part(2, 1), FooterRight = Part(2, 2),
            Style = new TextStyle(FontFamilyKind.Sans, dialog.GetDouble("size")),
            MarginX = dialog.GetDouble("margin"), MarginY = dialog.GetDouble("margin"),
            FirstPageNumber = dialog.GetInt("start"),
            NumberStyle = (NumberStyle)Math.Max(0, dialog.GetChoice("style")),
        };
        var pages = dialog.GetPages("pages", doc.PageCount);
        string name = Session!.DisplayName;
        Edit("Add page numbers", DocumentChange.None, d => StampService.AddHeaderFooter(d, pages, options, name), pages);
    }

    private void AddBatesNumbers()
    {
        if (Document is not { } doc)
            return;
        // The start is limited to 0–999,999,999 and the digits to 1–15; position 8 is the default
        // grid entry.
        var dialog = new OptionsDialog("Bates numbering", "Sequential identifiers for legal and discovery documents.", "Add")
            .Text("prefix", "Prefix", "ABC")
            .Text("suffix", "Suffix", "")
            .Number("start", "Start number", 1, 0, 999_999_999, 0)
            .Number("digits", "Digits", 6, 1, 15, 0)
            .Choice("position", "Position", Positions, 8)
            .Number("size", "Font size (pt)", 9, 4, 72, 0)
            .ColorChoice("color", "Colour", Colors.Black)
            .Number("margin", "Distance from the edge (pt)", 24, 0, 300, 0)
            .Pages("pages", "Pages", doc.PageCount);
        if (!dialog.ShowFor(this))
            return;

        var options = new BatesOptions
        {
            Prefix = dialog.GetString("prefix"), Suffix = dialog.GetString("suffix"),
            Start = dialog.GetInt("start"), Digits = dialog.GetInt("digits"),
            Position = (StampPosition)Math.Max(0, dialog.GetChoice("position")),
            Style = new TextStyle(Size: dialog.GetDouble("size"), Color: dialog.GetColor("color")),
            Margin = dialog.GetDouble("margin"),
        };
        var pages = dialog.GetPages("pages", doc.PageCount);
        // next is set inside the lambda and read after Edit returns. The status therefore shows
        // the service's next number only if Edit has run the lambda by then; otherwise it shows 0.
        int next = 0;
        Edit("Add Bates numbers", DocumentChange.None, d => next = StampService.AddBatesNumbers(d, pages, options), pages);
        ShowStatus($"Bates numbers added. The next document should start at {next}.");
    }
}
