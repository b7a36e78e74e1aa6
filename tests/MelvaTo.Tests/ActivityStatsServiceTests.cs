/*
 * Tests ActivityStatsService on session documents written straight into TestEnvironment.Cloud
 * under users/{uid}/sessions. Each test signs up a fresh user, stores sessions shaped like the
 * app's through StoreSession, then asks for today's focus seconds or the current streak at a 'now'
 * the test passes in. Passing 'now' in keeps the results off the real clock, except that the first
 * test anchors it on today's local midnight.
 */
using System.Text.Json.Nodes;
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>Today's focus time and the streak through ActivityStatsService, on sessions stored in the stand-in.</summary>
public class ActivityStatsServiceTests
{
    private readonly ActivityStatsService _stats = new();

    private static async Task<AuthSession> NewUserAsync()
    {
        // Touches TestEnvironment.Cloud before the sign-up request is made; the value itself is
        // discarded.
        _ = TestEnvironment.Cloud;
        // The GUID in the address makes every sign-up unique, so no two tests share a user or its
        // sessions.
        return await new FirebaseAuthService().SignUpWithEmailPasswordAsync($"stats-{Guid.NewGuid():N}@example.com", "secret-pass");
    }

    /// <summary>A session document in the shape the app's sessions have (users/{uid}/sessions).</summary>
    private static void StoreSession(string uid, string state, DateTimeOffset startedAt, DateTimeOffset endedAt,
        string mode = "toggle", int focusMinutes = 0, int breakMinutes = 0, int cycles = 1)
    {
        static JsonObject Value(string type, string value) => new() { [type] = value };
        // Writes the time as a UTC timestamp to whole seconds, so any fractional seconds are
        // dropped.
        static JsonObject Time(DateTimeOffset t) => Value("timestampValue", t.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'"));
        TestEnvironment.Cloud.WriteDocument($"users/{uid}/sessions/{Guid.NewGuid():N}", new JsonObject
        {
            ["state"] = Value("stringValue", state),
            ["startedAt"] = Time(startedAt),
            ["endedAt"] = Time(endedAt),
            ["settings"] = new JsonObject
            {
                ["mapValue"] = new JsonObject
                {
                    ["fields"] = new JsonObject
                    {
                        ["mode"] = Value("stringValue", mode),
                        ["focusMinutes"] = Value("integerValue", focusMinutes.ToString()),
                        ["breakMinutes"] = Value("integerValue", breakMinutes.ToString()),
                        ["cycles"] = Value("integerValue", cycles.ToString())
                    }
                }
            }
        });
    }

    [Fact]
    public async Task TodayCountsEndedFocusStartedTodayPlusTheLiveSession()
    {
        var user = await NewUserAsync();
        var midnight = new DateTimeOffset(DateTime.Today);
        var now = midnight.AddHours(12);
        StoreSession(user.UserId, "ended", midnight.AddHours(9), midnight.AddHours(9).AddMinutes(10));
        // 25 focus + 5 break + 10 of the second focus before it was ended: 35 minutes of focus.
        StoreSession(user.UserId, "ended", midnight.AddHours(10), midnight.AddHours(10).AddMinutes(40), "fixed", 25, 5, 2);
        // Stored as active: it adds nothing, and only the live session passed to the call counts
        // as running.
        StoreSession(user.UserId, "active", midnight.AddHours(11), midnight.AddHours(11).AddMinutes(30));
        // Ended, but it started ten minutes before midnight, so it adds nothing even though twenty
        // of its minutes fall today.
        StoreSession(user.UserId, "ended", midnight.AddMinutes(-10), midnight.AddMinutes(20));
        var live = new ActiveSession("live", now.AddMinutes(-5), new SessionSettings("toggle", 0, 0, 1), "device-1");

        var seconds = await _stats.GetTodayFocusSecondsAsync(user.UserId, user.IdToken, live, now);

        // 10 + 35 from the ended sessions plus 5 from the live one: 50 minutes, 3000 seconds.
        Assert.Equal((10 + 35 + 5) * 60, seconds);
    }

    [Fact]
    public async Task StreakCountsConsecutiveDaysAndSkipsWeekendsOnlyWhenAsked()
    {
        var user = await NewUserAsync();
        var monday = new DateTimeOffset(new DateTime(2025, 6, 16, 9, 0, 0, DateTimeKind.Local));
        // Sessions on Monday, Friday, Thursday and Wednesday, each at 9:00 local; Thursday's lasts
        // only 30 seconds.
        foreach (var (daysBack, seconds) in new[] { (0, 600), (3, 600), (4, 30), (5, 600) })
            StoreSession(user.UserId, "ended", monday.AddDays(-daysBack), monday.AddDays(-daysBack).AddSeconds(seconds));
        var now = monday.AddHours(3);

        // Monday, then Friday over the weekend; Thursday's 30 seconds is under the minimum.
        Assert.Equal(2, await _stats.GetCurrentStreakDaysAsync(user.UserId, user.IdToken, 0, weekdaysOnly: true, now));
        // When every day counts, the Sunday before Monday has no session and ends the streak at 1.
        Assert.Equal(1, await _stats.GetCurrentStreakDaysAsync(user.UserId, user.IdToken, 0, weekdaysOnly: false, now));
    }
}
