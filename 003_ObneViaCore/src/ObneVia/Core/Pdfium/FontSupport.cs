using System.IO;
using System.Windows;
using System.Windows.Media;

namespace ObneVia.Core.Pdfium;

/// <summary>Font stand-ins between screen and PDF. Standard fonts cover Win-1252; anything else falls back to the Windows font that can draw it.</summary>
public sealed record TextStyle(
    FontFamilyKind Family = FontFamilyKind.Sans,
    double Size = 12,
    bool Bold = false,
    bool Italic = false,
    Color? Color = null)
{
    public Color TextColor => Color ?? Colors.Black;

    /// <summary>"family|size|bold|italic|#RRGGBB".</summary>
    public string Serialize() => FormattableString.Invariant(
        $"{Family}|{Size:0.##}|{(Bold ? 1 : 0)}|{(Italic ? 1 : 0)}|#{TextColor.R:X2}{TextColor.G:X2}{TextColor.B:X2}");

    public static TextStyle? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var parts = text.Split('|');
        // Fewer than five fields means no style; extra fields are ignored.
        if (parts.Length < 5) return null;
        try
        {
            // An unknown family falls back to Sans instead of failing the parse.
            var family = Enum.TryParse(parts[0], out FontFamilyKind f) ? f : FontFamilyKind.Sans;
            // Invariant culture, matching Serialize.
            var size = double.Parse(parts[1], System.Globalization.CultureInfo.InvariantCulture);
            return new TextStyle(family, size, parts[2] == "1", parts[3] == "1",
                (Color?)ColorConverter.ConvertFromString(parts[4]));
        }
        catch (FormatException)
        {
            return null;
        }
    }
}

/// <summary>How a string will actually be emitted: a PDF standard font, or an embeddable TrueType file.</summary>
internal sealed class FontChoice
{
    private readonly GlyphTypeface? _glyphs;

    private FontChoice(string? standardName, string? trueTypePath, GlyphTypeface? glyphs)
    {
        StandardName = standardName;
        TrueTypePath = trueTypePath;
        _glyphs = glyphs;
    }

    /// <summary>PDF base 14 name, or null when the string needs an embedded font.</summary>
    public string? StandardName { get; }

    /// <summary>Full path of the TTF to embed, or null for standard fonts.</summary>
    public string? TrueTypePath { get; }

    public static FontChoice Standard(string pdfName, GlyphTypeface? metrics) => new(pdfName, null, metrics);

    public static FontChoice TrueType(string path, GlyphTypeface glyphs) => new(null, path, glyphs);

    /// <summary>Advance width in points at the given size.</summary>
    public double Measure(string text, double size)
    {
        if (string.IsNullOrEmpty(text)) return 0;
        // With no metrics, each character counts as half an em: 10 characters at 12 pt give 60 pt.
        if (_glyphs is null) return text.Length * size * 0.5; // rough fallback when metrics are unavailable
        double width = 0;
        var map = _glyphs.CharacterToGlyphMap;
        foreach (var ch in text)
        {
            // AdvanceWidths are fractions of an em, so the sum is multiplied by the size. A
            // character with no glyph counts as half an em; at 12 pt that is 6 pt.
            if (map.TryGetValue(ch, out var glyph))
                width += _glyphs.AdvanceWidths[glyph];
            else
                width += 0.5;
        }
        return width * size;
    }
}

public static class FontSupport
{
    /// <summary>PDFium's base-14 name for the style combination.</summary>
    public static string StandardFontName(FontFamilyKind family, bool bold, bool italic) => family switch
    {
        FontFamilyKind.Serif => bold
            ? (italic ? "Times-BoldItalic" : "Times-Bold")
            : (italic ? "Times-Italic" : "Times-Roman"),
        FontFamilyKind.Mono => bold
            ? (italic ? "Courier-BoldOblique" : "Courier-Bold")
            : (italic ? "Courier-Oblique" : "Courier"),
        _ => bold
            ? (italic ? "Helvetica-BoldOblique" : "Helvetica-Bold")
            : (italic ? "Helvetica-Oblique" : "Helvetica"),
    };

    /// <summary>Screen family the canvas preview uses, mapping onto a Windows font.</summary>
    public static string ScreenFamily(FontFamilyKind family) => family switch
    {
        FontFamilyKind.Serif => "Times New Roman",
        FontFamilyKind.Mono => "Courier New",
        _ => "Arial",
    };

    /// <summary>Best-guess family from a font name.</summary>
    public static FontFamilyKind GuessFamily(string fontName)
    {
        var lower = fontName.ToLowerInvariant();
        if (lower.Contains("courier") || lower.Contains("mono") || lower.Contains("consol"))
            return FontFamilyKind.Mono;
        // && binds tighter than ||, so "serif" counts only without "sans". Mono is tested first,
        // so "Courier" and names with "mono" never reach this test.
        if (lower.Contains("times") || lower.Contains("serif") && !lower.Contains("sans")
            || lower.Contains("georgia") || lower.Contains("garamond") || lower.Contains("cambria")
            || lower.Contains("minion") || lower.Contains("roman"))
            return FontFamilyKind.Serif;
        return FontFamilyKind.Sans;
    }

    /// <summary>True when every character is in Win-1252, which is what the PDF base-14 fonts encode.</summary>
    public static bool IsWinAnsi(string text)
    {
        foreach (var ch in text)
        {
            // ASCII (minus control characters) plus the Latin-1 supplement and the few
            // cp1252 extras below 0xA0 all encode through WinAnsiEncoding.
            var cp1252 =
                ch is >= ' ' and <= '~' or '\t' or '\n' or '\r'
                || ch is >= '\u00A0' and <= '\u00FF';
            if (!cp1252 && !Cp1252Extras.Contains(ch)) return false;
        }
        return true;
    }

