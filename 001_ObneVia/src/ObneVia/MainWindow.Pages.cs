/*
 * Carries out the main window's attachment and page-organizing commands on the open PDF: adding,
 * saving, opening and removing embedded files, and rotating, deleting, reversing, inserting,
 * replacing, extracting, splitting and cropping pages. Most commands gather choices through a file
 * dialog or an OptionsDialog, then call Edit with a description, a DocumentChange kind and a
 * lambda that changes the PdfiumDocument. Page commands start from SelectedPages, and rotation and
 * EditPages restore that selection through ReselectPages afterwards. Extract and split call
 * CommitPendingFormChanges on the session before writing, so that the written bytes include
 * pending form edits.
 */
using ObneVia.Core.Documents;
using ObneVia.Core.Services;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;

namespace ObneVia;

public partial class MainWindow
{
    // --- Attachments ---

    private void AttachFile()
    {
        if (Session == null) return;
        var openFile = new OpenFileDialog { Title = "Attach files", Multiselect = true, InitialDirectory = App.Settings.LastFolder };
        if (!Prompts.Ask(openFile, this)) return;

        // ToList reads every chosen file before Edit is called, so a file that can't be read
        // throws before any change to the document starts.
        var files = openFile.FileNames.Select(path => (name: Path.GetFileName(path), data: File.ReadAllBytes(path))).ToList();
        Edit(files.Count == 1 ? "Attach file" : "Attach files", DocumentChange.Content, d =>
        {
            foreach (var (name, data) in files) d.AddAttachment(name, data);
        });
        ShowPanel("Attachments");
    }

    private void SaveAttachment()
    {
        // Does nothing unless an attachment row is selected and a document is open.
        if (AttachmentList.SelectedItem is not AttachmentItem item || Document == null) return;
        var saveFile = new SaveFileDialog { FileName = UntrustedFiles.DisplayName(item.Name), InitialDirectory = SuggestFolder() };
        if (!Prompts.Ask(saveFile, this)) return;
        FileHelpers.WriteAllBytesSafely(saveFile.FileName, Document.GetAttachmentData(item.Info.Index));
        // The attachment's bytes are written first; only then is the saved copy marked with
        // MarkAsDownloaded.
        UntrustedFiles.MarkAsDownloaded(saveFile.FileName);
        ShowStatus("Saved " + Path.GetFileName(saveFile.FileName));
    }

    private void OpenAttachment()
    {
        if (AttachmentList.SelectedItem is not AttachmentItem item || Document == null) return;
        var safe = UntrustedFiles.DisplayName(item.Name);
        // The check runs on the display name, the same name that is later shown and used to write
        // the file, so the refusal and the opened file agree on the extension.
        if (!UntrustedFiles.CanOpen(safe))
        {
            ShowMessage($"\"{safe}\" isn't a document or picture type that can be opened from here, because it could be a program, a script or contain macros. Save it and have it checked first if you trust it.", MessageBoxImage.Warning);
            return;
        }
        if (!Confirm($"Open \"{safe}\"?\n\nOnly open attachments from people you trust.")) return;

        // The bytes are written out by WriteForOpening, and the returned path is handed to the
        // shell, which opens it with whatever program is registered for its type.
        var path = UntrustedFiles.WriteForOpening(safe, Document.GetAttachmentData(item.Info.Index));
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
    }

    private void DeleteAttachment()
    {
        if (AttachmentList.SelectedItem is not AttachmentItem item) return;
        if (!Confirm($"Remove \"{item.Name}\" from the document?")) return;
        // The edit removes the attachment by the index held in the item's Info, not by its name.
        Edit("Remove attachment", DocumentChange.Content, d => d.DeleteAttachment(item.Info.Index));
    }

    // --- Page organizing ---

