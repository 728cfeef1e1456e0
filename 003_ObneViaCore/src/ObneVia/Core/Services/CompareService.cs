using ObneVia.Core.Pdfium;

namespace ObneVia.Core.Services;

#region Data

/// <param name="Kind">The kind.</param>
/// <param name="Text">The text.</param>
/// <param name="OldPage">The old page.</param>
/// <param name="NewPage">The new page.</param>
public sealed record DiffLine(DiffKind Kind, string Text, int? OldPage, int? NewPage);

/// <param name="Lines">The lines.</param>
/// <param name="OldPageCount">The old page count.</param>
/// <param name="NewPageCount">The new page count.</param>
public sealed record CompareResult(IReadOnlyList<DiffLine> Lines, int OldPageCount, int NewPageCount)
{
    /// <summary>Gets the added.</summary>
    public int Added => Lines.Count(l => l.Kind == DiffKind.Added);
    /// <summary>Gets the removed.</summary>
    public int Removed => Lines.Count(l => l.Kind == DiffKind.Removed);
    /// <summary>Gets a value indicating whether identical.</summary>
    public bool Identical => Added == 0 && Removed == 0;
}

#endregion

/// <summary>Compares two documents, linewise.</summary>
public static class CompareService
{
    #region Compare

    /// <summary>Compares text.</summary>
    /// <param name="original">The original.</param>
    /// <param name="revised">The revised.</param>
    public static CompareResult CompareText(PdfiumDocument original, PdfiumDocument revised)
    {
        // Both sides are diffed on their normalised keys, so a change that only moves whitespace
        // counts as unchanged.
        var a = Lines(original);
        var b = Lines(revised);
        var steps = Diff(a.Select(l => l.Key).ToList(), b.Select(l => l.Key).ToList());

        // Unchanged lines show the revised text and carry both page numbers. Added lines have no
        // old page and removed lines no new page.
        var lines = steps.Select(step => step.Kind switch
        {
            DiffKind.Added => new DiffLine(DiffKind.Added, b[step.B].Text, null, b[step.B].Page),
            DiffKind.Removed => new DiffLine(DiffKind.Removed, a[step.A].Text, a[step.A].Page, null),
            _ => new DiffLine(DiffKind.Unchanged, b[step.B].Text, a[step.A].Page, b[step.B].Page),
        }).ToList();

        return new CompareResult(lines, original.PageCount, revised.PageCount);
    }

    /// <summary>Gets the non-empty lines of every page of the document.</summary>
    /// <param name="document">The document.</param>
    private static List<Line> Lines(PdfiumDocument document)
    {
        var result = new List<Line>();
        for (var page = 0; page < document.PageCount; page++)
        {
            // RemoveEmptyEntries drops the empty piece between "\r" and "\n" in CRLF text.
            foreach (var raw in document.GetPageText(page).Split(['\r', '\n'],
                         StringSplitOptions.RemoveEmptyEntries))
            {
                var text = raw.Trim();
                // Whitespace-only lines trim to empty and are never compared.
                if (text.Length == 0)
                    continue;
                // Extraction jitters on whitespace position; the key compares the normalised
                // content while the displayed text keeps the PDF's own spacing.
                result.Add(new Line(text, string.Join(' ', text.Split(' ', StringSplitOptions.RemoveEmptyEntries)), page));
            }
        }

        return result;
    }

    #endregion

    #region Diff

    /// <summary>The longest-common-subsequence edit distance is O(n+m) memory via Myers;
    ///  documents big enough to blow that fall back to a replace-all diff.</summary>
    private const int MaxEditDistance = 3000;

