using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// Keeps the Firebase refresh token on this device, so the app signs in at start without asking
/// for the password again and SessionSyncLoop can renew its id token; sign-out clears it.
/// </summary>
public static class CredentialStore
{
    private sealed class StoredCredentials
    {
        public string? RefreshToken { get; set; }
    }

    private static string PathOnDisk =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo", "credentials.json");

    /// <summary>
    /// Overwrites the stored token: Firebase may rotate it on every refresh, and after a password
    /// change only the newest one works.
    /// </summary>
    public static void SaveRefreshToken(string refreshToken)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
        File.WriteAllText(PathOnDisk, JsonSerializer.Serialize(new StoredCredentials { RefreshToken = refreshToken }));
    }

    /// <summary>
    /// Null when nothing usable is stored (no file, unreadable JSON, empty token), which callers
    /// treat as signed out.
    /// </summary>
    public static string? TryLoadRefreshToken()
    {
        try
        {
            if (File.Exists(PathOnDisk))
            {
                var token = JsonSerializer.Deserialize<StoredCredentials>(File.ReadAllText(PathOnDisk))?.RefreshToken;
                return string.IsNullOrEmpty(token) ? null : token;
            }
        }
        catch { }
        return null;
    }

    /// <summary>Sign-out: without the file the next start shows the sign-in screen.</summary>
    public static void Clear() => File.Delete(PathOnDisk);
}
