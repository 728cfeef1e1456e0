/*
 * Immutable option records for three page stamps: a watermark (text or image), left/centre/right
 * header and footer text, and Bates numbering. Init-only properties carry defaults that apply
 * wherever a caller sets nothing, and a `with` expression can copy a record while changing a few
 * fields.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObneVia.Core.Pdfium;

namespace ObneVia.Core.Services;

public sealed record WatermarkOptions
{
    public string? Text { get; init; } = "CONFIDENTIAL";
    /// <summary>
    /// Has no initializer, so it stays null unless the caller supplies a bitmap.
    /// </summary>
    public BitmapSource? Image { get; init; }
    public TextStyle Style { get; init; } = new(FontFamilyKind.Sans, 72, Bold: true, Color: Colors.Red);
    public double Opacity { get; init; } = 0.25;
    public double AngleDegrees { get; init; } = 45;
    public StampPosition Position { get; init; } = StampPosition.Center;
    public double ImageScale { get; init; } = 0.5;
    /// <summary>
    /// Without initializers, Tiled and BehindContent both default to false.
    /// </summary>
    public bool Tiled { get; init; }
    public bool BehindContent { get; init; }
}

public sealed record HeaderFooterOptions
{
    public string HeaderLeft { get; init; } = string.Empty;
    public string HeaderCenter { get; init; } = string.Empty;
    public string HeaderRight { get; init; } = string.Empty;
    public string FooterLeft { get; init; } = string.Empty;
    public string FooterCenter { get; init; } = string.Empty;
    public string FooterRight { get; init; } = string.Empty;
    public TextStyle Style { get; init; } = new(FontFamilyKind.Sans, 10);
    public double MarginX { get; init; } = 36;
    public double MarginY { get; init; } = 28;
    public int FirstPageNumber { get; init; } = 1;
    /// <summary>
    /// Has no initializer, so it takes the enum's zero-valued member.
    /// </summary>
    public NumberStyle NumberStyle { get; init; }
}

public sealed record BatesOptions
{
    public string Prefix { get; init; } = string.Empty;
    public string Suffix { get; init; } = string.Empty;
    /// <summary>
    /// Start and Digits default to 1 and 6.
    /// </summary>
    public int Start { get; init; } = 1;
    public int Digits { get; init; } = 6;
    public StampPosition Position { get; init; } = StampPosition.BottomRight;
    public TextStyle Style { get; init; } = new(FontFamilyKind.Sans, 9);
    public double Margin { get; init; } = 28;
}
