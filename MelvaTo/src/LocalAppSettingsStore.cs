/*
 * Persists AppSettingsData as JSON in appsettings.json under the user's local application data
 * folder. Load falls back to a default instance when the file is missing, unreadable or invalid,
 * or when it deserializes to null. Save creates the folder and overwrites the whole file, letting
 * I/O errors propagate.
 */
using System.IO;
using System.Text.Json;

namespace MelvaTo;

/// <summary>Local-only app settings stored on the device.</summary>
public sealed class AppSettingsData
{
    public string? LastSignedInEmail { get; set; }
    /// <summary>
    /// Defaults apply both to a new instance and to any property absent from the JSON.
    /// </summary>
    public bool ShowCountdownInTray { get; set; } = true;
    public bool StartOnLogin { get; set; } = true;
    public string DeviceType { get; set; } = "personal";
    /// <summary>This computer's id on the account (users/{uid}/devices/{id}), made at first sign-in.</summary>
    public string? DeviceId { get; set; }
    /// <summary>Preferred language for local-only app UI strings.</summary>
    public string Language { get; set; } = "en";
}

public static class LocalAppSettingsStore
{
    /// <summary>
    /// Recomputed on every access, so Save evaluates it twice.
    /// </summary>
    private static string PathOnDisk =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "MelvaTo", "appsettings.json");

    public static AppSettingsData Load()
    {
        try
        {
            var p = PathOnDisk;
            if (File.Exists(p))
                return JsonSerializer.Deserialize<AppSettingsData>(File.ReadAllText(p)) ?? new AppSettingsData();
        }
        catch { }
        return new AppSettingsData();
    }

    public static void Save(AppSettingsData data)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
        File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(data));
    }
}
