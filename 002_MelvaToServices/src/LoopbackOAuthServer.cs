namespace MelvaTo.Services;

// SHELL: to be written (calendar issue).
public static class LoopbackOAuthServer
{
    public static Task<Dictionary<string, string>?> AwaitRedirectAsync(int port, string path, int timeoutMs) => throw new NotImplementedException();
}
