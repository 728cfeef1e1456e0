namespace ObneVia.Core.Pdfium;

/// <summary>A digital signature's dictionary entries.</summary>
public sealed record PdfSignatureData(
    int Index, byte[] Contents, int[] ByteRange, string? Reason,
    DateTimeOffset? Time, string? SubFilter);
