using System.Collections.Concurrent;
using static ObneVia.Core.Pdfium.Native;

namespace ObneVia.Core.Pdfium;

/// <summary>Raised after the form environment has repainted a region of a page.</summary>
public sealed class FormInvalidatedEventArgs(int pageIndex, PdfRect area) : EventArgs
{
    /// <summary>The page whose form widget changed.</summary>
    public int PageIndex { get; } = pageIndex;

    /// <summary>The changed region, in PDF points.</summary>
    public PdfRect Area { get; } = area;
}

/// <summary>A form field as reported by PDFium.</summary>
public sealed record FormFieldInfo(
    int PageIndex, int AnnotationIndex, string? Name, FormFieldType Type,
    PdfRect Rect, string? Value, bool IsChecked, bool IsReadOnly, bool IsRequired);
