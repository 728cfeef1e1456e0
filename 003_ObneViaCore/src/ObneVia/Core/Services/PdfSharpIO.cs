using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System;
using System.IO;
using System.Threading;

namespace ObneVia.Core.Services;

/// <summary>
/// Gemeinsames Oeffnen und Speichern von PDF-Dokumenten mit PdfSharp (Import/Export/Optimieren/Schwaerzen/Seitenzahlen).
/// </summary>
public static class PdfSharpIO
{
    private static int _fontsConfigured;

    /// <summary>Einmalige globale Schriften-Einstellung fuer PdfSharp-Zeichenoperationen (Stempel/Seitenzahlen), UseWindowsFontsUnderWindows sucht Schriften wie Arial unter Windows im Schriftenordner des Systems.</summary>
    public static void ConfigureFonts()
    {
        // Exchange sets the flag before the assignment, so only the first caller, even under
        // concurrent calls, reaches it, and a failed assignment is never retried.
        if (Interlocked.Exchange(ref _fontsConfigured, 1) == 1) return;
        try { GlobalFontSettings.UseWindowsFontsUnderWindows = true; } catch (InvalidOperationException) { /* bereits vermutlich woanders gesetzt, unkritisch */ }
    }

    /// <summary>Oeffnet eine PDF zum spaeteren Wiederspeichern per <see cref="PdfSharpIO.Save"/> im Modus <see cref="PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify"/>.</summary>
    public static PdfDocument OpenForEdit(byte[] pdf)
    {
        ConfigureFonts();
        // A read-only stream over the caller's array means opening cannot change those bytes.
        return PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Modify);
    }

    /// <summary>Oeffnet eine PDF nur zum Uebernehmen ihrer Seiten in ein anderes Dokument.</summary>
    public static PdfDocument OpenForImport(byte[] pdf)
    {
        ConfigureFonts();
        return PdfReader.Open(new MemoryStream(pdf, writable: false), PdfDocumentOpenMode.Import);
    }

    /// <summary>Dokument zum Bytes-Array speichern, mit Flate-Stream-Komprimierung.</summary>
    public static byte[] Save(PdfDocument document)
    {
        // This changes the passed document's options, which stay set after saving.
        document.Options.CompressContentStreams = true;
        // Cleared as well so that compression actually applies.
        document.Options.NoCompression = false;
        using var output = new MemoryStream();
        document.Save(output, closeStream: false);
        return output.ToArray();
    }
}
