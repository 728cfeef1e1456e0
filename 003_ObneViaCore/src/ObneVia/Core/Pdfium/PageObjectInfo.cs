using System.Collections.Concurrent;
using System.Windows;
using System.Windows.Media;
using static ObneVia.Core.Pdfium.Native;

namespace ObneVia.Core.Pdfium;

/// <summary>One object (image, text run, path, …) already painted on a page.</summary>
public sealed record PageObjectInfo(
    int PageIndex, int Index, PageObjectKind Kind, PdfRect Bounds,
    string? Text, double FontSize, string? FontName, Color? FillColor, bool IsInvisible);
