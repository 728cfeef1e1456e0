using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObneVia;

/// <summary>One entry in the Recent Files list.</summary>
public sealed record RecentItem(string Path)
{
    public string Name => System.IO.Path.GetFileName(Path);
    /// <summary>
    /// GetDirectoryName gives null for a root path, so show empty text.
    /// </summary>
    public string Folder => System.IO.Path.GetDirectoryName(Path) ?? string.Empty;
}
