/*
 * Maps key presses in the window to named commands or viewer tools, and runs text recognition on
 * chosen pages, adding the results as an invisible text layer. The key handler first turns Ctrl
 * and Shift chords into command names for RunCommandAsync. Only when nothing is being typed and
 * neither Ctrl nor Alt is held does it map single letters to tools. Recognition reads its options
 * from a dialog and runs as a cancellable busy task that reports progress per page. Its results
 * are applied as one edit, and only if the session still holds the document that was read.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using System.Windows.Controls.Primitives;
using ObneVia.Dialogs;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;

namespace ObneVia;

/// <summary>The application window.</summary>
public partial class MainWindow : Window
{
    private async void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey, so unwrapping
        // it lets F4 and the letters match below.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        var modifiers = Keyboard.Modifiers;
        var control = modifiers.HasFlag(ModifierKeys.Control);
        var shift = modifiers.HasFlag(ModifierKeys.Shift);
        // A text box or a form field being typed into keeps its own undo and its letters.
        var typing = Keyboard.FocusedElement is TextBoxBase or PasswordBox
                     || View?.IsEditingForm == true;

        // Arms are tried in order and the first match wins, so Ctrl+S gives Save and Ctrl+Shift+S
        // gives SaveAs. While typing, the Undo and Redo arms give null so the keystroke reaches
        // the text box.
        var command = (control, shift, key) switch
        {
            (true, false, Key.O) => "Open",
            (true, false, Key.N) => "New",
            (true, false, Key.S) => "Save",
            (true, true, Key.S) => "SaveAs",
            (true, false, Key.P) => "Print",
            (true, false, Key.W or Key.F4) => "Close",
            (true, false, Key.Z) when !typing => "Undo",
            (true, false, Key.Y) when !typing => "Redo",
            (true, true, Key.Z) when !typing => "Redo",
            (true, false, Key.F) => "Find",
            (true, false, Key.D) => "Properties",
            (true, false, Key.OemPlus or Key.Add) => "ZoomIn",
            (true, false, Key.OemMinus or Key.Subtract) => "ZoomOut",
            (true, false, Key.D0 or Key.NumPad0) => "ActualSize",
            (true, false, Key.D1 or Key.NumPad1) => "FitPage",
            (true, false, Key.D2 or Key.NumPad2) => "FitWidth",
            (true, true, Key.OemPlus) => "RotateRight",
            (true, true, Key.OemMinus) => "RotateLeft",
            (false, false, Key.F3) => "SearchNext",
            (false, true, Key.F3) => "SearchPrevious",
            (false, false, Key.F4) when !modifiers.HasFlag(ModifierKeys.Alt) => "TogglePanel",
            (true, false, Key.Tab) => "NextTab",
            (true, true, Key.Tab) => "PreviousTab",
            _ => null,
        };

        if (command is not null)
        {
            // Handled has to be set before the first await, because the event finishes routing as
            // soon as this async void method yields.
            e.Handled = true;
            await RunCommandAsync(command);
            return;
        }

        // Ctrl+C over a text selection on the page is left to the copy command.
        if (control && key == Key.C && !(Keyboard.FocusedElement is TextBoxBase)
            && View?.HasTextSelection == true)
        {
            return;
        }

        // Plain letters must reach a field being typed into, and with no View there is no viewer
        // to switch tools on.
        if (typing || control || modifiers.HasFlag(ModifierKeys.Alt) || View is null)
        {
            return;
        }

        // Single-key tool shortcuts. A form being filled in keeps the keyboard; Ctrl and Alt chords too.
        var tool = key switch
        {
            Key.V => ViewerTool.Select,
            Key.H => ViewerTool.Hand,
            Key.U => ViewerTool.Highlight,
            Key.S when shift => ViewerTool.StrikeOut,
            Key.N => ViewerTool.Note,
            Key.T => ViewerTool.TextBox,
            Key.P => ViewerTool.Ink,
            Key.R => ViewerTool.Rectangle,
            Key.E => ViewerTool.EditContent,
            _ => (ViewerTool?)null,
        };
        // Only S checks Shift, so Shift+S picks StrikeOut while a plain S matches nothing. Shift+V
        // still gives Select. Keys without a tool are left unhandled.
        if (tool is { } t)
        {
            SetTool(t);
            e.Handled = true;
        }
    }

    private async Task OcrAsync()
    {
        if (Document is not { } source || Session is not { } session)
        {
            return;
        }

        RequirePermission(PdfPermissions.FillForms);
        if (!OcrService.IsAvailable)
        {
            ShowMessage("Windows doesn't have a text recognition language installed. Add a language with OCR support in Settings › Time & language › Language & region, then try again.", MessageBoxImage.Warning);
            return;
        }

        var dialog = new OptionsDialog("Recognize text (OCR)", "Makes scanned pages searchable and selectable by adding an invisible text layer. The pages look the same.", "Recognize")
            .Pages("pages", "Pages", source.PageCount)
            .Choice("quality", "Accuracy", ["Standard (300 dpi)", "Fast (200 dpi)", "High (400 dpi)"])
            .Check("skip", "Skip pages that already contain text", true);
        if (dialog.ShowFor(this) is false)
        {
            return;
        }

        var pages = dialog.GetPages("pages", source.PageCount);
        // The choice index follows the list order: 1 gives 200 dpi, 2 gives 400 dpi, and 0 or any
        // other value gives 300 dpi.
        var options = new OcrOptions
        {
            Dpi = dialog.GetChoice("quality") switch { 1 => 200d, 2 => 400d, _ => 300d },
            LanguageTag = App.Settings.OcrLanguage,
            SkipPagesWithText = dialog.GetBool("skip"),
        };
        session.CommitPendingFormChanges();

        // Progress<T> posts each report to the context it was created on, so ReportProgress runs
        // on the UI thread even when recognition reports from elsewhere.
        var progress = new Progress<(int Page, int Count)>(p => ReportProgress(p.Page, p.Count, $"Page {p.Page} of {p.Count}"));
        var recognized = await RunBusyAsync(
            "Recognizing text…",
            ct => OcrService.RecognizeDocumentAsync(source, pages, options, progress, ct), cancellable: true);
        // An empty result returns here, before any edit, so no undo step is recorded.
        if (recognized.Count is 0)
        {
            ShowMessage("All the selected pages already contain text, so nothing needed recognizing.", MessageBoxImage.Information);
            return;
        }
        // Session can change during the await. Comparing it with the document captured at the
        // start stops words from being written into a different document.
        if (source != Session?.Document)
        {
            throw new InvalidOperationException("The document changed while text was being recognized. Please try again.");
        }

        // All pages go into a single Edit, so one undo removes the whole text layer. The changed
        // page indices are passed along, for example pages 0 and 3.
        Edit("Recognize text", DocumentChange.PageContent, d =>
        {
            foreach (var (pageIndex, words) in recognized)
            {
                d.AddInvisibleText(pageIndex, words);
            }
        }, recognized.Keys.ToList());
        // Word counts are summed across pages, for example 120 words on page 0 plus 80 on page 3
        // gives 200.
        var count = recognized.Values.Sum(w => w.Count);
        ShowStatus($"Recognized {Wording.Count(count, "word")} on {Wording.Count(recognized.Count, "page")}. You can now search and select the text.");
    }
}
