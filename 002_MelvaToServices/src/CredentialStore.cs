namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public static class CredentialStore
{
    public static void SaveRefreshToken(string refreshToken) => throw new NotImplementedException();
    public static string? TryLoadRefreshToken() => throw new NotImplementedException();
    public static void Clear() => throw new NotImplementedException();
}
