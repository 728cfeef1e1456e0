/*
 * Converts Office documents to PDF, and PDFs to .docx, by driving the installed Word, Excel or
 * PowerPoint through late-bound COM automation. The public methods validate the input, resolve
 * full paths and hand the work to RunOnStaThread, which runs it on a new STA background thread and
 * exposes the outcome as a Task. Inside, WithApplication creates the automation object, runs the
 * work, then quits and releases it. Each document is closed and released in its own finally before
 * that happens.
 */
using System.IO;
using System.Runtime.InteropServices;

namespace ObneVia.Core.Services;

public static class OfficeService
{
    // Fixed format values from the Office object models.
    private const int WdExportFormatPdf = 17;
    private const int WdFormatXmlDocument = 16;
    private const int XlTypePdf = 0;
    private const int PpSaveAsPdf = 32;

    /// <summary>
    /// Only checks that the ProgID resolves to a registered COM type; Office is not started.
    /// </summary>
    public static bool IsInstalled(OfficeApp app) => Type.GetTypeFromProgID(ProgId(app)) is not null;

    /// <summary>
    /// Matching ignores case, so "Report.DOCX" maps to Word; a path without an extension gives ""
    /// and yields null.
    /// </summary>
    public static OfficeApp? AppFor(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".doc" or ".dot" or ".odt" or ".rtf" or ".wpd" or ".htm" or ".xml"
            or ".docx" or ".dotx" or ".docm" or ".html" => OfficeApp.Word,
        ".xls" or ".ods" or ".csv" or ".xlsx" or ".xlsm" or ".xlsb" => OfficeApp.Excel,
        ".ppt" or ".pps" or ".odp" or ".pptx" or ".ppsx" or ".pptm" => OfficeApp.PowerPoint,
        _ => null
    };

    public static Task ConvertToPdfAsync(string input, string outputPdf, CancellationToken cancellationToken = default)
    {
        // Unsupported or missing applications throw synchronously from this call rather than
        // through the returned task.
        var app = AppFor(input) ?? throw new NotSupportedException($"{Path.GetExtension(input)} files cannot be converted with Office.");
        if (!IsInstalled(app)) throw new InvalidOperationException($"Microsoft {app} is not installed on this computer.");
        // Paths are resolved against the caller's current directory here, before the work moves to
        // another thread.
        var source = Path.GetFullPath(input);
        var target = Path.GetFullPath(outputPdf);
        return RunOnStaThread(() =>
        {
            switch (app)
            {
                case OfficeApp.Word:
                    WithApplication(app, word =>
                    {
                        word.Visible = false;
                        word.DisplayAlerts = 0;
                        // The document opens read-only and without conversion prompts, and is not
                        // added to the recent-files list.
                        dynamic document = word.Documents.Open(source, false, true, false);
                        try
                        {
                            document.ExportAsFixedFormat(target, WdExportFormatPdf, false, 0, 0, 1, 1, 0, true, true, 1);
                        }
                        finally
                        {
                            // The document is closed without saving and released even when the
                            // export throws, so the application can still quit afterwards.
                            document.Close(0);
                            Release(document);
                        }
                    }, word => word.Quit(0));
                    break;
                case OfficeApp.Excel:
                    WithApplication(app, excel =>
                    {
                        excel.Visible = false;
                        excel.DisplayAlerts = false;
                        // The workbook opens read-only and without updating links.
                        dynamic workbook = excel.Workbooks.Open(source, 0, true);
                        try
                        {
                            workbook.ExportAsFixedFormat(XlTypePdf, target);
                        }
                        finally
                        {
                            workbook.Close(false);
                            Release(workbook);
                        }
                    }, excel => excel.Quit());
                    break;
                case OfficeApp.PowerPoint:
                    WithApplication(app, powerPoint =>
                    {
                        // Unlike Word and Excel, PowerPoint gets no Visible or DisplayAlerts
                        // settings before the presentation is opened.
                        dynamic presentation = powerPoint.Presentations.Open(source, -1, 0, 0);
                        try
                        {
                            presentation.SaveAs(target, PpSaveAsPdf);
                        }
                        finally
                        {
                            presentation.Close();
                            Release(presentation);
                        }
                    }, powerPoint => powerPoint.Quit());
                    break;
            }
        }, cancellationToken);
    }

    /// <summary>
    /// The PDF extension is not checked; Word itself opens the PDF, and its result is saved as
    /// .docx.
    /// </summary>
    public static Task PdfToWordAsync(string pdf, string docx, CancellationToken cancellationToken = default)
    {
        if (!IsInstalled(OfficeApp.Word)) throw new InvalidOperationException("Microsoft Word is not installed on this computer.");
        var source = Path.GetFullPath(pdf);
        var target = Path.GetFullPath(docx);
        return RunOnStaThread(() =>
            WithApplication(OfficeApp.Word, word =>
            {
                word.Visible = false;
                word.DisplayAlerts = 0;
                dynamic document = word.Documents.Open(source, false, true, false);
                try
                {
                    document.SaveAs2(target, WdFormatXmlDocument);
                }
                finally
                {
                    document.Close(0);
                    Release(document);
                }
            }, word => word.Quit(0)), cancellationToken);
    }

    /// <summary>
    /// Any value other than Excel or PowerPoint falls back to Word.
    /// </summary>
    private static string ProgId(OfficeApp app) => app switch
    {
        OfficeApp.Excel => "Excel.Application",
        OfficeApp.PowerPoint => "PowerPoint.Application",
        _ => "Word.Application"
    };

    private static void WithApplication(OfficeApp app, Action<dynamic> work, Action<dynamic> quit)
    {
        var type = Type.GetTypeFromProgID(ProgId(app)) ?? throw new InvalidOperationException($"Microsoft {app} is not installed.");
        dynamic automation = Activator.CreateInstance(type)!;
        try
        {
            work(automation);
        }
        finally
        {
            // A COMException from quitting is ignored, so it cannot replace an exception thrown by
            // the work, and Release still runs.
            try { quit(automation); } catch (COMException) { }
            Release(automation);
        }
    }

    private static void Release(object? comObject)
    {
        // Null and non-COM objects are skipped; for COM objects, every runtime-callable-wrapper
        // reference is dropped at once.
        if (comObject is not null && Marshal.IsComObject(comObject)) Marshal.FinalReleaseComObject(comObject);
    }

    private static Task RunOnStaThread(Action action, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so awaiting code never runs on the automation thread.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var thread = new Thread(() =>
        {
            try
            {
                action();
                completion.TrySetResult();
            }
            catch (Exception ex)
            {
                // COM failures are wrapped with a readable message; other exceptions pass through
                // unchanged.
                completion.TrySetException(ex is COMException comException
                    ? new InvalidOperationException($"Office could not convert the file: {comException.Message}", comException)
                    : ex);
            }
        })
        {
            // As a background thread, it does not keep the process alive on exit.
            IsBackground = true,
            Name = "Office automation"
        };
        // The apartment state must be set before Start, because COM automation of Office needs
        // STA.
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        // Cancellation only completes the task as cancelled; the thread and Office keep running.
        // With TrySet*, whichever outcome comes first wins.
        var registration = cancellationToken.Register(() => completion.TrySetCanceled(cancellationToken));
        // The registration is disposed once the task completes in any way.
        completion.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
        return completion.Task;
    }
}
