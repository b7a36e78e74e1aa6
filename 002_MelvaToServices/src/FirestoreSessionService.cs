namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public sealed class FirestoreSessionService
{
    public Task<ActiveSession?> GetActiveSessionAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task EndSessionAsync(string userId, string idToken, string sessionId) => throw new NotImplementedException();
    public Task StartExplicitSessionAsync(string userId, string idToken, string startedByDeviceId, DateTimeOffset now, int durationMinutes) => throw new NotImplementedException();
}
