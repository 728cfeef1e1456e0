/*
 * Parse turns page text typed by a user into zero-based page indices, and Format turns indices
 * back into short text. Parse first checks for the keywords all, odd and even. Otherwise it splits
 * the text into single pages or ranges and drops duplicates. Format sorts the indices and joins
 * consecutive ones into ranges, so passing Parse output through Format loses the input order.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace ObneVia.Core.Services;

/// <summary>
/// Seiten-Eingabe "1,3-5,8" (1-basiert, das erwartete Format fuer Anwender) in 0-basierte Indizes wandeln und wieder zu einem knappen Anzeige-String verdichten (zusammenhaengende
/// Bereiche zusammengefasst), fuer Seiten-Dialoge von Teilen/entfernen/einfuegen/exportieren.
/// </summary>
public static class PageRanges
{
    /// <summary>Duplikate entfernt, in der Reihenfolge der Eingabe.</summary>
    public static IReadOnlyList<int> Parse(string? text, int pageCount)
    {
        // With zero or negative pages, any text gives an empty list.
        if (pageCount <= 0) return [];
        string trimmed = (text ?? string.Empty).Trim();
        if (trimmed.Length == 0 || trimmed.Equals("all", StringComparison.OrdinalIgnoreCase))
            return [.. Enumerable.Range(0, pageCount)];
        if (trimmed.Equals("odd", StringComparison.OrdinalIgnoreCase))
            return [.. Enumerable.Range(0, pageCount).Where(i => i % 2 == 0)];
        if (trimmed.Equals("even", StringComparison.OrdinalIgnoreCase))
            return [.. Enumerable.Range(0, pageCount).Where(i => i % 2 == 1)];

        var result = new List<int>();
        var seen = new HashSet<int>();
        foreach (string item in trimmed.Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            // "last" and "end" become the page count before parsing, so "3-last" with 10 pages
            // becomes "3-10".
            string token = item.ToLowerInvariant()
                               .Replace("last", pageCount.ToString(CultureInfo.InvariantCulture))
                               .Replace("end", pageCount.ToString(CultureInfo.InvariantCulture));
            // A leading dash gives dash 0, so "-5" is read as the range 1-5, not as a negative
            // number.
            int dash = token.IndexOf('-');
            if (dash < 0)
            {
                if (int.TryParse(token, NumberStyles.Integer, CultureInfo.InvariantCulture, out int single) && single >= 1 && single <= pageCount)
                    Add(single - 1);
            }
            else
            {
                string fromText = token[..dash].Trim();
                string toText = token[(dash + 1)..].Trim();
                if (!int.TryParse(fromText.Length == 0 ? "1" : fromText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int from)) continue;
                if (!int.TryParse(toText.Length == 0 ? pageCount.ToString(CultureInfo.InvariantCulture) : toText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int to)) continue;
                // A range lying wholly past the end is skipped. Otherwise the ends are clamped, so
                // "8-20" with 10 pages gives 8-10.
                if (Math.Min(from, to) > pageCount) continue;
                from = Math.Clamp(from, 1, pageCount);
                to = Math.Clamp(to, 1, pageCount);
                // A descending range such as "5-3" keeps its reverse order, giving indices 4, 3,
                // 2.
                int step = from <= to ? 1 : -1;
                for (int p = from; ; p += step)
                {
                    Add(p - 1);
                    if (p == to) break;
                }
            }
        }
        return result;

        // Only the first mention of an index is kept, so the order of first appearance stays.
        void Add(int index) { if (seen.Add(index)) result.Add(index); }
    }

    /// <summary>0-basierte Indizes in "1, 3-5, 8" zurueck (Duplikate entfernt, sortiert).</summary>
    public static string Format(IEnumerable<int> indices)
    {
        List<int> sorted = [.. indices.Distinct().OrderBy(i => i)];
        if (sorted.Count == 0) return string.Empty;
        var sb = new StringBuilder();
        int rangeStart = sorted[0];
        int previous = rangeStart;
        // The loop runs one step past the end so the last run is written when i equals Count.
        for (int i = 1; i <= sorted.Count; i++)
        {
            bool continues = i < sorted.Count && sorted[i] == previous + 1;
            if (continues) { previous = sorted[i]; continue; }
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(rangeStart + 1);
            // For example, [0,2,3,4,7] gives "1, 3-5, 8".
            if (previous > rangeStart) sb.Append('-').Append(previous + 1);
            if (i < sorted.Count) rangeStart = previous = sorted[i];
        }
        return sb.ToString();
    }
}
