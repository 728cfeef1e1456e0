/*
 * Reads and changes the objects in a page's content stream, as opposed to annotations on top of
 * it. It lists objects, moves, removes and rewrites text, extracts images, and inserts text,
 * images, rectangles, invisible OCR words and stamps. Each change runs under the shared lock on
 * the cached page handle, then calls CommitPageContent. That rewrites the stream and, through
 * MarkPageChanged, drops the page's text and geometry caches and bumps Revision. Objects are
 * addressed by their current index in the page, so any insertion or removal shifts later indices
 * and callers must re-read the object list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Editing real content on a page: whatever was drawn there, not annotations on top.
/// Pages are built out of objects - text, images and vector paths - and the page's
/// content stream is regenerated after each change.
/// </summary>
public sealed partial class PdfiumDocument
{
    /// <summary>
    /// Nominal ascent and descent as fractions of the font size, used for stamp anchoring and
    /// MeasureText. For example, a 20-point line measures 20 × 0.93 = 18.6 high.
    /// </summary>
    private const double Ascent = 0.72;
    private const double Descent = 0.21;

    /// <summary>Six capitals and a plus: the tag PDF writers put in front of a subset font's name.</summary>
    private static readonly Regex SubsetPrefix = new("^[A-Z]{6}\\+", RegexOptions.Compiled);

    public IReadOnlyList<PageObjectInfo> GetPageObjects(int pageIndex)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var count = Native.FPDFPage_CountObjects(page);
            // Math.Max keeps the list capacity from going negative if PDFium reports a negative
            // count.
            var list = new List<PageObjectInfo>(Math.Max(count, 0));
            // The text page is fetched lazily, only when the first text object appears, and then
            // reused for the rest of the loop.
            var textPage = IntPtr.Zero;

            for (var i = 0; i < count; i++)
            {
                var obj = Native.FPDFPage_GetObject(page, i);
                if (obj == IntPtr.Zero) continue;

                var kind = (PageObjectKind)Native.FPDFPageObj_GetType(obj);
                // Bounds come back normalised, or as the default rectangle when PDFium cannot
                // measure the object.
                var bounds = Native.FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t)
                    ? new PdfRect(l, b, r, t).Normalize()
                    : default;

                var text = string.Empty;
                var font = string.Empty;
                var fontSize = 0d;
                var invisible = false;
                if (kind == PageObjectKind.Text)
                {
                    textPage = textPage == IntPtr.Zero ? GetTextPageHandle(pageIndex) : textPage;
                    text = ReadObjectText(obj, textPage);
                    fontSize = EffectiveFontSize(obj);
                    font = FontName(obj);
                    // Text in invisible render mode, such as the layer AddInvisibleText writes, is
                    // flagged so callers can tell it apart.
                    invisible = Native.FPDFTextObj_GetTextRenderMode(obj) == Native.FPDF_TEXTRENDERMODE_INVISIBLE;
                }

                // The fill colour includes alpha; an object without a readable fill reports null.
                Color? fill = Native.FPDFPageObj_GetFillColor(obj, out var fr, out var fg, out var fb, out var fa)
                    ? Color.FromArgb((byte)fa, (byte)fr, (byte)fg, (byte)fb)
                    : null;

                // The loop index is recorded so later edits can address the object. It stays valid
                // only until the page's objects change.
                list.Add(new PageObjectInfo(pageIndex, i, kind, bounds, text, fontSize, font, fill, invisible));
            }
            return list;
        }
    }

    private static string ReadObjectText(IntPtr obj, IntPtr textPage) =>
        PdfiumLibrary.ReadUtf16((buffer, length) => Native.FPDFTextObj_GetText(obj, textPage, buffer, length));

    /// <summary>The text object's font size, or 0 when PDFium cannot report it.</summary>
    private static double EffectiveFontSize(IntPtr textObject) =>
        Native.FPDFTextObj_GetFontSize(textObject, out var size) ? size : 0;

    private static string FontName(IntPtr textObject)
    {
        var font = Native.FPDFTextObj_GetFont(textObject);
        if (font == IntPtr.Zero) return string.Empty;

        // Two-call read: the first call returns the size including a terminating zero, which is
        // cut off before decoding. A size of 1 or less means there is no name.
        var length = Native.FPDFFont_GetBaseFontName(font, null, 0);
        if (length <= 1) return string.Empty;
        var buffer = new byte[length];
        Native.FPDFFont_GetBaseFontName(font, buffer, length);
        return Encoding.UTF8.GetString(buffer, 0, (int)length - 1);
    }

    private IntPtr RequireObject(IntPtr page, int objectIndex)
    {
        // The index is range-checked before PDFium is asked. An out-of-range index and a null
        // handle both end in ArgumentOutOfRangeException.
        var obj = objectIndex >= 0 && objectIndex < Native.FPDFPage_CountObjects(page)
            ? Native.FPDFPage_GetObject(page, objectIndex)
            : IntPtr.Zero;
        if (obj == IntPtr.Zero)
            throw new ArgumentOutOfRangeException(nameof(objectIndex), "That page object no longer exists.");
        return obj;
    }

    /// <summary>Rewrite the page's content stream after its objects have changed.</summary>
    private void CommitPageContent(int pageIndex, IntPtr page)
    {
        if (!Native.FPDFPage_GenerateContent(page)) throw new PdfiumException("The page content could not be rewritten.");
        MarkPageChanged(pageIndex);
    }

    public void TranslatePageObject(int pageIndex, int objectIndex, double dx, double dy)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var obj = RequireObject(page, objectIndex);
            // A pure translation matrix shifts the object by dx and dy in page units.
            Native.FPDFPageObj_Transform(obj, 1, 0, 0, 1, dx, dy);
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>Remove the given objects; deleting drawn content, not an annotation.</summary>
    public void RemovePageObjects(int pageIndex, IEnumerable<int> objectIndices)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var removed = 0;
            // Highest first so the earlier indices stay valid while objects are taken out.
            foreach (var index in objectIndices.Distinct().OrderByDescending(i => i))
            {
                var obj = RequireObject(page, index);
                // If PDFium refuses a removal, the object is left on the page. Only removed
                // objects are destroyed, because the page no longer owns them.
                if (!Native.FPDFPage_RemoveObject(page, obj)) continue;
                Native.FPDFPageObj_Destroy(obj);
                removed++;
            }
            // When nothing was removed, the content stream is not rewritten and Revision does not
            // change.
            if (removed > 0) CommitPageContent(pageIndex, page);
        }
    }

    public void RemovePageObject(int pageIndex, int objectIndex) => RemovePageObjects(pageIndex, [objectIndex]);

    /// <summary>
    /// Change a text object's text, keeping its font when that font draws the new text and
    /// replacing the object with one in a matching font otherwise.
    /// </summary>
    public TextEditOutcome ReplaceObjectText(int pageIndex, int objectIndex, string newText,
        TextStyle? substituteStyle = null)
    {
        // The comparison ignores whitespace and control characters, so extraction that adds or
        // drops spaces still counts as a match.
        static string Comparable(string s) => new(s.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).ToArray());

        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var obj = RequireObject(page, objectIndex);
            if ((PageObjectKind)Native.FPDFPageObj_GetType(obj) != PageObjectKind.Text)
                throw new ArgumentException("That object is not text.", nameof(objectIndex));

            var fontName = FontName(obj);

            // Fast path: with no requested style and a font that draws every character, the text
            // is set in place and committed. It is kept only if reading it back matches. Otherwise
            // control falls through and the object is replaced, so the page is rewritten a second
            // time.
            if (substituteStyle is null && FontCanDraw(obj, newText))
            {
                Native.FPDFText_SetText(obj, newText);
                CommitPageContent(pageIndex, page);
                // CommitPageContent dropped the cached text page, so this reads back through a
                // freshly loaded one.
                if (Comparable(ReadObjectText(obj, GetTextPageHandle(pageIndex))) == Comparable(newText))
                    return TextEditOutcome.KeptOriginalFont;
            }

            // The old object's matrix, size and fill are captured so the replacement sits in the
            // same place. The colour comes from the requested style if there is one, then the old
            // fill, then black.
            Native.FPDFPageObj_GetMatrix(obj, out var matrix);
            Native.FPDFTextObj_GetFontSize(obj, out var fontSize);
            var hasFill = Native.FPDFPageObj_GetFillColor(obj, out var fr, out var fg, out var fb, out var fa);
            var color = substituteStyle?.Color
                ?? (hasFill ? Color.FromArgb((byte)fa, (byte)fr, (byte)fg, (byte)fb) : Colors.Black);

            // Without a requested style, one is guessed from the old font's name and metrics.
            var font = FontSupport.Choose(substituteStyle ?? GuessStyle(obj, fontName, fontSize, color), newText);
            var standard = font.StandardName;
            var replacement = standard is not null
                ? Native.FPDFPageObj_NewTextObj(_doc, standard, fontSize)
                : Native.FPDFPageObj_CreateTextObj(_doc, LoadTrueTypeFont(font.TrueTypePath!), fontSize);
            if (replacement == IntPtr.Zero) throw new PdfiumException("A replacement text object could not be created.");

            Native.FPDFText_SetText(replacement, newText);
            var (r, g, b, a) = color.ToNative(1);
            Native.FPDFPageObj_SetFillColor(replacement, r, g, b, a);
            Native.FPDFPageObj_SetMatrix(replacement, ref matrix);

            // The replacement goes in at the old index before the old object is removed. It thus
            // takes the same place in drawing order, and the caller's index ends up pointing at
            // the new text.
            Native.FPDFPage_InsertObjectAtIndex(page, replacement, (UIntPtr)objectIndex);
            Native.FPDFPage_RemoveObject(page, obj);
            Native.FPDFPageObj_Destroy(obj);
            CommitPageContent(pageIndex, page);
            return TextEditOutcome.SubstitutedFont;
        }
    }

    /// <summary>True when the object's font renders a visible glyph for every character of the text.</summary>
    private unsafe bool FontCanDraw(IntPtr obj, string text)
    {
        // Each distinct visible character is rendered alone at size 48 in the object's own font.
        // The check fails on the first character that renders no ink, or on any failure to create,
        // set or render.
        var font = Native.FPDFTextObj_GetFont(obj);
        if (font == IntPtr.Zero) return false;

        foreach (var ch in text.Where(c => !char.IsWhiteSpace(c) && !char.IsControl(c)).Distinct())
        {
            var probe = Native.FPDFPageObj_CreateTextObj(_doc, font, 48);
            if (probe == IntPtr.Zero) return false;
            try
            {
                if (!Native.FPDFText_SetText(probe, ch.ToString())) return false;
                var bitmap = Native.FPDFTextObj_GetRenderedBitmap(_doc, IntPtr.Zero, probe, 1f);
                if (bitmap == IntPtr.Zero) return false;
                try
                {
                    var width = Native.FPDFBitmap_GetWidth(bitmap);
                    var height = Native.FPDFBitmap_GetHeight(bitmap);
                    var stride = Native.FPDFBitmap_GetStride(bitmap);
                    var format = Native.FPDFBitmap_GetFormat(bitmap);
                    var buffer = (byte*)Native.FPDFBitmap_GetBuffer(bitmap);
                    var any = false;
                    for (var y = 0; y < height && !any; y++)
                    {
                        var row = buffer + y * stride;
                        for (var x = 0; x < width; x++)
                        {
                            var px = row + x * 4;
                            // Four bytes per pixel are assumed. In BGRA a pixel counts as ink when
                            // its alpha is above 40. In other formats it counts when its blue,
                            // green and red sum below 600, out of a possible 765.
                            if (format == Native.FPDFBitmap_BGRA ? px[3] > 40 : px[0] + px[1] + px[2] < 600)
                            {
                                any = true;
                                break;
                            }
                        }
                    }
                    if (!any) return false;
                }
                finally
                {
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            finally
            {
                Native.FPDFPageObj_Destroy(probe);
            }
        }
        // Text made only of whitespace and control characters passes, since no character is
        // probed.
        return true;
    }

    private static TextStyle GuessStyle(IntPtr obj, string fontName, double size, Color color)
    {
        var font = Native.FPDFTextObj_GetFont(obj);
        var lower = fontName.ToLowerInvariant();
        // Bold when the lowercased name contains one of the weight words or the font weight is 600
        // or more. Italic when the name says italic or oblique, or the font reports a non-zero
        // italic angle.
        var bold = lower.Contains("bold") || lower.Contains("black") || lower.Contains("heavy") || lower.Contains("semibold")
            || (font != IntPtr.Zero && Native.FPDFFont_GetWeight(font) >= 600);
        var italic = lower.Contains("italic") || lower.Contains("oblique")
            || (font != IntPtr.Zero && Native.FPDFFont_GetItalicAngle(font, out var angle) && angle != 0);
        // The family comes from FontSupport.GuessFamily applied to the font name.
        return new TextStyle(FontSupport.GuessFamily(fontName), size, bold, italic, color);
    }

    // ---- page images ----

    /// <summary>
    /// The images a page draws, as bitmaps, leaving out those whose shorter side is below
    /// <paramref name="minimumSide"/>.
    /// </summary>
    public IReadOnlyList<BitmapSource> ExtractImages(int pageIndex, int minimumSide = 16)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var count = Native.FPDFPage_CountObjects(page);
            var images = new List<BitmapSource>();
            for (var i = 0; i < count; i++)
            {
                var obj = Native.FPDFPage_GetObject(page, i);
                if (obj == IntPtr.Zero || (PageObjectKind)Native.FPDFPageObj_GetType(obj) != PageObjectKind.Image) continue;

                // The rendered bitmap applies the image's masks; the raw bitmap is the fallback.
                var bitmap = Native.FPDFImageObj_GetRenderedBitmap(_doc, page, obj);
                if (bitmap == IntPtr.Zero) bitmap = Native.FPDFImageObj_GetBitmap(obj);
                // When neither the rendered nor the raw bitmap is available, the image is skipped.
                if (bitmap == IntPtr.Zero) continue;
                try
                {
                    var source = ToBitmapSource(bitmap);
                    // Images whose shorter side is below minimumSide are dropped; for example,
                    // with the default 16, a 300 by 12 image is skipped.
                    if (source is not null && Math.Min(source.PixelWidth, source.PixelHeight) >= minimumSide)
                        images.Add(source);
                }
                finally
                {
                    // The PDFium bitmap is destroyed here whether or not the conversion succeeded
                    // or the image was kept.
                    Native.FPDFBitmap_Destroy(bitmap);
                }
            }
            return images;
        }
    }

    private static BitmapSource? ToBitmapSource(IntPtr bitmap)
    {
        var width = Native.FPDFBitmap_GetWidth(bitmap);
        var height = Native.FPDFBitmap_GetHeight(bitmap);
        var stride = Native.FPDFBitmap_GetStride(bitmap);
        if (width <= 0 || height <= 0) return null;

        // Only four PDFium formats have a WPF pixel format mapped here. Any other format returns
        // null, and the caller skips the image.
        PixelFormat? format = Native.FPDFBitmap_GetFormat(bitmap) switch
        {
            Native.FPDFBitmap_Gray => PixelFormats.Gray8,
            Native.FPDFBitmap_BGR => PixelFormats.Bgr24,
            Native.FPDFBitmap_BGRx => PixelFormats.Bgr32,
            Native.FPDFBitmap_BGRA => PixelFormats.Bgra32,
            _ => null
        };
        if (format is null) return null;

        // Resolution is fixed at 96 dpi, so WPF's device-independent size equals the pixel size.
        var source = BitmapSource.Create(width, height, 96, 96, format.Value, null,
            Native.FPDFBitmap_GetBuffer(bitmap), stride * height, stride);
        // Freezing makes the bitmap usable from threads other than the one that created it.
        source.Freeze();
        return source;
    }

    /// <summary>
    /// Draw visible text into the page content, one text object per line. Unlike an annotation,
    /// this becomes part of the page itself.
    /// </summary>
    public void AddTextContent(int pageIndex, Point displayTopLeft, string text, TextStyle style)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);
            // One font is chosen for the whole text. Lines are split on LF after folding CRLF and
            // are not wrapped. The baselines use the same 0.86 and 1.18 factors as LayoutText,
            // measured from the given top.
            var font = FontSupport.Choose(style, text);
            var lineHeight = style.Size * 1.18;
            var baseline = displayTopLeft.Y + style.Size * 0.86;

            foreach (var line in text.Replace("\r\n", "\n").Split('\n'))
            {
                if (line.Length > 0)
                {
                    var obj = CreateTextObject(geometry, font, style.Size, line, style.TextColor,
                        new Point(displayTopLeft.X, baseline));
                    // Each object is added after the existing ones, so the new text draws over the
                    // page.
                    Native.FPDFPage_InsertObject(page, obj);
                }
                baseline += lineHeight;
            }
            CommitPageContent(pageIndex, page);
        }
    }

    public void AddImageContent(int pageIndex, Rect displayRect, BitmapSource image, byte[]? jpegBytes = null)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);
            // The image is added after the existing objects, so it draws on top of them.
            Native.FPDFPage_InsertObject(page, CreateImageObject(geometry, displayRect, image, jpegBytes));
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>A filled and/or outlined vector rectangle, e.g. for whiteout or a redaction bar.</summary>
    public void AddRectangleContent(int pageIndex, Rect displayRect, Color? fill, Color? stroke, double strokeWidth = 1)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);
            Native.FPDFPage_InsertObject(page, CreateRectPath(geometry, displayRect, fill, stroke, strokeWidth));
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>
    /// An invisible text layer built from OCR. Visible rendering is untouched; search, selection
    /// and screen readers all gain real text. Each word gets its own object stretched to its box.
    /// </summary>
    public void AddInvisibleText(int pageIndex, IReadOnlyList<OcrWord> words)
    {
        if (words.Count == 0) return;
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);
            foreach (var word in words)
            {
                var text = word.Text.Trim();
                var box = word.DisplayRect;
                // Words with blank text or an empty or negative box are skipped.
                if (text.Length == 0 || box.Width <= 0 || box.Height <= 0) continue;

                // The size is 90% of the box height, at least 1. The horizontal scale then
                // stretches the measured advance to the box width; for example, a box 40 wide
                // whose text measures 32 at that size gets a scale of 1.25.
                var size = Math.Max(box.Height * 0.9, 1);
                var font = FontSupport.Choose(new TextStyle(FontFamilyKind.Sans, size, false, false, null), text);
                var advance = font.Measure(text, size);
                var scale = advance > 0.01 ? box.Width / advance : 1;
                // The baseline is placed 20% of the box height above the box's bottom edge.
                var obj = CreateTextObject(geometry, font, size, text, Colors.Black,
                    new Point(box.Left, box.Bottom - box.Height * 0.2), scale);
                // Invisible render mode keeps the word out of the rendered picture while PDFium's
                // text extraction still sees it.
                Native.FPDFTextObj_SetTextRenderMode(obj, Native.FPDF_TEXTRENDERMODE_INVISIBLE);
                Native.FPDFPage_InsertObject(page, obj);
            }
            // A single commit covers all words.
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>
    /// Replace every object on a page with one bitmap covering the whole page.
    /// </summary>
    public void ReplacePageWithImage(int pageIndex, BitmapSource image, byte[]? jpegBytes = null)
    {
        lock (Sync)
        {
            // Any field being edited is committed first, because the page content is about to be
            // discarded.
            CommitFormFocus();
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);

            // Objects are removed from the last index down so the remaining indices stay valid.
            // Objects PDFium will not remove are left in place.
            for (var i = Native.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
            {
                var obj = Native.FPDFPage_GetObject(page, i);
                if (obj != IntPtr.Zero && Native.FPDFPage_RemoveObject(page, obj))
                    Native.FPDFPageObj_Destroy(obj);
            }
            // The image rectangle runs from the display origin to the geometry's Width and Height.
            Native.FPDFPage_InsertObject(page, CreateImageObject(geometry,
                new Rect(0, 0, geometry.Width, geometry.Height), image, jpegBytes));
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>
    /// Remove annotations, other than popups, that <b>overlap</b> the given area.
    /// Returns how many were removed.
    /// </summary>
    public int RemoveAnnotationsIntersecting(int pageIndex, PdfRect area)
    {
        lock (Sync)
        {
            // GetAnnotations runs under the same lock, which is re-entrant, and returns PDFium
            // indices. Removing from the highest index down keeps the others valid.
            var doomed = GetAnnotations(pageIndex)
                .Where(a => a.Kind != PdfAnnotationKind.Popup && a.Rect.IntersectsWith(area))
                .Select(a => a.Index).OrderByDescending(i => i).ToList();
            var page = GetPageHandle(pageIndex);
            foreach (var i in doomed) Native.FPDFPage_RemoveAnnot(page, i);
            // Revision is bumped only when something was removed.
            if (doomed.Count > 0) Revision++;
            return doomed.Count;
        }
    }

    /// <summary>Draw text and image stamps into the page content, on top of it or behind it.</summary>
    public void AddStamps(int pageIndex, IReadOnlyList<StampText> texts, IReadOnlyList<StampImage>? images = null, bool behindContent = false)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var geometry = GetPageGeometry(pageIndex);

            var objects = new List<IntPtr>();
            // Images are created before texts, so in the final order the texts draw over the
            // images.
            foreach (var image in images ?? Array.Empty<StampImage>())
                objects.Add(CreateStampImage(geometry, image));
            foreach (var text in texts.Where(t => !string.IsNullOrEmpty(t.Text)))
                objects.Add(CreateStampText(geometry, text));

            // With nothing to add, the page and its content stream are left untouched.
            if (objects.Count == 0) return;

            if (behindContent)
            {
                // Behind the content, each object is inserted at index 0, starting from the last
                // one. For example, [A, B, C] ends as A, B, C at the bottom of the page, keeping
                // the list order beneath everything else.
                for (var i = objects.Count - 1; i >= 0; i--)
                    Native.FPDFPage_InsertObjectAtIndex(page, objects[i], UIntPtr.Zero);
            }
            else
            {
                foreach (var obj in objects) Native.FPDFPage_InsertObject(page, obj);
            }
            CommitPageContent(pageIndex, page);
        }
    }

    /// <summary>Unit vectors "along the text" and "up the text" in display space for a rotation angle.</summary>
    public static (Vector AlongText, Vector UpPage) DisplayAxes(double angleDegrees)
    {
        // Display y grows downward, so a positive angle turns counter-clockwise on screen. For
        // example, 0° gives along (1, 0) and up (0, -1); 90° gives along (0, -1) and up (-1, 0).
        var a = angleDegrees * Math.PI / 180;
        return (new Vector(Math.Cos(a), -Math.Sin(a)), new Vector(-Math.Sin(a), -Math.Cos(a)));
    }

    /// <summary>Display width and nominal line height of a string at a given size.</summary>
    public static Size MeasureText(string text, TextStyle style) =>
        new(FontSupport.MeasureWidth(style, text), style.Size * (Ascent + Descent));

    private IntPtr CreateStampText(PageGeometry geometry, StampText stamp)
    {
        var font = FontSupport.Choose(stamp.Style, stamp.Text);
        var fontSize = stamp.Style.Size;
        var width = font.Measure(stamp.Text, fontSize);
        var middle = -(Ascent - Descent) / 2 * fontSize; // centre between ascent and descent

        // The offset moves from the anchor to the start of the baseline in text-aligned units. x
        // moves back by none, half or all of the width. Along the up axis, top anchors put the
        // baseline one ascent below the anchor, middle anchors (ascent − descent)/2 below it, and
        // bottom anchors one descent above it. For example, Center at size 20 with width 100 gives
        // (-50, -5.1).
        var (offsetX, offsetY) = stamp.Anchor switch
        {
            TextAnchor.TopLeft => (0.0, -Ascent * fontSize),
            TextAnchor.TopCenter => (-width / 2, -Ascent * fontSize),
            TextAnchor.TopRight => (-width, -Ascent * fontSize),
            TextAnchor.MiddleLeft => (0.0, middle),
            TextAnchor.Center => (-width / 2, middle),
            TextAnchor.MiddleRight => (-width, middle),
            TextAnchor.BottomLeft => (0.0, Descent * fontSize),
            TextAnchor.BottomCenter => (-width / 2, Descent * fontSize),
            TextAnchor.BottomRight => (-width, Descent * fontSize),
            _ => (0.0, 0.0)
        };

        var (alongText, upPage) = DisplayAxes(stamp.AngleDegrees);
        // The offset is applied along the rotated axes, so the anchor keeps its meaning at any
        // angle.
        var baseline = stamp.DisplayAnchor + alongText * offsetX + upPage * offsetY;

        var obj = font.StandardName is { } standard
            ? Native.FPDFPageObj_NewTextObj(_doc, standard, (float)fontSize)
            : Native.FPDFPageObj_CreateTextObj(_doc, LoadTrueTypeFont(font.TrueTypePath!), (float)fontSize);
        if (obj == IntPtr.Zero) throw new PdfiumException("A text object could not be created.");

        Native.FPDFText_SetText(obj, stamp.Text);
        // The stamp's opacity goes into the fill alpha.
        var (r, g, b, a) = stamp.Style.TextColor.ToNative(stamp.Opacity);
        Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);

        var basePoint = geometry.ToPage(baseline);
        // Both axes are unit vectors mapped into page space, so only the font size sets the glyph
        // size.
        var xAxis = geometry.DisplayToPage.Transform(alongText);
        var yAxis = geometry.DisplayToPage.Transform(upPage);
        Native.FPDFPageObj_Transform(obj, xAxis.X, xAxis.Y, yAxis.X, yAxis.Y, basePoint.X, basePoint.Y);
        return obj;
    }

    private IntPtr CreateStampImage(PageGeometry geometry, StampImage stamp)
    {
        // An opacity below 0.999 is baked into the bitmap's alpha; a fully opaque image is used as
        // given.
        var bitmap = stamp.Opacity < 0.999 ? WithOpacity(stamp.Image, stamp.Opacity) : stamp.Image;

        var obj = Native.FPDFPageObj_NewImageObj(_doc);
        if (obj == IntPtr.Zero) throw new PdfiumException("An image object could not be created.");
        try
        {
            PdfiumImages.SetBitmap(obj, bitmap);
        }
        catch
        {
            Native.FPDFPageObj_Destroy(obj);
            throw;
        }

        var (alongText, upPage) = DisplayAxes(stamp.AngleDegrees);
        var w = stamp.DisplaySize.Width;
        var h = stamp.DisplaySize.Height;
        // The corner is the centre moved half the width back along the text axis and half the
        // height down the up axis, which is the rotated bottom-left. The image's unit square is
        // then spanned by the two scaled axes.
        var corner = stamp.DisplayCenter - alongText * (w / 2) - upPage * (h / 2);
        var bottomLeft = geometry.ToPage(corner);
        var widthAxis = geometry.DisplayToPage.Transform(alongText * w);
        var heightAxis = geometry.DisplayToPage.Transform(upPage * h);
        Native.FPDFImageObj_SetMatrix(obj, widthAxis.X, widthAxis.Y, heightAxis.X, heightAxis.Y, bottomLeft.X, bottomLeft.Y);
        return obj;
    }

    /// <summary>Same bitmap with every pixel's alpha scaled by the opacity.</summary>
    internal static BitmapSource WithOpacity(BitmapSource image, double opacity)
    {
        // The pixels are converted to BGRA, and every fourth byte from index 3 is an alpha that
        // gets scaled. For example, opacity 0.5 turns alpha 255 into 128, since 127.5 rounds to
        // the even 128.
        var bgra = PdfiumImages.ToBgra(image, out var width, out var height, out var stride, out _);
        var scale = Math.Clamp(opacity, 0, 1);
        for (var i = 3; i < bgra.Length; i += 4)
            bgra[i] = (byte)Math.Round(bgra[i] * scale);
        var result = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, bgra, stride);
        result.Freeze();
        return result;
    }
}
