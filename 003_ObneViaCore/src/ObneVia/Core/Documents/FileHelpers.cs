using System.IO;

namespace ObneVia.Core.Documents;

/// <summary>File writing shared by saving and exporting.</summary>
public static class FileHelpers
{
    /// <summary>
    /// Writes the bytes to a temporary file in the same folder and then moves it over the target,
    /// so a name clash or full disk error leaves the existing file unchanged.
    /// </summary>
    public static void WriteAllBytesSafely(string path, byte[] bytes)
    {
        var full = Path.GetFullPath(path);
        // The temporary file sits in the target's folder, so the move is a rename on the same
        // volume. The GUID keeps concurrent writes apart.
        var temp = Path.Combine(Path.GetDirectoryName(full)!, $".{Path.GetFileName(full)}.{Guid.NewGuid():N}.tmp");
        try
        {
            File.WriteAllBytes(temp, bytes);
            File.Move(temp, full, overwrite: true);
        }
        catch
        {
            // Deleting a temporary file that was never created does not throw, so the original
            // exception is the one rethrown.
            File.Delete(temp);
            throw;
        }
    }

    /// <summary>The path itself when nothing is there yet, otherwise the first free "name (2).ext", "name (3).ext"….</summary>
    public static string UniquePath(string path)
    {
        if (!File.Exists(path) && !Directory.Exists(path)) return path;
        var folder = Path.GetDirectoryName(path) ?? string.Empty;
        var name = Path.GetFileNameWithoutExtension(path);
        var extension = Path.GetExtension(path);
        // No upper bound: counting goes on until a free name turns up.
        for (var n = 2; ; n++)
        {
            var candidate = Path.Combine(folder, $"{name} ({n}){extension}");
            if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
        }
    }
}
