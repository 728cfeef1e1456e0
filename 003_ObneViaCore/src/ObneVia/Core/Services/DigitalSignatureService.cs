using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using ObneVia.Core.Pdfium;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Signatures;

namespace ObneVia.Core.Services;

/// <summary>What to stamp onto a signature.</summary>
public sealed record SigningRequest(X509Certificate2 Certificate)
{
    public string Reason { get; init; } = string.Empty;
    public string Location { get; init; } = string.Empty;
    public string ContactInfo { get; init; } = string.Empty;
    public int PageIndex { get; init; }
    /// <summary>Where to draw a visible signature box, in PDF points with a bottom-left origin;
    /// null signs invisibly.</summary>
    public PdfRect? VisibleRect { get; init; }
}

/// <summary>The outcome of checking one signature against the document.</summary>
/// <param name="Index">Which signature this is, in file order.</param>
/// <param name="SignerName">The signer certificate's display name.</param>
/// <param name="SigningTime">When it was signed, if the signed data says.</param>
/// <param name="Reason">The signer's stated reason, when there is one.</param>
/// <param name="IsIntact">The cryptographic signature checks out: the signed bytes are unchanged.</param>
/// <param name="CoversWholeDocument">The signed bytes are the whole file.</param>
/// <param name="IsTrusted">The signing certificate chains to a trusted root on this machine.</param>
/// <param name="Detail">What went wrong, for a signature that failed to check.</param>
public sealed record SignatureValidation(
    int Index, string SignerName, DateTimeOffset? SigningTime, string Reason,
    bool IsIntact, bool CoversWholeDocument, bool IsTrusted, string Detail)
{
    /// <summary>One line, for the panel.</summary>
    public string Summary => !IsIntact
        ? "Invalid - the document was altered after it was signed."
        : !CoversWholeDocument
            ? "Valid, but the document has been changed since this signature was applied."
            : !IsTrusted
                ? "Valid signature from a certificate that is not trusted on this computer."
                : "Valid and trusted.";
}

/// <summary>
/// Digital signatures (ETSI.CAdES.detached) for PDFs.
///
/// SIGNING uses PDFsharp, which carries the whole CAdES machinery and knows how to add a
/// signature to an existing document without disturbing the bytes already on disk - any
/// signature an earlier app applied stays exactly as it was.
///
/// CHECKING uses PDFium's signature API rather than PDFsharp's reader: PDFsharp's signature
/// support is complete for writing and a good deal rougher for reading, and a verdict that
/// matters is worth getting from the engine that renders the file. We hash the raw /ByteRange
/// regions ourselves and check the CMS signature against them with System.Security.Cryptography -
/// the same two-step check everything else uses, and the one that includes the certificate
/// chain so the panel can say whether the signer is actually trusted.
/// </summary>
public static class DigitalSignatureService
{
    /// <summary>
    /// This only carries the new certificate through an in-memory PFX round trip and is never
    /// written to disk.
    /// </summary>
    private const string CertificateTransferPassword = "transfer";

    /// <summary>Signs the document and returns the new bytes. The input is not changed.</summary>
    public static byte[] Sign(byte[] pdf, SigningRequest request)
    {
        // Checked before the document is opened, so a certificate that cannot sign fails fast.
        if (!request.Certificate.HasPrivateKey)
            throw new System.InvalidOperationException("That certificate has no private key, so it cannot sign.");

        using PdfDocument document = PdfSharpIO.OpenForEdit(pdf);
        var options = new DigitalSignatureOptions
        {
            Reason = request.Reason,
            Location = request.Location,
            ContactInfo = request.ContactInfo,
            AppName = "ObneVia",
            PageIndex = request.PageIndex,
            Rectangle = request.VisibleRect is { } r ? new XRect(r.Left, r.Bottom, r.Width, r.Height) : default
        };
        var signer = new PdfSharpDefaultSigner(request.Certificate, PdfMessageDigestType.SHA256);
        DigitalSignatureHandler.ForDocument(document, signer, options);

        using var output = new MemoryStream();
        // closeStream: false keeps the MemoryStream open so that ToArray can still read it.
        document.Save(output, closeStream: false);
        return output.ToArray();
    }

