namespace MelvaTo.Services;

// SHELL: to be written (calendar issue).
public sealed record CalendarEvent(DateTimeOffset Start, DateTimeOffset End);

public sealed record GoogleFetchResult(List<CalendarEvent> Events, bool Unauthorized);

public sealed class CalendarEventsFetcher
{
    public Task<GoogleFetchResult> FetchGoogleAsync(string accessToken, DateTimeOffset from, DateTimeOffset to) => throw new NotImplementedException();
    public Task<List<CalendarEvent>> FetchMicrosoftAsync(string accessToken, DateTimeOffset from, DateTimeOffset to) => throw new NotImplementedException();
}
