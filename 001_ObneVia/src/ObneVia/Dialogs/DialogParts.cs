using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ObneVia.Dialogs;

/// <summary>The pieces the small dialogs share with <see cref="CompareWindow"/>: the look, the header and the row of buttons.</summary>
internal static class DialogParts
{
    /// <summary>Applies the window style and surface of the theme, centred on the owner.</summary>
    public static void Dress(Window window, string title, double width)
    {
        window.Title = title;
        window.Width = width;
        window.SizeToContent = SizeToContent.Height;
        window.ResizeMode = ResizeMode.NoResize;
        window.ShowInTaskbar = false;
        window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        window.Style = (Style)window.FindResource("WindowStyle");
        window.Background = (Brush)window.FindResource("SurfaceBrush");
    }

    /// <summary>A row where <paramref name="fill"/> takes the width that <paramref name="right"/> leaves.</summary>
    public static DockPanel Row(UIElement fill, UIElement right)
    {
        var row = new DockPanel();
        DockPanel.SetDock(right, Dock.Right);
        row.Children.Add(right);
        row.Children.Add(fill);
        return row;
    }

    /// <summary>Shows the dialog over <paramref name="owner"/>, or centred on the screen while the owner is not shown yet.</summary>
    public static bool? ShowModal(Window dialog, Window? owner)
    {
        if (owner is { IsLoaded: true })
        {
            dialog.Owner = owner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        return dialog.ShowDialog();
    }

    /// <summary>The title in large type, with an optional line of explanation under it.</summary>
    public static Border Header(Window window, string title, string? description)
    {
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock { Text = title, FontSize = 17, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
        if (!string.IsNullOrWhiteSpace(description))
        {
            titles.Children.Add(new TextBlock
            {
                Text = description,
                Foreground = (Brush)window.FindResource("SubtleTextBrush"),
                Margin = new Thickness(0, 3, 0, 0),
                TextWrapping = TextWrapping.Wrap,
            });
        }
        return new Border
        {
            Padding = new Thickness(20, 16, 20, 14),
            BorderBrush = (Brush)window.FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
            Child = titles,
        };
    }

    /// <summary>The buttons at the bottom right; <paramref name="left"/> goes at the bottom left.</summary>
    public static Border Footer(Window window, UIElement? left, params Button[] buttons)
    {
        var row = new DockPanel { LastChildFill = false };
        for (var i = buttons.Length - 1; i >= 0; i--)
        {
            var button = buttons[i];
            button.MinWidth = 88;
            button.Margin = new Thickness(8, 0, 0, 0);
            DockPanel.SetDock(button, Dock.Right);
            row.Children.Add(button);
        }
        if (left is not null)
        {
            DockPanel.SetDock(left, Dock.Left);
            row.Children.Add(left);
        }
        return new Border
        {
            Padding = new Thickness(20, 12, 20, 14),
            BorderBrush = (Brush)window.FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = row,
        };
    }

    /// <summary>The whole dialog: the header on top, then <paramref name="bottom"/> docked upwards from the bottom edge, the body filling the rest.</summary>
    public static DockPanel Frame(UIElement header, UIElement body, params UIElement[] bottom)
    {
        var root = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        foreach (var element in bottom)
        {
            DockPanel.SetDock(element, Dock.Bottom);
            root.Children.Add(element);
        }
        root.Children.Add(body);
        return root;
    }

    /// <summary>A message under the form: red for a refusal, green for good news.</summary>
    public static void ShowMessage(TextBlock message, string text, bool good = false)
    {
        message.Text = text;
        message.Foreground = good ? new SolidColorBrush(Color.FromRgb(20, 108, 46)) : new SolidColorBrush(Color.FromRgb(180, 35, 24));
        message.Visibility = Visibility.Visible;
    }
}
