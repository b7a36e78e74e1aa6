namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public sealed class FirestoreDeviceService
{
    public Task SetDeviceTypeAsync(string userId, string idToken, string deviceId, string deviceType) => throw new NotImplementedException();
    public Task SetLanguageAsync(string userId, string idToken, string deviceId, string? language) => throw new NotImplementedException();
    public Task<bool> GetIsBlockingPausedAsync(string userId, string idToken, string deviceId) => throw new NotImplementedException();
}
