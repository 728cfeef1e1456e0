using System.Windows;

namespace ObneVia.Core.Pdfium;

/// <summary>Metadata and security flags of an open document.</summary>
public sealed record PdfDocumentInfo(
    string Title,
    string Author,
    string Subject,
    string Keywords,
    string Creator,
    string Producer,
    DateTimeOffset? Created,
    DateTimeOffset? Modified,
    int PageCount,
    string Version,
    bool IsEncrypted,
    uint Permissions,
    bool HasForm,
    int SignatureCount);

/// <summary>One bookmark; it carries a page (and an optional top offset) or a URI.</summary>
public sealed class BookmarkItem
{
    public string Title { get; init; } = string.Empty;
    public int PageIndex { get; init; } = -1;
    public double? Top { get; init; }
    public string? Uri { get; init; }
    public bool IsOpen { get; init; }
    public List<BookmarkItem> Children { get; } = [];
}

/// <summary>Where a link annotation points: an external URI, or a page/offset target.</summary>
public sealed record PdfLinkTarget(PdfRect Rect, int PageIndex, double? Top, string? Uri);

public sealed record PdfAttachmentInfo(int Index, string Name, long Size);

public sealed record PdfSignatureInfo(int Index, string Reason, DateTimeOffset? Time, string SubFilter);
