/*
 * Describes and applies PDF password encryption with permission flags. SecurityOptions holds the
 * two passwords, an encryption level and seven permission flags, all allowed by default with
 * AES-256. Describe maps an existing document's encryption revision and permissions back into such
 * options and leaves the passwords empty. Encrypt requires at least one password, uses the user
 * password as the owner password when none is given, copies the flags into the PdfSharp security
 * settings and picks the encryption scheme from the level.
 */
using ObneVia.Core.Pdfium;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Security;

namespace ObneVia.Core.Services;

public sealed record SecurityOptions
{
    public string UserPassword { get; init; } = string.Empty;
    public string OwnerPassword { get; init; } = string.Empty;
    public EncryptionLevel Level { get; init; } = EncryptionLevel.Aes256;
    public bool AllowPrinting { get; init; } = true;
    public bool AllowHighQualityPrinting { get; init; } = true;
    public bool AllowChanges { get; init; } = true;
    public bool AllowCopying { get; init; } = true;
    public bool AllowComments { get; init; } = true;
    public bool AllowFormFilling { get; init; } = true;
    public bool AllowAssembly { get; init; } = true;

    /// <summary>
    /// Only the user password forces a prompt; an owner-only setup opens freely but still carries
    /// the restrictions.
    /// </summary>
    public bool RequiresPasswordToOpen => !string.IsNullOrEmpty(UserPassword);

    /// <summary>
    /// One string serves as both passwords, so entering it both opens the document and unlocks full
    /// rights.
    /// </summary>
    public static SecurityOptions KeepPassword(string password) =>
        new() { UserPassword = password, OwnerPassword = password };
}

/// <summary>
/// In Describe, revision 6 maps to Aes256, 4 to Aes128, and 2 or 3 fall through to Rc4128.
/// </summary>
public static class SecurityService
{
    /// <summary>Builds options from a document's encryption revision and permissions.</summary>
    public static SecurityOptions Describe(int revision, PdfPermissions permissions) =>
        new()
        {
            Level = revision switch
            {
                >= 5 => EncryptionLevel.Aes256,
                4 => EncryptionLevel.Aes128,
                _ => EncryptionLevel.Rc4128
            },
            AllowPrinting = permissions.HasFlag(PdfPermissions.Print),
            AllowHighQualityPrinting = permissions.HasFlag(PdfPermissions.PrintHighQuality),
            AllowChanges = permissions.HasFlag(PdfPermissions.Modify),
            AllowCopying = permissions.HasFlag(PdfPermissions.Copy),
            AllowComments = permissions.HasFlag(PdfPermissions.Annotate),
            AllowFormFilling = permissions.HasFlag(PdfPermissions.FillForms),
            AllowAssembly = permissions.HasFlag(PdfPermissions.Assemble)
        };

    public static byte[] Encrypt(byte[] pdf, SecurityOptions options)
    {
        // This check runs before the bytes are opened, so invalid options never reach PdfSharp.
        if (string.IsNullOrEmpty(options.UserPassword) && string.IsNullOrEmpty(options.OwnerPassword))
        {
            throw new ArgumentException("Set a password to open the document, a permissions password, or both.");
        }

        using var document = PdfSharpIO.OpenForEdit(pdf);
        var settings = document.SecuritySettings;
        settings.UserPassword = options.UserPassword;
        // For example, user "abc" with an empty owner password sets both passwords to "abc".
        settings.OwnerPassword = string.IsNullOrEmpty(options.OwnerPassword)
            ? options.UserPassword
            : options.OwnerPassword;

        settings.PermitPrint = options.AllowPrinting;
        // High-quality printing is granted only when printing is also allowed; AllowPrinting false
        // with AllowHighQualityPrinting true grants neither.
        settings.PermitFullQualityPrint = options.AllowPrinting && options.AllowHighQualityPrinting;
        settings.PermitModifyDocument = options.AllowChanges;
        settings.PermitExtractContent = options.AllowCopying;
        settings.PermitAnnotations = options.AllowComments;
        settings.PermitFormsFill = options.AllowFormFilling;
        settings.PermitAssembleDocument = options.AllowAssembly;

        // Every level other than Rc4128 and Aes128, including the default Aes256, maps to V5.
        document.SecurityHandler.SetEncryption(options.Level switch
        {
            EncryptionLevel.Rc4128 => PdfDefaultEncryption.V2With128Bits,
            EncryptionLevel.Aes128 => PdfDefaultEncryption.V4UsingAES,
            _ => PdfDefaultEncryption.V5
        });

        return PdfSharpIO.Save(document);
    }
}
