using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using MelvaTo.Session;

namespace MelvaTo.Services;

/// Computes the user's today's-focus total and current-streak count from
/// Firestore. Queries the users/{uid}/sessions collection directly and does
/// client-side aggregation.
public sealed class ActivityStatsService
{
    private static readonly HttpClient Http = new();

    private sealed record EndedSession(DateTimeOffset StartedAt, DateTimeOffset EndedAt, SessionSettings Settings);

    // Minimum focus time for a day to count toward a streak — without a minimum,
    // finishing a session of *any* length (even stopping it after a few seconds)
    // would count.
    private const int MinSecondsToCount = 60;

    /// Total focus seconds for today (local-calendar day): a finished session's
    /// actual elapsed focus time, plus the in-progress live session's elapsed so
    /// the number keeps counting up without waiting for the session to end.
    public async Task<int> GetTodayFocusSecondsAsync(
        string userId, string idToken, ActiveSession? liveSession, DateTimeOffset now)
    {
        // Midnight of now's own date and offset, e.g. 2:30 PM at +02:00 gives 00:00 at +02:00.
        DateTimeOffset todayStart = new(now.Date, now.Offset);
        List<EndedSession> sessions = await FetchEndedSessionsAsync(userId, idToken, todayStart);
        int seconds = 0;
        foreach (EndedSession session in sessions)
        {
            // The query already filters on startedAt, so this check only repeats that cutoff; a
            // session that began before midnight adds nothing here, even if it ended today.
            if (session.StartedAt < todayStart) continue;
            seconds += (int)FocusSecondsFor(session).TotalSeconds;
        }

        if (liveSession is not null)
        {
            TimeSpan elapsed = liveSession.Settings.Mode == "toggle"
                ? now - liveSession.StartedAt
                : PomodoroSchedule.GetFocusSecondsElapsed(
                    liveSession.StartedAt,
                    TimeSpan.FromMinutes(liveSession.Settings.FocusMinutes),
                    TimeSpan.FromMinutes(liveSession.Settings.BreakMinutes),
                    liveSession.Settings.Cycles,
                    now);
            // A clock skew that puts now before StartedAt would make elapsed negative; clamping to
            // zero keeps it from lowering the total.
            seconds += (int)Math.Max(0, elapsed.TotalSeconds);
        }

        return seconds;
    }

    /// Consecutive days (ending today, or ending at the last eligible day if
    /// today doesn't count yet) with at least MinSecondsToCount of focus —
    /// the in-progress live session counts toward *today* only, so the streak
    /// feels live instead of only updating once a session fully ends.
    public async Task<int> GetCurrentStreakDaysAsync(
        string userId, string idToken, int liveSecondsToday, bool weekdaysOnly, DateTimeOffset now)
    {
        // 90 days very comfortably covers any realistic current streak; a streak
        // longer than this would just stop counting at the lookback cutoff.
        DateTimeOffset lookbackStart = now.AddDays(-90);
        List<EndedSession> sessions = await FetchEndedSessionsAsync(userId, idToken, lookbackStart);

        Dictionary<DateOnly, int> dailyTotals = new();
        foreach (EndedSession session in sessions)
        {
            // Days are keyed by the local calendar date of the session start, so a session that
            // runs past midnight counts wholly toward the day it began.
            DateOnly day = DateOnly.FromDateTime(session.StartedAt.ToLocalTime().Date);
            dailyTotals[day] = dailyTotals.GetValueOrDefault(day) + (int)FocusSecondsFor(session).TotalSeconds;
        }

        DateOnly today = DateOnly.FromDateTime(now.Date);
        // The live seconds are added only to today's bucket; with no ended sessions today, the
        // entry holds just liveSecondsToday.
        dailyTotals[today] = dailyTotals.GetValueOrDefault(today) + liveSecondsToday;

        return ComputeStreakFromDailyTotals(dailyTotals, today, weekdaysOnly);
    }

    // Walks backward from today (or, if today has too little focus yet, from the most
    // recent prior day that counts) one day at a time, stopping at the first gap.
    internal static int ComputeStreakFromDailyTotals(
        IReadOnlyDictionary<DateOnly, int> dailyTotals, DateOnly today, bool weekdaysOnly)
    {
        static bool IsWeekend(DateOnly d) => d.DayOfWeek is DayOfWeek.Saturday or DayOfWeek.Sunday;

        DateOnly? PreviousEligibleDay(DateOnly date)
        {
            DateOnly yesterday = date.AddDays(-1);
            while (weekdaysOnly && IsWeekend(yesterday)) yesterday = yesterday.AddDays(-1);
            return yesterday;
        }

        DateOnly cursor;
        // Today starts the walk only when it is eligible and already has MinSecondsToCount;
        // otherwise the walk starts one eligible day back, so a streak is not lost just because
        // today's focus has not reached the minimum yet.
        if ((!weekdaysOnly || !IsWeekend(today)) && dailyTotals.GetValueOrDefault(today) >= MinSecondsToCount)
            cursor = today;
        else if (PreviousEligibleDay(today) is DateOnly prev)
            cursor = prev;
        else
            return 0;

        int streak = 0;
        // Any eligible day under the minimum, or missing from the map, ends the walk. Example:
        // totals Mon 120, Tue 30, Wed 200 with today Wed gives a streak of 1.
        while (dailyTotals.GetValueOrDefault(cursor) >= MinSecondsToCount)
        {
            streak++;
            if (PreviousEligibleDay(cursor) is not DateOnly next) break;
            cursor = next;
        }
        return streak;
    }

