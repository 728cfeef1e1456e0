/*
 * Converts between DateTimeOffset and PDF date strings. Format writes the clock time followed by a
 * signed HH'mm' offset. Parse drops an optional D: prefix, takes up to 14 leading digits, pads
 * them with zeros and turns a zero month or day into 1. It then reads an optional signed offset.
 * Unusable input yields null instead of throwing.
 */
using System.Globalization;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Conversion between <see cref="DateTimeOffset"/> and the PDF date string
/// (<c>D:YYYYMMDDHHmmSSOHH'mm'</c>) used by the document information dictionary.
/// </summary>
public static class PdfDate
{
    public static string Format(DateTimeOffset value)
    {
        var offset = value.Offset;
        string sign = offset < TimeSpan.Zero ? "-" : "+";
        // Duration strips the sign so it is written only once; an offset of -05:30 becomes
        // -05'30'.
        var abs = offset.Duration();
        return string.Create(CultureInfo.InvariantCulture,
            $"D:{value:yyyyMMddHHmmss}{sign}{abs.Hours:00}'{abs.Minutes:00}'");
    }

    public static string Now => Format(DateTimeOffset.Now);

    /// <summary>Lenient parse of a PDF date. Trailing/partial pieces are optional per the spec.</summary>
    public static DateTimeOffset? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        var s = text.Trim();
        if (s.StartsWith("D:", StringComparison.Ordinal)) s = s[2..];

        var digits = new System.Text.StringBuilder();
        int i = 0;
        while (i < s.Length && char.IsDigit(s[i]) && digits.Length < 14) digits.Append(s[i++]);
        // Fewer than four digits means no full year.
        if (digits.Length < 4) return null;

        string d = digits.ToString().PadRight(14, '0');
        // Zero padding turns a bare year into month 00 and day 00, which TryParseExact rejects, so
        // both are raised to 01.
        if (d.Length >= 6 && d.Substring(4, 2) == "00") d = d[..4] + "01" + d[6..]; // month 0 → 1
        if (d.Length >= 8 && d.Substring(6, 2) == "00") d = d[..6] + "01" + d[8..]; // day 0 → 1
        if (!DateTime.TryParseExact(d, "yyyyMMddHHmmss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt))
            return null;

        var offset = TimeSpan.Zero;
        if (i < s.Length && (s[i] == '+' || s[i] == '-'))
        {
            int sign = s[i] == '-' ? -1 : 1;
            // Apostrophes are skipped, so +05'30' gives "0530", which is hour 5 and minute 30.
            string rest = new string(s[(i + 1)..].Where(char.IsDigit).ToArray());
            if (rest.Length >= 2 && int.TryParse(rest[..2], out int hh))
            {
                int mm = rest.Length >= 4 && int.TryParse(rest[2..4], out int m) ? m : 0;
                offset = new TimeSpan(sign * hh, sign * mm, 0);
            }
        }
        // An offset beyond ±14 hours throws, so the clock time is kept with a zero offset instead.
        try { return new DateTimeOffset(dt, offset); }
        catch (ArgumentException) { return new DateTimeOffset(dt, TimeSpan.Zero); }
    }
}
