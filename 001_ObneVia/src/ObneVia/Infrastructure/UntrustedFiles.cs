using System.IO;
using System.Text;

namespace ObneVia.Infrastructure;

/// <summary>Getting a file outside the user's documents into the app, without losing what it was at the door.</summary>
public static class UntrustedFiles
{
    /// <summary>Only these are opened.</summary>
    private static readonly HashSet<string> Openable = new(StringComparer.OrdinalIgnoreCase)
    {
        ".pdf", ".txt", ".csv", ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".tif", ".tiff", ".webp",
        ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp"
    };

    public static string TempFolder => Path.Combine(Path.GetTempPath(), "ObneVia");

    public static bool CanOpen(string fileName) => Openable.Contains(Path.GetExtension(fileName));

    /// <summary>Removes the characters that can make a name lie about what it is before anyone sees it.</summary>
    /// <remarks>Control characters, and the bidirectional marks and overrides that reverse the rest of the name.</remarks>
    public static string DisplayName(string fileName)
    {
        var clean = new StringBuilder(fileName.Length);
        foreach (var c in fileName)
        {
            if (char.IsControl(c) || c is '\u202E' or '\u202D' or '\u202B' or '\u202A' or '\u202C'
                or '\u200E' or '\u200F' or '\u2066' or '\u2067' or '\u2068' or '\u2069')
            {
                continue;
            }
            clean.Append(c);
        }
        return clean.ToString();
    }

    /// <returns>The path to open, with the Mark of the Web on it so Office shows its protected view.</returns>
    public static string WriteForOpening(string fileName, byte[] data)
    {
        var folder = Directory.CreateDirectory(Path.Combine(TempFolder, Guid.NewGuid().ToString("N"))).FullName;
        var path = Path.Combine(folder, Path.GetFileName(DisplayName(fileName)));
        File.WriteAllBytes(path, data);
        MarkAsDownloaded(path);
        return path;
    }

    public static void MarkAsDownloaded(string path)
    {
        // The zone identifier stream is what Windows and Office read as "this came from the internet".
        try
        {
            File.WriteAllText(path + ":Zone.Identifier", "[ZoneTransfer]\r\nZoneId=3\r\n");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A filesystem that cannot carry the mark still opens the file.
        }
    }

    public static bool IsMarkedAsDownloaded(string path)
    {
        try
        {
            return File.ReadAllText(path + ":Zone.Identifier").Contains("ZoneId=3", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>Deletes the copies left in the temp folder; those still in use are skipped.</summary>
    public static void CleanUp()
    {
        try
        {
            if (!Directory.Exists(TempFolder))
            {
                return;
            }
            foreach (var folder in Directory.EnumerateDirectories(TempFolder))
            {
                try { Directory.Delete(folder, recursive: true); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* still open elsewhere */ }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }
}
