using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// The account-wide settings kept as fields of the user document users/{uid}, so the phone, the
/// web app and every computer of the user show the same choices. A field nobody has written
/// reads as its default.
/// </summary>
public sealed class UserSettingsService
{
    /// <summary>The buffer the Settings page shows when the user never picked one.</summary>
    private const int DefaultCalendarBufferMinutes = 5;

    /// <summary>Set by the backend when the user's organisation is being deleted; null otherwise.</summary>
    public async Task<DateTimeOffset?> GetOrgDeletionScheduledAtAsync(string userId, string idToken) =>
        FirestoreRest.GetTimestamp(await UserFieldsAsync(userId, idToken), "orgDeletionScheduledAt");

    public async Task<bool> GetWeekdayOnlyStreaksAsync(string userId, string idToken) =>
        FirestoreRest.GetBool(await UserFieldsAsync(userId, idToken), "weekdayOnlyStreaks");

    public Task SetWeekdayOnlyStreaksAsync(string userId, string idToken, bool enabled) =>
        SetAsync(userId, idToken, "weekdayOnlyStreaks", new { booleanValue = enabled });

    public async Task<bool> GetUse12HourTimeAsync(string userId, string idToken) =>
        FirestoreRest.GetBool(await UserFieldsAsync(userId, idToken), "use12HourTime");

    public Task SetUse12HourTimeAsync(string userId, string idToken, bool enabled) =>
        SetAsync(userId, idToken, "use12HourTime", new { booleanValue = enabled });

    public async Task<int> GetCalendarBufferMinutesAsync(string userId, string idToken) =>
        FirestoreRest.GetInt(await UserFieldsAsync(userId, idToken), "calendarBufferMinutes") ?? DefaultCalendarBufferMinutes;

    public Task SetCalendarBufferMinutesAsync(string userId, string idToken, int minutes) =>
        SetAsync(userId, idToken, "calendarBufferMinutes", new { integerValue = minutes.ToString() });

    /// <summary>Set by the organisation's admin; the app then requires two-factor before it lets the user in.</summary>
    public async Task<bool> GetOrgRequiresMfaAsync(string userId, string idToken) =>
        FirestoreRest.GetBool(await UserFieldsAsync(userId, idToken), "orgRequiresMfa");

    /// <summary>Provider names ("google", "microsoft") connected on any of the user's devices.</summary>
    public async Task<HashSet<string>> GetConnectedCalendarProvidersAsync(string userId, string idToken)
    {
        var fields = await UserFieldsAsync(userId, idToken);
        var providers = new HashSet<string>();
        // An empty array comes back as {"arrayValue": {}} with no values.
        if (fields.TryGetProperty("calendarProviders", out var field)
            && field.TryGetProperty("arrayValue", out var array)
            && array.TryGetProperty("values", out var values))
        {
            foreach (var value in values.EnumerateArray())
                if (value.TryGetProperty("stringValue", out var name) && name.GetString() is { } s)
                    providers.Add(s);
        }
        return providers;
    }

    public Task SetConnectedCalendarProvidersAsync(string userId, string idToken, IEnumerable<string> providers) =>
        SetAsync(userId, idToken, "calendarProviders",
            new { arrayValue = new { values = providers.Select(p => new { stringValue = p }).ToArray() } });

    private static Task<JsonElement> UserFieldsAsync(string userId, string idToken) =>
        FirestoreRest.GetFieldsAsync($"users/{userId}", idToken);

    private static Task SetAsync(string userId, string idToken, string field, object value) =>
        FirestoreRest.PatchAsync($"users/{userId}", idToken, new Dictionary<string, object?> { [field] = value });
}
