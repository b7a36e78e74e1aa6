/*
 * Drives the calendar flow of SessionSyncLoop end to end. A test plays the browser through
 * ConsentAsync to get the code caught on the loopback port and exchanges it with a PKCE verifier.
 * It then adds events through the calendar HTTP APIs with the granted token, calls
 * ReconcileCalendarNowAsync and reads the resulting session back through FirestoreSessionService.
 * Calendar tokens sit in the machine-wide CalendarTokenStore, so SignedInAsync clears both
 * providers first.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>
/// Calendars: connecting through the authorize URL, the loopback redirect and the PKCE exchange,
/// and the poll that starts a session for a meeting, against the stand-in's OAuth and calendar APIs.
/// </summary>
public class CalendarTests
{
    /// <summary>
    /// Plays the browser: opens the authorize URL and follows the stand-in's redirect to the
    /// loopback server the app waits on, returning what the app caught there.
    /// </summary>
    internal static async Task<Dictionary<string, string>?> ConsentAsync(string authorizeUrl, string path)
    {
        // Listening on port 51234 starts before the page is fetched, so the redirect is already
        // awaited when it arrives; the wait gives up after 10000 ms.
        var caught = LoopbackOAuthServer.AwaitRedirectAsync(51234, path, 10000);
        using var browser = new HttpClient();
        var page = await browser.GetStringAsync(authorizeUrl);
        Assert.Contains("close this window", page);
        return await caught;
    }

    private static async Task<(AuthSession User, SessionSyncLoop Loop)> SignedInAsync()
    {
        _ = TestEnvironment.Cloud;
        // The calendar tokens are kept per machine, not per user.
        CalendarTokenStore.ClearGoogle();
        CalendarTokenStore.ClearMicrosoft();
        var user = await new FirebaseAuthService().SignUpWithEmailPasswordAsync($"cal-{Guid.NewGuid():N}@example.com", "secret-pass");
        // The device id given here comes back with a calendar: prefix as the session's
        // StartedByDeviceId.
        return (user, new SessionSyncLoop(new ServiceClient(), user.UserId, user.IdToken, "device-1", [], []));
    }

    /// <summary>Adds a meeting the way a calendar app would, with an access token of the grant.</summary>
    private static async Task AddEventAsync(string httpsUrl, string? accessToken, object body)
    {
        using var http = new HttpClient();
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        (await http.PostAsJsonAsync(FirebaseConfig.Url(httpsUrl), body)).EnsureSuccessStatusCode();
    }

    [Fact]
    public async Task GoogleMeetingInProgressStartsOneSessionUntilItEndsAndDisconnectForgetsIt()
    {
        var (user, loop) = await SignedInAsync();
        using var _ = loop;
        var pkce = Pkce.Generate();
        // g1 is the OAuth state value, which must come back unchanged in the redirect.
        var redirect = await ConsentAsync(loop.GoogleCalendarAuthorizeUrl("g1", pkce.Challenge), "/google-calendar");
        Assert.Equal("g1", redirect!["state"]);
        // This succeeds only with the verifier that matches the challenge sent in the authorize
        // URL.
        Assert.True(await loop.ExchangeGoogleCalendarCodeAsync(redirect["code"], pkce.Verifier));
        await loop.MarkCalendarProviderConnectedAsync("google");

        var now = DateTimeOffset.UtcNow;
        // The meeting began 10 minutes ago and ends in 20, so it is in progress now.
        await AddEventAsync("https://www.googleapis.com/calendar/v3/calendars/primary/events",
            await new CalendarAuthService().GetGoogleAccessTokenAsync(),
            new { summary = "Planning", start = new { dateTime = now.AddMinutes(-10) }, end = new { dateTime = now.AddMinutes(20) } });
        await loop.ReconcileCalendarNowAsync();
        // A second reconcile for the same meeting must not start another session; the Single check
        // below counts the user's session documents.
        await loop.ReconcileCalendarNowAsync();

        var sessions = new FirestoreSessionService();
        var session = await sessions.GetActiveSessionAsync(user.UserId, user.IdToken);
        Assert.Equal("calendar:device-1", session!.StartedByDeviceId);
        // The session runs to the meeting's end, 20 minutes from now.
        Assert.Equal(20, session.Settings.FocusMinutes);
        lock (TestEnvironment.Cloud.Gate)
            Assert.Single(TestEnvironment.Cloud.Documents.Keys, k => k.StartsWith($"users/{user.UserId}/sessions/"));

        var settings = new UserSettingsService();
        Assert.Contains("google", await settings.GetConnectedCalendarProvidersAsync(user.UserId, user.IdToken));
        // Disconnecting clears the stored Google token and removes google from the user's
        // connected providers.
        await loop.DisconnectGoogleCalendarAsync();
        Assert.False(CalendarTokenStore.IsGoogleConnected());
        Assert.Empty(await settings.GetConnectedCalendarProvidersAsync(user.UserId, user.IdToken));
    }

    [Fact]
    public async Task MicrosoftMeetingWithinTheBufferStartsASessionButAnAllDayEventDoesNot()
    {
        var (user, loop) = await SignedInAsync();
        using var _ = loop;
        // With a 5-minute buffer, a meeting counts once it is at most 5 minutes away.
        await loop.SetCalendarBufferMinutesAsync(5);
        var pkce = Pkce.Generate();
        var redirect = await ConsentAsync(loop.MicrosoftCalendarAuthorizeUrl("m1", pkce.Challenge), "/microsoft-calendar");
        Assert.True(await loop.ExchangeMicrosoftCalendarCodeAsync(redirect!["code"], pkce.Verifier));

        var auth = new CalendarAuthService();
        var now = DateTimeOffset.UtcNow;
        // This is UTC midnight today; the all-day event spans that day.
        var today = new DateTimeOffset(now.UtcDateTime.Date, TimeSpan.Zero);
        await AddEventAsync("https://graph.microsoft.com/v1.0/me/events", await auth.GetMicrosoftAccessTokenAsync(),
            new { subject = "Offsite", isAllDay = true, start = Graph(today), end = Graph(today.AddDays(1)) });
        // Starts in 8 minutes: its 5-minute buffer has not begun.
        await AddEventAsync("https://graph.microsoft.com/v1.0/me/events", await auth.GetMicrosoftAccessTokenAsync(),
            new { subject = "Review", start = Graph(now.AddMinutes(8)), end = Graph(now.AddMinutes(38)) });
        await loop.ReconcileCalendarNowAsync();
        var sessions = new FirestoreSessionService();
        // Neither the all-day event nor the meeting 8 minutes out starts anything.
        Assert.Null(await sessions.GetActiveSessionAsync(user.UserId, user.IdToken));

        // Starts in 3 minutes, inside the buffer, and runs into the review: one session to its end.
        await AddEventAsync("https://graph.microsoft.com/v1.0/me/events", await auth.GetMicrosoftAccessTokenAsync(),
            new { subject = "1:1", start = Graph(now.AddMinutes(3)), end = Graph(now.AddMinutes(33)) });
        await loop.ReconcileCalendarNowAsync();
        var session = await sessions.GetActiveSessionAsync(user.UserId, user.IdToken);
        // The 1:1 (+3 to +33) overlaps the review (+8 to +38), so they merge into one window
        // ending 38 minutes from now, and the focus length is those 38 minutes.
        Assert.Equal(38, session!.Settings.FocusMinutes);
        await loop.DisconnectMicrosoftCalendarAsync();
    }

    /// <summary>
    /// Graph's dateTime and timeZone pair, written in UTC without an offset suffix.
    /// </summary>
    private static object Graph(DateTimeOffset time) =>
        new { dateTime = time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss"), timeZone = "UTC" };

    [Fact]
    public async Task AWrongPkceVerifierIsRefused()
    {
        var (_, loop) = await SignedInAsync();
        using var _ = loop;
        var redirect = await ConsentAsync(loop.GoogleCalendarAuthorizeUrl("g2", Pkce.Generate().Challenge), "/google-calendar");

        // A verifier from a separate Generate call does not match the challenge, so the exchange
        // fails and no token is stored.
        Assert.False(await loop.ExchangeGoogleCalendarCodeAsync(redirect!["code"], Pkce.Generate().Verifier));
        Assert.False(CalendarTokenStore.IsGoogleConnected());
    }

    [Fact]
    public async Task ExpiredTokensAreUnauthorizedForGoogleAndAnErrorForMicrosoft()
    {
        _ = TestEnvironment.Cloud;
        var fetcher = new CalendarEventsFetcher();
        var now = DateTimeOffset.UtcNow;

        // A refused token shows as Unauthorized on the Google result but as an
        // InvalidOperationException from the Microsoft fetch.
        Assert.True((await fetcher.FetchGoogleAsync("stale", now, now.AddHours(1))).Unauthorized);
        await Assert.ThrowsAsync<InvalidOperationException>(() => fetcher.FetchMicrosoftAsync("stale", now, now.AddHours(1)));
    }

    [Fact]
    public void MergeJoinsOverlapsAndGapsUpToTheBufferWithoutMovingStarts()
    {
        var t = new DateTimeOffset(2030, 1, 7, 9, 0, 0, TimeSpan.Zero);
        CalendarEvent At(int from, int to) => new(t.AddMinutes(from), t.AddMinutes(to));

        // The input is unsorted; the windows come out in start order.
        var windows = CalendarWindowMerger.Merge(
            [At(120, 150), At(0, 60), At(10, 20), At(64, 90), At(96, 110)], TimeSpan.FromMinutes(5));

        // 9:00-10:00 holds 9:10-9:20 and is 4 minutes from 10:04; 10:36 is 6 minutes after 10:30.
        Assert.Equal(
            [new CalendarWindow(t, t.AddMinutes(90)), new CalendarWindow(t.AddMinutes(96), t.AddMinutes(110)), new CalendarWindow(t.AddMinutes(120), t.AddMinutes(150))],
            windows);
    }

    [Fact]
    public async Task TheLoopbackWaitEndsWithNullAndFreesThePort()
    {
        // Nothing arrives within 200 ms, so the wait returns null; the identical second call works
        // only if the first one released port 51234.
        Assert.Null(await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/google-calendar", 200));
        Assert.Null(await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/google-calendar", 200));
    }
}
