/*
 * Runs the WPF app's startup and shutdown: registers exception handlers, clears untrusted files,
 * sets up PDF fonts, loads settings and the license, then shows the main window and opens each
 * existing file passed as an argument. On exit it saves settings, disposes the license and clears
 * files again.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using ObneVia.Licensing;

namespace ObneVia;

public partial class App : Application
{
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>
    /// Starts as a fixed Free edition until OnStartup replaces it.
    /// </summary>
    public static LicenseManager License { get; internal set; } = LicenseManager.Fixed(Edition.Free);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Marks faulted tasks' exceptions as observed without logging them.
        TaskScheduler.UnobservedTaskException += (_, args) => { args.SetObserved(); };

        UntrustedFiles.CleanUp();
        PdfSharpIO.ConfigureFonts();
        Settings = AppSettings.Load();
        License = LicenseManager.CreateDefault(AppSettings.Folder);

        var window = new MainWindow();
        MainWindow = window;
        window.Show();

        // Document arguments passed from the shell.
        foreach (var path in e.Args.Where(File.Exists))
        {
            // Arguments naming missing files are skipped by the filter above.
            window.OpenFile(path);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Settings.Save();
        License.Dispose();
        UntrustedFiles.CleanUp();
        base.OnExit(e);
    }

    private void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        // Handling the exception keeps the app running; cancellations show a fixed message instead
        // of the exception text.
        e.Handled = true;
        Log.Error(e.Exception);
        var message = e.Exception is OperationCanceledException ? "The operation was cancelled." : e.Exception.Message;
        Prompts.Show(MainWindow, message, "ObneVia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
    }
}
