/*
 * Reads, creates and edits PDFium annotations on the document's pages. Every public method takes
 * the shared lock and gets the page handle from the page cache. It opens an annotation handle by
 * index and closes it again, so no annotation handle outlives the call. Creation always runs the
 * same way: BeginAnnotation writes the rectangle, print flag, author, dates, unique name, contents
 * and subject; the caller adds shape data; FinishAnnotation renders once so PDFium builds an
 * appearance, closes the handle and bumps Revision. Box, stamp and image annotations carry page
 * objects built in the Content partial, not a fallback stream.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

public sealed partial class PdfiumDocument
{
    /// <summary>Key under which this editor remembers the styling of text boxes it created itself.</summary>
    internal const string StyleKey = "ObnevoStyle";

    /// <summary>
    /// Written into the T key of every annotation that BeginAnnotation creates. It defaults to the
    /// current user name and can be changed at any time.
    /// </summary>
    public string AnnotationAuthor { get; set; } = Environment.UserName;

    // ---- reading ----

    public IReadOnlyList<PdfAnnotationInfo> GetAnnotations(int pageIndex)
    {
        // Entries keep PDFium's own annotation index. A slot whose handle cannot be opened is
        // skipped, so the list can be shorter than the count, and a position in the list need not
        // equal its Index.
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var count = Native.FPDFPage_GetAnnotCount(page);
            var list = new List<PdfAnnotationInfo>(count);
            for (var i = 0; i < count; i++)
            {
                var annot = Native.FPDFPage_GetAnnot(page, i);
                if (annot == IntPtr.Zero) continue;
                try
                {
                    // Describe reads every field through the open handle, so it must run before
                    // the finally block closes it.
                    list.Add(Describe(pageIndex, i, annot));
                }
                finally
                {
                    Native.FPDFPage_CloseAnnot(annot);
                }
            }
            return list;
        }
    }

    /// <summary>
    /// Returns null when PDFium gives no handle for that index.
    /// </summary>
    public PdfAnnotationInfo? GetAnnotation(int pageIndex, int index)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return null;
            try
            {
                return Describe(pageIndex, index, annot);
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    /// <summary>
    /// Builds the snapshot record from an open handle. The subtype number is cast straight to
    /// PdfAnnotationKind. A missing rectangle becomes the default PdfRect and a missing colour
    /// becomes null; the colour's alpha is read and then dropped. The form field name is looked up
    /// only for widgets, and only when the form environment exists; otherwise it stays empty.
    /// </summary>
    private PdfAnnotationInfo Describe(int pageIndex, int index, IntPtr annot)
    {
        var kind = (PdfAnnotationKind)Native.FPDFAnnot_GetSubtype(annot);

        PdfRect rect = Native.FPDFAnnot_GetRect(annot, out var r) ? PdfRect.FromNative(r) : default;
        Color? color = null;
        if (Native.FPDFAnnot_GetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, out var red, out var green, out var blue, out _))
            color = Color.FromRgb((byte)red, (byte)green, (byte)blue);

        var fieldName = string.Empty;
        if (kind == PdfAnnotationKind.Widget && _form != IntPtr.Zero)
        {
            fieldName = PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFAnnot_GetFormFieldName(_form, annot, buf, len));
        }

        return new PdfAnnotationInfo(
            pageIndex, index, kind, rect, color,
            AnnotString(annot, "Contents"),
            AnnotString(annot, "T"),
            PdfDate.Parse(AnnotString(annot, "M")),
            AnnotString(annot, "NM"),
            Native.FPDFAnnot_GetFlags(annot),
            AnnotString(annot, "Subj"),
            fieldName,
            TextStyle.Parse(AnnotString(annot, StyleKey)));
    }

    /// <summary>
    /// HasKey is checked first, so an absent key yields an empty string without a read.
    /// </summary>
    private static string AnnotString(IntPtr annot, string key)
    {
        if (!Native.FPDFAnnot_HasKey(annot, key)) return string.Empty;
        return PdfiumLibrary.ReadUtf16((buf, len) => Native.FPDFAnnot_GetStringValue(annot, key, buf, len));
    }

    /// <summary>Length in bytes of the annotation's normal appearance string, as PDFium reports it.</summary>
    internal int GetAppearanceLength(int pageIndex, int index)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return 0;
            try
            {
                // A null buffer of size 0 makes PDFium report the size without copying anything. A
                // missing handle reports 0.
                return (int)Native.FPDFAnnot_GetAP(annot, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, null, 0);
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
            }
        }
    }

    // ---- creating ----

    /// <summary>
    /// Create an annotation and set up the properties every annotation must carry.
    /// Caller fills in the shape-specific data and then calls <see cref="FinishAnnotation"/>.
    /// </summary>
    private IntPtr BeginAnnotation(int pageIndex, PdfAnnotationKind kind, PdfRect rect, string? contents, string? subject = null)
    {
        // Runs inside the caller's lock. The returned annotation handle belongs to the caller, who
        // must either pass it to FinishAnnotation or close it.
        var page = GetPageHandle(pageIndex);
        var annot = Native.FPDFPage_CreateAnnot(page, (int)kind);
        if (annot == IntPtr.Zero)
            throw new PdfiumException($"PDFium cannot create {kind} annotations.");

        var r = rect.Normalize().ToNative();
        Native.FPDFAnnot_SetRect(annot, ref r);
        // Sets only the print flag, replacing any flags the new annotation had, so created
        // annotations print with the page.
        Native.FPDFAnnot_SetFlags(annot, Native.FPDF_ANNOT_FLAG_PRINT);

        // One timestamp is taken and written to both M and CreationDate, so the two match exactly.
        var now = PdfDate.Now;
        Native.FPDFAnnot_SetStringValue(annot, "T", AnnotationAuthor);
        Native.FPDFAnnot_SetStringValue(annot, "M", now);
        Native.FPDFAnnot_SetStringValue(annot, "CreationDate", now);
        // NM gets a fresh GUID string, giving each created annotation a name of its own.
        Native.FPDFAnnot_SetStringValue(annot, "NM", Guid.NewGuid().ToString());
        // Null or empty contents and subject leave their keys absent. Describe then reads those
        // keys back as empty strings.
        if (!string.IsNullOrEmpty(contents))
            Native.FPDFAnnot_SetStringValue(annot, "Contents", contents);
        if (!string.IsNullOrEmpty(subject))
            Native.FPDFAnnot_SetStringValue(annot, "Subj", subject);

        return annot;
    }

    /// <summary>
    /// Render the page offscreen so PDFium generates the new annotation's appearance, and
    /// write an explicit appearance only if that produced none.
    /// </summary>
    private int FinishAnnotation(int pageIndex, IntPtr annot, Func<string>? fallbackAppearance)
    {
        // Consumes the handle. The finally block closes it and bumps Revision whether or not the
        // steps inside succeed, so callers must not use the handle afterwards.
        var page = GetPageHandle(pageIndex);
        try
        {
            // A render pass with the annotation flag lets PDFium produce appearances for
            // annotations that lack one. The new annotation's appearance is checked right after.
            ForceAppearanceGeneration(page);

            // A reported length of 2 bytes or less counts as no appearance. The fallback delegate
            // runs only in that case, so any side effect inside it, such as the highlight opacity
            // change, happens only then.
            if (fallbackAppearance is not null && Native.FPDFAnnot_GetAP(annot, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, null, 0) <= 2)
                Native.FPDFAnnot_SetAP(annot, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, fallbackAppearance());

            // The index is read while the handle is still open. Callers use this index to reach
            // the annotation later.
            return Native.FPDFPage_GetAnnotIndex(page, annot);
        }
        finally
        {
            Native.FPDFPage_CloseAnnot(annot);
            Revision++;
        }
    }

    private static void ForceAppearanceGeneration(IntPtr page)
    {
        // A 1 by 1 bitmap is enough, because only the render's side effect on the page's
        // annotations is wanted, not its pixels.
        const int width = 1, height = 1;
        var bitmap = Native.FPDFBitmap_Create(width, height, 0);
        try
        {
            Native.FPDF_RenderPageBitmap(bitmap, page, 0, 0, width, height, 0, Native.FPDF_ANNOT);
        }
        finally
        {
            Native.FPDFBitmap_Destroy(bitmap);
        }
    }

    private static void SetColor(IntPtr annot, int type, Color color, double opacity = 1)
    {
        // The colour's ToNative extension folds the opacity into the alpha. The default of 1 keeps
        // the colour as given.
        var (r, g, b, a) = color.ToNative(opacity);
        Native.FPDFAnnot_SetColor(annot, type, r, g, b, a);
    }

    public int AddTextMarkup(int pageIndex, PdfAnnotationKind kind, IReadOnlyList<PdfRect> lineRects, Color color, string? note = null)
    {
        // The kind and the line list are checked before the lock is taken, so bad arguments throw
        // without touching the document.
        if (kind is not (PdfAnnotationKind.Highlight or PdfAnnotationKind.Underline or PdfAnnotationKind.StrikeOut or PdfAnnotationKind.Squiggly))
            throw new ArgumentException("Text markup must be a highlight, underline, strikeout or squiggly.", nameof(kind));
        if (lineRects.Count == 0)
            throw new ArgumentException("There is no text to mark up.", nameof(lineRects));

        lock (Sync)
        {
            // The annotation rectangle is the union of all line rectangles, passed through
            // Inflate(1). For example, lines spanning x 10–200 and x 10–150 give a union spanning
            // x 10–200 before inflation.
            var bounds = lineRects.Aggregate((a, b) => a.Union(b)).Inflate(1);
            var annot = BeginAnnotation(pageIndex, kind, bounds, note);

            // Each line becomes one quadrilateral of attachment points, so a selection over
            // several lines is still one annotation.
            foreach (var line in lineRects)
            {
                // quad order: top-left, top-right, bottom-left, bottom-right
                var quad = new FS_QUADPOINTSF
                {
                    X1 = (float)line.Left, Y1 = (float)line.Top,
                    X2 = (float)line.Right, Y2 = (float)line.Top,
                    X3 = (float)line.Left, Y3 = (float)line.Bottom,
                    X4 = (float)line.Right, Y4 = (float)line.Bottom
                };
                Native.FPDFAnnot_AppendAttachmentPoints(annot, ref quad);
            }

            // The colour is set at full opacity before finishing, so PDFium's own generated
            // appearance can use it.
            SetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, color);

            return FinishAnnotation(pageIndex, annot, () =>
            {
                // Runs only when PDFium made no appearance. A highlight's colour is then rewritten
                // at 0.4 opacity before the fallback stream is built; underline, strikeout and
                // squiggly keep full opacity.
                if (kind == PdfAnnotationKind.Highlight)
                    SetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, color, 0.4);
                return AppearanceStreams.TextMarkup(kind, lineRects, color);
            });
        }
    }

    public int AddInk(int pageIndex, IReadOnlyList<IReadOnlyList<Point>> strokes, Color color, double width, double opacity = 1, string? subject = null)
    {
        // Empty strokes are dropped first. The call throws only when every stroke is empty or
        // there are none.
        var usable = strokes.Where(s => s.Count > 0).ToList();
        if (usable.Count == 0) throw new ArgumentException("The drawing has no points.", nameof(strokes));

        lock (Sync)
        {
            var points = usable.SelectMany(s => s);
            // The bounds enclose every point and are padded by the pen width plus 1, never less
            // than 2. For example, width 3 pads by 4 and width 0.5 pads by 2.
            var bounds = PdfRect.FromPoints(points).Inflate(Math.Max(width, 1) + 1);
            var annot = BeginAnnotation(pageIndex, PdfAnnotationKind.Ink, bounds, null, subject);

            foreach (var stroke in usable)
            {
                var pts = stroke.Select(p => new FS_POINTF { X = (float)p.X, Y = (float)p.Y }).ToList();
                // A one-point stroke gets a second point 0.1 to its right, so every stored stroke
                // has at least two points.
                if (pts.Count == 1) pts.Add(pts[0] with { X = pts[0].X + 0.1f });
                Native.FPDFAnnot_AddInkStroke(annot, pts.ToArray(), (UIntPtr)pts.Count);
            }

            SetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, color, opacity);
            // The border width carries the pen width; the two zero radii give square corners.
            Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)width);

            // The fallback draws the filtered strokes, the same ones written to the ink list.
            return FinishAnnotation(pageIndex, annot, () => AppearanceStreams.Ink(usable, color, width));
        }
    }

    public int AddLine(int pageIndex, Point start, Point end, Color color, double width, bool arrow, double opacity = 1)
    {
        // A line is stored as an ink annotation with one two-point stroke. Only its subject, Line
        // or Arrow, tells the two apart.
        var strokes = new List<IReadOnlyList<Point>> { new[] { start, end } };
        if (arrow)
        {
            // The arrow head is part of the same stroke list so it is one annotation, easy to move.
            var v = end - start;
            // A line shorter than 0.01 gets no head, because its direction cannot be normalised.
            if (v.Length > 0.01)
            {
                v.Normalize();
                // The head is at least 8 long and grows with the width. For example, width 3 gives
                // 12: the back of the head sits 12 units behind the tip, and the wings spread 6
                // units to either side along the perpendicular, forming a three-point V through
                // the tip.
                var head = Math.Max(8, width * 4);
                var back = end - v * head;
                var side = new Vector(-v.Y, v.X) * head * 0.5;
                strokes.Add(new[] { back + side, end, back - side });
            }
        }
        return AddInk(pageIndex, strokes, color, width, opacity, arrow ? "Arrow" : "Line");
    }

    public int AddShape(int pageIndex, PdfAnnotationKind kind, PdfRect rect, Color stroke, Color? fill, double width, double opacity = 1)
    {
        if (kind is not (PdfAnnotationKind.Square or PdfAnnotationKind.Circle))
            throw new ArgumentException("Shapes must be squares or circles.", nameof(kind));

        lock (Sync)
        {
            // The rectangle is passed as given. BeginAnnotation normalises it on the way in, and
            // the fallback normalises its own copy.
            var annot = BeginAnnotation(pageIndex, kind, rect, null);
            SetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, stroke, opacity);
            // The fill goes into the interior colour with the same opacity as the stroke. A null
            // fill leaves the shape hollow.
            if (fill is { } fillColor) SetColor(annot, Native.FPDFANNOT_COLORTYPE_InteriorColor, fillColor, opacity);
            Native.FPDFAnnot_SetBorder(annot, 0, 0, (float)width);

            return FinishAnnotation(pageIndex, annot, () => AppearanceStreams.Shape(kind, rect.Normalize(), stroke, fill, width));
        }
    }

    public int AddNote(int pageIndex, Point center, string text, Color color)
    {
        lock (Sync)
        {
            // The note area is a fixed 20 by 20 square centred on the point. For example, centre
            // (100, 200) gives 90..110 by 190..210.
            var rect = new PdfRect(center.X - 10, center.Y - 10, center.X + 10, center.Y + 10);
            var annot = BeginAnnotation(pageIndex, PdfAnnotationKind.Text, rect, text);
            SetColor(annot, Native.FPDFANNOT_COLORTYPE_Color, color);
            return FinishAnnotation(pageIndex, annot, () => AppearanceStreams.Note(rect, color));
        }
    }

    /// <summary>A text box annotation with the given style and an optional fill and border.</summary>
    public int AddTextBox(int pageIndex, Rect displayRect, string text, TextStyle style,
        Color? fill = null, Color? border = null, double borderWidth = 1)
    {
        lock (Sync)
        {
            var geometry = GetPageGeometry(pageIndex);
            // The subtype depends on whether this PDFium build accepts page objects inside
            // FreeText. Either way, the same objects are appended below.
            var kind = Native.FPDFAnnot_IsObjectSupportedSubtype((int)PdfAnnotationKind.FreeText)
                ? PdfAnnotationKind.FreeText
                : PdfAnnotationKind.Stamp;   // a stamp when PDFium cannot hold objects in a free text annotation
            var pageRect = geometry.ToPage(displayRect);
            var annot = BeginAnnotation(pageIndex, kind, pageRect, text, "Text box");

            try
            {
                // The style is stored under the private key so Describe can parse it back when the
                // box is read.
                Native.FPDFAnnot_SetStringValue(annot, StyleKey, style.Serialize());

                if (kind == PdfAnnotationKind.FreeText)
                {
                    // Only FreeText gets a default appearance string: Helvetica at the style size,
                    // then the text colour as an rg operator. The size is formatted with the
                    // invariant culture, so a comma decimal separator never reaches the PDF.
                    Native.FPDFAnnot_SetStringValue(annot, "DA",
                        $"/Helv {style.Size.ToString("0.##", CultureInfo.InvariantCulture)} Tf {style.TextColor.ToPdfRgb()} rg");
                }

                // The background rectangle is appended before the text objects, so the text
                // follows it in drawing order.
                if (fill is not null || border is not null)
                    Native.FPDFAnnot_AppendObject(annot, CreateRectPath(geometry, displayRect, fill, border, borderWidth));

                // Padding is 3 plus the border width. For example, a border of 1 keeps the text 4
                // units inside each edge.
                foreach (var obj in LayoutText(geometry, displayRect, text, style, padding: 3 + borderWidth))
                    Native.FPDFAnnot_AppendObject(annot, obj);
            }
            catch
            {
                // On failure the handle is closed before the exception propagates, because
                // FinishAnnotation, which would otherwise close it, is never reached.
                Native.FPDFPage_CloseAnnot(annot);
                throw;
            }

            // No fallback is given; the appended objects are what the rendered appearance is built
            // from.
            return FinishAnnotation(pageIndex, annot, fallbackAppearance: null);
        }
    }

    public int AddTextStamp(int pageIndex, Rect displayRect, string label, Color color, string? subtitle = null)
    {
        lock (Sync)
        {
            var geometry = GetPageGeometry(pageIndex);
            var pageRect = geometry.ToPage(displayRect);
            var annot = BeginAnnotation(pageIndex, PdfAnnotationKind.Stamp, pageRect, label, "Stamp");

            try
            {
                // The border is 5% of the height, kept between 1.5 and 4. For example, a stamp 40
                // high gets a border of 2.
                var border = Math.Clamp(displayRect.Height * 0.05, 1.5, 4);
                // The background is the stamp colour at alpha 28 of 255, a faint tint of the same
                // hue.
                var background = Color.FromArgb(28, color.R, color.G, color.B);
                Native.FPDFAnnot_AppendObject(annot, CreateRectPath(geometry, displayRect, background, color, border));

                var font = FontSupport.Choose(new TextStyle(FontFamilyKind.Sans, 1, Bold: true, Italic: false, color), label);
                // The label is measured at size 1 to get its width per unit of size. The 0.1 floor
                // keeps the division below away from zero for an empty or zero-width label.
                var unit = Math.Max(font.Measure(label, 1), 0.1);
                var hasSubtitle = !string.IsNullOrWhiteSpace(subtitle);
                // The text size is the smaller of two limits: a share of the height (0.46 with a
                // subtitle, 0.6 without) and what fits the width minus six border widths. The
                // result is then raised to at least 4. For example, a 200 by 50 stamp has border
                // 2.5; with unit width 3 this gives min(30, 185/3 ≈ 61.7) = 30.
                var textSize = Math.Min(displayRect.Height * (hasSubtitle ? 0.46 : 0.6),
                    (displayRect.Width - border * 6) / unit);
                textSize = Math.Max(textSize, 4);

                var textWidth = font.Measure(label, textSize);
                // Without a subtitle, the baseline sits at half the height plus 0.35 of the text
                // size. With a subtitle, the label baseline is at 52% of the height and the
                // subtitle baseline at 80%.
                var labelY = hasSubtitle
                    ? displayRect.Top + displayRect.Height * 0.52
                    : displayRect.Top + (displayRect.Height + textSize * 0.7) / 2;
                Native.FPDFAnnot_AppendObject(annot, CreateTextObject(geometry, font, textSize, label, color,
                    new Point(displayRect.Left + (displayRect.Width - textWidth) / 2, labelY), 1));

                if (hasSubtitle)
                {
                    var sub = FontSupport.Choose(new TextStyle(FontFamilyKind.Sans, 1, false, false, color), subtitle!);
                    // The subtitle is at most 38% of the label size and is also limited by the
                    // same width rule.
                    var subSize = Math.Min(textSize * 0.38, (displayRect.Width - border * 6) / Math.Max(sub.Measure(subtitle!, 1), 0.1));
                    var subWidth = sub.Measure(subtitle!, subSize);
                    Native.FPDFAnnot_AppendObject(annot, CreateTextObject(geometry, sub, subSize, subtitle!, color,
                        new Point(displayRect.Left + (displayRect.Width - subWidth) / 2, displayRect.Top + displayRect.Height * 0.8), 1));
                }
            }
            catch
            {
                Native.FPDFPage_CloseAnnot(annot);
                throw;
            }

            return FinishAnnotation(pageIndex, annot, null);
        }
    }

    public int AddImageStamp(int pageIndex, Rect displayRect, BitmapSource image, byte[]? jpegBytes = null, string? contents = null, string? subject = "Image")
    {
        lock (Sync)
        {
            var geometry = GetPageGeometry(pageIndex);
            var pageRect = geometry.ToPage(displayRect);
            var annot = BeginAnnotation(pageIndex, PdfAnnotationKind.Stamp, pageRect, contents, subject);
            try
            {
                Native.FPDFAnnot_AppendObject(annot, CreateImageObject(geometry, displayRect, image, jpegBytes));
            }
            catch
            {
                // A failure here also removes the half-built annotation from the page. Its index
                // is looked up through the still-open handle, and only then is the handle closed.
                var page = GetPageHandle(pageIndex);
                Native.FPDFPage_RemoveAnnot(page, Native.FPDFPage_GetAnnotIndex(page, annot));
                Native.FPDFPage_CloseAnnot(annot);
                throw;
            }
            return FinishAnnotation(pageIndex, annot, null);
        }
    }

    // ---- editing ----

    public void RemoveAnnotation(int pageIndex, int index)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);

            // A note pops open in its own window; removing the note should take that window too.
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return;

            // A linked Popup annotation, if present, is removed along with the annotation; -1
            // means there is none.
            var popupIndex = -1;
            var popup = Native.FPDFAnnot_GetLinkedAnnot(annot, "Popup");
            if (popup != IntPtr.Zero)
            {
                popupIndex = Native.FPDFPage_GetAnnotIndex(page, popup);
                Native.FPDFPage_CloseAnnot(popup);
            }
            // Both handles are closed before removal, because removal works by index and no longer
            // needs them.
            Native.FPDFPage_CloseAnnot(annot);

            // Remove from the top so earlier indices stay valid.
            foreach (var i in new[] { index, popupIndex }.Where(i => i >= 0).OrderByDescending(i => i))
                Native.FPDFPage_RemoveAnnot(page, i);

            // Revision changes only when an annotation was found; an index with no handle returns
            // earlier.
            Revision++;
        }
    }

    public void SetAnnotationContents(int pageIndex, int index, string? contents)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return;
            try
            {
                Native.FPDFAnnot_SetStringValue(annot, "Contents", contents);
                Native.FPDFAnnot_SetStringValue(annot, "M", PdfDate.Now);
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
                Revision++;
            }
        }
    }

    public void MoveAnnotation(int pageIndex, int index, double dx, double dy)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return;
            try
            {
                // The same page-unit offset moves the rectangle, any markup quads and, for ink,
                // the stroke points. An annotation without a readable rectangle still has its
                // quads and ink moved.
                if (Native.FPDFAnnot_GetRect(annot, out var rect))
                {
                    var moved = PdfRect.FromNative(rect).Offset(dx, dy).ToNative();
                    Native.FPDFAnnot_SetRect(annot, ref moved);
                }

                var count = (int)Native.FPDFAnnot_CountAttachmentPoints(annot);
                for (var i = 0; i < count; i++)
                {
                    // A quad that cannot be read stays where it is; the others still move.
                    if (!Native.FPDFAnnot_GetAttachmentPoints(annot, (UIntPtr)i, out var quad)) continue;
                    var ddx = (float)dx;
                    var ddy = (float)dy;
                    quad.X1 += ddx; quad.X2 += ddx; quad.X3 += ddx; quad.X4 += ddx;
                    quad.Y1 += ddy; quad.Y2 += ddy; quad.Y3 += ddy; quad.Y4 += ddy;
                    Native.FPDFAnnot_SetAttachmentPoints(annot, (UIntPtr)i, ref quad);
                }

                if (Native.FPDFAnnot_GetSubtype(annot) == (int)PdfAnnotationKind.Ink)
                {
                    // The strokes must be read out first, because the whole ink list is cleared
                    // before the shifted strokes are added back.
                    var strokes = ReadInk(annot);
                    Native.FPDFAnnot_RemoveInkList(annot);
                    foreach (var stroke in strokes)
                    {
                        var pts = stroke
                            .Select(p => new FS_POINTF { X = p.X + (float)dx, Y = p.Y + (float)dy })
                            .ToArray();
                        Native.FPDFAnnot_AddInkStroke(annot, pts, (UIntPtr)pts.Length);
                    }
                }

                Native.FPDFAnnot_SetStringValue(annot, "M", PdfDate.Now);
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
                Revision++;
            }
        }
    }

    public void ResizeAnnotation(int pageIndex, int index, PdfRect newRect)
    {
        lock (Sync)
        {
            var page = GetPageHandle(pageIndex);
            var annot = Native.FPDFPage_GetAnnot(page, index);
            if (annot == IntPtr.Zero) return;
            try
            {
                var r = newRect.Normalize().ToNative();
                Native.FPDFAnnot_SetRect(annot, ref r);
                Native.FPDFAnnot_SetStringValue(annot, "M", PdfDate.Now);

                // Only squares and circles get their appearance rebuilt here. For other kinds,
                // only the rectangle and M change.
                var kind = (PdfAnnotationKind)Native.FPDFAnnot_GetSubtype(annot);
                if (kind is PdfAnnotationKind.Square or PdfAnnotationKind.Circle)
                {
                    // Clearing the stale appearance lets PDFium draw the shape again at its new size.
                    Native.FPDFAnnot_SetAP(annot, Native.FPDF_ANNOT_APPEARANCEMODE_NORMAL, null);
                    ForceAppearanceGeneration(page);
                }
            }
            finally
            {
                Native.FPDFPage_CloseAnnot(annot);
                Revision++;
            }
        }
    }

    private static List<FS_POINTF[]> ReadInk(IntPtr annot)
    {
        // Each stroke is read with two calls: one with a null buffer to get the point count, then
        // one with a buffer of that size. Empty strokes are skipped, so the result can hold fewer
        // entries than the ink list count.
        var strokes = new List<FS_POINTF[]>();
        var count = Native.FPDFAnnot_GetInkListCount(annot);
        for (uint i = 0; i < count; i++)
        {
            var pointCount = Native.FPDFAnnot_GetInkListPath(annot, i, null, 0);
            if (pointCount == 0) continue;
            var buffer = new FS_POINTF[pointCount];
            Native.FPDFAnnot_GetInkListPath(annot, i, buffer, pointCount);
            strokes.Add(buffer);
        }
        return strokes;
    }
}
