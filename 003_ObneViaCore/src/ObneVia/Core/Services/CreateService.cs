/*
 * Builds new PDFs as byte arrays from image files, from plain text, or as blank pages. Each entry
 * point creates an empty PdfiumDocument, appends pages at the end, and returns the result of
 * Save(false); the document is disposed on return. For images, every decoded frame becomes one
 * page: its EXIF orientation is applied to the pixels, its pixel size is turned into points
 * through its DPI, and the page is either sized to the image or a fixed A4 or Letter sheet with
 * the image fitted and centred. Text is wrapped to the printable width and cut into page-sized
 * chunks of lines.
 */
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObneVia.Core.Pdfium;
using WpfTransform = System.Windows.Media.Transform;

namespace ObneVia.Core.Services;

/// <summary>Builds new PDFs from other content — the "Create" workspace.</summary>
public static class CreateService
{
    #region Extensions

    /// <summary>Image formats the create workflow accepts (jpeg2000 excluded: WIC has no
    ///  managed decoder for it).</summary>
    public static readonly string[] ImageExtensions =
        [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff", ".jfif", ".ico", ".wdp", ".jxr", ".heic"];

    /// <summary>Whether the given path is an image file the create workflow can embed.</summary>
    /// <param name="path">The file path.</param>
    public static bool IsImageFile(string path)
        => ImageExtensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    #endregion

    #region Constants

    /// <summary>The Letter width.</summary>
    public const double LetterWidth = 612;
    /// <summary>The Letter height.</summary>
    public const double LetterHeight = 792;
    /// <summary>The A4 width.</summary>
    public const double A4Width = 595.28;
    /// <summary>The A4 height.</summary>
    public const double A4Height = 841.89;

    #endregion

    #region Creation

    /// <summary>One page per image (every frame of multi-frame images).</summary>
    /// <param name="paths">The paths.</param>
    /// <param name="pageSize">The page size.</param>
    /// <param name="margin">The margin.</param>
    public static byte[] FromImages(IReadOnlyList<string> paths, ImagePageSize pageSize = ImagePageSize.MatchImage, double margin = 0)
    {
        using var doc = PdfiumDocument.CreateNew();
        foreach (var path in paths)
        {
            // The whole file is kept in memory because the same bytes may later be handed on
            // unchanged to AddImageContent.
            var data = File.ReadAllBytes(path);
            // OnLoad decodes the image into memory when the decoder is created, so the frames do
            // not depend on the stream afterwards.
            var decoder = BitmapDecoder.Create(new MemoryStream(data), BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            foreach (var rawFrame in decoder.Frames)
            {
                var orientation = Orientation(rawFrame);
                var frame = ApplyOrientation(rawFrame, orientation);

                // A DPI outside 30 to 2400 is replaced by 96. For example, 3000 pixels at 300 DPI
                // give 3000 * 72 / 300 = 720 points.
                var dpiX = rawFrame.DpiX is >= 30 and <= 2400 ? rawFrame.DpiX : 96;
                var dpiY = rawFrame.DpiY is >= 30 and <= 2400 ? rawFrame.DpiY : 96;
                // An EXIF orientation of 5-8 turns the bitmap on its side, so the DPI does too.
                if (orientation is >= 5 and <= 8)
                    (dpiX, dpiY) = (dpiY, dpiX);

                var imageW = frame.PixelWidth * 72.0 / dpiX;
                var imageH = frame.PixelHeight * 72.0 / dpiY;

                double pageWidth, pageHeight;
                Rect target;
                if (pageSize == ImagePageSize.MatchImage)
                {
                    // The page is the image plus one margin on each side, with the image placed at
                    // (margin, margin).
                    pageWidth = imageW + margin * 2;
                    pageHeight = imageH + margin * 2;
                    target = new Rect(margin, margin, imageW, imageH);
                }
                else
                {
                    (pageWidth, pageHeight) = pageSize == ImagePageSize.A4
                        ? (A4Width, A4Height) : (LetterWidth, LetterHeight);
                    // Landscape images get a landscape page.
                    if (imageW > imageH)
                        (pageWidth, pageHeight) = (pageHeight, pageWidth);
                    // The box is kept to at least one point, so a margin of half the page or more
                    // cannot give a zero or negative size.
                    var boxW = Math.Max(pageWidth - margin * 2, 1);
                    var boxH = Math.Max(pageHeight - margin * 2, 1);
                    // One uniform scale, the smaller of the two ratios, keeps the aspect ratio.
                    // For example, a 1224 x 792 point image with zero margin swaps Letter to 792 x
                    // 612; the scale is min(0.647, 0.773) = 0.647, giving 792 x 512.5, centred
                    // 49.8 points from the bottom.
                    var scale = Math.Min(boxW / imageW, boxH / imageH);
                    var w = imageW * scale;
                    var h = imageH * scale;
                    target = new Rect((pageWidth - w) / 2, (pageHeight - h) / 2, w, h);
                }

                // Because the index equals the current count, each new page goes at the end.
                var pageIndex = doc.PageCount;
                doc.InsertBlankPage(pageIndex, pageWidth, pageHeight);
                // The original bytes are passed only for the sole frame of a JPEG with orientation
                // 1, where the file and the decoded pixels show the same picture. Every other case
                // gets null.
                var passthrough = decoder is JpegBitmapDecoder && orientation == 1 && decoder.Frames.Count == 1;
                doc.AddImageContent(pageIndex, target, frame, passthrough ? data : null);
            }
        }

        // This throws when no frame produced a page, for example when the path list is empty.
        if (doc.PageCount == 0)
            throw new InvalidOperationException("None of the files could be read as images.");
        return doc.Save(false);
    }

    /// <summary>Text document, monospaced by default.</summary>
    /// <param name="text">The text.</param>
    /// <param name="style">The style.</param>
    /// <param name="pageWidth">The page width.</param>
    /// <param name="pageHeight">The page height.</param>
    /// <param name="margin">The margin.</param>
    public static byte[] FromText(string text, TextStyle? style = null,
        double pageWidth = LetterWidth, double pageHeight = LetterHeight, double margin = 72)
    {
        style ??= new TextStyle(FontFamilyKind.Mono, 10);
        using var doc = PdfiumDocument.CreateNew();
        // Tabs become four spaces before wrapping, and each line is measured in the chosen style.
        var lines = FontSupport.Wrap(text.Replace("\t", "    "),
            pageWidth - margin * 2, s => FontSupport.MeasureWidth(style, s));
        // The line height is 1.18 times the font size. For example, on Letter with a 72-point
        // margin and size 10, 648 / 11.8 = 54.9, so 54 lines per page; the minimum is one.
        var linesPerPage = Math.Max(1, (int)Math.Floor((pageHeight - margin * 2) / (style.Size * 1.18)));
        foreach (var chunk in lines.Chunk(linesPerPage))
        {
            var pageIndex = doc.PageCount;
            doc.InsertBlankPage(pageIndex, pageWidth, pageHeight);
            var body = string.Join("\n", chunk);
            // A chunk of only whitespace leaves its page blank, with no text added.
            if (body.Trim().Length > 0)
                doc.AddTextContent(pageIndex, new Point(margin, margin), body, style);
        }

        // When wrapping yields no lines, no chunk runs, so one blank page is added to keep the PDF
        // valid.
        if (doc.PageCount == 0)
            doc.InsertBlankPage(0, pageWidth, pageHeight);
        return doc.Save(false);
    }

    /// <summary>A blank PDF.</summary>
    /// <param name="pages">The pages.</param>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    public static byte[] Blank(int pages = 1, double width = LetterWidth, double height = LetterHeight)
    {
        using var doc = PdfiumDocument.CreateNew();
        // A page count below one still produces one page.
        for (var i = 0; i < Math.Max(pages, 1); i++)
            doc.InsertBlankPage(i, width, height);
        return doc.Save(false);
    }

    #endregion

    #region Orientation

    /// <summary>
    /// Reads the EXIF Orientation tag (274). It returns 1 when the tag is missing, is not a ushort,
    /// or the metadata query throws one of the caught exceptions.
    /// </summary>
    private static int Orientation(BitmapFrame frame)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata meta &&
                meta.GetQuery("/app1/ifd/{ushort=274}") is ushort o)
                return o;
        }
        catch (Exception e) when (e is NotSupportedException or InvalidOperationException or ArgumentException)
        {
            // No EXIF metadata / unreadable → normal orientation.
        }

        return 1;
    }

    private static BitmapSource ApplyOrientation(BitmapSource image, int orientation)
    {
        // EXIF values 2 to 8 map to mirrors and rotations, and 5 and 7 combine a horizontal mirror
        // with a rotation. Value 1 and unknown values give null, so the input is returned as is.
        WpfTransform? transform = orientation switch
        {
            2 => new ScaleTransform(-1, 1),
            3 => new RotateTransform(180),
            4 => new ScaleTransform(1, -1),
            5 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(270) } },
            6 => new RotateTransform(90),
            7 => new TransformGroup { Children = { new ScaleTransform(-1, 1), new RotateTransform(90) } },
            8 => new RotateTransform(270),
            _ => null,
        };
        if (transform is null)
            return image;
        var transformed = new TransformedBitmap(image, transform);
        // Freezing makes the bitmap immutable, so it can be read from other threads.
        transformed.Freeze();
        return transformed;
    }

    #endregion
}
