using ObneVia.Core.Pdfium;

namespace ObneVia.Core.Documents;

/// <summary>The document's author does not allow the action (the file's permission settings).</summary>
public sealed class PermissionDeniedException(PdfPermissions permission, string message) : Exception(message)
{
    /// <summary>The permission the action needs, or <see cref="PdfPermissions.None"/> when it needs full access.</summary>
    public PdfPermissions Permission { get; } = permission;
}