    private void SetOrganizing(bool organizing)
    {
        // Setting the current state again returns at once, so the ribbon and selection are not
        // reset.
        if (_organizing == organizing) return;
        _organizing = organizing;
        if (organizing)
        {
            var view = View;
            if (view != null)
            {
                // Organizing always happens with the select tool, whatever tool was active before.
                if (view.Tool != ViewerTool.Select) view.Tool = ViewerTool.Select;
                Ribbon.SelectedIndex = 3;
                OrganizeList.SelectedItems.Clear();
                // The current page is only selected if the organize list already has an item at
                // that index.
                if (view.CurrentPage < OrganizeList.Items.Count)
                {
                    OrganizeList.SelectedIndex = view.CurrentPage;
                    OrganizeList.ScrollIntoView(OrganizeList.SelectedItem);
                }
            }
        }
        // Runs on both entering and leaving organize mode.
        UpdateUi();
    }

    /// <summary>Does one edit to the selected pages, keeping the selection
    /// in place at the document's new page order when the operation leaves
    /// those pages intact.</summary>
    private void EditPages(string description, Func<IReadOnlyList<int>, Action<Core.Pdfium.PdfiumDocument>> edit)
    {
        // The edit argument builds the document action from the selected page indexes; with no
        // selection nothing happens.
        var pages = SelectedPages();
        if (pages.Count == 0) return;
        Edit(description, DocumentChange.Page, edit(pages));
        ReselectPages(pages);
    }

    private void RotatePages(int quarterTurns)
    {
        var pages = SelectedPages();
        if (pages.Count == 0) return;
        // A positive count is labelled "Rotate right"; zero or negative counts are labelled
        // "Rotate left".
        Edit(quarterTurns > 0 ? "Rotate right" : "Rotate left", DocumentChange.Page,
            d => d.RotatePages(pages, quarterTurns));
        // Rotation doesn't move pages, so the same indexes are selected again.
        ReselectPages(pages);
    }

    private void DeletePages()
    {
        var document = Document;
        if (document == null) return;
        var pages = SelectedPages();
        // Selecting as many pages as the document has would leave it empty, so the command stops
        // with a warning before asking for confirmation.
        if (pages.Count >= document.PageCount)
        {
            ShowMessage("A document needs at least one page. Select fewer pages to delete.", MessageBoxImage.Warning);
            return;
        }
        if (!Confirm($"Delete {DescribePages(pages)}?")) return;
        Edit(pages.Count == 1 ? "Delete page" : "Delete pages", DocumentChange.Page, d => d.DeletePages(pages));
    }

    private void ReversePages()
    {
        var document = Document;
        if (document == null || document.PageCount < 2) return;
        var selection = SelectedPages();
        // Reversing a part of the document means reversing just that part
        // among its own positions; only a selection that's one run of
        // consecutive pages counts as such a part.
        var whole = selection.Count < 2 || selection[^1] - selection[0] != selection.Count - 1;
        var pages = whole ? Enumerable.Range(0, document.PageCount).ToList() : selection;
        if (whole && !Confirm($"Reverse the order of all {document.PageCount} pages?")) return;
        Edit("Reverse page order", DocumentChange.Page,
            d => d.MovePages(pages.Reverse().ToList(), pages[0]));
    }

    private void InsertBlankPages()
    {
        var document = Document;
        if (document == null || View == null) return;
        // The size is in PDF points, 72 to an inch, so a 612 × 792 page shows as 8.5 × 11 in.
        var current = document.GetPageSize(View.CurrentPage);

        // The first size choice keeps the current page's size.
        var paperNames = new List<string> { $"Same as current page ({current.Width / 72:0.##} × {current.Height / 72:0.##} in)" };
        paperNames.AddRange(PaperSizes.Select(p => p.Label));

        var dialog = new OptionsDialog("Insert blank pages", null, "Insert")
            .Choice("where", "Where", ["After the current page", "Before the current page", "At the beginning", "At the end"])
            .Number("count", "Number of pages", 1, 1, 500, decimals: 0)
            .Choice("size", "Page size", paperNames)
            .Choice("orientation", "Orientation", ["As chosen", "Portrait", "Landscape"]);
        if (!dialog.ShowFor(this)) return;

        // Choice indexes follow the list above; 0 and any unmatched value insert after the current
        // page.
        var at = dialog.GetChoice("where") switch
        {
            1 => View.CurrentPage,
            2 => 0,
            3 => document.PageCount,
            _ => View.CurrentPage + 1,
        };
        var sizeIndex = dialog.GetChoice("size");
        // Index 0 is the added "same as current" entry, so choice k from 1 upward maps to
        // PaperSizes[k - 1].
        var (width, height) = sizeIndex <= 0 ? (current.Width, current.Height) : (PaperSizes[sizeIndex - 1].W, PaperSizes[sizeIndex - 1].H);
        switch (dialog.GetChoice("orientation"))
        {
            // Portrait swaps only a wider-than-tall size and Landscape only a taller-than-wide
            // one; for example 842 × 595 with Portrait becomes 595 × 842, and "As chosen" keeps
            // the size as it is.
            case 1 when width > height: (width, height) = (height, width); break;
            case 2 when height > width: (width, height) = (height, width); break;
        }
        var count = dialog.GetInt("count");
        Edit(count == 1 ? "Insert blank page" : "Insert blank pages", DocumentChange.Page,
            d => { for (var i = 0; i < count; i++) d.InsertBlankPage(at + i, width, height); });
        View.GoToPage(at);
    }

