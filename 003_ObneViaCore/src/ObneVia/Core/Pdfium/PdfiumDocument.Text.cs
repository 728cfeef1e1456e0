/*
 * Extracts page text through PDFium text pages, cached per page index in two dictionaries: the
 * native text page handle and a managed PageTextLayer of characters and loose boxes.
 * InvalidateText, ReleasePages and TrimPageCache drop both caches together, because character
 * positions go stale once the page changes. The offsets that Find, GetCharIndexAt and GetTextRects
 * deal in are character indices into the same text page the layer is built from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObneVia.Core.Pdfium;

public sealed partial class PdfiumDocument
{
    private readonly Dictionary<int, IntPtr> _textPages = new();
    private readonly Dictionary<int, PageTextLayer> _textLayers = new();

    /// <summary>
    /// The caller must hold the lock. The handle belongs to the cache and is closed by
    /// InvalidateText or ReleasePages, never by the caller.
    /// </summary>
    internal IntPtr GetTextPageHandle(int pageIndex)
    {
        if (_textPages.TryGetValue(pageIndex, out var existing)) return existing;
        existing = Native.FPDFText_LoadPage(GetPageHandle(pageIndex));
        if (existing == IntPtr.Zero) throw new PdfiumException($"The text of page {pageIndex + 1} could not be read.");
        _textPages[pageIndex] = existing;
        return existing;
    }

    internal void InvalidateText(int pageIndex)
    {
        if (_textPages.Remove(pageIndex, out var textPage)) Native.FPDFText_ClosePage(textPage);
        _textLayers.Remove(pageIndex);
    }

    /// <summary>
    /// The page's characters with their loose boxes, cached per page. A character code of 0
    /// reads as a space and codes beyond the basic plane as U+FFFD.
    /// </summary>
    public PageTextLayer GetTextLayer(int pageIndex)
    {
        lock (Sync)
        {
            if (_textLayers.TryGetValue(pageIndex, out var cached)) return cached;
            var textPage = GetTextPageHandle(pageIndex);
            var count = Math.Max(0, Native.FPDFText_CountChars(textPage));
            var text = new char[count];
            var boxes = new PdfRect[count];
            for (var i = 0; i < count; i++)
            {
                var unit = Native.FPDFText_GetUnicode(textPage, i);
                // For example, code 0x41 gives 'A', 0 gives a space and 0x1F600 gives U+FFFD.
                // Boxes PDFium cannot report become the default rectangle.
                text[i] = unit is > 0 and <= 0xFFFF ? (char)unit : unit == 0 ? ' ' : '\uFFFD';
                boxes[i] = Native.FPDFText_GetLooseCharBox(textPage, i, out var box) ? PdfRect.FromNative(box) : default;
            }
            var layer = new PageTextLayer(new string(text), boxes);
            _textLayers[pageIndex] = layer;
            return layer;
        }
    }

    public string GetPageText(int pageIndex) => GetTextLayer(pageIndex).Text;
    public int GetCharIndexAt(int pageIndex, double x, double y, double tolerance = 3)
    {
        // The same tolerance applies in x and y, and any negative PDFium result becomes -1.
        lock (Sync) return Native.FPDFText_GetCharIndexAtPos(GetTextPageHandle(pageIndex), x, y, tolerance, tolerance) is var i and >= 0 ? i : -1;
    }

    /// <summary>Rectangles covering a run of characters, ready for a selection overlay.</summary>
    public IReadOnlyList<PdfRect> GetTextRects(int pageIndex, int start, int count)
    {
        lock (Sync)
        {
            var textPage = GetTextPageHandle(pageIndex);
            var total = Native.FPDFText_CountChars(textPage);
            // Bad ranges give an empty list. The count is clipped to the end; for example, start
            // 95 with count 10 on 100 characters becomes 5.
            if (count <= 0 || start < 0 || start >= total) return Array.Empty<PdfRect>();
            count = Math.Min(count, total - start);
            // PDFium merges the run into rectangles; rectangles that are empty after normalising
            // are dropped.
            var n = Native.FPDFText_CountRects(textPage, start, count);
            var rects = new List<PdfRect>(Math.Max(n, 0));
            for (var i = 0; i < n; i++)
                if (Native.FPDFText_GetRect(textPage, i, out var l, out var t, out var r, out var b))
                {
                    var rect = new PdfRect(l, b, r, t).Normalize();
                    if (!rect.IsEmpty) rects.Add(rect);
                }
            return rects;
        }
    }

    public string GetText(int pageIndex, int start, int count)
    {
        var all = GetTextLayer(pageIndex).Text;
        // Out-of-range starts and non-positive counts give an empty string; longer counts are
        // clipped to the end.
        return start < 0 || start >= all.Length || count <= 0 ? string.Empty : all.Substring(start, Math.Min(count, all.Length - start));
    }

    /// <summary>
    /// Text whose character box centres lie inside <paramref name="area"/>, chosen by geometry
    /// rather than string offsets.
    /// </summary>
    public string GetTextInRect(int pageIndex, PdfRect area)
    {
        var layer = GetTextLayer(pageIndex);
        var builder = new System.Text.StringBuilder();
        // spaced starts as true, so no space is emitted before the first kept character.
        var spaced = true;
        for (var i = 0; i < layer.Text.Length; i++)
        {
            var box = layer.Boxes[i];
            var ch = layer.Text[i];
            if (box.IsEmpty)
            {
                // Generated spaces have no box; keep one between runs.
                if (builder.Length > 0 && !spaced && char.IsWhiteSpace(ch)) { builder.Append(' '); spaced = true; }
                continue;
            }
            // A character is taken only when its box centre lies in the area, so a glyph cut by
            // the edge counts only if its centre is inside.
            if (!area.Contains((box.Left + box.Right) / 2, (box.Bottom + box.Top) / 2)) continue;
            builder.Append(char.IsControl(ch) ? ' ' : ch);
            spaced = char.IsWhiteSpace(ch);
        }
        return builder.ToString().Trim();
    }

    public IReadOnlyList<TextMatch> Find(int pageIndex, string query, bool matchCase = false, bool wholeWord = false)
    {
        if (string.IsNullOrEmpty(query)) return Array.Empty<TextMatch>();
        lock (Sync)
        {
            var textPage = GetTextPageHandle(pageIndex);
            var flags = (matchCase ? Native.FPDF_MATCHCASE : 0) | (wholeWord ? Native.FPDF_MATCHWHOLEWORD : 0);
            // The flags combine case and whole-word matching; start index 0 searches from the
            // beginning of the page.
            var search = Native.FPDFText_FindStart(textPage, query, flags, 0);
            if (search == IntPtr.Zero) return Array.Empty<TextMatch>();

            var matches = new List<TextMatch>();
            var pageText = GetTextLayer(pageIndex).Text;
            try
            {
                // At most 10,000 matches are collected per page.
                while (matches.Count < 10000 && Native.FPDFText_FindNext(search))
                {
                    var start = Native.FPDFText_GetSchResultIndex(search);
                    var length = Native.FPDFText_GetSchCount(search);
                    // Each match carries its rectangles and a snippet of up to 32 characters on
                    // either side.
                    matches.Add(new TextMatch(pageIndex, start, length, GetTextRects(pageIndex, start, length), BuildContext(pageText, start, length)));
                }
            }
            finally
            {
                Native.FPDFText_FindClose(search);
            }
            return matches;
        }
    }

    private static string BuildContext(string text, int start, int length)
    {
        // For example, a match at 100 of length 5 in 500 characters takes characters 68 to 136,
        // with an ellipsis at both ends; control characters become spaces.
        var left = Math.Max(0, start - 32);
        var right = Math.Min(text.Length, start + length + 32);
        var builder = new StringBuilder();
        if (left > 0) builder.Append('…');
        foreach (var ch in text.AsSpan(left, right - left))
            builder.Append(char.IsControl(ch) ? ' ' : ch);
        if (right < text.Length) builder.Append('…');
        return builder.ToString();
    }
}
