using System.Windows;
using System.Windows.Controls;

namespace ObneVia.Controls;

/// <summary>A ribbon command: an icon glyph as its content, with the label underneath (see the style in App.xaml).</summary>
public class RibbonButton : Button
{
    public static readonly DependencyProperty LabelProperty =
        DependencyProperty.Register(nameof(Label), typeof(string), typeof(RibbonButton));

    public string? Label
    {
        get => (string?)GetValue(LabelProperty);
        set => SetValue(LabelProperty, value);
    }
}
