using System.Windows;

namespace ObneVia.Infrastructure;

/// <summary>Asks the user a question. Kept behind one door so the interface tests can answer instead of blocking.</summary>
public static class Prompts
{
    /// <summary>Tests answer questions here instead of blocking on a dialog nobody can see.</summary>
    internal static Func<string, MessageBoxButton, MessageBoxImage, MessageBoxResult>? Hook { get; set; }

    /// <summary>Answers an Open or Save As dialog instead of showing it.</summary>
    internal static Func<Microsoft.Win32.CommonDialog, bool>? FileDialogHook { get; set; }

    public static MessageBoxResult Show(Window? owner, string text, string caption,
                                        MessageBoxButton buttons, MessageBoxImage icon)
    {
        if (Hook is { } hook)
        {
            return hook(text, buttons, icon);
        }
        return owner is { IsLoaded: true } ? MessageBox.Show(owner, text, caption, buttons, icon)
                                           : MessageBox.Show(text, caption, buttons, icon);
    }

    /// <summary>Shows an Open or Save As dialog; owned by the window when there is one, standalone otherwise.</summary>
    public static bool Ask(Microsoft.Win32.CommonDialog dialog, Window? owner)
    {
        if (FileDialogHook is { } hook)
        {
            return hook(dialog);
        }
        var accepted = owner is { IsLoaded: true } ? dialog.ShowDialog(owner) : dialog.ShowDialog();
        return accepted == true;
    }

    /// <summary>The links offered to the user, launched through whatever program he uses.</summary>
    /// <remarks>Tests intercept this so no run ever opens a real browser.</remarks>
    internal static Action<Uri>? BrowserHook { get; set; }

    public static void OpenInBrowser(Uri uri)
    {
        if (BrowserHook is { } hook)
        {
            hook(uri);
            return;
        }
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
        {
            UseShellExecute = true
        });
    }
}
