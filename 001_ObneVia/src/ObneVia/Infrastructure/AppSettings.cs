using System.IO;
using System.Text.Json;

namespace ObneVia.Infrastructure;

/// <summary>The user's settings, kept as JSON in <see cref="Folder"/>.</summary>
public sealed class AppSettings
{
    /// <summary>How many recent files are remembered; the start page shows those that still exist.</summary>
    private const int MaxRecentFiles = 20;

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>Where settings, saved signatures and the log live: per user and per computer.</summary>
    public static string Folder { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObneVia");

    private static string FilePath => Path.Combine(Folder, "settings.json");

    /// <remarks>Newest first.</remarks>
    public List<string> RecentFiles { get; set; } = [];

    /// <summary>Where the Open and Save dialogs start.</summary>
    public string LastFolder { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>Written as the author of new comments and stamps.</summary>
    public string AuthorName { get; set; } = Environment.UserName;

    public bool HighlightFormFields { get; set; } = true;

    /// <summary>The language tag for text recognition; null uses the Windows display language.</summary>
    public string? OcrLanguage { get; set; }

    /// <summary>Digital ID files the user has signed with.</summary>
    public List<string> DigitalIds { get; set; } = [];

    public double WindowWidth { get; set; } = 1280;
    public double WindowHeight { get; set; } = 820;
    public bool WindowMaximized { get; set; }
    public double NavigationPanelWidth { get; set; } = 240;
    public bool ShowNavigationPanel { get; set; } = true;

    /// <summary>Reads the saved settings; defaults when there are none or the file cannot be read.</summary>
    public static AppSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Log.Error(ex);
        }
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Error(ex);
        }
    }

    /// <summary>Puts the file at the top of the recent list and remembers its folder.</summary>
    public void AddRecent(string path)
    {
        RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        RecentFiles.Insert(0, path);
        if (RecentFiles.Count > MaxRecentFiles)
        {
            RecentFiles.RemoveRange(MaxRecentFiles, RecentFiles.Count - MaxRecentFiles);
        }
        if (Path.GetDirectoryName(path) is { Length: > 0 } folder)
        {
            LastFolder = folder;
        }
    }
}
