namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public sealed class UserSettingsService
{
    public Task<DateTimeOffset?> GetOrgDeletionScheduledAtAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task<bool> GetWeekdayOnlyStreaksAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task SetWeekdayOnlyStreaksAsync(string userId, string idToken, bool enabled) => throw new NotImplementedException();
    public Task<bool> GetUse12HourTimeAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task SetUse12HourTimeAsync(string userId, string idToken, bool enabled) => throw new NotImplementedException();
    public Task<int> GetCalendarBufferMinutesAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task SetCalendarBufferMinutesAsync(string userId, string idToken, int minutes) => throw new NotImplementedException();
    public Task<bool> GetOrgRequiresMfaAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task<HashSet<string>> GetConnectedCalendarProvidersAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task SetConnectedCalendarProvidersAsync(string userId, string idToken, IEnumerable<string> providers) => throw new NotImplementedException();
}
