/*
 * PDFium failures are reported as PdfiumException. The derived PdfPasswordException covers
 * protected documents that fail to open.
 */
namespace ObneVia.Core.Pdfium;

/// <summary>Raised on a PDFium failure.</summary>
public class PdfiumException : Exception
{
    public PdfiumException(string message) : base(message) { }
}

/// <summary>Opening a password-protected document failed.</summary>
public sealed class PdfPasswordException : PdfiumException
{
    /// <summary>
    /// The flag picks the message: incorrect password, or no password supplied.
    /// </summary>
    public PdfPasswordException(bool passwordWasSupplied)
        : base(passwordWasSupplied ? "The password is incorrect." : "This document is protected by a password.")
        => PasswordWasSupplied = passwordWasSupplied;

    public bool PasswordWasSupplied { get; }
}
