using System.IO;
using System.Windows.Media.Imaging;
using ObneVia.Core.Services;

namespace ObneVia.Infrastructure;

/// <summary>A signature remembered for next time.</summary>
/// <param name="Path">The saved image file.</param>
/// <param name="Image">The picture, decoded.</param>
public sealed record SavedSignature(string Path, BitmapSource Image);

/// <summary>Keeps the signatures the user has drawn, so nobody has to draw the same one twice.</summary>
public static class SignatureStore
{
    public static string Folder => Path.Combine(AppSettings.Folder, "Signatures");

    /// <remarks>Newest first.</remarks>
    public static IReadOnlyList<SavedSignature> All()
    {
        if (!Directory.Exists(Folder))
        {
            return [];
        }
        var result = new List<SavedSignature>();
        foreach (var file in new DirectoryInfo(Folder).GetFiles("*.png").OrderByDescending(f => f.LastWriteTimeUtc))
        {
            try
            {
                result.Add(new SavedSignature(file.FullName, Imaging.Decode(File.ReadAllBytes(file.FullName))));
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or FileFormatException)
            {
                Log.Error(ex);
            }
        }
        return result;
    }

    /// <returns>Where the image was saved.</returns>
    public static string Save(BitmapSource image)
    {
        Directory.CreateDirectory(Folder);
        var path = Path.Combine(Folder, $"signature-{DateTime.Now:yyyyMMdd-HHmmss-fff}.png");
        File.WriteAllBytes(path, Imaging.Encode(image, ImageExportFormat.Png, 90));
        return path;
    }

    public static void Delete(string path)
    {
        if (File.Exists(path) && path.StartsWith(Folder, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
        }
    }
}
