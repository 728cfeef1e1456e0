/*
 * Presents an already computed line comparison in a WPF window. The constructor stores the
 * CompareResult and file names, builds a header with totals, a "Show only changes" toggle and a
 * save button, then calls Render to fill a read-only RichTextBox. Render rebuilds the whole
 * FlowDocument from the stored result each time the toggle changes, colouring added and removed
 * lines and labelling each with its page. SaveReport writes only the changed lines, without
 * context, to a text file the user picks.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using WpfBrushes = System.Windows.Media.Brushes;

namespace ObneVia.Dialogs;

/// <summary>Line-by-line text diff of two documents.</summary>
public sealed class CompareWindow : Window
{
    private static readonly Brush AddedBack = Frozen(Color.FromRgb(230, 246, 234));
    private static readonly Brush RemovedBack = Frozen(Color.FromRgb(253, 236, 236));
    private static readonly Brush AddedText = Frozen(Color.FromRgb(20, 108, 46));
    private static readonly Brush RemovedText = Frozen(Color.FromRgb(180, 35, 24));

    private readonly CompareResult _result;
    private readonly string _oldName;
    private readonly string _newName;
    private readonly RichTextBox _view = new()
    {
        IsReadOnly = true,
        IsDocumentEnabled = true,
        BorderThickness = new Thickness(0),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        FontFamily = new FontFamily("Consolas, Cascadia Mono, Courier New"),
        FontSize = 12.5,
    };
    private readonly CheckBox _changesOnly = new() { Content = "Show only changes", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };

    public CompareWindow(CompareResult result, string oldName, string newName)
    {
        _result = result;
        _oldName = oldName;
        _newName = newName;
        Title = $"Compare: {oldName} → {newName}";
        Width = 980;
        Height = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Style = (Style)FindResource("WindowStyle");
        Background = (Brush)FindResource("SurfaceBrush");

        var root = new DockPanel();
        var header = new Border
        {
            Padding = new Thickness(20, 16, 20, 14),
            BorderBrush = (Brush)FindResource("LineBrush"),
            BorderThickness = new Thickness(0, 0, 0, 1),
        };
        var headerRow = new DockPanel();
        var save = new Button { Content = "Save report…", Margin = new Thickness(12, 0, 0, 0) };
        save.Click += (_, _) => SaveReport();
        DockPanel.SetDock(save, Dock.Right);
        headerRow.Children.Add(save);
        // Both events call Render, which reads IsChecked itself. The handlers are attached after
        // the initializer has already set IsChecked to true, so no render runs before the
        // constructor finishes.
        _changesOnly.Checked += (_, _) => Render();
        _changesOnly.Unchecked += (_, _) => Render();
        DockPanel.SetDock(_changesOnly, Dock.Right);
        headerRow.Children.Add(_changesOnly);
        var titles = new StackPanel();
        titles.Children.Add(new TextBlock
        {
            Text = result.Identical ? "No text differences found" : $"{result.Removed.Count("line")} removed, {result.Added.Count("line")} added",
            FontSize = 17,
            FontWeight = FontWeights.SemiBold,
        });
        titles.Children.Add(new TextBlock
        {
            Text = $"Original: {oldName} ({result.OldPageCount.Count("page")})    Revised: {newName} ({result.NewPageCount.Count("page")})",
            Foreground = (Brush)FindResource("SubtleTextBrush"),
            Margin = new Thickness(0, 3, 0, 0),
        });
        headerRow.Children.Add(titles);
        header.Child = headerRow;
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        root.Children.Add(_view);
        Content = root;

        // The toggle events fire only on later changes, so the first view must be built here.
        Render();
    }

    private void Render()
    {
        var document = new FlowDocument { PagePadding = new Thickness(16), LineHeight = 18 };
        var onlyChanges = _changesOnly.IsChecked == true;
        var lines = _result.Lines;

        // Keep two unchanged lines of context around every change.
        var keep = new bool[lines.Count];
        // First pass marks which lines to show. With the toggle off, every line is kept. With it
        // on, each changed line keeps itself and two lines on each side, clamped to the list. For
        // example, with 10 lines and a change at index 5, indexes 3 to 7 are kept; a change at
        // index 0 keeps 0 to 2.
        for (var i = 0; i < lines.Count; i++)
        {
            if (!onlyChanges)
            {
                keep[i] = true;
                continue;
            }

            if (lines[i].Kind != DiffKind.Unchanged)
            {
                for (var j = Math.Max(0, i - 2); j <= Math.Min(lines.Count - 1, i + 2); j++)
                {
                    keep[j] = true;
                }
            }
        }

        var previousKept = -1;
        for (var i = 0; i < lines.Count; i++)
        {
            if (!keep[i])
            {
                continue;
            }

            // A gap between two kept lines adds a "⋯" separator. For example, previousKept 7 and i
            // 12 adds one, while i 8 does not. Skipped lines before the first kept line get no
            // separator, because previousKept is still -1.
            if (onlyChanges && previousKept >= 0 && i > previousKept + 1)
            {
                document.Blocks.Add(new Paragraph(new Run("⋯")) { Foreground = WpfBrushes.Gray, Margin = new Thickness(0, 4, 0, 4) });
            }

            previousKept = i;

            var line = lines[i];
            var (marker, back, fore) = line.Kind switch
            {
                DiffKind.Added => ("+ ", AddedBack, AddedText),
                DiffKind.Removed => ("− ", RemovedBack, RemovedText),
                _ => ("  ", WpfBrushes.Transparent, WpfBrushes.Black),
            };
            // Removed lines exist only in the old document, so they use OldPage; all others use
            // NewPage. Pages are zero-based, so 0 shows as "p1".
            var label = line.Kind == DiffKind.Removed ? $"p{line.OldPage + 1}" : $"p{line.NewPage + 1}";

            var paragraph = new Paragraph { Margin = new Thickness(0), Background = back, Foreground = fore };
            // PadRight(6) lines up the text column in the monospace font. Labels longer than six
            // characters are not cut, so they push that line's text further right.
            paragraph.Inlines.Add(new Run(label.PadRight(6)) { Foreground = WpfBrushes.Gray });
            paragraph.Inlines.Add(new Run(marker + line.Text));
            document.Blocks.Add(paragraph);
        }

        // Nothing was kept only when the list is empty, or when the toggle is on and no line is
        // added or removed.
        if (document.Blocks.Count == 0)
        {
            document.Blocks.Add(new Paragraph(new Run("The two documents contain the same text.")));
        }

        // Assigning a new FlowDocument replaces the earlier render entirely rather than adding to
        // it.
        _view.Document = document;
    }

    private void SaveReport()
    {
        var dialog = new Microsoft.Win32.SaveFileDialog { Filter = "Text file|*.txt", FileName = "comparison.txt" };
        // ShowDialog returns a nullable bool, and cancelling gives false, so nothing is written.
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        var report = new StringBuilder();
        report.AppendLine($"Original: {_oldName}");
        report.AppendLine($"Revised:  {_newName}");
        report.AppendLine($"{_result.Removed} removed, {_result.Added} added");
        report.AppendLine();
        // The report ignores the toggle and has no context lines. Removed lines get "-" with their
        // old page, and added lines get "+" with their new page.
        foreach (var line in _result.Lines.Where(l => l.Kind != DiffKind.Unchanged))
        {
            var page = line.Kind == DiffKind.Removed ? line.OldPage : line.NewPage;
            report.AppendLine($"{(line.Kind == DiffKind.Added ? "+" : "-")} [page {page + 1}] {line.Text}");
        }

        Core.Documents.FileHelpers.WriteAllBytesSafely(dialog.FileName, Encoding.UTF8.GetBytes(report.ToString()));
    }

    /// <summary>
    /// A frozen brush cannot be changed, so one static instance can be shared by every window and
    /// every render.
    /// </summary>
    private static Brush Frozen(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
