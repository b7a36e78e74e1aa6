namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public static class CalendarTokenStore
{
    public sealed class Tokens
    {
        public string? GoogleRefreshToken { get; set; }
        public string? MicrosoftRefreshToken { get; set; }
    }

    public static Tokens Load() => throw new NotImplementedException();
    public static void SaveGoogleRefreshToken(string refreshToken) => throw new NotImplementedException();
    public static void SaveMicrosoftRefreshToken(string refreshToken) => throw new NotImplementedException();
    public static bool IsGoogleConnected() => throw new NotImplementedException();
    public static bool IsMicrosoftConnected() => throw new NotImplementedException();
    public static void ClearGoogle() => throw new NotImplementedException();
    public static void ClearMicrosoft() => throw new NotImplementedException();
}