    private (MergeDialog.Entry entry, string path)? PickSourceDocument(string title)
    {
        var openFile = new OpenFileDialog
        {
            Title = title,
            Filter = "Supported files|*.pdf;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.txt;*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx|PDF documents|*.pdf|Images|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff|Office documents|*.doc;*.docx;*.rtf;*.odt;*.xls;*.xlsx;*.csv;*.ppt;*.pptx|Text files|*.txt|All files|*.*",
            InitialDirectory = App.Settings.LastFolder,
        };
        if (!Prompts.Ask(openFile, this)) return null;
        // A null entry from LoadEntry is treated like a cancelled dialog.
        var entry = MergeDialog.LoadEntry(openFile.FileName, this);
        if (entry == null) return null;
        return (entry, openFile.FileName);
    }

    private void InsertFromFile()
    {
        var document = Document;
        if (document == null || View == null) return;
        // The permission is checked before any dialog is shown.
        RequirePermission(Core.Pdfium.PdfPermissions.Assemble);

        if (PickSourceDocument("Insert pages from") is not { } source) return;
        var (entry, path) = source;
        var dialog = new OptionsDialog("Insert pages", $"{Path.GetFileName(path)} has {Wording.Count(entry.PageCount, "page")}.", "Insert")
            .Pages("pages", "Pages to insert", entry.PageCount, "all")
            .Choice("where", "Where", ["After the current page", "Before the current page", "At the beginning", "At the end"]);
        if (!dialog.ShowFor(this)) return;

        var pages = dialog.GetPages("pages", entry.PageCount);
        var at = dialog.GetChoice("where") switch
        {
            1 => View.CurrentPage,
            2 => 0,
            3 => document.PageCount,
            _ => View.CurrentPage + 1,
        };
        Edit($"Insert {Wording.Count(pages.Count, "page")}", DocumentChange.Page, d =>
        {
            // The source is loaded again from the entry's bytes and password inside the edit and
            // disposed when the lambda ends.
            using var sourceDocument = Core.Pdfium.PdfiumDocument.Load(entry.Bytes, entry.Password);
            d.ImportPages(sourceDocument, pages, at);
        });
        View.GoToPage(at);
    }

    private void ReplacePages()
    {
        var document = Document;
        if (document == null || View == null) return;
        RequirePermission(Core.Pdfium.PdfPermissions.Assemble);

        var selection = SelectedPages();
        if (PickSourceDocument("Replace pages with pages from") is not { } source) return;
        var (entry, path) = source;
        var dialog = new OptionsDialog("Replace pages", $"{Path.GetFileName(path)} has {Wording.Count(entry.PageCount, "page")}.", "Replace")
            .Pages("targets", "Pages to replace in this document", document.PageCount,
                PageRanges.Format(selection))
            .Pages("sources", "Replacement pages from the other file", entry.PageCount,
                $"1-{Math.Min(selection.Count, entry.PageCount)}");
        if (!dialog.ShowFor(this)) return;

        // Sorting makes replace[0] the lowest target, which is where the replacement pages go.
        var replace = dialog.GetPages("targets", document.PageCount).OrderBy(i => i).ToList();
        var sources = dialog.GetPages("sources", entry.PageCount);
        // This only refuses when every page is targeted and no source pages are chosen, which
        // would leave the document empty.
        if (replace.Count >= document.PageCount && sources.Count == 0)
            throw new InvalidOperationException("Choose at least one replacement page.");

        // The replacement pages go in where the first target was, and the
        // targets are then removed.
        Edit("Replace pages", DocumentChange.Page, d =>
        {
            using var sourceDocument = Core.Pdfium.PdfiumDocument.Load(entry.Bytes, entry.Password);
            var at = replace[0];
            d.ImportPages(sourceDocument, sources, at);
            // Targets at or after the insertion point have moved down by the number of inserted
            // pages; replacing 2 and 3 with three pages imports at 2, so the old pages are now 5
            // and 6.
            d.DeletePages(replace.Select(i => i >= at ? i + sources.Count : i).ToList());
        });
        View.GoToPage(replace[0]);
    }

