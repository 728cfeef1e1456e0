/*
 * Holds the current stroke, colour, text, stamp and form-field settings as bindable properties.
 * TextStyle bundles the text settings into one value.
 */
using System.Windows.Media;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;

namespace ObneVia.Views;

/// <summary>Parameters applied to the next annotation or ink created in the document view.</summary>
public sealed class ToolSettings : ObservableObject
{
    private Color _strokeColor = Color.FromRgb(220, 38, 38);
    private Color _highlightColor = Color.FromRgb(255, 221, 85);
    private Color? _fillColor;
    private double _strokeWidth = 2;
    private double _opacity = 1;
    private Color _textColor = Colors.Black;
    private FontFamilyKind _fontFamily;
    private double _fontSize = 12;
    private bool _bold;
    private bool _italic;
    private string _stampText = "APPROVED";
    private Color _stampColor = Color.FromRgb(22, 128, 60);
    private FieldKind _fieldKind;

    public Color StrokeColor { get => _strokeColor; set => Set(ref _strokeColor, value); }
    public Color HighlightColor { get => _highlightColor; set => Set(ref _highlightColor, value); }
    public Color? FillColor { get => _fillColor; set => Set(ref _fillColor, value); }
    /// <summary>
    /// Numeric setters clamp instead of rejecting input: a width of 0 is stored as 0.25, and 100 is
    /// stored as 40.
    /// </summary>
    public double StrokeWidth { get => _strokeWidth; set => Set(ref _strokeWidth, Math.Clamp(value, 0.25, 40)); }
    /// <summary>
    /// Opacity has a floor of 0.05, so it can never reach full transparency; a value of 1.5 becomes
    /// 1.
    /// </summary>
    public double Opacity { get => _opacity; set => Set(ref _opacity, Math.Clamp(value, 0.05, 1)); }
    public Color TextColor { get => _textColor; set => Set(ref _textColor, value); }
    public FontFamilyKind FontFamily { get => _fontFamily; set => Set(ref _fontFamily, value); }
    /// <summary>
    /// The font size is kept between 4 and 144; for example, 200 becomes 144.
    /// </summary>
    public double FontSize { get => _fontSize; set => Set(ref _fontSize, Math.Clamp(value, 4, 144)); }
    public bool Bold { get => _bold; set => Set(ref _bold, value); }
    public bool Italic { get => _italic; set => Set(ref _italic, value); }
    public string StampText { get => _stampText; set => Set(ref _stampText, value); }
    public Color StampColor { get => _stampColor; set => Set(ref _stampColor, value); }
    public FieldKind FieldKind { get => _fieldKind; set => Set(ref _fieldKind, value); }
    /// <summary>
    /// Unlike the other settings, PendingImage and PendingJpeg are plain properties that raise no
    /// change notification.
    /// </summary>
    public System.Windows.Media.Imaging.BitmapSource? PendingImage { get; set; }
    public byte[]? PendingJpeg { get; set; }

    /// <summary>
    /// A new TextStyle is built on each read from the current font family, size, bold, italic and
    /// colour.
    /// </summary>
    public TextStyle TextStyle => new(FontFamily, FontSize, Bold, Italic, TextColor);
}
