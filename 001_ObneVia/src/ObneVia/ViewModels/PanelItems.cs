/*
 * Wraps Pdfium search matches, attachment details and signature validation results in records
 * whose read-only properties turn them into display text, icon glyphs and brushes for the panel
 * lists. Each property is recomputed from the wrapped value on every read, with nothing cached.
 */
using System.IO;
using System.Windows.Media;
using ObneVia.Core.Pdfium;

namespace ObneVia.ViewModels;

/// <summary>A find-in-document hit shown in the results list.</summary>
public sealed record SearchResultItem(TextMatch Match)
{
    /// <summary>
    /// PageIndex is zero-based, so index 0 shows as "Page 1".
    /// </summary>
    public string Page => $"Page {Match.PageIndex + 1}";

    public string Context => Match.Context;
}

/// <summary>An embedded attachment shown in the attachments list.</summary>
public sealed record AttachmentItem(PdfAttachmentInfo Info)
{
    public string Name => Info.Name;

    /// <summary>
    /// Below 1024 bytes the raw count is shown; otherwise, for example, 1536 gives "1.5 KB" and
    /// 1048576 gives "1 MB".
    /// </summary>
    public string Size => Info.Size < 1024 ? $"{Info.Size} B"
                        : Info.Size < 1024L * 1024 ? $"{Info.Size / 1024d:0.#} KB"
                        : $"{Info.Size / (1024d * 1024):0.#} MB";

    /// <summary>
    /// "report.pdf" gives "PDF"; a name without an extension gives an empty string.
    /// </summary>
    public string Extension => Path.GetExtension(Info.Name).TrimStart('.').ToUpperInvariant();
}

/// <summary>A digital signature shown in the signatures list, with its validity.</summary>
public sealed record SignatureItem(Core.Services.SignatureValidation Validation)
{
    public string Signer => Validation.SignerName;

    public string When => Validation.SigningTime?.LocalDateTime.ToString("g") ?? "Time not recorded";

    public string Reason => string.IsNullOrWhiteSpace(Validation.Reason) ? string.Empty : $"Reason: {Validation.Reason}";

    public string Status => Validation.Summary;

    /// <summary>
    /// Tampering is checked before coverage, so a tampered partial signature shows the error badge.
    /// </summary>
    public string Glyph => !Validation.IsIntact ? "\uEA39"            // ErrorBadge — tampered
                         : !Validation.CoversWholeDocument ? "\uE7BA" // warning — incomplete
                         : "\uE930";                                   // valid

    public Brush StatusBrush
    {
        get
        {
            // Green needs both whole-document coverage and trust; an intact but partial or
            // untrusted signature falls to amber.
            var brush = new SolidColorBrush(
                !Validation.IsIntact ? Color.FromRgb(0xD9, 0x2D, 0x20)                       // red — tampered
                : Validation.CoversWholeDocument && Validation.IsTrusted ? Color.FromRgb(0x16, 0x80, 0x3C) // green — trusted
                : Color.FromRgb(0xB4, 0x6B, 0x00));                                          // amber — unverified
            // Freezing makes the new brush read-only, which WPF allows to be shared across
            // threads.
            brush.Freeze();
            return brush;
        }
    }
}
