/*
 * Runs the certificate-signing flow for the open document: it checks that a session exists and
 * carries no password protection, then offers saved digital ID files, personal store certificates
 * and an "other file" entry in one dialog. It turns the chosen entry into an X509 certificate,
 * builds a SigningRequest from the dialog fields and the given page and rectangle, and asks where
 * to save. Signing runs off the UI thread over a snapshot taken after pending form edits are
 * committed. The session then switches to the signed file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using ObneVia.Controls;
using ObneVia.Core.Documents;
using ObneVia.Core.Pdfium;
using ObneVia.Core.Services;
using ObneVia.Infrastructure;
using ObneVia.ViewModels;

namespace ObneVia;

/// <summary>
/// The application window: ribbon, page sidebar, document viewer, search, and panels. UI layer
/// only — document work happens in <see cref="DocumentSession"/>, the wired <c>*Services</c>
/// classes, and the view models.
/// </summary>
public partial class MainWindow : Window
{

    /// <summary>
    /// Sign with a digital ID: producing a truly cryptographic signature. The ID can be a .pfx/.p12
    /// file or a personal certificate in the Windows certificate store. The result is a new file
    /// (signing changes the document) — the open document becomes that signed file, and you keep
    /// editing from there (the signature seals the bytes it covers, so sign last).
    /// </summary>
    private async Task SignWithCertificateAsync(int pageIndex, PdfRect rect)
    {
        var session = Session;
        if (session is null) return;
        RequireFullAccess("Certificate sign");
        // Protected documents are refused before any dialog opens, so the user is not asked for an
        // ID that cannot be used.
        if (session.Security is not null || session.KeepsOwnProtection)
            throw new InvalidOperationException("Password-protected documents can't be certificate-signed here. Remove the protection first (Protect › Remove security), then sign.");

        var personal = DigitalSignatureService.PersonalCertificates();
        // Saved ID paths whose files no longer exist are dropped here, and this filtered list is
        // what the choice index is checked against below.
        var fileIds = App.Settings.DigitalIds.Where(File.Exists).ToList();
        // The order of entries matters: ID files first, then store certificates, then the "another
        // file" entry last, because the chosen index is mapped back by these counts.
        var options = new List<string>();
        options.AddRange(fileIds.Select(p => Path.GetFileNameWithoutExtension(p) + " (digital ID file)"));
        options.AddRange(personal.Select(c => $"{c.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)} — issued by {c.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true)}, expires {c.NotAfter:d}"));
        options.Add("Another digital ID file (.pfx / .p12)…");

        var dialog = new Dialogs.OptionsDialog("Certificate sign",
                "Signing creates a new file. Any later change to the document invalidates the signature, so sign as the last step.",
                "Sign")
            .Choice("id", "Sign as", options)
            .FilePath("file", "Digital ID file (only for \"another file\")", "Digital IDs|*.pfx;*.p12", false)
            .Password("password", "Digital ID password (for ID files)")
            .Text("reason", "Reason", "I approve this document")
            .Text("location", "Location")
            .Text("contact", "Contact information")
            .Check("visible", "Show the signature on the page", true);
        if (!dialog.ShowFor(this))
            return;

        var choice = dialog.GetChoice("id");
        System.Security.Cryptography.X509Certificates.X509Certificate2 certificate;
        try
        {
            // With 2 ID files and 3 store certificates, choices 0–1 load a file, 2–4 pick
            // personal[choice - 2], and 5 uses the file path field.
            if (choice < fileIds.Count)
                certificate = DigitalSignatureService.LoadPfx(fileIds[choice], dialog.GetString("password"));
            else if (choice < fileIds.Count + personal.Count)
                certificate = personal[choice - fileIds.Count];
            else
            {
                var idFile = dialog.GetString("file");
                if (!File.Exists(idFile))
                    throw new InvalidOperationException("Choose the digital ID file to sign with.");
                certificate = DigitalSignatureService.LoadPfx(idFile, dialog.GetString("password"));
                // The path is remembered only after LoadPfx succeeded, and the case-insensitive
                // check keeps paths differing only in case from being added twice.
                if (!App.Settings.DigitalIds.Contains(idFile, StringComparer.OrdinalIgnoreCase))
                    App.Settings.DigitalIds.Add(idFile);
            }
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            // A CryptographicException from any of the branches above is reported as an unreadable
            // ID or wrong password.
            throw new InvalidOperationException("The digital ID couldn't be opened. Check the password.");
        }

        var request = new SigningRequest(certificate)
        {
            Reason = dialog.GetString("reason"),
            Location = dialog.GetString("location"),
            ContactInfo = dialog.GetString("contact"),
            PageIndex = pageIndex,
            VisibleRect = dialog.GetBool("visible") ? rect : null
        };

        var destination = new Microsoft.Win32.SaveFileDialog { Filter = PdfFilter, FileName = SuggestFileName(" (signed).pdf"), InitialDirectory = SuggestFolder() };
        if (!Prompts.Ask(destination, this))
            return;

        // Pending form edits are committed first so they are part of the bytes the signature
        // covers.
        session.CommitPendingFormChanges();
        // The snapshot is taken on the UI thread, before the background task starts.
        var input = session.Snapshot;
        var signed = await RunBusyAsync("Signing…", _ => Task.Run(() => DigitalSignatureService.Sign(input, request)), false);
        FileHelpers.WriteAllBytesSafely(destination.FileName, signed);
        // From here on the session works on the signed file, so later edits build on the signed
        // bytes.
        session.AdoptFile(destination.FileName, signed);
        App.Settings.AddRecent(destination.FileName);
        RefreshRecentFiles();
        ShowPanel("Signatures");
        ShowStatus($"Signed and saved as {Path.GetFileName(destination.FileName)}.");

    }

}
