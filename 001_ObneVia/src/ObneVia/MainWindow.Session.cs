/*
 * Part of the main window that keeps the chrome in step with the active document tab: view and
 * session events funnel into UpdateUi, which rebuilds the title, visibility, commands, notice bar
 * and status from the current session and view. Saving, the page and zoom boxes and the layout
 * toggles write user input back to the view or session and then refresh the same UI. Long work
 * runs through RunBusyAsync, whose BeginBusy and EndBusy calls must pair so that nested operations
 * share one overlay and one cancellation source. Failures are routed through HandleError, and
 * edits go through the session with status feedback, with TransformAsync rejecting its result if
 * the document changed while it ran.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using ObneVia.Core;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;
using ObneVia.Views;
using Microsoft.Win32;
using WpfClipboard = System.Windows.Clipboard;
using WpfButton = System.Windows.Controls.Button;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfRadioButton = System.Windows.Controls.RadioButton;

namespace ObneVia
{
    public partial class MainWindow
    {
        /// <summary>
        /// Writes the tab's document to its current path, or asks for one when saveAs is set or the
        /// document has never been saved; it returns false when the dialog is dismissed, the
        /// signature warning is declined, or an IO or access error occurs, and other exceptions
        /// propagate to the caller.
        /// </summary>
        private bool Save(DocumentTab tab, bool saveAs = false)
        {
            var session = tab.Session;
            var path = session.FilePath;
            if (saveAs || path is null)
            {
                // The suggested name always ends in .pdf, and the starting folder is the file's
                // own folder for saved documents or the last folder used for new ones.
                var dialog = new SaveFileDialog
                {
                    Filter = PdfFilter,
                    FileName = Path.GetFileNameWithoutExtension(session.DisplayName) + ".pdf",
                    InitialDirectory = path is null ? App.Settings.LastFolder : Path.GetDirectoryName(path),
                    AddExtension = true,
                    DefaultExt = ".pdf",
                };
                if (!Prompts.Ask(dialog, this))
                    return false;
                path = dialog.FileName;
            }

            try
            {
                // The warning only appears when there are unsaved changes, so re-saving an
                // unchanged signed file goes ahead without asking.
                if (session.Document.GetSignatures().Count > 0 && session.IsDirty &&
                    Prompts.Show(this, "This document is digitally signed. Saving changes will invalidate the existing signatures."
                        + "\n\nSave anyway?", "ObneVia", MessageBoxButton.OKCancel, MessageBoxImage.Warning)
                    != MessageBoxResult.OK)
                {
                    return false;
                }

                session.SaveAs(path);
                // The recent list and the tab's bindings are refreshed only after SaveAs succeeds,
                // so a failed save leaves no recent entry for the chosen path.
                App.Settings.AddRecent(path);
                RefreshRecentFiles();
                tab.RaiseAll();
                ShowStatus("Saved " + Path.GetFileName(path));
                return true;
            }
            catch (IOException ex)
            {
                ShowMessage("The file could not be saved. It may be open in another program.\n\n" + ex.Message, MessageBoxImage.Warning);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                ShowMessage("You don't have permission to save to that location.\n\n" + ex.Message, MessageBoxImage.Warning);
                return false;
            }
        }
        private void View_CurrentPageChanged(object? sender, EventArgs e)
        {
            SyncThumbnailSelection();
            UpdatePageBox();
        }

        private void View_ZoomChanged(object? sender, EventArgs e) => UpdateZoomBox();

        private void View_StateChanged(object? sender, EventArgs e) => UpdateUi();

        private void View_StatusMessage(object? sender, string message) => ShowStatus(message);

        private void View_PermissionDenied(object? sender, PermissionDeniedException e) => OfferUnlock(e);

        /// <summary>
        /// The first three flags passed to RefreshPanels are chosen by change kind: annotation and
        /// page-content changes set the second, page changes the third, a save sets none, and every
        /// other change sets the first.
        /// </summary>
        private void Session_Changed(object? sender, DocumentChangedEventArgs e)
        {
            _active?.RaiseAll();
            switch (e.Change)
            {
                case DocumentChange.Annotations:
                case DocumentChange.PageContent:
                    RefreshPanels(false, true, false);
                    break;
                case DocumentChange.Page:
                    RefreshPanels(false, false, true);
                    break;
                case DocumentChange.Save:
                    break;
                default:
                    RefreshPanels(true, false, false);
                    break;
            }
            UpdateUi();
        }

        private void Session_DocumentReplaced(object? sender, EventArgs e)
        {
            // A replaced document is a new object, so the author name used for new annotations has
            // to be applied to it again.
            Session.Document.AnnotationAuthor = App.Settings.AuthorName;
            ClearSearch(false);
        }
        /// <summary>
        /// Central refresh that the event handlers and most commands call after any state change;
        /// it reads everything from the active tab, so it is safe to call repeatedly.
        /// </summary>
        private void UpdateUi()
        {
            var opened = _active is not null;
            var session = Session;

            // For example, an unsaved edit to report.pdf gives "report.pdf • — " followed by the
            // edition title.
            var title = $"{session?.DisplayName}{(session?.IsDirty == true ? " •" : string.Empty)} — {EditionTitle}";
            this.Title = session is null ? EditionTitle : title;

            StartPage.Visibility = opened ? Visibility.Collapsed : Visibility.Visible;
            // The page view and the page grid share the document area, and _organizing decides
            // which one is shown.
            DocumentHost.Visibility = opened && !_organizing ? Visibility.Visible : Visibility.Collapsed;
            OrganizeHost.Visibility = opened && _organizing ? Visibility.Visible : Visibility.Collapsed;
            ViewControls.IsEnabled = opened;

            foreach (var command in _documentCommands)
                command.IsEnabled = opened;
            UndoButton.IsEnabled = session?.CanUndo == true;
            RedoButton.IsEnabled = session?.CanRedo == true;
            UndoButton.ToolTip = session?.UndoDescription is { } undo ? $"Undo {undo} (Ctrl+Z)" : "Undo (Ctrl+Z)";
            RedoButton.ToolTip = session?.RedoDescription is { } redo ? $"Redo {redo} (Ctrl+Y)" : "Redo (Ctrl+Y)";
            OrganizeButton.Label = _organizing ? "Back to pages" : "Page grid";

            HighlightFieldsToggle.IsChecked = App.Settings.HighlightFormFields;
            var layout = View?.Layout ?? PageLayout.Continuous;
            ContinuousToggle.IsChecked = layout == PageLayout.Continuous;
            SingleToggle.IsChecked = layout == PageLayout.SinglePage;
            TwoPageToggle.IsChecked = layout == PageLayout.TwoPage;

            string? licenceProblem;
            // The notice bar shows at most one message: the restriction notice takes precedence,
            // and the licence problem is read only when Pro is inactive and is shown only while a
            // document is open.
            if (session is { KeepsOriginalEncryption: true, IsRestricted: true } && App.License.IsPro)
            {
                // Saving restricted back to its original protection is only possible with this document's
                // permissions password, so offer to supply it rather than only refusing at save time.
                NoticeBar.Visibility = Visibility.Visible;
                NoticeText.Text = "This document is restricted by its author: " +
                    DescribeRestrictions(session.Permissions) + " Enter the permissions password to unlock it.";
                NoticeButton.Content = "Unlock…";
                NoticeButton.Tag = "Unlock";
            }
            else if (!App.License.IsPro && (licenceProblem = App.License.Problem) is not null && opened)
            {
                NoticeBar.Visibility = Visibility.Visible;
                NoticeText.Text = "ObneVia Pro isn't active: " + licenceProblem;
                NoticeButton.Content = "Licence…";
                NoticeButton.Tag = "Licence";
            }
            else
            {
                NoticeBar.Visibility = Visibility.Collapsed;
            }

            // The badge shows for documents that keep their original encryption or their own
            // protection even when no Security settings are present, and in that case its tooltip
            // says only "Encrypted".
            SecurityBadge.Visibility = session is not null && (session.Security is not null || session.KeepsOriginalEncryption || session.KeepsOwnProtection)
                ? Visibility.Visible : Visibility.Collapsed;
            SecurityBadge.ToolTip = session?.Security is null ? "Encrypted" :
                session.Security.RequiresPasswordToOpen ? "Saved with a password to open" : "Saved with permission restrictions";

            SyncToolToggles();
            UpdateOptionsBar();
            UpdatePageBox();
            UpdateZoomBox();
            // While the status timer is running, a temporary message from ShowStatus is on screen
            // and must not be overwritten by the default text.
            if (!_statusTimer.IsEnabled)
                StatusText.Text = DefaultStatus();
        }
        /// <summary>
        /// Lists every permission flag that is missing; for example, with only Print and Copy
        /// allowed it returns "editing, commenting, form filling, page changes not allowed."
        /// </summary>
        private static string DescribeRestrictions(PdfPermissions permissions)
        {
            var denied = new List<string>();
            if (!permissions.HasFlag(PdfPermissions.Print)) denied.Add("printing");
            if (!permissions.HasFlag(PdfPermissions.Modify)) denied.Add("editing");
            if (!permissions.HasFlag(PdfPermissions.Copy)) denied.Add("copying");
            if (!permissions.HasFlag(PdfPermissions.Annotate)) denied.Add("commenting");
            if (!permissions.HasFlag(PdfPermissions.FillForms)) denied.Add("form filling");
            if (!permissions.HasFlag(PdfPermissions.Assemble)) denied.Add("page changes");
            return denied.Count == 0 ? "no actions are blocked." : string.Join(", ", denied) + " not allowed.";
        }

        /// <summary>
        /// Page sizes are divided by 72 to give inches, so a 612 × 792 page on the first page reads
        /// "page 1: 8.5 × 11 in" after the page count.
        /// </summary>
        private string DefaultStatus()
        {
            var document = Document;
            if (document is null)
                return "Open a PDF, or drop files onto the window.";
            var page = View.CurrentPage;
            var size = document.GetPageSize(page);
            return $"{Wording.Count(document.PageCount, "page")}  ·  " +
                   $"page {page + 1}: {size.Width / 72:0.##} × {size.Height / 72:0.##} in";
        }

        /// <summary>
        /// Restarting the timer gives every new message a full display period, even when it
        /// replaces a message that is still showing.
        /// </summary>
        private void ShowStatus(string message)
        {
            StatusText.Text = message;
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        private void UpdatePageBox()
        {
            var view = View;
            if (view is null)
            {
                PageBox.Text = string.Empty;
                PageCountText.Text = string.Empty;
                return;
            }

            // Don't fight the user while they are typing in the box.
            if (!PageBox.IsKeyboardFocused)
                PageBox.Text = (view.CurrentPage + 1).ToString();
            // The tooltip shows the document's page label only when it is non-empty, so unlabelled
            // pages show no tooltip.
            PageCountText.Text = $"of {view.PageCount}";

            PageBox.ToolTip = Document.GetPageLabel(view.CurrentPage) is { Length: > 0 } label
                ? "Page label: " + label : null;
        }

        /// <summary>
        /// _updatingZoomBox stays true for the whole update so that ZoomBox_SelectionChanged
        /// ignores the changes made here; the try/finally clears it even on an early return.
        /// </summary>
        private void UpdateZoomBox()
        {
            _updatingZoomBox = true;
            try
            {
                // The presets are added once, on the first call, so later refreshes do not
                // duplicate them.
                if (ZoomBox.Items.Count == 0)
                {
                    foreach (var preset in new[] { "Fit width", "Fit page", "50%", "75%", "100%", "125%", "150%", "200%", "300%", "400%" })
                        ZoomBox.Items.Add(preset);
                }
                var view = View;
                if (view is null || ZoomBox.IsKeyboardFocusWithin)
                    return;
                // Clearing the selection lets free text show the actual zoom; a zoom of 1.254, for
                // example, displays as "125%".
                ZoomBox.SelectedIndex = -1;
                ZoomBox.Text = $"{Math.Round(view.Zoom * 100)}%";
            }
            finally
            {
                _updatingZoomBox = false;
            }
        }

        /// <summary>
        /// Typed numbers are one-based, so entering 5 goes to page index 4; text that is not a
        /// number is ignored, and the box is then rewritten from the view once focus has moved to
        /// the viewer.
        /// </summary>
        private void PageBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || View is null)
                return;
            if (int.TryParse(PageBox.Text.Trim(), out var page))
                View.GoToPage(page - 1);
            View.FocusViewer();
            UpdatePageBox();
        }

        private void ZoomBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
                return;
            ApplyZoomText(ZoomBox.Text);
            View?.FocusViewer();
        }

        private void ZoomBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_updatingZoomBox || ZoomBox.SelectedItem is not string text)
                return;
            ApplyZoomText(text);
        }

        /// <summary>
        /// Accepts "Fit w…" and "Fit p…" in any case, or a positive number with an optional
        /// trailing percent sign; "150%" sets a zoom of 1.5, and zero, negative or unparseable text
        /// changes nothing.
        /// </summary>
        private void ApplyZoomText(string text)
        {
            var view = View;
            if (view is null)
                return;

            if (text.StartsWith("Fit w", StringComparison.OrdinalIgnoreCase))
                view.FitWidth();
            else if (text.StartsWith("Fit p", StringComparison.OrdinalIgnoreCase))
                view.FitPage();
            else if (double.TryParse(text.Trim().TrimEnd('%'), out var percent) && percent > 0)
                view.SetZoom(percent / 100);

            // Deferred at Background priority so it runs after the caller's FocusViewer call;
            // while the box still has focus, UpdateZoomBox would return without normalising the
            // text.
            Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(UpdateZoomBox));
        }

        private void Layout_Click(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement element && element.Tag is string tag && View is { } view)
            {
                // The tag's first seven characters are skipped, and the rest must name a
                // PageLayout member; any other text leaves the layout unchanged.
                if (Enum.TryParse<PageLayout>(tag.Substring(7), out var layout))
                    view.Layout = layout;
            }
            UpdateUi();
        }
        private void SelectAllOnFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (sender is TextBox box)
                Dispatcher.BeginInvoke(new Action(box.SelectAll));
        }

        /// <summary>
        /// The finally block guarantees EndBusy runs when the work succeeds, throws or is
        /// cancelled, which keeps the busy depth balanced.
        /// </summary>
        private async Task<T> RunBusyAsync<T>(string message, Func<CancellationToken, Task<T>> work, bool cancellable = false)
        {
            var cancellation = BeginBusy(message, cancellable);
            try
            {
                return await work(cancellation.Token);
            }
            finally
            {
                EndBusy(cancellation);
            }
        }

        private async Task RunBusyAsync(string message, Func<CancellationToken, Task> work, bool cancellable = false)
        {
            var cancellation = BeginBusy(message, cancellable);
            try
            {
                await work(cancellation.Token);
            }
            finally
            {
                EndBusy(cancellation);
            }
        }

        /// <summary>
        /// Nested calls reuse the same CancellationTokenSource, so Cancel stops every running
        /// operation together, while the message and Cancel button reflect the most recent call.
        /// </summary>
        private CancellationTokenSource BeginBusy(string message, bool cancellable)
        {
            _busyDepth++;
            _busyCancellation ??= new CancellationTokenSource();
            BusyText.Text = message;
            BusyDetail.Text = string.Empty;
            BusyProgress.IsIndeterminate = true;
            BusyCancel.Visibility = cancellable ? Visibility.Visible : Visibility.Collapsed;
            BusyOverlay.Visibility = Visibility.Visible;
            Shell.IsEnabled = false;
            WpfMouse.OverrideCursor = WpfCursors.AppStarting;
            return _busyCancellation;
        }

        /// <summary>
        /// Only the outermost call tears down the overlay and source; with a depth of 2, the inner
        /// call drops it to 1 and returns, and the outer call reaches 0 and disposes.
        /// </summary>
        private void EndBusy(CancellationTokenSource cancellation)
        {
            if (--_busyDepth > 0)
                return;

            cancellation.Dispose();
            _busyCancellation = null;
            BusyOverlay.Visibility = Visibility.Collapsed;
            Shell.IsEnabled = true;
            WpfMouse.OverrideCursor = null;
            View?.FocusViewer();
        }

        /// <summary>
        /// Switches the bar to determinate mode; the maximum is at least 1 so a total of 0 still
        /// gives a valid range, and the default detail for 3 of 10 is "3 of 10".
        /// </summary>
        private void ReportProgress(int done, int total, string? detail = null)
        {
            BusyProgress.IsIndeterminate = false;
            BusyProgress.Maximum = Math.Max(total, 1);
            BusyProgress.Value = done;
            BusyDetail.Text = detail ?? $"{done} of {total}";
        }

        private void BusyCancel_Click(object sender, RoutedEventArgs e)
        {
            _busyCancellation?.Cancel();
            BusyDetail.Text = "Cancelling…";
        }

        /// <summary>
        /// Cancellation, disabled editing and permission refusals each get their own response and
        /// are not logged; every other exception is logged and shown as a warning, with the
        /// optional context placed above the message.
        /// </summary>
        private void HandleError(Exception exception, string? context = null)
        {
            if (exception is OperationCanceledException)
            {
                ShowStatus("Cancelled.");
                return;
            }
            if (exception is EditingDisabledException)
            {
                PromptUpgrade(null);
                return;
            }
            if (exception is PermissionDeniedException denied)
            {
                OfferUnlock(denied);
                return;
            }

            Log.Error(exception);
            var message = exception switch
            {
                PdfPasswordException => "The password was not correct.",
                UnauthorizedAccessException => "Windows denied access to the file. " + exception.Message,
                _ => exception.Message,
            };
            ShowMessage(context is null ? message : context + "\n\n" + message, MessageBoxImage.Warning);
        }
        /// <summary>
        /// Unlocking is offered only when the document keeps its original encryption; otherwise the
        /// refusal is shown as a plain warning.
        /// </summary>
        private void OfferUnlock(PermissionDeniedException exception)
        {
            if (Session is not { KeepsOriginalEncryption: true })
            {
                ShowMessage(exception.Message, MessageBoxImage.Warning);
                return;
            }

            var answer = Prompts.Show(this, exception.Message + "\n\nUnlock it now?", "Restricted document",
                MessageBoxButton.YesNo, MessageBoxImage.Information);
            if (answer == MessageBoxResult.Yes)
                RunCommandAsync("Unlock");
        }

        private void ShowMessage(string message, MessageBoxImage image = MessageBoxImage.Warning) =>
            Prompts.Show(this, message, "ObneVia", MessageBoxButton.OK, image);

        private bool Confirm(string message, string okText = "OK")
            => Prompts.Show(this, message, "ObneVia", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;

        /// <summary>
        /// Returns false only when no document is open; otherwise the session applies the edit, and
        /// exceptions from it reach the caller before any status is shown.
        /// </summary>
        private bool Edit(string description, DocumentChange change, Action<PdfiumDocument> edit, IReadOnlyList<int>? pages = null)
        {
            if (Session is not { } session)
                return false;
            session.Edit(description, change, edit, pages);
            ShowStatus(description + " — done.");
            return true;
        }

        private void Transform(string description, Func<byte[], byte[]> transform)
        {
            if (Session is not { } session)
                return;
            session.Transform(description, transform);
            ShowStatus(description + " — done.");
        }

        /// <summary>
        /// Runs the transform on a background thread against a snapshot, then applies the output
        /// only if the session still holds that same snapshot array (compared by reference); if
        /// another edit replaced it in the meantime, the transform throws instead.
        /// </summary>
        private async Task TransformAsync(string description, string busyMessage, Func<byte[], CancellationToken, byte[]> transform)
        {
            if (Session is not { } session)
                return;

            // A transform that inherits an encrypted source is re-encrypted with this document's password
            // on save, so it needs that password and nothing weaker. Naming the blocked operation in the
            // refusal is more useful than letting the save tell the user about it afterwards.
            RequireFullAccess(description);
            // Pending form edits are committed before the snapshot is taken so that they are
            // included in the transformed output.
            session.CommitPendingFormChanges();

            var input = session.Snapshot;
            var output = await RunBusyAsync(busyMessage, ct => Task.Run(() => transform(input, ct), ct), cancellable: true);
            session.Transform(description, current =>
                current == input
                    ? output
                    : throw new InvalidOperationException("The document changed while the operation was running. Please try again."));
            ShowStatus(description + " — done.");
        }

        /// <summary>
        /// Throws before any work starts, naming the action, for any document that keeps its
        /// original encryption.
        /// </summary>
        private void RequireFullAccess(string action)
        {
            if (Session is { KeepsOriginalEncryption: true })
            {
                throw new PermissionDeniedException(PdfPermissions.None,
                    $"\"{action}\" rewrites the whole file, which needs this document's permissions password.");
            }
        }

        /// <summary>
        /// Does nothing when no document is open; otherwise it throws for a permission the session
        /// does not allow.
        /// </summary>
        private void RequirePermission(PdfPermissions permission)
        {
            if (Session is { } session && !session.Allows(permission))
            {
                throw new PermissionDeniedException(permission,
                    $"The author of this document does not allow {DescribePermission(permission)}.");
            }
        }
        /// <summary>
        /// Returns distinct, sorted page indexes; selecting thumbnails 3, 1 and 3 gives [1, 3].
        /// </summary>
        private IReadOnlyList<int> SelectedPages()
        {
            if (View is null)
                return Array.Empty<int>();

            var list = _organizing ? OrganizeList : ThumbList;
            var selected = list.SelectedItems.OfType<PageThumbnail>()
                .Select(t => t.Index).Distinct().OrderBy(i => i).ToList();

            // In the page grid, any selection counts and only an empty one falls back to the
            // current page.
            if (_organizing)
            {
                if (selected.Count == 0)
                    return new[] { View.CurrentPage };
                return selected;
            }

            // In the thumbnail strip, a single selected thumbnail is treated as no selection, so
            // one-page commands follow the page being viewed.
            if (selected.Count <= 1)
                return new[] { View.CurrentPage };
            return selected;
        }

        private string SuggestFileName(string suffix) =>
            (Session is { } session ? Path.GetFileNameWithoutExtension(session.DisplayName) : "document") + suffix;

        /// <summary>
        /// Falls back to the last folder used when the document has no path or its path yields a
        /// null or empty directory.
        /// </summary>
        private string SuggestFolder()
        {
            var path = Session?.FilePath;
            return (path is not null ? Path.GetDirectoryName(path) : null) is { Length: > 0 } folder
                ? folder : App.Settings.LastFolder;
        }
    }
}
