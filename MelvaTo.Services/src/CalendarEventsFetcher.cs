using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>A timed calendar event: the span a meeting occupies.</summary>
public sealed record CalendarEvent(DateTimeOffset Start, DateTimeOffset End);

/// <summary>
/// Google's events, with Unauthorized set on a 401 so the caller can fetch a fresh access token
/// and try once more instead of treating an expired token as an empty calendar.
/// </summary>
public sealed record GoogleFetchResult(List<CalendarEvent> Events, bool Unauthorized);

/// <summary>
/// Reads the meetings in a time window from the connected calendars, for the calendar poll.
/// All-day events are left out: they mark days (holidays, leave), not meetings to keep quiet in.
/// Failures other than Google's 401 throw InvalidOperationException with the server's reply.
/// </summary>
public sealed class CalendarEventsFetcher
{
    private static readonly HttpClient Http = new();

    /// <summary>
    /// The primary calendar's events overlapping [from, to), recurring ones expanded into their
    /// single occurrences (singleEvents) so a weekly meeting shows up as today's instance.
    /// </summary>
    public async Task<GoogleFetchResult> FetchGoogleAsync(string accessToken, DateTimeOffset from, DateTimeOffset to)
    {
        var url = FirebaseConfig.Url("https://www.googleapis.com/calendar/v3/calendars/primary/events"
            + "?singleEvents=true&orderBy=startTime"
            + "&timeMin=" + Uri.EscapeDataString(Rfc3339(from))
            + "&timeMax=" + Uri.EscapeDataString(Rfc3339(to)));
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);

        using var response = await Http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
            return new GoogleFetchResult(new List<CalendarEvent>(), true);
        var json = await ReadSuccessAsync(response, "Google Calendar");

        var events = new List<CalendarEvent>();
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.TryGetProperty("items", out var items))
        {
            foreach (var item in items.EnumerateArray())
            {
                // All-day events carry start.date instead of start.dateTime.
                if (TryGetString(item, "start", "dateTime", out var start) &&
                    TryGetString(item, "end", "dateTime", out var end))
                {
                    events.Add(new CalendarEvent(DateTimeOffset.Parse(start, CultureInfo.InvariantCulture),
                                                 DateTimeOffset.Parse(end, CultureInfo.InvariantCulture)));
                }
            }
        }
        return new GoogleFetchResult(events, false);
    }

    /// <summary>
    /// The signed-in user's calendarView for [from, to), which Graph returns with recurrences
    /// already expanded. Times are asked for in UTC, since Graph's dateTime carries no offset, and
    /// $top lifts Graph's page of 10 well above the meetings a 4.5-hour window can hold.
    /// </summary>
    public async Task<List<CalendarEvent>> FetchMicrosoftAsync(string accessToken, DateTimeOffset from, DateTimeOffset to)
    {
        var url = FirebaseConfig.Url("https://graph.microsoft.com/v1.0/me/calendarView"
            + "?startDateTime=" + Uri.EscapeDataString(Rfc3339(from))
            + "&endDateTime=" + Uri.EscapeDataString(Rfc3339(to))
            + "&$select=start,end,isAllDay&$top=100");
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        request.Headers.Add("Prefer", "outlook.timezone=\"UTC\"");

        using var response = await Http.SendAsync(request);
        var json = await ReadSuccessAsync(response, "Microsoft Graph");
        var events = new List<CalendarEvent>();
        using var doc = JsonDocument.Parse(json);
        foreach (var item in doc.RootElement.GetProperty("value").EnumerateArray())
        {
            // Graph gives all-day events midnight-to-midnight times, so isAllDay is what marks them.
            var allDay = item.TryGetProperty("isAllDay", out var a) && a.ValueKind == JsonValueKind.True;
            if (!allDay &&
                TryGetString(item, "start", "dateTime", out var start) &&
                TryGetString(item, "end", "dateTime", out var end))
            {
                events.Add(new CalendarEvent(ParseUtc(start), ParseUtc(end)));
            }
        }
        return events;
    }

    private static string Rfc3339(DateTimeOffset time) =>
        time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    private static DateTimeOffset ParseUtc(string dateTime) =>
        DateTimeOffset.Parse(dateTime, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

    private static bool TryGetString(JsonElement item, string outer, string inner, out string value)
    {
        value = "";
        if (!item.TryGetProperty(outer, out var o) || o.ValueKind != JsonValueKind.Object ||
            !o.TryGetProperty(inner, out var i) || i.ValueKind != JsonValueKind.String)
            return false;
        value = i.GetString()!;
        return true;
    }

    private static async Task<string> ReadSuccessAsync(HttpResponseMessage response, string api)
    {
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"{api} events failed ({(int)response.StatusCode}): {json}");
        return json;
    }
}
