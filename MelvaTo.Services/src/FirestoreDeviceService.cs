namespace MelvaTo.Services;

/// <summary>
/// This computer's own document, users/{uid}/devices/{deviceId}: what the user calls it (type),
/// its UI language, and the pause flag the phone or web app sets to let this one device off
/// blocking while a session runs everywhere else.
/// </summary>
public sealed class FirestoreDeviceService
{
    public Task SetDeviceTypeAsync(string userId, string idToken, string deviceId, string deviceType) =>
        FirestoreRest.PatchAsync(DevicePath(userId, deviceId), idToken,
            new Dictionary<string, object?> { ["deviceType"] = new { stringValue = deviceType } });

    /// <summary>Null removes the field, so the other apps fall back to their default language.</summary>
    public Task SetLanguageAsync(string userId, string idToken, string deviceId, string? language) =>
        FirestoreRest.PatchAsync(DevicePath(userId, deviceId), idToken,
            new Dictionary<string, object?> { ["language"] = language == null ? null : new { stringValue = language } });

    /// <summary>A device nobody has written yet is not paused.</summary>
    public async Task<bool> GetIsBlockingPausedAsync(string userId, string idToken, string deviceId) =>
        FirestoreRest.GetBool(await FirestoreRest.GetFieldsAsync(DevicePath(userId, deviceId), idToken), "blockingPaused");

    private static string DevicePath(string userId, string deviceId) => $"users/{userId}/devices/{deviceId}";
}
