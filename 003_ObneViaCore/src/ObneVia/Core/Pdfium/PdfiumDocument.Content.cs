/*
 * Builds PDFium page objects (text, closed rectangular paths and images) positioned by display
 * coordinates and mapped to page space through PageGeometry. Callers can therefore place things as
 * they appear on screen, whatever the page rotation or mirroring. The objects are returned
 * unattached: annotation methods append them to annotations, and content methods insert them into
 * pages. TrueType fonts are embedded once per path and cached for the document's lifetime; Dispose
 * closes them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ObneVia.Core.Pdfium;

/// <summary>
/// Building page objects - text, paths and images - for annotations and page content.
/// </summary>
public sealed partial class PdfiumDocument
{
    /// <summary>
    /// Keyed case-insensitively by file path, so two paths differing only in letter case share one
    /// embedded font handle.
    /// </summary>
    private readonly Dictionary<string, IntPtr> _loadedFonts = new(StringComparer.OrdinalIgnoreCase);

    internal IntPtr CreateTextObject(PageGeometry geometry, FontChoice font, double size, string text, Color color,
        Point displayBaseline, double horizontalScale = 1)
    {
        // A standard font is referenced by name; any other font is embedded from its TrueType file
        // through the cache.
        var obj = font.StandardName is { } standard
            ? Native.FPDFPageObj_NewTextObj(_doc, standard, (float)size)
            : Native.FPDFPageObj_CreateTextObj(_doc, LoadTrueTypeFont(font.TrueTypePath!), (float)size);
        if (obj == IntPtr.Zero) throw new PdfiumException("A text object could not be created.");

        Native.FPDFText_SetText(obj, text);
        var (r, g, b, a) = color.ToNative(1);
        Native.FPDFPageObj_SetFillColor(obj, r, g, b, a);

        // The object faces up the page, but display geometry may be mirrored or rotated.
        var baseline = geometry.ToPage(displayBaseline);
        // The x axis is scaled by horizontalScale to stretch the text sideways. The y axis is the
        // unscaled page-up direction, so the glyph height comes from the size alone. The baseline
        // point becomes the translation.
        var xAxis = geometry.PageRight * horizontalScale;
        var yAxis = geometry.PageUp;
        Native.FPDFPageObj_Transform(obj, xAxis.X, xAxis.Y, yAxis.X, yAxis.Y, baseline.X, baseline.Y);
        return obj;
    }

    private unsafe IntPtr LoadTrueTypeFont(string path)
    {
        if (_loadedFonts.TryGetValue(path, out var cached)) return cached;

        var bytes = File.ReadAllBytes(path);
        IntPtr font;
        fixed (byte* p = bytes)
        {
            // The byte array is pinned only for this call. The final argument asks PDFium to load
            // the font as a CID font.
            font = Native.FPDFText_LoadFont(_doc, p, (uint)bytes.Length, Native.FPDF_FONT_TRUETYPE, true);
        }
        if (font == IntPtr.Zero)
            throw new PdfiumException($"The font {Path.GetFileName(path)} could not be embedded.");

        // Only successful loads are cached, so a failed path is tried again on the next call.
        _loadedFonts[path] = font;
        return font;
    }

    // ---- layout and styled drawing shared by boxes, stamps and image content ----

    internal List<IntPtr> LayoutText(PageGeometry geometry, Rect displayRect, string text, TextStyle style, double padding)
    {
        var lines = new List<IntPtr>();
        var font = FontSupport.Choose(style, text);
        // Lines come from FontSupport.Wrap at the box width minus the padding on both sides.
        var wrapped = FontSupport.Wrap(font, text, style.Size, displayRect.Width - padding * 2);

        var lineHeight = style.Size * 1.18;
        var top = displayRect.Top + padding;
        // The first baseline is 0.86 of the size below the padded top, and each further line is
        // 1.18 of the size lower. For example, size 10, padding 4 and top 100 give baselines
        // 112.6, 124.4 and so on. Empty lines create no object but still take their height, and
        // lines past the box bottom are still returned.
        var baseline = top + style.Size * 0.86;
        foreach (var line in wrapped)
        {
            if (line.Length > 0)
                lines.Add(CreateTextObject(geometry, font, style.Size, line, style.TextColor, new Point(displayRect.Left + padding, baseline)));
            baseline += lineHeight;
        }
        return lines;
    }

    internal static IntPtr CreateRectPath(PageGeometry geometry, Rect displayRect, Color? fill, Color? stroke, double strokeWidth)
    {
        // With a stroke, the rectangle is inset by half the stroke width so the line falls inside
        // the display rectangle; for example, width 2 insets by 1. Each side is kept at 0.1 or
        // more.
        var inset = stroke is null ? 0 : strokeWidth / 2;
        var r = new Rect(displayRect.X + inset, displayRect.Y + inset,
            Math.Max(displayRect.Width - inset * 2, 0.1), Math.Max(displayRect.Height - inset * 2, 0.1));

        // Corners are mapped one by one to page space, so a rotated or mirrored page still gets
        // the right quadrilateral.
        var corners = new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft }.Select(geometry.ToPage).ToArray();
        var path = Native.FPDFPageObj_CreateNewPath((float)corners[0].X, (float)corners[0].Y);
        for (var i = 1; i < corners.Length; i++)
            Native.FPDFPath_LineTo(path, (float)corners[i].X, (float)corners[i].Y);
        Native.FPDFPath_Close(path);

        if (fill is { } fillColor)
        {
            var (r1, g1, b1, a1) = fillColor.ToNative(1);
            Native.FPDFPageObj_SetFillColor(path, r1, g1, b1, a1);
        }
        if (stroke is { } strokeColor)
        {
            var (r1, g1, b1, a1) = strokeColor.ToNative(1);
            Native.FPDFPageObj_SetStrokeColor(path, r1, g1, b1, a1);
            Native.FPDFPageObj_SetStrokeWidth(path, (float)strokeWidth);
        }
        // Winding fill is used only when a fill colour is given, and stroking only when a stroke
        // colour is given.
        Native.FPDFPath_SetDrawMode(path, fill is null ? Native.FPDF_FILLMODE_NONE : Native.FPDF_FILLMODE_WINDING, stroke is not null);
        return path;
    }

    /// <summary>Place a bitmap wherever the display rectangle says it is, whatever the page rotation.</summary>
    internal IntPtr CreateImageObject(PageGeometry geometry, Rect displayRect, BitmapSource image, byte[]? jpegBytes)
    {
        var obj = Native.FPDFPageObj_NewImageObj(_doc);
        if (obj == IntPtr.Zero) throw new PdfiumException("An image object could not be created.");
        try
        {
            // The JPEG bytes are embedded as given when PdfiumImages recognises them as JPEG;
            // otherwise the bitmap's pixels are used.
            if (PdfiumImages.IsJpeg(jpegBytes))
                PdfiumImages.SetJpeg(obj, jpegBytes!);
            else
                PdfiumImages.SetBitmap(obj, image);
        }
        catch
        {
            // The object is not yet owned by a page or annotation, so it is destroyed here before
            // the exception is rethrown.
            Native.FPDFPageObj_Destroy(obj);
            throw;
        }

        // The image's unit square is mapped with the display bottom-left corner as origin. The
        // width axis runs along the display width, and the height axis points up the display,
        // which is negative display y.
        var bottomLeft = geometry.ToPage(displayRect.BottomLeft);
        var widthAxis = geometry.DisplayToPage.Transform(new Vector(displayRect.Width, 0));
        var heightAxis = geometry.DisplayToPage.Transform(new Vector(0, -displayRect.Height));
        Native.FPDFImageObj_SetMatrix(obj, widthAxis.X, widthAxis.Y, heightAxis.X, heightAxis.Y, bottomLeft.X, bottomLeft.Y);
        return obj;
    }
}
