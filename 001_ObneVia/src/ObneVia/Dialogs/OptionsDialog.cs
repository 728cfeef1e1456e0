/*
 * Builds a modal form one field at a time. Each builder method adds a label row and an input to
 * _fields, stores the input in _inputs under its key, and returns the dialog so the calls chain.
 * Text, Number and Pages also add a rule to _rules. Accept runs the rules in the order they were
 * added, shows the first refusal and focuses its input. After ShowFor returns true, the Get
 * methods read each value back by key, choosing how by the kind of control stored.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObneVia.Controls;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;

namespace ObneVia.Dialogs;

/// <summary>
/// A small form the commands put together field by field, then read back by key:
/// <c>new OptionsDialog("Split").Number("n", "Pages per file", 2, 1, 100).ShowFor(this)</c>.
/// </summary>
public sealed class OptionsDialog : Window
{
    private readonly StackPanel _fields = new() { Margin = new Thickness(20, 14, 20, 6) };
    /// <summary>
    /// Keys compare ordinally, so "Name" and "name" are different fields. Reusing a key replaces
    /// the stored input, though both rows stay on the form.
    /// </summary>
    private readonly Dictionary<string, FrameworkElement> _inputs = new(StringComparer.Ordinal);
    /// <summary>
    /// Each rule pairs an input with a check that returns a message to refuse with, or null to let
    /// it pass.
    /// </summary>
    private readonly List<(FrameworkElement Input, Func<string?> Problem)> _rules = [];
    private readonly TextBlock _message = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(20, 0, 20, 10), Visibility = Visibility.Collapsed };

    /// <param name="title">The question, as the window title and in large type.</param>
    /// <param name="description">A line of explanation under the title.</param>
    /// <param name="primaryCaption">What the OK button says.</param>
    public OptionsDialog(string title, string? description = null, string primaryCaption = "OK")
    {
        DialogParts.Dress(this, title, 480);

        var primary = new Button { Content = primaryCaption, IsDefault = true };
        primary.Click += (_, _) => Accept();
        var cancel = new Button { Content = "Cancel", IsCancel = true };

        var fields = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxHeight = SystemParameters.WorkArea.Height * 0.7,
            Content = _fields,
        };
        Content = DialogParts.Frame(DialogParts.Header(this, title, description), fields,
            DialogParts.Footer(this, null, primary, cancel), _message);

        // Focus goes to the first input the dictionary yields; a form with no inputs focuses
        // nothing.
        Loaded += (_, _) => _inputs.Values.FirstOrDefault()?.Focus();
    }

    /// <param name="required">Refuses to close while the box is empty.</param>
    public OptionsDialog Text(string key, string label, string? value = "", bool multiline = false, bool required = false)
    {
        var box = new TextBox { Text = value ?? string.Empty };
        if (multiline)
        {
            box.AcceptsReturn = true;
            box.TextWrapping = TextWrapping.Wrap;
            box.MinHeight = 90;
            box.MaxHeight = 240;
            box.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        }
        if (required)
        {
            // Text made only of spaces counts as empty here.
            _rules.Add((box, () => string.IsNullOrWhiteSpace(box.Text) ? $"\"{label}\" can't be left empty." : null));
        }
        return Add(key, label, box);
    }

    public OptionsDialog Password(string key, string label) => Add(key, label, new PasswordBox());

    public OptionsDialog Check(string key, string label, bool value = false)
    {
        // The label is the check box's own content, so it is added without AddRow and sets its own
        // margin.
        var check = new CheckBox { Content = label, IsChecked = value, Margin = new Thickness(0, 2, 0, 10) };
        _inputs[key] = check;
        _fields.Children.Add(check);
        return this;
    }

    /// <param name="selected">The index chosen at first.</param>
    public OptionsDialog Choice(string key, string label, IEnumerable<string> options, int selected = 0)
    {
        var list = options.ToList();
        // The starting index is clamped into the list: 5 with three options selects index 2, and
        // an empty list selects nothing (-1).
        var box = new ComboBox { ItemsSource = list, SelectedIndex = list.Count == 0 ? -1 : Math.Clamp(selected, 0, list.Count - 1) };
        return Add(key, label, box);
    }

    /// <summary>A number typed in a box; one outside <paramref name="minimum"/>–<paramref name="maximum"/> is refused.</summary>
    /// <param name="decimals">How many decimals are kept.</param>
    public OptionsDialog Number(string key, string label, double value, double minimum, double maximum, int decimals = 0)
    {
        // The starting value is rounded to the kept decimals, so 7.6 with none shows 8. Tag
        // carries the decimals so GetDouble rounds the typed value the same way.
        var box = new TextBox
        {
            Text = Math.Round(value, decimals).ToString(CultureInfo.CurrentCulture),
            Width = 120,
            HorizontalAlignment = HorizontalAlignment.Left,
            Tag = decimals,
        };
        // Refuses text that doesn't parse in the current culture or falls outside the inclusive
        // range.
        _rules.Add((box, () => TryNumber(box, out var number) && number >= minimum && number <= maximum
            ? null
            : $"\"{label}\" must be a number from {minimum.ToString(CultureInfo.CurrentCulture)} to {maximum.ToString(CultureInfo.CurrentCulture)}."));
        return Add(key, label, box);
    }

    public OptionsDialog Slider(string key, string label, double value, double minimum, double maximum)
    {
        // Snapping to ticks 1 apart keeps the value on steps of 1.
        var slider = new Slider { Minimum = minimum, Maximum = maximum, Value = value, IsSnapToTickEnabled = true, TickFrequency = 1 };
        var shown = new TextBlock { Width = 44, TextAlignment = TextAlignment.Right, VerticalAlignment = VerticalAlignment.Center };
        slider.ValueChanged += (_, e) => shown.Text = e.NewValue.ToString("0", CultureInfo.CurrentCulture);
        // Set by hand because the handler was added after Value was set, so no change has fired
        // for the starting value.
        shown.Text = value.ToString("0", CultureInfo.CurrentCulture);
        // The slider is registered by key, while the row shown pairs it with the read-out.
        _inputs[key] = slider;
        return AddRow(label, DialogParts.Row(slider, shown));
    }

    public OptionsDialog ColorChoice(string key, string label, Color value)
        => Add(key, label, new ColorPicker { SelectedColor = value, HorizontalAlignment = HorizontalAlignment.Left });

    /// <summary>A page range such as "1-3, 8"; one that names no page of the document is refused.</summary>
    /// <param name="initial">The range shown at first; empty means every page.</param>
    public OptionsDialog Pages(string key, string label, int pageCount, string? initial = null)
    {
        var box = new TextBox { Text = initial ?? "all" };
        // Parsed against pageCount when the user accepts; a range that yields no page keeps the
        // dialog open.
        _rules.Add((box, () => PageRanges.Parse(box.Text, pageCount).Count > 0
            ? null
            : $"\"{box.Text.Trim()}\" names no page of this document. Use page numbers from 1 to {pageCount}, such as 1-3, 5."));
        return Add(key, label, box);
    }

    /// <param name="save">Browses with a Save dialog instead of an Open dialog.</param>
    public OptionsDialog FilePath(string key, string label, string filter, bool save = false)
    {
        var box = new TextBox();
        return AddWithBrowse(key, label, box, () =>
        {
            // The Save dialog starts from the typed name; the Open dialog starts empty. A
            // cancelled dialog leaves the box as it was.
            Microsoft.Win32.FileDialog dialog = save
                ? new Microsoft.Win32.SaveFileDialog { Filter = filter, FileName = box.Text }
                : new Microsoft.Win32.OpenFileDialog { Filter = filter };
            if (Prompts.Ask(dialog, this)) box.Text = dialog.FileName;
        });
    }

    public OptionsDialog FolderPath(string key, string label, string initialFolder)
    {
        var box = new TextBox { Text = initialFolder };
        return AddWithBrowse(key, label, box, () =>
        {
            // Starts browsing from the folder typed in the box.
            var dialog = new Microsoft.Win32.OpenFolderDialog { InitialDirectory = box.Text };
            if (Prompts.Ask(dialog, this)) box.Text = dialog.FolderName;
        });
    }

    public OptionsDialog Divider()
    {
        _fields.Children.Add(new Border
        {
            Height = 1,
            Background = (Brush)FindResource("LineBrush"),
            Margin = new Thickness(0, 4, 0, 14),
        });
        return this;
    }

    public OptionsDialog Note(string text)
    {
        _fields.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)FindResource("SubtleTextBrush"),
            Margin = new Thickness(0, 0, 0, 10),
        });
        return this;
    }

    /// <returns>Whether the user accepted the form.</returns>
    public bool ShowFor(Window? owner) => DialogParts.ShowModal(this, owner) == true;

    /// <summary>The text of a text, password, file or folder field; the chosen item of a choice.</summary>
    public string GetString(string key) => _inputs.GetValueOrDefault(key) switch
    {
        TextBox box => box.Text,
        PasswordBox box => box.Password,
        ComboBox box => box.SelectedItem as string ?? string.Empty,
        _ => string.Empty,
    };

    /// <summary>
    /// False for an unknown key, an unchecked box or an undecided one.
    /// </summary>
    public bool GetBool(string key) => _inputs.GetValueOrDefault(key) is CheckBox { IsChecked: true };

    /// <returns>The index of the chosen item.</returns>
    public int GetChoice(string key) => ((ComboBox)_inputs[key]).SelectedIndex;

    /// <summary>
    /// A slider gives its value as it is, and a number box is parsed and rounded to its decimals.
    /// Text that doesn't parse, a missing key or another kind of control gives 0.
    /// </summary>
    public double GetDouble(string key) => _inputs.GetValueOrDefault(key) switch
    {
        Slider slider => slider.Value,
        TextBox box when TryNumber(box, out var number) => Math.Round(number, (int)box.Tag),
        _ => 0,
    };

    /// <summary>
    /// Rounds once more to a whole number with Math.Round's default, which rounds halves to even:
    /// 2.5 gives 2 and 3.5 gives 4.
    /// </summary>
    public int GetInt(string key) => (int)Math.Round(GetDouble(key));

    /// <summary>
    /// A "no colour" choice reads back as black.
    /// </summary>
    public Color GetColor(string key) => ((ColorPicker)_inputs[key]).SelectedColor ?? Colors.Black;

    /// <returns>The zero-based page indices, in the order typed.</returns>
    public IReadOnlyList<int> GetPages(string key, int pageCount) => PageRanges.Parse(GetString(key), pageCount);

    private void Accept()
    {
        // Stops at the first rule that fails, so only one message shows at a time.
        foreach (var (input, problem) in _rules)
        {
            if (problem() is { } message)
            {
                DialogParts.ShowMessage(_message, message);
                input.Focus();
                return;
            }
        }
        // All rules passed; DialogResult true closes the window, and ShowFor returns true.
        DialogResult = true;
    }

    /// <summary>
    /// Accepts thousands separators and exponents in the current culture, so under en-US "1,200"
    /// reads as 1200.
    /// </summary>
    private static bool TryNumber(TextBox box, out double number)
        => double.TryParse(box.Text, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out number);

    private OptionsDialog Add(string key, string label, FrameworkElement input)
    {
        _inputs[key] = input;
        return AddRow(label, input);
    }

    private OptionsDialog AddWithBrowse(string key, string label, TextBox box, Action browse)
    {
        var button = new Button { Content = "Browse…", Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(10, 2, 10, 2) };
        button.Click += (_, _) => browse();
        // Only the text box is registered, so GetString reads the path the user typed or browsed
        // to.
        _inputs[key] = box;
        return AddRow(label, DialogParts.Row(box, button));
    }

    private OptionsDialog AddRow(string label, FrameworkElement input)
    {
        _fields.Children.Add(new TextBlock { Text = label, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 4) });
        // Overwrites any margin the input came with, so every row gets the same spacing below it.
        input.Margin = new Thickness(0, 0, 0, 12);
        _fields.Children.Add(input);
        return this;
    }
}