    private void ExtractPages()
    {
        var document = Document; var session = Session;
        if (document == null || session == null) return;
        // Extracting needs both the copy and the assemble permission.
        RequirePermission(Core.Pdfium.PdfPermissions.Copy | Core.Pdfium.PdfPermissions.Assemble);

        var dialog = new OptionsDialog("Extract pages", "Save the chosen pages as a new PDF.", "Extract")
            .Pages("pages", "Pages", document.PageCount, PageRanges.Format(SelectedPages()))
            .Check("delete", "Delete the pages from this document afterwards", false)
            .Check("open", "Open the new document", true);
        if (!dialog.ShowFor(this)) return;
        var pages = dialog.GetPages("pages", document.PageCount);
        var deleteAfterwards = dialog.GetBool("delete");
        // Removing all pages afterwards would empty the document, so this is refused before the
        // save dialog opens.
        if (deleteAfterwards && pages.Count >= document.PageCount)
            throw new InvalidOperationException("You can't remove every page from the document.");

        var saveFile = new SaveFileDialog { Filter = PdfFilter, FileName = SuggestFileName(" (pages " + PageRanges.Format(pages) + ").pdf"), InitialDirectory = SuggestFolder() };
        if (!Prompts.Ask(saveFile, this)) return;

        // Write the extract before touching this document, so that a name
        // clash or full disk error leaves the document unchanged.
        session.CommitPendingFormChanges();
        FileHelpers.WriteAllBytesSafely(saveFile.FileName, document.ExtractPages(pages));
        // The pages are only deleted from this document once the new file has been written.
        if (deleteAfterwards) Edit("Delete extracted pages", DocumentChange.Page, d => d.DeletePages(pages));
        if (dialog.GetBool("open")) OpenFile(saveFile.FileName);
        ShowStatus($"Extracted {Wording.Count(pages.Count, "page")} to {Path.GetFileName(saveFile.FileName)}.");
    }

