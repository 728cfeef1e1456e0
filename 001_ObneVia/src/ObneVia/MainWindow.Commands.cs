/*
 * Ribbon handlers that mostly share one shape: return early when no document or session is open,
 * check the needed permission or full access, collect options through an OptionsDialog or a file
 * dialog, then act. Page changes go through Edit, which is given a change kind and the affected
 * pages. Whole-file rewrites go through TransformAsync, which passes the file's bytes through a
 * function. Long work runs under WaitCursor or RunBusyAsync. Security choices are only stored on
 * the session and take effect at the next save, while pages per sheet and compare open a new tab
 * or window and leave the current document unchanged. Input that cannot be used is refused by
 * throwing InvalidOperationException.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;

namespace ObneVia;

/// <summary>
/// The ribbon commands for page layout, protection, redaction, digital IDs and whole-file work
/// (sanitize, compress, compare, export to Word).
/// </summary>
public partial class MainWindow
{
    // ------------------------------------------------------------ page layout

    /// <summary>Crops the chosen pages by margins measured from the edges the reader sees.</summary>
    private void CropMargins()
    {
        if (Document is not { } document)
            return;
        RequirePermission(PdfPermissions.Assemble);

        // Each margin defaults to 36 pt and may range from 0 to 2000. The pages box is prefilled
        // with the current page selection written as ranges.
        var dialog = new OptionsDialog("Crop margins", "Trims each page's visible area by these distances. The content outside stays in the file.", "Crop")
            .Number("left", "Left (pt)", 36, 0, 2000, 0)
            .Number("right", "Right (pt)", 36, 0, 2000, 0)
            .Number("top", "Top (pt)", 36, 0, 2000, 0)
            .Number("bottom", "Bottom (pt)", 36, 0, 2000, 0)
            .Pages("pages", "Pages", document.PageCount, PageRanges.Format(SelectedPages()));
        if (!dialog.ShowFor(this))
            return;

        // The values are read out of the dialog before Edit, so the edit lambda captures plain
        // numbers.
        double left = dialog.GetDouble("left"), right = dialog.GetDouble("right");
        double top = dialog.GetDouble("top"), bottom = dialog.GetDouble("bottom");
        var pages = dialog.GetPages("pages", document.PageCount);
        Edit("Crop margins", DocumentChange.Page, d =>
        {
            foreach (var page in pages)
            {
                // Margins are taken on the page as displayed, so "top" stays the top of a rotated page.
                var geometry = d.GetPageGeometry(page);
                // Converts the crop box into the orientation the reader sees, so the left, right,
                // top and bottom margins apply to the edges as displayed.
                var shown = geometry.ToDisplay(geometry.CropBox);
                // Skips any page whose margins would meet or cross. For example, on a page 612
                // wide, a left margin of 300 plus a right margin of 312 equals 612, so that page
                // keeps its crop box.
                if (shown.Width <= left + right || shown.Height <= top + bottom)
                    continue;
                // Converts the inner rectangle, still in display orientation, back into page
                // coordinates.
                var kept = geometry.ToPage(new Rect(new Point(shown.Left + left, shown.Top + top), new Point(shown.Right - right, shown.Bottom - bottom)));
                var media = geometry.MediaBox;
                // Intersects the new box with the media box so the crop never extends past the
                // page's media.
                var clipped = new PdfRect(Math.Max(kept.Left, media.Left), Math.Max(kept.Bottom, media.Bottom), Math.Min(kept.Right, media.Right), Math.Min(kept.Top, media.Top));
                // A box that does not overlap the media box leaves the page unchanged.
                if (!clipped.IsEmpty) d.SetCropBox(page, clipped);
            }
        }, pages);
    }

    /// <summary>Scales the chosen pages and their content to a standard paper size.</summary>
    private void ChangePageSize()
    {
        if (Document is not { } document)
            return;
        RequirePermission(PdfPermissions.Assemble);

        var dialog = new OptionsDialog("Change page size", "Scales each page's content to fit the new size, centred.", "Change")
            .Choice("size", "Page size", PaperSizes.Select(p => p.Label), 0)
            .Check("orientation", "Keep each page's orientation", true)
            .Pages("pages", "Pages", document.PageCount, "all");
        if (!dialog.ShowFor(this))
            return;

        // A negative choice falls back to the first paper size.
        var (_, width, height) = PaperSizes[Math.Max(0, dialog.GetChoice("size"))];
        // This flag tells ResizePage whether to keep each page's own portrait or landscape
        // orientation.
        var matchOrientation = dialog.GetBool("orientation");
        var pages = dialog.GetPages("pages", document.PageCount);
        using (WaitCursor())
            Edit("Change page size", DocumentChange.Page, d =>
            {
                foreach (var page in pages)
                    d.ResizePage(page, width, height, matchOrientation);
            }, pages);
    }

    /// <summary>Puts several pages on each sheet and opens the result as a new document.</summary>
    private void MakeNUp()
    {
        if (Document is not { } document || Session is not { } session)
            return;
        // Requires both copy and assemble rights, because page content is copied into a new
        // document.
        RequirePermission(PdfPermissions.Copy | PdfPermissions.Assemble);

        var dialog = new OptionsDialog("Pages per sheet", "Makes a new document with several pages side by side on each sheet, for printing handouts.", "Create")
            .Choice("layout", "Pages per sheet", ["2", "4", "6", "9", "16"], 0)
            .Choice("size", "Sheet size", PaperSizes.Select(p => p.Label), 0)
            .Choice("orientation", "Orientation", ["Portrait", "Landscape"], 1);
        if (!dialog.ShowFor(this))
            return;

        // The layout switch maps choice indexes 0 to 4 onto 2, 4, 6, 9 and 16 pages. For 2 and 6
        // pages, the count along the long side follows the orientation: 6 in landscape gives 3
        // across and 2 down, and 6 in portrait gives 2 across and 3 down.
        var landscape = dialog.GetChoice("orientation") == 1;
        // The longer side of the sheet takes the larger number of pages.
        var (across, down) = dialog.GetChoice("layout") switch
        {
            1 => (2, 2),
            2 => landscape ? (3, 2) : (2, 3),
            3 => (3, 3),
            4 => (4, 4),
            _ => landscape ? (2, 1) : (1, 2),
        };
        var (_, width, height) = PaperSizes[Math.Max(0, dialog.GetChoice("size"))];
        // Swaps the sheet's sides when they disagree with the chosen orientation. For example, a
        // 612×792 size with Landscape chosen becomes 792×612.
        if (landscape != width > height)
            (width, height) = (height, width);

        // Commits form field edits still in progress, so they are part of the document before its
        // pages are copied.
        session.CommitPendingFormChanges();
        byte[] bytes;
        using (WaitCursor())
            bytes = document.CreateNUp(width, height, across, down);
        // Opens the result as a new tab built from bytes. The source document is not modified.
        var tab = AddTab(DocumentSession.FromNewContent(bytes));
        ShowStatus($"Made {Wording.Count(tab.Session.Document.PageCount, "sheet")} with {across * down} pages each. Save to keep the result.");
    }

    // ------------------------------------------------------------ security

    /// <summary>Chooses the passwords, encryption and permissions the document is saved with.</summary>
    private void SetPassword()
    {
        if (Session is not { } session)
            return;
        RequireFullAccess("Protect with a password");

        // The dialog starts from security options already chosen in this session, or from defaults
        // when there are none.
        var current = session.Security ?? new SecurityOptions();
        var dialog = new OptionsDialog("Protect with a password", "The protection is applied when you save the document.", "Protect")
            .Password("open", "Password to open the document (optional)")
            .Password("owner", "Permissions password, needed to change the restrictions (optional)")
            .Choice("level", "Encryption", ["AES 256-bit (recommended)", "AES 128-bit", "RC4 128-bit (for very old readers)"],
                current.Level switch { EncryptionLevel.Aes128 => 1, EncryptionLevel.Rc4128 => 2, _ => 0 })
            .Divider()
            .Note("Without the permissions password, readers may:")
            .Check("print", "Print", current.AllowPrinting)
            .Check("printHigh", "Print at full quality", current.AllowHighQualityPrinting)
            .Check("changes", "Change the content", current.AllowChanges)
            .Check("copy", "Copy text and images", current.AllowCopying)
            .Check("comments", "Add comments", current.AllowComments)
            .Check("forms", "Fill in forms", current.AllowFormFilling)
            .Check("assembly", "Insert, delete and rotate pages", current.AllowAssembly);
        if (!dialog.ShowFor(this))
            return;

        // Choice 1 maps to AES 128, choice 2 to RC4 128, and any other value to AES 256.
        var options = new SecurityOptions
        {
            UserPassword = dialog.GetString("open"),
            OwnerPassword = dialog.GetString("owner"),
            Level = dialog.GetChoice("level") switch { 1 => EncryptionLevel.Aes128, 2 => EncryptionLevel.Rc4128, _ => EncryptionLevel.Aes256 },
            AllowPrinting = dialog.GetBool("print"),
            AllowHighQualityPrinting = dialog.GetBool("printHigh"),
            AllowChanges = dialog.GetBool("changes"),
            AllowCopying = dialog.GetBool("copy"),
            AllowComments = dialog.GetBool("comments"),
            AllowFormFilling = dialog.GetBool("forms"),
            AllowAssembly = dialog.GetBool("assembly"),
        };
        // Rejects options that set neither an open password nor a permissions password.
        if (!options.RequiresPasswordToOpen && string.IsNullOrEmpty(options.OwnerPassword))
            throw new InvalidOperationException("Set a password to open the document, a permissions password, or both.");

        // Only records the choice. The encryption is applied when the document is saved.
        session.Security = options;
        _active?.RaiseAll();
        ShowStatus(options.RequiresPasswordToOpen
            ? "The document will need its password to open once you save it."
            : "The restrictions apply once you save the document.");
    }

    /// <summary>Saves the document without a password or restrictions from now on.</summary>
    private void RemoveSecurity()
    {
        if (Session is not { } session)
            return;
        // Protection can come from options chosen in this session, from the original encryption
        // being kept, or from the document's own protection. Only when none of these three is
        // present is there nothing to remove.
        if (session.Security is null && !session.KeepsOriginalEncryption && !session.KeepsOwnProtection)
        {
            ShowMessage("This document has no password or restrictions.", MessageBoxImage.Information);
            return;
        }
        RequireFullAccess("Remove security");
        // Nothing changes if the user declines.
        if (!Confirm("Remove the password and restrictions?\n\nThe document is saved without protection from now on.", "Remove"))
            return;

        // Clearing the options takes effect at the next save, as the status text says.
        session.Security = null;
        _active?.RaiseAll();
        ShowStatus("The protection is removed when you save.");
    }

    /// <summary>
    /// Lifts the restrictions of a document that keeps its original protection, given its
    /// permissions password. The document is saved with the same protection afterwards.
    /// </summary>
    private void Unlock()
    {
        // Only sessions that keep the document's original encryption can be unlocked. Every other
        // session gets an information message.
        if (Session is not { KeepsOriginalEncryption: true } session)
        {
            ShowMessage("This document has no restrictions to unlock.", MessageBoxImage.Information);
            return;
        }

        var dialog = new OptionsDialog("Unlock document", "Enter the permissions password set by the document's author.", "Unlock")
            .Password("password", "Permissions password");
        if (!dialog.ShowFor(this))
            return;

        // A wrong password throws, and the session's state is left as it was.
        if (!session.Unlock(dialog.GetString("password")))
            throw new InvalidOperationException("That is not this document's permissions password.");
        ShowStatus("Unlocked. Every tool is available, and the document keeps its protection when saved.");
    }

    // ------------------------------------------------------------ redaction

    /// <summary>Marks every occurrence of a text or pattern for redaction.</summary>
    private void FindAndRedact()
    {
        if (Document is not { } document || View is not { } view)
            return;
        RequirePermission(PdfPermissions.Modify);

        // A text selection prefills the search box, unless it spans more than one line, in which
        // case the box starts empty.
        var selected = view.HasTextSelection ? view.SelectedText.Trim() : string.Empty;
        var dialog = new OptionsDialog("Find and redact", "Marks every match for redaction. Check the marks, then choose Apply redactions.", "Mark")
            .Text("query", "Text to find", selected.Contains('\n') ? string.Empty : selected, false, true)
            .Check("case", "Match case")
            .Check("word", "Whole words only")
            .Check("regex", "Use a regular expression (for example \\d{3}-\\d{2}-\\d{4})");
        if (!dialog.ShowFor(this))
            return;

        var query = dialog.GetString("query");
        IReadOnlyList<RedactionMark> marks;
        // The search runs under the wait cursor, using the match case, whole word and regular
        // expression flags.
        using (WaitCursor())
            marks = RedactionService.FindText(document, query, dialog.GetBool("case"), dialog.GetBool("word"), dialog.GetBool("regex"));
        // With no matches, a message is shown and no marks are added.
        if (marks.Count == 0)
        {
            ShowMessage($"“{query}” was not found.", MessageBoxImage.Information);
            return;
        }

        // The marks are only added to the view. Nothing is removed from the document until
        // ApplyRedactions runs.
        view.AddRedactions(marks);
        // Counts distinct pages, so several marks on one page count once.
        var pages = marks.Select(m => m.PageIndex).Distinct().Count();
        ShowStatus($"Marked {Wording.Count(marks.Count, "area")} on {Wording.Count(pages, "page")}. Choose Apply redactions to remove them.");
    }

    /// <summary>Permanently removes what lies under the marked areas, after a confirmation.</summary>
    private void ApplyRedactions()
    {
        if (View is not { } view || Document is null)
            return;
        // Copies the marks, so the list given to Apply does not depend on the view's pending
        // collection, which is cleared afterwards.
        var marks = view.PendingRedactions.ToList();
        if (marks.Count == 0)
        {
            ShowMessage("Nothing is marked for redaction. Mark areas with the Redact tool or with Find and redact first.", MessageBoxImage.Information);
            return;
        }
        // The permission is checked only when there are marks to apply.
        RequirePermission(PdfPermissions.Modify);

        // The sorted, distinct page list is used both for the confirmation text and to tell Edit
        // which pages change.
        var pages = marks.Select(m => m.PageIndex).Distinct().OrderBy(i => i).ToList();
        if (!Confirm($"Permanently remove everything under the {Wording.Count(marks.Count, "marked area")} on {DescribePages(pages)}?\n\n" +
                     "Each of these pages becomes an image of itself: the text outside the marks stays searchable but can no longer be edited.", "Redact"))
            return;

        using (WaitCursor())
            Edit("Apply redactions", DocumentChange.PageContent, d => RedactionService.Apply(d, marks), pages);
        // Runs after Edit returns, so the marks disappear only once the redaction has been
        // applied.
        view.ClearRedactions();
    }

    // ------------------------------------------------------------ digital IDs

    /// <summary>Creates a self-signed digital ID file and offers it for certificate signing.</summary>
    private void CreateDigitalId()
    {
        var dialog = new OptionsDialog("Create digital ID",
                "A digital ID lets you sign documents with a certificate. This one is self-signed: signatures made with it are intact and verifiable, but others see them as not trusted until they trust your ID.",
                "Create")
            .Text("name", "Your name", App.Settings.AuthorName, false, true)
            .Text("email", "Email address")
            .Text("organization", "Organization")
            .Number("years", "Valid for (years)", 5, 1, 30, 0)
            .Password("password", "Password to protect the ID file");
        if (!dialog.ShowFor(this))
            return;

        // The trimmed name is used both as the certificate's name and to build the suggested file
        // name.
        var name = dialog.GetString("name").Trim();
        // Invalid file name characters are replaced with underscores, so a name of A/B suggests
        // A_B.pfx.
        var save = new SaveFileDialog
        {
            Filter = "Digital ID file|*.pfx",
            FileName = string.Join("_", name.Split(Path.GetInvalidFileNameChars())) + ".pfx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        // A cancelled save dialog stops the command before any certificate is created.
        if (!Prompts.Ask(save, this))
            return;

        using (WaitCursor())
        {
            // The certificate is disposed when the using block ends, after it has been written to
            // the file.
            using var certificate = DigitalSignatureService.CreateSelfSignedCertificate(name, dialog.GetString("email"), dialog.GetString("organization"), dialog.GetInt("years"));
            DigitalSignatureService.SavePfx(certificate, save.FileName, dialog.GetString("password"));
        }
        // Paths are compared without regard to case, so creating the same file again does not add
        // a duplicate entry.
        if (!App.Settings.DigitalIds.Contains(save.FileName, StringComparer.OrdinalIgnoreCase))
            App.Settings.DigitalIds.Add(save.FileName);
        // Settings are saved at once, so the new ID is still listed after a restart.
        App.Settings.Save();
        ShowStatus($"Created {Path.GetFileName(save.FileName)}. Choose it under Certificate sign.");
    }

    // ------------------------------------------------------------ whole-file tools

    /// <summary>Removes the document's properties, hidden data and, if chosen, attachments and scripts.</summary>
    private async Task SanitizeAsync()
    {
        if (Session is null)
            return;
        var dialog = new OptionsDialog("Remove hidden information",
                "Clears the title, author and other properties, the XMP metadata and private application data. The pages look the same.",
                "Remove")
            .Check("attachments", "Remove attached files", true)
            .Check("scripts", "Remove JavaScript and actions that run when the document opens", true);
        if (!dialog.ShowFor(this))
            return;

        // Both choices are read before the transform, so the lambda captures plain values.
        var attachments = dialog.GetBool("attachments");
        var scripts = dialog.GetBool("scripts");
        // The transform's second argument is not used. The sanitized bytes replace the file's
        // bytes.
        await TransformAsync("Remove hidden information", "Removing hidden information…",
            (bytes, _) => MetadataService.Sanitize(bytes, attachments, scripts));
    }

    /// <summary>Recompresses large pictures and drops page thumbnails, reporting the size before and after.</summary>
    private async Task CompressAsync()
    {
        if (Session is null)
            return;
        var dialog = new OptionsDialog("Reduce file size", "Recompresses large pictures and removes page thumbnails. Text and drawings are unchanged.", "Compress")
            .Choice("quality", "Pictures", ["Smallest (100 dpi)", "Balanced (150 dpi)", "Best quality (225 dpi)"], 1)
            .Check("metadata", "Also clear the title, author and other properties", false);
        if (!dialog.ShowFor(this))
            return;

        // Quality 0 gives 100 dpi at JPEG quality 60, and quality 2 gives 225 dpi at quality 85.
        // Any other choice uses the OptimizeOptions defaults. The metadata choice is applied to
        // whichever preset is chosen.
        var options = (dialog.GetChoice("quality") switch
        {
            0 => new OptimizeOptions { MaxImageDpi = 100, JpegQuality = 60 },
            2 => new OptimizeOptions { MaxImageDpi = 225, JpegQuality = 85 },
            _ => new OptimizeOptions(),
        }) with { RemoveMetadata = dialog.GetBool("metadata") };

        // Captured by the lambda so the outcome can be reported after the transform finishes. It
        // stays null if the lambda never ran.
        OptimizeResult? result = null;
        // A result that is not smaller leaves the file as it was.
        await TransformAsync("Reduce file size", "Compressing…", (bytes, _) =>
        {
            result = OptimizeService.Optimize(bytes, options);
            // For example, an original of 2,000,000 bytes with a result of 2,100,000 bytes returns
            // the original bytes unchanged.
            return result.NewSize < bytes.Length ? result.Bytes : bytes;
        });
        // No status message is shown when the optimization never ran.
        if (result is null)
            return;
        ShowStatus(result.NewSize < result.OriginalSize
            ? $"Reduced from {FormatBytes(result.OriginalSize)} to {FormatBytes(result.NewSize)} ({result.Saving:P0} smaller, {Wording.Count(result.ImagesRecompressed, "picture")} recompressed)."
            : $"The file is already compact: {FormatBytes(result.OriginalSize)} (it would have been {FormatBytes(result.NewSize)}).");
    }

    /// <summary>Compares the text of two versions of a document line by line.</summary>
    private async Task CompareAsync()
    {
        // With a document open it is the revised version; otherwise both versions are chosen.
        if (Document is not null)
            RequirePermission(PdfPermissions.Copy);
        // With a document open, only the earlier version is picked and the open document is the
        // revised one. Otherwise both versions are picked.
        var original = PickSourceDocument(Document is null ? "Choose the original document" : "Compare with an earlier version");
        if (original is not { } older)
            return;
        // The second pick is skipped when a document is open.
        var revised = Document is null ? PickSourceDocument("Choose the revised document") : null;
        // Stops when the second pick is cancelled.
        if (Document is null && revised is null)
            return;

        var oldName = Path.GetFileName(older.path);
        var newName = revised is { } newer ? Path.GetFileName(newer.path) : Session!.DisplayName;
        // The open document is captured before the background task starts, so the comparison uses
        // the document that was open when the command began.
        var current = Document;
        var result = await RunBusyAsync("Comparing…", _ => Task.Run(() =>
        {
            // Documents loaded here are disposed when the task ends. The open document passed as
            // current is not disposed here.
            using var oldDocument = PdfiumDocument.Load(older.entry.Bytes, older.entry.Password);
            if (revised is not { } other)
                return CompareService.CompareText(oldDocument, current!);
            using var newDocument = PdfiumDocument.Load(other.entry.Bytes, other.entry.Password);
            return CompareService.CompareText(oldDocument, newDocument);
        }));
        // The result window is modeless and owned by the main window.
        new CompareWindow(result, oldName, newName) { Owner = this }.Show();
    }

    /// <summary>Saves the document as a Word file: converted by Word where it is installed, otherwise as plain paragraphs of text.</summary>
    private async Task ExportWordAsync()
    {
        if (Session is not { } session || Document is not { } document)
            return;
        RequirePermission(PdfPermissions.Copy);

        var dialog = new SaveFileDialog { Filter = "Word document|*.docx", FileName = SuggestFileName(".docx"), InitialDirectory = SuggestFolder() };
        if (!Prompts.Ask(dialog, this))
            return;
        var path = dialog.FileName;
        // Commits form field edits still in progress before the document is read for export.
        session.CommitPendingFormChanges();

        // Without Word installed, only the text is written to the docx, and layout and pictures
        // are lost.
        if (!OfficeService.IsInstalled(OfficeApp.Word))
        {
            await RunBusyAsync("Exporting text…", _ => Task.Run(() => ExportService.ExportTextDocx(document, path)));
            ShowStatus($"Exported the text to {Path.GetFileName(path)}. Microsoft Word isn't installed, so the layout and pictures were not kept.");
            return;
        }

        // Word converts from a file, and the open document may have unsaved changes.
        var temp = Path.Combine(Path.GetTempPath(), $"obnevo-{Guid.NewGuid():N}.pdf");
        try
        {
            // The session's current bytes are written to the temporary file, so any unsaved
            // changes are included in the conversion.
            await File.WriteAllBytesAsync(temp, session.Snapshot);
            await RunBusyAsync("Converting with Microsoft Word…", ct => OfficeService.PdfToWordAsync(temp, path, ct), true);
        }
        finally
        {
            // The temporary file is deleted even if the conversion throws or is cancelled.
            if (File.Exists(temp)) File.Delete(temp);
        }
        // The file opens through the shell only if the user agrees.
        if (Confirm($"Saved {Path.GetFileName(path)}. Open it in Word?", "Open"))
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
    }
}
