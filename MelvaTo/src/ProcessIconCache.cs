using Microsoft.UI.Xaml.Media;

namespace MelvaTo;

/// <summary>
/// Icons of the blocked apps, by process name. A blocked app's icon is taken once, when it is
/// added, because the executable may later be gone or unreachable; the PNG is kept on disk beside
/// the other local files so the list shows it again after a restart. Used on the UI thread only.
/// </summary>
public static class ProcessIconCache
{
    private static readonly Dictionary<string, ImageSource> Icons = new(StringComparer.OrdinalIgnoreCase);

    private static string FolderOnDisk =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo", "icons");

    /// <summary>
    /// Loads from disk the icons of the given names that aren't in memory yet; a name with no
    /// stored icon, or one that can't be read, is left without.
    /// </summary>
    public static async Task ResolveAsync(IEnumerable<string> processNames)
    {
        foreach (var name in processNames.ToList())
        {
            var path = PathFor(name);
            if (Icons.ContainsKey(name) || !File.Exists(path)) continue;
            try
            {
                Icons[name] = await RunningAppsProvider.PngToImageAsync(await File.ReadAllBytesAsync(path));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// An app without an icon (both null) stores nothing.
    /// </summary>
    public static async Task SetAsync(string processName, ImageSource? icon, byte[]? pngBytes)
    {
        if (icon is null || pngBytes is null) return;
        Icons[processName] = icon;
        Directory.CreateDirectory(FolderOnDisk);
        await File.WriteAllBytesAsync(PathFor(processName), pngBytes);
    }

    internal static ImageSource? TryGet(string processName) => Icons.GetValueOrDefault(processName);

    private static string PathFor(string processName) => Path.Combine(FolderOnDisk, processName + ".png");
}
