/*
 * Drives SessionSyncLoop end to end. Each test signs up a fresh user, writes session or device
 * documents into TestEnvironment.Cloud, and starts a loop with a ten-minute argument. It then
 * polls what the loop changes outside itself: the temporary hosts file, the in-process blocking
 * service, the loop's events and properties, and the session's state field. Writes made after
 * Start reach the loop only through its listener, so tests repeat them with NudgeUntilAsync.
 */
using System.Diagnostics;
using System.Text.Json.Nodes;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Services;
using MelvaTo.Session;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>
/// SessionSyncLoop as the app runs it: session documents written to the stand-in as another
/// device would, followed by the loop into the in-process blocking service.
/// </summary>
public class SessionSyncLoopTests : IDisposable
{
    /// <summary>
    /// A fresh id for each test instance, so the loop reports itself as this device and the device
    /// document path is this test's own. A session whose startedByDeviceId is this id, or
    /// "calendar:" plus it, counts as started here.
    /// </summary>
    private readonly string _deviceId = "pc-" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Unique per test, so hosts-file checks can only match this test's entry and never one left by
    /// an earlier test in the shared file.
    /// </summary>
    private readonly string _site = $"distract-{Guid.NewGuid():N}.example";

    /// <summary>
    /// A stopped loop leaves the service as it was (as the app does at exit), so each test hands
    /// the shared service back idle.
    /// </summary>
    public void Dispose() => new ServiceClient().SendAsync(new ServiceCommand("StopBlocking")).GetAwaiter().GetResult();

    /// <summary>
    /// Touching Cloud and Blocking starts both lazily before the first request, so sign-up and the
    /// loop's pipe calls have something to reach. The refresh token goes into CredentialStore,
    /// which under these tests writes below the temporary XDG_DATA_HOME folder.
    /// </summary>
    private static async Task<AuthSession> SignUpAsync()
    {
        _ = TestEnvironment.Cloud;
        _ = TestEnvironment.Blocking;
        var session = await new FirebaseAuthService().SignUpWithEmailPasswordAsync($"sync-{Guid.NewGuid():N}@example.com", "secret-pass");
        CredentialStore.SaveRefreshToken(session.RefreshToken);
        return session;
    }

    /// <summary>
    /// Every loop here blocks just this test's site plus whatever process names the test passes,
    /// and uses the sign-up's ID token as is.
    /// </summary>
    private SessionSyncLoop NewLoop(AuthSession user, params string[] processNames) =>
        new(new ServiceClient(), user.UserId, user.IdToken, _deviceId, [_site], processNames);

    /// <summary>
    /// Wraps a value in the typed shape Firestore's REST API uses, e.g. Value("stringValue",
    /// "active") gives {"stringValue": "active"}.
    /// </summary>
    private static JsonObject Value(string type, string value) => new() { [type] = value };

    /// <summary>Writes a session document in the shape every app of the user writes.</summary>
    private static string WriteSession(AuthSession user, string id, string state, string mode, DateTimeOffset startedAt,
        int focusMinutes, string startedBy, DateTimeOffset? endedAt = null)
    {
        // Writing again with the same id targets the same document, which is how tests move "s1"
        // from active to ended.
        var path = $"users/{user.UserId}/sessions/{id}";
        // Integers go as decimal strings and timestamps as round-trip "o" strings in UTC, matching
        // that REST encoding. No break and one cycle make the schedule a single focus period.
        var fields = new JsonObject
        {
            ["state"] = Value("stringValue", state),
            ["startedAt"] = Value("timestampValue", startedAt.UtcDateTime.ToString("o")),
            ["startedByDeviceId"] = Value("stringValue", startedBy),
            ["settings"] = new JsonObject
            {
                ["mapValue"] = new JsonObject
                {
                    ["fields"] = new JsonObject
                    {
                        ["mode"] = Value("stringValue", mode),
                        ["focusMinutes"] = Value("integerValue", focusMinutes.ToString()),
                        ["breakMinutes"] = Value("integerValue", "0"),
                        ["cycles"] = Value("integerValue", "1")
                    }
                }
            }
        };
        // Only the streak test passes endedAt; every other document leaves the field out.
        if (endedAt != null)
            fields["endedAt"] = Value("timestampValue", endedAt.Value.UtcDateTime.ToString("o"));
        TestEnvironment.Cloud.WriteDocument(path, fields);
        return path;
    }

    /// <summary>
    /// Reads under Cloud.Gate because the cloud's request handlers change Documents on other
    /// threads. Gives null when the document has no state field.
    /// </summary>
    private static string? State(string path)
    {
        lock (TestEnvironment.Cloud.Gate)
            return TestEnvironment.Cloud.Documents[path].Fields["state"]?["stringValue"]?.GetValue<string>();
    }