    /// <summary>Myers' O((n+m)d) shortest-edit-script distance. Unchanged spans cost
    ///  d == 0, so the common case of "mostly the same" documents is nearly linear
    ///  instead of the quadratic LCS table's n*m regardless of similarity.</summary>
    private static List<Step> Diff(IReadOnlyList<string> a, IReadOnlyList<string> b)
    {
        var n = a.Count;
        var m = b.Count;
        var max = n + m;
        if (max == 0)
            return [];

        // With the offset of max + 1, offset + k ± 1 stays within 0..2max+2 for every k in -d..d.
        // For n = m = 2 that gives 11 slots and an offset of 5.
        var v = new int[2 * max + 3];
        var trace = new List<int[]>();
        var offset = max + 1;

        // If the distance passes MaxEditDistance, the loop ends without a script and the
        // replace-all fallback runs.
        for (var d = 0; d <= Math.Min(max, MaxEditDistance); d++)
        {
            // Snapshot only the diagonals the backtrack reads (-d..d this round).
            var snapshot = new int[2 * d + 1];
            // The copy is taken before this round writes, so trace[d] holds round d-1's endpoints,
            // which are the ones Backtrack needs.
            Array.Copy(v, offset - d, snapshot, 0, 2 * d + 1);
            trace.Add(snapshot);
            for (var k = -d; k <= d; k += 2)
            {
                // At k == -d only a step down from k+1 is possible, and at k == d only a step
                // right from k-1. Otherwise the diagonal that reached further wins.
                var x = k == -d || (k != d && v[offset + k - 1] < v[offset + k + 1])
                    ? v[offset + k + 1]
                    : v[offset + k - 1] + 1;
                var y = x - k;
                // Line keys are compared ordinally and case-sensitively.
                while (x < n && y < m && a[x] == b[y])
                {
                    x++;
                    y++;
                }

                v[offset + k] = x;
                if (x >= n && y >= m)
                    return Backtrack(trace, a, b, d);
            }
        }

        // Too divergent (or too large) to optimise: treat it all as replaced.
        var steps = new List<Step>(n + m);
        // The fallback lists every removal before any addition. -1 marks the side a step has no
        // line on.
        steps.AddRange(Enumerable.Range(0, n).Select(i => new Step(DiffKind.Removed, i, -1)));
        steps.AddRange(Enumerable.Range(0, m).Select(i => new Step(DiffKind.Added, -1, i)));
        return steps;
    }

    /// <summary>Walks the Myers trace back from the endpoint into the edit script.</summary>
    private static List<Step> Backtrack(List<int[]> trace, IReadOnlyList<string> a, IReadOnlyList<string> b, int distance)
    {
        var steps = new List<Step>();
        var x = a.Count;
        var y = b.Count;
        for (var d = distance; d > 0; d--)
        {
            var v = trace[d];
            var k = x - y;
            // This must reproduce the forward pass's choice exactly, or the walk leaves the
            // recorded path.
            var prevK = k == -d || (k != d && v[k - 1 + d] < v[k + 1 + d]) ? k + 1 : k - 1;
            var prevX = v[prevK + d];
            var prevY = prevX - prevK;
            while (x > prevX && y > prevY)
            {
                steps.Add(new Step(DiffKind.Unchanged, x - 1, y - 1));
                x--;
                y--;
            }

            // An unchanged x means the step was down, which inserts b[y-1].
            if (x == prevX)
                steps.Add(new Step(DiffKind.Added, -1, y - 1));
            else
                steps.Add(new Step(DiffKind.Removed, x - 1, -1));
            x = prevX;
            y = prevY;
        }

        // What remains is the snake of equal lines from round 0.
        while (x > 0 && y > 0)
        {
            steps.Add(new Step(DiffKind.Unchanged, x - 1, y - 1));
            x--;
            y--;
        }

        // Steps were collected end to start.
        steps.Reverse();
        return steps;
    }

    /// <summary>A normalised, paged line of text.</summary>
    private sealed record Line(string Text, string Key, int Page);

    /// <summary>One edit-script operation: keep, delete, or insert a line.</summary>
    private readonly record struct Step(DiffKind Kind, int A, int B);

    #endregion
}