    /// <summary>
    /// Checks every signature on the document against its own bytes.
    /// </summary>
    public static IReadOnlyList<SignatureValidation> Validate(byte[] pdf)
    {
        using PdfiumDocument document = PdfiumDocument.Load(pdf);
        var results = new List<SignatureValidation>();

        foreach (PdfSignatureData signature in document.GetSignatureData())
        {
            // These defaults are what gets reported when a step below throws: the signature is
            // listed as not intact and not trusted.
            string name = "(unknown signer)";
            DateTimeOffset? time = signature.Time;
            bool intact = false, whole = false, trusted = false;
            string detail = string.Empty;

            try
            {
                int[] byteRange = signature.ByteRange;
                // ByteRange holds offset/length pairs, and at least two pairs are needed because
                // the signature contents sit between them.
                if (byteRange.Length < 4 || byteRange.Length % 2 != 0)
                    throw new CryptographicException("The signature has no valid byte range.");

                using var signedContent = new MemoryStream();
                for (int i = 0; i < byteRange.Length; i += 2)
                {
                    int offset = byteRange[i], length = byteRange[i + 1];
                    // The long addition keeps a large offset plus length from overflowing int
                    // before it is compared with the file size.
                    if (offset < 0 || length < 0 || (long)offset + length > pdf.Length)
                        throw new CryptographicException("The signature's byte range lies outside the file.");
                    signedContent.Write(pdf, offset, length);
                }
                // The signature covers the whole file when its last range ends at the last byte.
                // For example, ranges 0,840 and 960,1540 on a 2,500-byte file end at 960 + 1540 =
                // 2500.
                whole = (long)byteRange[byteRange.Length - 2] + byteRange[byteRange.Length - 1]
                        == pdf.Length;

                // Detached: the concatenated PDF bytes are the content, and the CMS carries only
                // the signature over them.
                var cms = new SignedCms(new ContentInfo(signedContent.ToArray()), detached: true);
                cms.Decode(TrimDer(signature.Contents));
                // Only the first signer is examined.
                SignerInfo signer = cms.SignerInfos[0];
                X509Certificate2? cert = signer.Certificate;
                if (cert is not null)
                {
                    name = cert.GetNameInfo(X509NameType.SimpleName, false);
                    // Chain building against the machine's trust store, with revocation checking off.
                    using var chain = new X509Chain();
                    // With revocation checking off, the chain needs no network access, and a
                    // revoked certificate can still come out as trusted.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    trusted = chain.Build(cert);
                }
                foreach (CryptographicAttributeObject attribute in signer.SignedAttributes)
                {
                    if (attribute.Values.Count == 0) continue;
                    // A time already reported by PDFium takes precedence over the signed
                    // signing-time attribute.
                    if (attribute.Values[0] is Pkcs9SigningTime signingTime && time is null)
                        time = new DateTimeOffset(signingTime.SigningTime);
                }

                // This checks the hash and the signature only. Certificate validity is not part of
                // "intact", because trust comes from the chain built above. Any exception other
                // than CryptographicException escapes Validate.
                cms.CheckSignature(verifySignatureOnly: true);
                intact = true;
            }
            catch (CryptographicException ex)
            {
                detail = ex.Message;
            }

            results.Add(new SignatureValidation(signature.Index, name, time, signature.Reason,
                intact, whole, trusted, detail));
        }
        return results;
    }

