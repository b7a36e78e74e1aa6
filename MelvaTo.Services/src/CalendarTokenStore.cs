using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// The calendar providers' refresh tokens, kept only on this device: the 60-second calendar poll
/// reads them, and a provider counts as connected here while its token is stored.
/// </summary>
public static class CalendarTokenStore
{
    public sealed class Tokens
    {
        public string? GoogleRefreshToken { get; set; }
        public string? MicrosoftRefreshToken { get; set; }
    }

    // The lock makes each save or clear one whole read, change and write of the file.
    private static readonly object Gate = new();

    private static string PathOnDisk =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo", "calendar-tokens.json");

    /// <summary>A missing or unreadable file reads as no provider connected.</summary>
    public static Tokens Load()
    {
        try
        {
            if (File.Exists(PathOnDisk))
                return JsonSerializer.Deserialize<Tokens>(File.ReadAllText(PathOnDisk)) ?? new Tokens();
        }
        catch { }
        return new Tokens();
    }

    public static void SaveGoogleRefreshToken(string refreshToken) => Update(t => t.GoogleRefreshToken = refreshToken);
    public static void SaveMicrosoftRefreshToken(string refreshToken) => Update(t => t.MicrosoftRefreshToken = refreshToken);
    public static bool IsGoogleConnected() => !string.IsNullOrEmpty(Load().GoogleRefreshToken);
    public static bool IsMicrosoftConnected() => !string.IsNullOrEmpty(Load().MicrosoftRefreshToken);
    public static void ClearGoogle() => Update(t => t.GoogleRefreshToken = null);
    public static void ClearMicrosoft() => Update(t => t.MicrosoftRefreshToken = null);

    private static void Update(Action<Tokens> change)
    {
        lock (Gate)
        {
            var tokens = Load();
            change(tokens);
            Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
            File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(tokens));
        }
    }
}