    /// <summary>
    /// A missing file reads as empty, so Contains checks fail and get retried instead of throwing.
    /// </summary>
    private string HostsText() => File.Exists(TestEnvironment.HostsFile) ? File.ReadAllText(TestEnvironment.HostsFile) : "";

    /// <summary>
    /// Checks first, so a condition that already holds returns at once. Otherwise it re-checks
    /// every 100 ms and returns false once the deadline passes, letting Assert.True fail instead of
    /// the test hanging.
    /// </summary>
    private static async Task<bool> WaitUntilAsync(Func<bool> condition, double seconds = 8)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline) return false;
            await Task.Delay(100);
        }
        return true;
    }

    /// <summary>
    /// Writes a session document again and again until the condition holds: each write reaches the
    /// loop through its listener (then a 2 s debounce), which attaches in the background after Start.
    /// </summary>
    private static async Task<bool> NudgeUntilAsync(Action write, Func<bool> condition)
    {
        // At most four writes, each followed by up to 4 s of waiting, so about 16 s in all. A
        // write made before the listener attaches is missed, and a later one gets through.
        for (var attempt = 0; attempt < 4; attempt++)
        {
            write();
            if (await WaitUntilAsync(condition, 4)) return true;
        }
        return false;
    }

    [Fact]
    public async Task ToggleSessionFromAnotherDeviceBlocksUntilItIsEnded()
    {
        var user = await SignUpAsync();
        // A copy of sleep under a name of its own, so the service ends this process and no other.
        var app = "mvt" + Guid.NewGuid().ToString("N")[..8];
        var appPath = Path.Combine(Path.GetTempPath(), app);
        // Depends on /bin/sleep being present on the machine running the tests.
        File.Copy("/bin/sleep", appPath);
        // Sleeps 60 s, far longer than the test, so an exit within the 5 s checked below can only
        // come from the service ending it.
        using var process = Process.Start(appPath, "60");
        // Written before the loop exists, so the loop's first look after Start finds it without
        // the listener.
        WriteSession(user, "s1", "active", "toggle", DateTimeOffset.UtcNow, 0, "phone");
        using var loop = NewLoop(user, app);
        var blocked = new List<(string, string)>();
        // The loop raises events on its own threads, so the list is locked both here and where it
        // is read.
        loop.SomethingBlocked += (kind, label) => { lock (blocked) blocked.Add((kind, label)); };
        try
        {
            loop.Start(TimeSpan.FromMinutes(10));

            // Both sides of blocking must show: the service's flag and this test's site in the
            // hosts file.
            Assert.True(await WaitUntilAsync(() => TestEnvironment.Blocking.IsBlockingActive && HostsText().Contains(_site)));
            Assert.True(process.WaitForExit(5000));
            // The ended process is reported with kind "app" and its name as label.
            Assert.True(await WaitUntilAsync(() => { lock (blocked) return blocked.Contains(("app", app)); }));
            Assert.Equal("s1", loop.CurrentSession?.SessionId);

            // Rewriting s1 as ended must end enforcement. The service is then asked through a
            // fresh ServiceClient rather than read from the in-process host.
            Assert.True(await NudgeUntilAsync(() => WriteSession(user, "s1", "ended", "toggle", DateTimeOffset.UtcNow, 0, "phone"),
                () => !loop.IsSessionActive));
            Assert.False((await new ServiceClient().SendAsync(new ServiceCommand("GetStatus"))).BlockingActive);
            Assert.DoesNotContain(_site, HostsText());
        }
        finally
        {
            // Runs even after a failed assertion, so no copied sleep process or file outlives the
            // test.
            if (!process.HasExited) process.Kill();
            File.Delete(appPath);
        }
    }

    [Fact]
    public async Task FixedSessionStartedHereForAMeetingRunsItsScheduleAndIsEndedOnTheServer()
    {
        var user = await SignUpAsync();
        // One 1-minute focus period with 5 seconds left.
        var path = WriteSession(user, "meeting", "active", "fixed", DateTimeOffset.UtcNow.AddSeconds(-55), 1, "calendar:" + _deviceId);
        // The session is marked as started by a calendar on this device, so this loop is the one
        // expected to write its ended state.
        using var loop = NewLoop(user);
        var phases = new List<SessionPhase>();
        loop.PhaseChanged += info => { lock (phases) phases.Add(info.Phase); };

        loop.Start(TimeSpan.FromMinutes(10));

        // 12 s covers the 5 s of focus left plus the loop's write of the ended state.
        Assert.True(await WaitUntilAsync(() => State(path) == "ended", 12));
        // Exactly Focus then Ended, once each and in order: with no break and one cycle nothing
        // else is reported.
        Assert.Equal(new[] { SessionPhase.Focus, SessionPhase.Ended }, phases);
        Assert.True(await WaitUntilAsync(() => !loop.IsSessionActive && !TestEnvironment.Blocking.IsBlockingActive));
    }

    [Fact]
    public async Task ExpiredFixedSessionStartedHereIsEndedOnTheServerWithoutBlocking()
    {
        var user = await SignUpAsync();
        // Started 30 minutes ago with 25 focus minutes, so its schedule ran out 5 minutes ago.
        var path = WriteSession(user, "old", "active", "fixed", DateTimeOffset.UtcNow.AddMinutes(-30), 25, _deviceId);
        using var loop = NewLoop(user);
        var activated = false;
        loop.SessionBecameActive += _ => activated = true;

        loop.Start(TimeSpan.FromMinutes(10));

        Assert.True(await WaitUntilAsync(() => State(path) == "ended"));
        Assert.True(await WaitUntilAsync(() => !TestEnvironment.Blocking.IsBlockingActive));
        // The loop ends it on the server without ever raising SessionBecameActive.
        Assert.False(activated);
    }

    [Fact]
    public async Task PausedDeviceStaysUnblockedWhileTheFlagIsSetAndBlocksOnceItIsCleared()
    {
        var user = await SignUpAsync();
        var devicePath = $"users/{user.UserId}/devices/{_deviceId}";
        TestEnvironment.Cloud.WriteDocument(devicePath, new JsonObject { ["blockingPaused"] = new JsonObject { ["booleanValue"] = true } });
        var flagReads = 0;
        // DocumentRead fires on the cloud's threads, hence Interlocked. It counts reads of this
        // device's document, that is, how often the loop checked the flag.
        void OnRead(string p) { if (p == devicePath) Interlocked.Increment(ref flagReads); }
        TestEnvironment.Cloud.DocumentRead += OnRead;
        // Each call rewrites s1 as still active with a new timestamp, which is enough to trigger
        // the listener.
        Action touchSession = () => WriteSession(user, "s1", "active", "toggle", DateTimeOffset.UtcNow.AddMinutes(-1), 0, "phone");
        touchSession();
        using var loop = NewLoop(user);
        var pausedReports = 0;
        loop.SessionPausedOnThisDevice += _ => Interlocked.Increment(ref pausedReports);
        try
        {
            loop.Start(TimeSpan.FromMinutes(10));
            // The first look sees the flag and holds the session as paused instead of enforcing
            // it.
            Assert.True(await WaitUntilAsync(() => loop.PausedSession != null));

            // A later poll of the same, still paused session reads the flag again and keeps out.
            Assert.True(await NudgeUntilAsync(touchSession, () => flagReads >= 2));
            // Re-reading the flag for the same session must not report the pause a second time.
            Assert.Equal(1, pausedReports);
            Assert.False(loop.IsSessionActive);
            Assert.False(TestEnvironment.Blocking.IsBlockingActive);

            TestEnvironment.Cloud.WriteDocument(devicePath, new JsonObject { ["blockingPaused"] = new JsonObject { ["booleanValue"] = false } });
            // Once the flag is cleared, the next nudge turns blocking on and the paused session is
            // dropped.
            Assert.True(await NudgeUntilAsync(touchSession, () => TestEnvironment.Blocking.IsBlockingActive));
            Assert.Null(loop.PausedSession);
        }
        finally
        {
            // Cloud lives for the whole run, so the handler is removed to keep it counting nothing
            // in later tests.
            TestEnvironment.Cloud.DocumentRead -= OnRead;
        }
    }

    [Fact]
    public async Task PauseDuringAnEnforcedSessionStopsBlockingAndTheSessionsEndClearsIt()
    {
        var user = await SignUpAsync();
        var devicePath = $"users/{user.UserId}/devices/{_deviceId}";
        // Fixed once, so every rewrite carries the same startedAt and differs only in state.
        var started = DateTimeOffset.UtcNow.AddMinutes(-1);
        WriteSession(user, "s1", "active", "toggle", started, 0, "phone");
        using var loop = NewLoop(user);
        var paused = false;
        var inactiveAfterPause = false;
        loop.SessionPausedOnThisDevice += _ => paused = true;
        // Records whether the pause had already been reported when the session went inactive; an
        // inactive event before the pause records false.
        loop.SessionBecameInactive += () => inactiveAfterPause = paused;
        loop.Start(TimeSpan.FromMinutes(10));
        Assert.True(await WaitUntilAsync(() => TestEnvironment.Blocking.IsBlockingActive));

        TestEnvironment.Cloud.WriteDocument(devicePath, new JsonObject { ["blockingPaused"] = new JsonObject { ["booleanValue"] = true } });
        // Nudged with an unchanged document, so only the new flag can explain blocking stopping.
        Assert.True(await NudgeUntilAsync(() => WriteSession(user, "s1", "active", "toggle", started, 0, "phone"), () => paused));
        Assert.False(TestEnvironment.Blocking.IsBlockingActive);
        Assert.Equal("s1", loop.PausedSession?.SessionId);

        // Ending the paused session must raise SessionBecameInactive after the pause and clear
        // PausedSession.
        Assert.True(await NudgeUntilAsync(() => WriteSession(user, "s1", "ended", "toggle", started, 0, "phone"), () => inactiveAfterPause));
        Assert.Null(loop.PausedSession);
    }

    [Fact]
    public async Task EmergencyUnblockEndsTheSessionAndStopsBlocking()
    {
        var user = await SignUpAsync();
        var path = WriteSession(user, "s1", "active", "toggle", DateTimeOffset.UtcNow, 0, "phone");
        using var loop = NewLoop(user);
        loop.Start(TimeSpan.FromMinutes(10));
        Assert.True(await WaitUntilAsync(() => TestEnvironment.Blocking.IsBlockingActive));

        // Nothing is awaited afterwards: the server state, the loop and the service are checked at
        // once, so all three must have changed when this call completes.
        var outcome = await loop.TryEmergencyUnblockAsync();

        Assert.Equal(EmergencyExitResult.Granted, outcome.Result);
        Assert.Equal("ended", State(path));
        Assert.False(loop.IsSessionActive);
        Assert.False(TestEnvironment.Blocking.IsBlockingActive);
    }

    [Fact]
    public async Task BlocklistEditMidSessionReachesTheService()
    {
        var user = await SignUpAsync();
        WriteSession(user, "s1", "active", "toggle", DateTimeOffset.UtcNow, 0, "phone");
        using var loop = NewLoop(user);
        loop.Start(TimeSpan.FromMinutes(10));
        Assert.True(await WaitUntilAsync(() => HostsText().Contains(_site)));
        var added = $"added-{Guid.NewGuid():N}.example";

        // The first list replaces the sites rather than adding to them, so this test's site must
        // leave the hosts file while blocking stays on.
        loop.UpdateBlocklists([added], []);

        Assert.True(await WaitUntilAsync(() => HostsText().Contains(added) && !HostsText().Contains(_site)));
        Assert.True(TestEnvironment.Blocking.IsBlockingActive);
    }

    [Fact]
    public async Task ListenerChangeAdoptsANewSessionLongBeforeTheFallbackPoll()
    {
        var user = await SignUpAsync();
        using var loop = NewLoop(user);
        var firstPollDone = false;
        // With no session written, the loop's first look reports it inactive, which marks that
        // look as done.
        loop.SessionBecameInactive += () => firstPollDone = true;
        loop.Start(TimeSpan.FromMinutes(10));
        Assert.True(await WaitUntilAsync(() => firstPollDone));

        // Adopting s2 within NudgeUntilAsync's roughly 16 s, against the ten minutes passed to
        // Start, shows the listener picked it up.
        Assert.True(await NudgeUntilAsync(() => WriteSession(user, "s2", "active", "toggle", DateTimeOffset.UtcNow, 0, "phone"),
            () => loop.CurrentSession?.SessionId == "s2"));
        Assert.True(await WaitUntilAsync(() => TestEnvironment.Blocking.IsBlockingActive));
    }

    [Fact]
    public async Task StreakCountsTodaysEndedSessionsOnce()
    {
        var user = await SignUpAsync();
        // DateTime.Today is local midnight, so the two sessions fall on either side of the local
        // day boundary.
        var midnight = new DateTimeOffset(DateTime.Today);
        WriteSession(user, "today", "ended", "toggle", midnight, 0, "phone", midnight.AddSeconds(40));
        // Starts at noon yesterday and lasts 120 s, over the minute, so yesterday counts. Counting
        // today's 40 s as well would give 2.
        WriteSession(user, "yesterday", "ended", "toggle", midnight.AddHours(-12), 0, "phone", midnight.AddHours(-12).AddSeconds(120));
        using var loop = NewLoop(user);

        // 40 s today is under the minute a day needs, so only yesterday counts.
        Assert.Equal(1, await loop.GetCurrentStreakDaysAsync());
    }
}
