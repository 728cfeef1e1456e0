using System.Windows;
using System.Windows.Controls.Primitives;

namespace ObneVia.Controls;

/// <summary>A ribbon tool or switch that stays pressed: an icon glyph as its content, with the label underneath.</summary>
public class RibbonToggle : ToggleButton
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(RibbonToggle));

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