    private static readonly string Cp1252Extras = "€‚ƒ„…†‡ˆ‰Š‹ŒŽ‘’“”•–—˜™š›œžŸ";

    /// <summary>
    /// Picks how a string is emitted: a PDF base 14 font when it is Win-1252 text, otherwise a
    /// TrueType file from Windows that can actually draw it.
    /// </summary>
    internal static FontChoice Choose(TextStyle style, string text)
    {
        var standard = StandardFontName(style.Family, style.Bold, style.Italic);
        if (IsWinAnsi(text))
            return FontChoice.Standard(standard, StandardMetrics(style));

        foreach (var path in UnicodeCandidates(style))
        {
            var glyphs = LoadGlyphs(path);
            if (glyphs is null) continue;
            var map = glyphs.CharacterToGlyphMap;
            // Control and whitespace characters need no glyph. The first candidate that covers
            // everything else wins.
            if (text.All(c => char.IsControl(c) || char.IsWhiteSpace(c) || map.ContainsKey(c)))
                return FontChoice.TrueType(path, glyphs);
        }

        // Nothing covers the text; fall back to the standard font.
        return FontChoice.Standard(standard, StandardMetrics(style));
    }

    private static GlyphTypeface? StandardMetrics(TextStyle style)
    {
        var typeface = new Typeface(new FontFamily(ScreenFamily(style.Family)),
            style.Italic ? System.Windows.FontStyles.Italic : System.Windows.FontStyles.Normal,
            style.Bold ? FontWeights.Bold : FontWeights.Normal,
            System.Windows.FontStretches.Normal);
        // Null when Windows has no matching glyph face; Measure then uses its half-em estimate.
        return typeface.TryGetGlyphTypeface(out var glyphs) ? glyphs : null;
    }

    /// <summary>Windows fonts to try for non-WinAnsi text, most specific first.</summary>
    private static IEnumerable<string> UnicodeCandidates(TextStyle style)
    {
        var fonts = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
        // Italic plays no part in choosing the file; only family and bold do.
        string familyFont = style.Family switch
        {
            FontFamilyKind.Serif => style.Bold ? "timesbd.ttf" : "times.ttf",
            FontFamilyKind.Mono => style.Bold ? "courbd.ttf" : "cour.ttf",
            _ => style.Bold ? "arialbd.ttf" : "arial.ttf",
        };

        // The style's own font comes first, then fonts with wider script coverage.
        string[] names =
        [
            familyFont,
            "arial.ttf",
            "segoeui.ttf",
            "seguisym.ttf",
            "Deng.ttf",      // Chinese
            "malgun.ttf",    // Korean
            "Nirmala.ttf",   // Indic scripts
            "ebrima.ttf",    // African scripts
        ];

        foreach (var name in names)
            yield return Path.Combine(fonts, name);
    }

    /// <summary>
    /// Misses are cached as null too, so an absent or unreadable font is tried only once. Matching
    /// ignores case, as Windows paths do.
    /// </summary>
    private static readonly Dictionary<string, GlyphTypeface?> GlyphCache =
        new(StringComparer.OrdinalIgnoreCase);

    private static GlyphTypeface? LoadGlyphs(string path)
    {
        // The lock guards the shared cache.
        lock (GlyphCache)
        {
            if (GlyphCache.TryGetValue(path, out var cached)) return cached;
            GlyphTypeface? glyphs = null;
            try
            {
                // Checking for the file first turns an absent font into a null result instead of
                // an exception.
                if (File.Exists(path))
                    glyphs = new GlyphTypeface(new Uri(path));
            }
            catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException or FileFormatException)
            {
                glyphs = null;
            }
            GlyphCache[path] = glyphs;
            return glyphs;
        }
    }

    /// <summary>Width a string will occupy when emitted, in points.</summary>
    public static double MeasureWidth(TextStyle style, string text)
        => Choose(style, text).Measure(text, style.Size);

    /// <summary>Greedy word wrap into lines no wider than the rectangle. Width is measured by a callback.</summary>
    public static List<string> Wrap(string text, double maxWidth, Func<string, double> measure)
    {
        var lines = new List<string>();
        // A zero or negative width turns wrapping off: only line breaks split the text.
        if (maxWidth <= 0) maxWidth = double.MaxValue;

        // CRLF and lone CR become LF. An empty paragraph still yields an empty line.
        foreach (var paragraph in text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            if (paragraph.Length == 0) { lines.Add(string.Empty); continue; }

            var current = string.Empty;
            // Splitting on single spaces keeps empty words for runs of spaces, so "a  b" is
            // rebuilt with both spaces.
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = current.Length == 0 ? word : current + " " + word;
                if (measure(candidate) <= maxWidth)
                {
                    current = candidate;
                    continue;
                }
                // The line so far is closed before the word is tried on its own line.
                if (current.Length > 0) lines.Add(current);

                if (measure(word) <= maxWidth) { current = word; continue; }

                // A single word wider than the box: break it by character.
                var chunk = string.Empty;
                foreach (var ch in word)
                {
                    // The chunk.Length check puts at least one character on each line, even one
                    // wider than the box, so the loop always moves on.
                    if (chunk.Length > 0 && measure(chunk + ch) > maxWidth) { lines.Add(chunk); chunk = string.Empty; }
                    chunk += ch;
                }
                // The last piece of a broken word stays open, so the following words can join its
                // line.
                current = chunk;
            }
            // The last line is added even when empty.
            lines.Add(current);
        }
        return lines;
    }

    internal static List<string> Wrap(FontChoice font, string text, double size, double maxWidth)
        => Wrap(text, maxWidth, s => font.Measure(s, size));
}