    /// <summary>
    /// .NET's CMS decoder wants the content be exactly the DER SEQUENCE and nothing else.
    /// PDFium hands back the signature CONTENTS field, which is usually zero-padded out to its
    /// reserved length, so the structure's own length has to be read and cut down to it.
    /// </summary>
    private static byte[] TrimDer(byte[] data)
    {
        // 0x30 is the DER SEQUENCE tag.
        if (data.Length < 2 || data[0] != 0x30) return data; // not a SEQUENCE; let the decoder argue
        int length, headerLength;
        // Short form: when the high bit is clear, the byte is the length itself. For example, 0x30
        // 0x45 means 69 content bytes and 71 in total.
        if ((data[1] & 0x80) == 0)
        {
            length = data[1];
            headerLength = 2;
        }
        else
        {
            // Long form: the low seven bits give the number of length bytes that follow. For
            // example, 0x82 0x05 0xA0 means 1440 bytes after a four-byte header, 1444 in total.
            int octets = data[1] & 0x7F;
            // Zero length bytes (the indefinite form) or more than four are passed through for the
            // decoder to handle.
            if (octets is 0 or > 4 || data.Length < 2 + octets) return data;
            length = 0;
            for (int i = 0; i < octets; i++) length = (length << 8) | data[2 + i];
            headerLength = 2 + octets;
        }
        int total = headerLength + length;
        // The data is only cut when the declared total fits inside it; otherwise it is returned
        // unchanged.
        return total > 0 && total <= data.Length ? data[..total] : data;
    }

    // --- creating a signing certificate -------------------------------------------------------

    /// <summary>
    /// Creates a self-signed signing certificate with a private key - the practical identity for
    /// people who do not have a CA-issued one. It is as cryptographically sound as any other
    /// certificate; what it lacks is a chain of trust, which is why the panel says "not trusted".
    /// </summary>
    public static X509Certificate2 CreateSelfSignedCertificate(string name, string email, string organization, int years = 5)
    {
        // Backslashes are escaped first so that the backslashes added for commas and quotes are
        // not doubled.
        static string Escape(string value)
            => value.Replace("\\", "\\\\").Replace(",", "\\,").Replace("\"", "\\\"").Trim();

        using RSA key = RSA.Create(2048);
        var subject = new System.Text.StringBuilder("CN=").Append(Escape(name));
        // A blank organization or email is left out of the subject entirely.
        if (!string.IsNullOrWhiteSpace(organization)) subject.Append(", O=").Append(Escape(organization));
        if (!string.IsNullOrWhiteSpace(email)) subject.Append(", E=").Append(Escape(email));

        var request = new CertificateRequest(subject.ToString(), key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(
            new X509KeyUsageExtension(X509KeyUsageFlags.NonRepudiation | X509KeyUsageFlags.DigitalSignature, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new Oid("1.3.6.1.5.5.7.3.4") /* email protection */, new Oid("1.3.6.1.4.1.311.10.3.12") }, false));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));

        using X509Certificate2 created = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddYears(years));
        // Re-import so the key survives as exportable and usable by every Windows signing surface.
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx, CertificateTransferPassword),
            CertificateTransferPassword, X509KeyStorageFlags.Exportable);
    }

    /// <summary>
    /// Stores a certificate as a password-protected PFX so other applications can use it too -
    /// Acrobat, Firefox and Java can all import one, and that interoperability is the point.
    /// </summary>
    public static void SavePfx(X509Certificate2 certificate, string path, string password)
        => FileHelpersForCore.Write(path, certificate.Export(X509ContentType.Pfx, password));

    /// <summary>Loads a certificate from a password-protected PFX.</summary>
    public static X509Certificate2 LoadPfx(string path, string password)
        => X509CertificateLoader.LoadPkcs12(File.ReadAllBytes(path), password, X509KeyStorageFlags.Exportable);

    /// <summary>Certificates in the user's personal store that can sign.</summary>
    public static IReadOnlyList<X509Certificate2> PersonalCertificates()
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Only certificates that have a private key and are within their validity period right now
        // are listed.
        return store.Certificates
            .Where(c => c.HasPrivateKey && c.NotAfter > System.DateTime.Now && c.NotBefore < System.DateTime.Now)
            .ToList();
    }

    private static class FileHelpersForCore
    {
        public static void Write(string path, byte[] bytes)
            => ObneVia.Core.Documents.FileHelpers.WriteAllBytesSafely(path, bytes);
    }
}