    private static TimeSpan FocusSecondsFor(EndedSession session)
    {
        // A toggle session counts its whole wall-clock span, clamped to zero if EndedAt precedes
        // StartedAt; other modes count only the focus part of their schedule up to EndedAt.
        return session.Settings.Mode == "toggle"
            ? TimeSpan.FromTicks(Math.Max((session.EndedAt - session.StartedAt).Ticks, 0))
            : PomodoroSchedule.GetFocusSecondsElapsed(
                session.StartedAt,
                TimeSpan.FromMinutes(session.Settings.FocusMinutes),
                TimeSpan.FromMinutes(session.Settings.BreakMinutes),
                session.Settings.Cycles,
                session.EndedAt);
    }

    private static async Task<List<EndedSession>> FetchEndedSessionsAsync(string userId, string idToken, DateTimeOffset startingFrom)
    {
        FirebaseConfig config = FirebaseConfig.Load();
        string endpoint = FirebaseConfig.Url($"https://firestore.googleapis.com/v1/projects/{config.ProjectId}/databases/(default)/documents/users/{userId}:runQuery");

        var queryBody = new
        {
            structuredQuery = new
            {
                from = new object[] { new { collectionId = "sessions" } },
                where = new
                {
                    compositeFilter = new
                    {
                        op = "AND",
                        filters = new object[]
                        {
                            new
                            {
                                fieldFilter = new
                                {
                                    field = new { fieldPath = "state" },
                                    op = "EQUAL",
                                    value = new { stringValue = "ended" }
                                }
                            },
                            new
                            {
                                fieldFilter = new
                                {
                                    field = new { fieldPath = "startedAt" },
                                    op = "GREATER_THAN_OR_EQUAL",
                                    value = new { timestampValue = startingFrom.UtcDateTime.ToString("o") }
                                }
                            }
                        }
                    }
                },
                orderBy = new object[]
                {
                    new
                    {
                        field = new { fieldPath = "startedAt" },
                        direction = "DESCENDING"
                    }
                }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post, endpoint)
        {
            Content = new StringContent(JsonSerializer.Serialize(queryBody), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        HttpResponseMessage response = await Http.SendAsync(request);
        string raw = await response.Content.ReadAsStringAsync();
        // Any non-success status throws with the raw body, so callers get an exception rather than
        // a zero total.
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Firestore activity query failed ({(int)response.StatusCode}): {raw}");

        var results = new List<EndedSession>();
        var rows = JsonSerializer.Deserialize<JsonElement>(raw);
        // runQuery returns an array of rows, and rows without a document are skipped.
        foreach (var item in rows.EnumerateArray())
        {
            if (!item.TryGetProperty("document", out var document)) continue;
            if (!document.TryGetProperty("fields", out var fields)) continue;
            if (!fields.TryGetProperty("startedAt", out var startedAtField)) continue;
            if (!fields.TryGetProperty("endedAt", out var endedAtField)) continue;
            if (!fields.TryGetProperty("settings", out var settingsField)) continue;

            try
            {
                DateTimeOffset startedAt = DateTimeOffset.Parse(startedAtField.GetProperty("timestampValue").GetString()!);
                var endedAt = DateTimeOffset.Parse(endedAtField.GetProperty("timestampValue").GetString()!);
                var settingsMap = settingsField.GetProperty("mapValue").GetProperty("fields");

                results.Add(new EndedSession(
                    startedAt,
                    endedAt,
                    new SessionSettings(
                        settingsMap.GetProperty("mode").GetProperty("stringValue").GetString() ?? "fixed",
                        int.Parse(settingsMap.GetProperty("focusMinutes").GetProperty("integerValue").GetString() ?? "0"),
                        int.Parse(settingsMap.GetProperty("breakMinutes").GetProperty("integerValue").GetString() ?? "0"),
                        int.Parse(settingsMap.GetProperty("cycles").GetProperty("integerValue").GetString() ?? "1"))));
            }
            catch (Exception ex) when (ex is KeyNotFoundException or FormatException or InvalidOperationException)
            {
                // Malformed session documents are skipped.
            }
        }

        return results;
    }
}
