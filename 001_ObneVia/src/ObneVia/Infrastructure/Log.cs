using System.IO;

namespace ObneVia.Infrastructure;

/// <summary>Writes what went wrong to a file in <see cref="AppSettings.Folder"/>, which the About box names.</summary>
public static class Log
{
    private static readonly object Gate = new();

    private static string FilePath => Path.Combine(AppSettings.Folder, "ObneVia.log");

    public static void Error(Exception exception)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(AppSettings.Folder);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {exception}{Environment.NewLine}{Environment.NewLine}");
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging must never be the reason something else fails.
        }
    }
}
