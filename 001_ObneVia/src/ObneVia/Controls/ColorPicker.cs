/*
 * Shows the chosen colour as a swatch on a button that opens a palette popup; clicking a choice in
 * the palette sets SelectedColor and closes the popup. Every change of SelectedColor, whether from
 * a click, from code or from a binding, goes through OnSelectedColorChanged, which redraws the
 * button's swatch and raises ColorChanged. Changing AllowsNone rebuilds the palette and puts a "no
 * colour" choice first.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ObneVia.Controls;

/// <summary>A colour swatch that drops down a palette to choose from; with <see cref="AllowsNone"/>, "no colour" too.</summary>
public sealed class ColorPicker : UserControl
{
    /// <summary>
    /// Twelve fixed choices, shown in this order after the optional "no colour" choice.
    /// </summary>
    private static readonly Color[] Palette =
    [
        Colors.Black, Color.FromRgb(75, 85, 99), Color.FromRgb(156, 163, 175), Colors.White,
        Color.FromRgb(220, 38, 38), Color.FromRgb(234, 88, 12), Color.FromRgb(255, 221, 85), Color.FromRgb(22, 128, 60),
        Color.FromRgb(8, 145, 178), Color.FromRgb(37, 99, 235), Color.FromRgb(124, 58, 237), Color.FromRgb(219, 39, 119),
    ];

    /// <summary>
    /// Two-way by default, so a binding on SelectedColor gets the user's choice back without asking
    /// for it.
    /// </summary>
    public static readonly DependencyProperty SelectedColorProperty = DependencyProperty.Register(
        nameof(SelectedColor), typeof(Color?), typeof(ColorPicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedColorChanged));

    /// <summary>
    /// Rebuilds the palette whenever the flag changes. The default false raises no change, so the
    /// constructor fills the palette itself.
    /// </summary>
    public static readonly DependencyProperty AllowsNoneProperty = DependencyProperty.Register(
        nameof(AllowsNone), typeof(bool), typeof(ColorPicker), new PropertyMetadata(false, (d, _) => ((ColorPicker)d).FillPalette()));

    private readonly ContentControl _current = new() { IsTabStop = false };
    /// <summary>
    /// The fixed width of 4 × 26 decides how many choices fit on a row before the wrap panel starts
    /// the next one.
    /// </summary>
    private readonly WrapPanel _palette = new() { Width = 4 * 26, Margin = new Thickness(6) };
    private readonly Popup _popup;

    public ColorPicker()
    {
        var arrow = new TextBlock
        {
            Text = "\uE70D",
            FontSize = 8,
            Margin = new Thickness(5, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Looked up as a resource reference, so the arrow uses whatever IconFont the application's
        // resources supply.
        arrow.SetResourceReference(TextBlock.FontFamilyProperty, "IconFont");
        var content = new StackPanel { Orientation = Orientation.Horizontal };
        content.Children.Add(_current);
        content.Children.Add(arrow);
        var button = new Button { Content = content, Padding = new Thickness(5, 3, 5, 3), ToolTip = "Colour" };

        // With StaysOpen false, the palette closes when the user clicks anywhere outside it.
        _popup = new Popup
        {
            PlacementTarget = button,
            Placement = PlacementMode.Bottom,
            StaysOpen = false,
            Child = new Border
            {
                Background = Brushes.White,
                BorderBrush = Brushes.Gray,
                BorderThickness = new Thickness(1),
                Child = _palette,
            },
        };
        button.Click += (_, _) => _popup.IsOpen = true;

        var root = new Grid();
        root.Children.Add(button);
        root.Children.Add(_popup);
        Content = root;

        FillPalette();
        // The default null SelectedColor raises no change callback, so the button's first swatch
        // is drawn here.
        _current.Content = Swatch(null);
    }

    /// <summary>Raised whenever <see cref="SelectedColor"/> changes.</summary>
    public event EventHandler? ColorChanged;

    /// <summary>The chosen colour; null is "no colour".</summary>
    public Color? SelectedColor
    {
        get => (Color?)GetValue(SelectedColorProperty);
        set => SetValue(SelectedColorProperty, value);
    }

    /// <summary>Offers "no colour" in the palette (for fills).</summary>
    public bool AllowsNone
    {
        get => (bool)GetValue(AllowsNoneProperty);
        set => SetValue(AllowsNoneProperty, value);
    }

    private static void OnSelectedColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (ColorPicker)d;
        // Setting a value equal to the current one raises no change, so picking the colour already
        // chosen neither redraws the swatch nor raises ColorChanged.
        picker._current.Content = Swatch((Color?)e.NewValue);
        picker.ColorChanged?.Invoke(picker, EventArgs.Empty);
    }

    private void FillPalette()
    {
        // Clears first because this runs again on every AllowsNone change.
        _palette.Children.Clear();
        if (AllowsNone)
        {
            _palette.Children.Add(Choice(null, "No colour"));
        }
        foreach (var color in Palette)
        {
            // The tooltip gives the colour in hex without alpha: Colors.White gives #FFFFFF.
            _palette.Children.Add(Choice(color, $"#{color.R:X2}{color.G:X2}{color.B:X2}"));
        }
    }

    private Button Choice(Color? color, string name)
    {
        var button = new Button { Content = Swatch(color), ToolTip = name, Margin = new Thickness(2), Padding = new Thickness(2) };
        // The handler captures this choice's colour, which is null for "no colour", and sets it
        // before closing the popup.
        button.Click += (_, _) =>
        {
            SelectedColor = color;
            _popup.IsOpen = false;
        };
        return button;
    }

    /// <summary>A small square of the colour; "no colour" is white with a red stroke through it.</summary>
    private static FrameworkElement Swatch(Color? color)
    {
        // Builds a new element on each call, because a WPF element can have only one parent, and
        // the button and each choice need their own.
        var square = new Grid { Width = 16, Height = 16 };
        square.Children.Add(new Border
        {
            Background = new SolidColorBrush(color ?? Colors.White),
            BorderBrush = Brushes.Gray,
            BorderThickness = new Thickness(1),
        });
        if (color is null)
        {
            // The stroke runs from the lower left to the upper right, 2 units inside the 16-unit
            // square.
            square.Children.Add(new Line { X1 = 2, Y1 = 14, X2 = 14, Y2 = 2, Stroke = Brushes.Red, StrokeThickness = 1.5 });
        }
        return square;
    }
}
