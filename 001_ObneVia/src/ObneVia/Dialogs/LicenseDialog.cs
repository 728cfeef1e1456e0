/*
 * Lays out one of two windows, chosen by LicenseManager.IsPro: a Pro page with the licensee and a
 * button that releases this computer, or an upgrade page listing the Pro highlights with a box to
 * activate a key. Activation and release call the manager asynchronously and pass the result to
 * ShowResult. ShowResult shows it in _message and, on success, runs Build again so the window
 * switches to the other edition. Build creates every element anew except _message, which carries
 * the last result across layouts.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObneVia.Infrastructure;
using ObneVia.Licensing;

namespace ObneVia.Dialogs;

/// <summary>
/// The licence window. In the free edition it says what Pro adds, links to the store and activates a key;
/// with Pro it names the licensee and releases this computer's seat.
/// </summary>
public sealed class LicenseDialog : Window
{
    private readonly LicenseManager _license;
    private readonly string? _feature;
    /// <summary>
    /// Built once and moved into each new frame, so a result shown before a rebuild is still
    /// visible after it.
    /// </summary>
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 12), Visibility = Visibility.Collapsed };

    private LicenseDialog(LicenseManager license, string? feature)
    {
        _license = license;
        _feature = feature;
        DialogParts.Dress(this, "ObneVia Pro", 540);
        Build();
    }

    /// <param name="feature">The feature the user reached for, named in the free edition; null when he asked for the window.</param>
    public static void ShowFor(Window owner, LicenseManager license, string? feature) =>
        DialogParts.ShowModal(new LicenseDialog(license, feature), owner);

    /// <summary>Lays the window out for the edition in force; the last result stays shown.</summary>
    private void Build()
    {
        (_message.Parent as Panel)?.Children.Remove(_message);
        // Only _message survives a rebuild; it has just been taken out of the old frame, because
        // an element can sit in only one panel.
        var body = new StackPanel { Margin = new Thickness(20, 14, 20, 8) };
        var close = new Button { Content = "Close", IsCancel = true };
        Border header;
        Border footer;

        if (_license.IsPro)
        {
            header = DialogParts.Header(this, "ObneVia Pro", "Every tool is unlocked.");
            // Without claims, the Pro page shows no licensee or key hint, only the link and the
            // release button.
            if (_license.Claims is { } claims)
            {
                body.Children.Add(new TextBlock { Text = $"Licensed to {claims.Licensee}", FontWeight = FontWeights.SemiBold });
                body.Children.Add(Subtle($"Licence key ending in {LicenseKey.Hint(claims.LicenseKey)}"));
            }
            AddLink(body, "Manage your licence", LicenseApi.ManagePath);
            var release = new Button { Content = "Release this computer", Padding = new Thickness(10, 2, 10, 2) };
            release.Click += async (_, _) =>
            {
                // Any answer but Yes leaves this computer's licence in place.
                if (Prompts.Show(this,
                        "Release this computer's licence? ObneVia goes back to the free edition here, and the key can be activated on another computer.",
                        "ObneVia", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
                // Disabled while the request runs so a second click can't start another one. On
                // success, ShowResult has already replaced the window's content, so the button
                // enabled again is no longer shown.
                release.IsEnabled = false;
                ShowResult(await _license.DeactivateAsync());
                release.IsEnabled = true;
            };
            footer = DialogParts.Footer(this, release, close);
        }
        else
        {
            header = DialogParts.Header(this, "Upgrade to ObneVia Pro",
                _feature is null ? "Unlock editing, comments, forms, signatures and more." : $"{_feature} is part of ObneVia Pro.");
            // A problem the manager reports is shown in red at the top of the upgrade page.
            if (_license.Problem is { } problem)
            {
                var shown = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10) };
                DialogParts.ShowMessage(shown, problem);
                body.Children.Add(shown);
            }
            foreach (var (glyph, title, detail) in Features.ProHighlights)
            {
                body.Children.Add(Highlight(glyph, title, detail));
            }
            AddLink(body, "Buy ObneVia Pro", LicenseApi.BuyPath);

            body.Children.Add(new TextBlock { Text = "Already bought it? Enter your licence key:", Margin = new Thickness(0, 14, 0, 4) });
            var key = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };
            var activate = new Button { Content = "Activate", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 2, 12, 2) };
            activate.Click += async (_, _) =>
            {
                // A null from Normalize means the text is not a key: nothing is sent, and focus
                // goes back to the box.
                if (LicenseKey.Normalize(key.Text) is not { } normalized)
                {
                    DialogParts.ShowMessage(_message, $"That is not an ObneVia licence key. Keys look like {LicenseKey.Prefix}-XXXXX-XXXXX-XXXXX-XXXXX.");
                    key.Focus();
                    return;
                }
                // The box now shows the normalized key, the exact text that is sent.
                key.Text = normalized;
                activate.IsEnabled = false;
                ShowResult(await _license.ActivateAsync(normalized));
                activate.IsEnabled = true;
            };
            body.Children.Add(DialogParts.Row(key, activate));
            footer = DialogParts.Footer(this, null, close);
        }

        // The footer docks at the very bottom and _message just above it; the body takes the space
        // left under the header.
        Content = DialogParts.Frame(header, body, footer, _message);
    }

    /// <summary>Shows how an activation or release went; either one changes the edition, so the window is laid out again.</summary>
    private void ShowResult(LicenseActionResult result)
    {
        // Green on success and red otherwise; a failure keeps the current layout.
        DialogParts.ShowMessage(_message, result.Message, result.Succeeded);
        if (result.Succeeded)
        {
            Build();
        }
    }

    /// <summary>A link to a page of the store; left out when no licence server is configured.</summary>
    private void AddLink(Panel panel, string text, string path)
    {
        // No link at all when the manager gives no address for the path.
        if (_license.StoreAddress(path) is not { } address)
        {
            return;
        }
        var link = new Hyperlink(new Run(text));
        link.Click += (_, _) => Prompts.OpenInBrowser(address);
        panel.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 10, 0, 0) });
    }

    private Grid Highlight(string glyph, string title, string detail)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 10) };
        // A 36-wide column holds the glyph; the text column takes the rest.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.Children.Add(new TextBlock
        {
            Text = glyph,
            FontFamily = (FontFamily)FindResource("IconFont"),
            FontSize = 20,
            Foreground = (Brush)FindResource("AccentBrush"),
        });
        var text = new StackPanel();
        text.Children.Add(new TextBlock { Text = title, FontWeight = FontWeights.SemiBold });
        text.Children.Add(Subtle(detail));
        Grid.SetColumn(text, 1);
        row.Children.Add(text);
        return row;
    }

    private TextBlock Subtle(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)FindResource("SubtleTextBrush"),
    };
}