    private void SplitDocument()
    {
        var document = Document; var session = Session;
        if (document == null || session == null) return;
        RequirePermission(Core.Pdfium.PdfPermissions.Copy | Core.Pdfium.PdfPermissions.Assemble);

        // Page indexes of bookmarks that point at a page, deduplicated and sorted; their count is
        // shown in the mode choice.
        var tops = document.GetBookmarks().Where(b => b.PageIndex >= 0).Select(b => b.PageIndex).Distinct().OrderBy(i => i).ToList();

        // Turns start indexes into consecutive runs: starts 4 and 9 with 12 pages give 0–3, 4–8
        // and 9–11. Indexes of 0 or less are dropped and 0 is always added, so with no bookmarks
        // the result is one group of all pages.
        static List<IReadOnlyList<int>> SplitAt(IReadOnlyList<int> starts, int count)
        {
            var ordered = starts.Where(at => at > 0).Prepend(0).Distinct().OrderBy(by => by).ToList();
            var groups = new List<IReadOnlyList<int>>();
            for (var k = 0; k < ordered.Count; k++)
            {
                var end = k + 1 < ordered.Count ? ordered[k + 1] : count;
                groups.Add(Enumerable.Range(ordered[k], end - ordered[k]).ToList());
            }
            return groups;
        }

        var dialog = new OptionsDialog("Split document", $"Divide {session.DisplayName} ({Wording.Count(document.PageCount, "page")}) into separate PDFs.", "Split")
            .Choice("mode", "Split", ["Every N pages", "Into single pages", "By page ranges", $"At top-level bookmarks ({tops.Count})"])
            .Number("n", "N (pages per file)", 2, 1, Math.Max(1, document.PageCount), decimals: 0)
            .Text("ranges", "Page ranges (for \"by page ranges\"), separated by semicolons", "1-3; 4-", multiline: false)
            .FolderPath("folder", "Save into folder", SuggestFolder())
            .Text("prefix", "File name prefix", SuggestFileName(string.Empty), false, true);
        if (!dialog.ShowFor(this)) return;

        // Mode 0, and any unmatched value, chunks the pages: 10 pages with N = 4 give groups of 4,
        // 4 and 2.
        var groups = dialog.GetChoice("mode") switch
        {
            1 => Enumerable.Range(0, document.PageCount).Select(i => (IReadOnlyList<int>)[i]).ToList(),
            2 => dialog.GetString("ranges").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Select(r => PageRanges.Parse(r, document.PageCount)).Where(r => r.Count > 0).ToList(),
            3 => SplitAt(tops, document.PageCount),
            _ => Enumerable.Range(0, document.PageCount).Chunk(Math.Max(1, dialog.GetInt("n"))).Select(c => (IReadOnlyList<int>)c).ToList(),
        };
        if (groups.Count == 0) throw new InvalidOperationException("Those settings don't produce any files.");

        session.CommitPendingFormChanges();
        var folder = dialog.GetString("folder");
        // Characters that can't be in a file name become underscores, since
        // the prefix is typed.
        var prefix = string.Join("_", dialog.GetString("prefix").Split(Path.GetInvalidFileNameChars()));
        // File numbers are padded to at least two digits, or to the digit count of the group
        // count, so 120 files are numbered 001 to 120 and sort in order.
        var digits = Math.Max(2, groups.Count.ToString().Length);
        using (WaitCursor())
        {
            for (var i = 0; i < groups.Count; i++)
            {
                var path = FileHelpers.UniquePath(Path.Combine(folder, $"{prefix}-{(i + 1).ToString().PadLeft(digits, '0')}.pdf"));
                FileHelpers.WriteAllBytesSafely(path, document.ExtractPages(groups[i]));
            }
            ShowStatus($"Split into {Wording.Count(groups.Count, "file")} in {folder}.");
            // The question is asked while the wait cursor is still in place.
            if (Confirm($"Created {Wording.Count(groups.Count, "file")}. Open the folder?"))
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
        }
    }

    private void View_CropRequested(object? sender, PageRectEventArgs e)
    {
        var document = Document;
        if (document == null) return;

        var dialog = new OptionsDialog("Crop pages", "Keep only the area you selected.", "Crop")
            .Pages("pages", "Apply to pages", document.PageCount, (e.PageIndex + 1).ToString());
        if (!dialog.ShowFor(this)) return;
        var pages = dialog.GetPages("pages", document.PageCount);
        var rect = e.Rect;
        Edit("Crop pages", DocumentChange.Page, d =>
        {
            foreach (var page in pages)
            {
                // Stay within what the page declares available: a crop box
                // outside the media box just makes the page blank or odd in
                // every viewer, and the writer only meant the visible part.
                var media = d.GetPageGeometry(page).MediaBox;
                // This is the intersection of the selection with the media box; a selection from 0
                // to 700 on a page whose media box ends at 612 is cut back to 612.
                var clipped = new Core.Pdfium.PdfRect(Math.Max(rect.Left, media.Left), Math.Max(rect.Bottom, media.Bottom), Math.Min(rect.Right, media.Right), Math.Min(rect.Top, media.Top));
                // A page whose media box doesn't overlap the selection is left uncropped.
                if (!clipped.IsEmpty) d.SetCropBox(page, clipped);
            }
        });
        // The tool is reset only after the dialog was confirmed; cancelling returns earlier and
        // keeps the current tool.
        SetTool(ViewerTool.Select);
    }
}
