/*
 * Keeps this device's blocking in step with the user's server-side session and offers pass-through
 * calls for settings, status sync, focus blocks, calendar auth, MFA and stats, each keyed by the
 * user id and the current ID token. Start creates the timers and the listener. Listener changes
 * are debounced into OnTick, which allows only one PollAsync at a time. PollAsync either
 * deactivates, adopts a session through ActivateAsync (a fixed schedule handed to
 * SessionOrchestrator, or a toggle push), or retries a failed toggle push. The calendar poll only
 * creates sessions on the server, and this device then adopts them through that same path. The
 * shared state is _activeSessionId, CurrentSession, PausedSession and the two blocklists guarded
 * by _blocklistLock; Stop or Dispose tears down the timers and the listener.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Session;

namespace MelvaTo.Services;

// Keeps this device in sync with the user's active session, remote OR locally-started. Driven by
// two things, in order of preference: a Firestore document listener (FirestoreListenClient) that
// notifies us the instant a session is created, ended, or expires, and a slow polling timer kept
// only as a fallback in case the listener stays down.
//
// In "toggle" mode (no fixed schedule) blocking is pushed once at session start and kept up for
// the session's whole remaining duration, with on-change pushes so blocklist edits apply
// mid-session and a periodic health check that re-pushes if the service lost its state; see
// PollAsync/TryPushToggleBlockingAsync for the per-tick decisions.
public sealed class SessionSyncLoop : IDisposable
{
    private readonly FirestoreSessionService _sessions = new();
    private readonly EmergencyExitService _emergencyExits = new();
    private readonly FirebaseAuthService _auth = new();
    private readonly FirestoreDeviceService _devices = new();
    private readonly UserSettingsService _userSettings = new();
    private readonly ActivityStatsService _activityStats = new();
    private readonly StatusSyncService _statusSync = new();
    private readonly FocusBlockService _focusBlocks = new();
    private readonly CalendarAuthService _calendarAuth = new();
    private readonly CalendarEventsFetcher _calendarEvents = new();
    /// <summary>
    /// One permit. PollCalendarAsync takes it with a zero timeout, so an overlapping timer tick or
    /// a ReconcileCalendarNowAsync call returns at once instead of queuing behind a running pass.
    /// </summary>
    private readonly SemaphoreSlim _calendarPollGate = new(1, 1);
    /// <summary>
    /// The channel to the blocking service. Every ServiceCommand (SetBlockedHostnames,
    /// SetBlockedProcesses, StartBlocking, StopBlocking, GetStatus, DrainBlockEvents) is sent
    /// through it.
    /// </summary>
    private readonly ServiceClient _serviceClient;
    /// <summary>
    /// Guards both blocklists. Readers copy them under the lock, so a push sends a consistent pair
    /// even while UpdateBlocklists is replacing their contents.
    /// </summary>
    private readonly object _blocklistLock = new();
    // Which calendar providers this user has connected, shared across devices via the
    // CalendarProviders field on the user's settings. Only used to report connection state;
    // the calendar poll itself reads CalendarTokenStore's local copy.
    private HashSet<string> _remoteCalendarProviders = new();
    private readonly string _userId;
    /// <summary>
    /// Not readonly: TryRefreshIdTokenAsync and FinalizeTotpEnrollmentAsync replace it, and every
    /// later call reads whatever token is current at that moment.
    /// </summary>
    private string _idToken;
    private readonly string _deviceId;

    /// <summary>
    /// Start creates the poll, token, debounce, calendar and health timers. The elapsed and
    /// block-events timers exist only while a session is enforced and are disposed in
    /// DeactivateAsync. Stop disposes all of them.
    /// </summary>
    private Timer? _pollTimer;
    private Timer? _tokenRefreshTimer;
    /// <summary>
    /// Created dormant with an infinite due time. OnListenerChanged arms it as a one-shot.
    /// </summary>
    private Timer? _debounceTimer;
    private Timer? _elapsedTimer;
    private Timer? _blockEventsPollTimer;
    private Timer? _toggleBlockingHealthTimer;
    private Timer? _calendarPollTimer;
    private FirestoreListenClient? _listenClient;
    /// <summary>
    /// 0 or 1, flipped with Interlocked in OnTick so that at most one PollAsync runs at a time.
    /// </summary>
    private int _polling;
    private SessionOrchestrator? _orchestrator;
    /// <summary>
    /// Non-null only while a session is enforced on this device. The async paths compare it after
    /// each await to detect that the session ended or changed meanwhile.
    /// </summary>
    private string? _activeSessionId;
    private readonly List<string> _blockedHostnames;
    private readonly List<string> _blockedProcessNames;
    /// <summary>
    /// True after a toggle push threw. PollAsync retries the push on a later tick while the same
    /// session id is still tracked, and the health check sets it again on its own failures.
    /// </summary>
    private bool _togglePushPending;
    /// <summary>
    /// Stays false until the first PollAsync that gets a server answer. That first empty answer
    /// still runs DeactivateAsync, which sends StopBlocking even though this fresh instance tracks
    /// nothing.
    /// </summary>
    private bool _startupReconciled;
    /// <summary>
    /// The id of the last stale or expired session handled. A repeat adopt of that id returns early
    /// instead of ending it and deactivating on every tick.
    /// </summary>
    private string? _lastReconciledStaleSessionId;
    /// <summary>
    /// The id whose pause was last reported, so SessionPausedOnThisDevice fires once per paused
    /// session rather than on every poll.
    /// </summary>
    private string? _lastPausedSessionId;

    /// <summary>
    /// All events are invoked directly from timer callbacks or async continuations; this class does
    /// no thread marshalling.
    /// </summary>
    public event Action<ActiveSession>? SessionBecameActive;
    public event Action? SessionBecameInactive;
    public event Action<ActiveSession>? SessionPausedOnThisDevice;
    public event Action<PhaseInfo>? PhaseChanged;
    public event Action<PhaseInfo>? Tick;
    public event Action<string, string>? SomethingBlocked;
    public event Action<string>? WebsiteBlockingFailed;
    /// <summary>
    /// Time since the session's server start time, raised once per second, and only for toggle
    /// sessions.
    /// </summary>
    public event Action<TimeSpan>? ElapsedTick;

    /// <summary>
    /// A paused session leaves this false, with PausedSession set instead.
    /// </summary>
    public bool IsSessionActive => _activeSessionId != null;
    public ActiveSession? CurrentSession { get; private set; }
    public ActiveSession? PausedSession { get; private set; }

    /// <summary>
    /// Only stores arguments. The sequences are copied into owned lists that UpdateBlocklists later
    /// refills in place. Nothing runs until Start.
    /// </summary>
    public SessionSyncLoop(
        ServiceClient serviceClient,
        string userId,
        string idToken,
        string deviceId,
        IEnumerable<string> blockedHostnames,
        IEnumerable<string> blockedProcessNames)
    {
        _serviceClient = serviceClient;
        _userId = userId;
        _idToken = idToken;
        _deviceId = deviceId;
        _blockedHostnames = blockedHostnames.ToList();
        _blockedProcessNames = blockedProcessNames.ToList();
    }

    // Emergency exit -- the quota check delegates straight through to EmergencyExitService.
    public Task<EmergencyExitQuota> GetEmergencyExitQuotaAsync() =>
        _emergencyExits.GetQuotaAsync(_userId, _idToken);

    // Resilience -- delegates straight through to UserSettingsService.
    public async Task<DateTimeOffset?> GetOrgDeletionScheduledAtAsync()
    {
        var scheduledAt = await _userSettings.GetOrgDeletionScheduledAtAsync(_userId, _idToken);
        // The "O" format gives a round-trip timestamp; a null result is logged as "null".
        DebugLog($"GetOrgDeletionScheduledAtAsync: userId={_userId} result={(scheduledAt?.ToString("O") ?? "null")}");
        return scheduledAt;
    }

    public Task<bool> GetWeekdayOnlyStreaksAsync() =>
        _userSettings.GetWeekdayOnlyStreaksAsync(_userId, _idToken);

    public Task SetWeekdayOnlyStreaksAsync(bool enabled) =>
        _userSettings.SetWeekdayOnlyStreaksAsync(_userId, _idToken, enabled);

    public Task<bool> GetUse12HourTimeAsync() =>
        _userSettings.GetUse12HourTimeAsync(_userId, _idToken);

    public Task SetUse12HourTimeAsync(bool enabled) =>
        _userSettings.SetUse12HourTimeAsync(_userId, _idToken, enabled);

    /// <summary>
    /// Device-scoped settings are keyed additionally by _deviceId, unlike the user-level settings
    /// above.
    /// </summary>
    public Task SetDeviceTypeAsync(string deviceType) =>
        _devices.SetDeviceTypeAsync(_userId, _idToken, _deviceId, deviceType);

    public Task SetLanguageAsync(string? language) =>
        _devices.SetLanguageAsync(_userId, _idToken, _deviceId, language);

    // Status sync
    public string SlackAuthorizeUrl(string state) => _statusSync.SlackAuthorizeUrl(state);
    public string TeamsAuthorizeUrl(string state) => _statusSync.TeamsAuthorizeUrl(state);
    public Task<(bool slackConnected, bool teamsConnected, string statusMessage)> GetStatusSyncSettingsAsync() =>
        _statusSync.GetSettingsAsync(_userId, _idToken);

    public Task SetStatusMessageAsync(string message) =>
        _statusSync.SetStatusMessageAsync(_userId, _idToken, message);

    public Task<bool> ExchangeSlackAsync(string code) => _statusSync.ExchangeSlackAsync(_idToken, code);
    public Task<bool> ExchangeTeamsAsync(string code) => _statusSync.ExchangeTeamsAsync(_idToken, code);
    public Task<bool> DisconnectSlackAsync() => _statusSync.DisconnectSlackAsync(_idToken);
    public Task<bool> DisconnectTeamsAsync() => _statusSync.DisconnectTeamsAsync(_idToken);

    // Focus Blocks
    public string GoogleFocusBlockAuthorizeUrl(string state) => _focusBlocks.GoogleAuthorizeUrl(state);
    public string MicrosoftFocusBlockAuthorizeUrl(string state) => _focusBlocks.MicrosoftAuthorizeUrl(state);
    public Task<FocusBlockStatus> GetFocusBlockStatusAsync() => _focusBlocks.GetStatusAsync(_idToken);
    public Task<bool> ExchangeFocusBlockGoogleAsync(string code) => _focusBlocks.ExchangeGoogleAsync(_idToken, code);
    public Task<bool> ExchangeFocusBlockMicrosoftAsync(string code) => _focusBlocks.ExchangeMicrosoftAsync(_idToken, code);
    public Task<bool> DisconnectFocusBlockGoogleAsync() => _focusBlocks.DisconnectGoogleAsync(_idToken);
    public Task<bool> DisconnectFocusBlockMicrosoftAsync() => _focusBlocks.DisconnectMicrosoftAsync(_idToken);
    public Task<bool> SetFocusBlockEnabledAsync(string provider, bool enabled) =>
        _focusBlocks.SetEnabledAsync(_idToken, provider, enabled);

    // Global Calendar Blocking
    public string GoogleCalendarAuthorizeUrl(string state, string codeChallenge) =>
        _calendarAuth.GoogleAuthorizeUrl(state, codeChallenge);
    public string MicrosoftCalendarAuthorizeUrl(string state, string codeChallenge) =>
        _calendarAuth.MicrosoftAuthorizeUrl(state, codeChallenge);
    public Task<bool> ExchangeGoogleCalendarCodeAsync(string code, string codeVerifier) =>
        _calendarAuth.ExchangeGoogleCodeAsync(code, codeVerifier);
    public Task<bool> ExchangeMicrosoftCalendarCodeAsync(string code, string codeVerifier) =>
        _calendarAuth.ExchangeMicrosoftCodeAsync(code, codeVerifier);
    // Connected if either the local token copy or the synced provider list says so.
    public bool IsGoogleCalendarConnected() =>
        CalendarTokenStore.IsGoogleConnected() || _remoteCalendarProviders.Contains("google");
    public bool IsMicrosoftCalendarConnected() =>
        CalendarTokenStore.IsMicrosoftConnected() || _remoteCalendarProviders.Contains("microsoft");

    // Cheap, Firestore-only refresh of just the CalendarProviders field.
    public async Task RefreshConnectedCalendarProvidersAsync() =>
        _remoteCalendarProviders = await _userSettings.GetConnectedCalendarProvidersAsync(_userId, _idToken);

    // Updates the local set, then writes it back to the shared field.
    public async Task MarkCalendarProviderConnectedAsync(string provider)
    {
        // HashSet.Add ignores duplicates, so reconnecting a provider rewrites the same set. The
        // local set changes before the write, so it keeps the provider even if the write throws.
        _remoteCalendarProviders.Add(provider);
        await _userSettings.SetConnectedCalendarProvidersAsync(_userId, _idToken, _remoteCalendarProviders);
    }

    public async Task DisconnectGoogleCalendarAsync()
    {
        // Local tokens are cleared first. If the following write throws, the shared field still
        // lists "google", and a later RefreshConnectedCalendarProvidersAsync would put it back
        // into the set.
        CalendarTokenStore.ClearGoogle();
        _remoteCalendarProviders.Remove("google");
        await _userSettings.SetConnectedCalendarProvidersAsync(_userId, _idToken, _remoteCalendarProviders);
    }

    public async Task DisconnectMicrosoftCalendarAsync()
    {
        CalendarTokenStore.ClearMicrosoft();
        _remoteCalendarProviders.Remove("microsoft");
        await _userSettings.SetConnectedCalendarProvidersAsync(_userId, _idToken, _remoteCalendarProviders);
    }

    // Polled on its own timer, independent of the session listener -- see PollCalendarAsync.
    public static readonly TimeSpan CalendarPollInterval = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Public, for callers to pass to Start; this class itself uses only the interval given there.
    /// </summary>
    public static readonly TimeSpan DefaultPollInterval = TimeSpan.FromMinutes(3);
    /// <summary>
    /// A session whose server start lies more than 12 hours in the past is treated as abandoned in
    /// ActivateAsync, in either mode. For example, one started 13 hours ago is never enforced.
    /// </summary>
    private static readonly TimeSpan MaxPlausibleSessionAge = TimeSpan.FromHours(12);
    /// <summary>
    /// How often the service's block events are drained while a session is enforced.
    /// </summary>
    private static readonly TimeSpan BlockEventsPollInterval = TimeSpan.FromSeconds(1.5);
    /// <summary>
    /// Used both as the first delay and as the period, so the first health check runs 20 seconds
    /// after Start.
    /// </summary>
    private static readonly TimeSpan ToggleBlockingHealthCheckInterval = TimeSpan.FromSeconds(20);

    /// <summary>
    /// PollCalendarAsync reads this value afresh on every pass, so a change applies at the next
    /// calendar poll.
    /// </summary>
    public Task<int> GetCalendarBufferMinutesAsync() =>
        _userSettings.GetCalendarBufferMinutesAsync(_userId, _idToken);

    public Task SetCalendarBufferMinutesAsync(int minutes) =>
        _userSettings.SetCalendarBufferMinutesAsync(_userId, _idToken, minutes);

    // Two-factor authentication
    public Task<bool> IsMfaEnrolledAsync() => _auth.IsMfaEnrolledAsync(_idToken);

    public Task<FirebaseAuthService.TotpEnrollmentStart> StartTotpEnrollmentAsync() =>
        _auth.StartTotpEnrollmentAsync(_idToken);

    public Task<List<string>> GenerateBackupCodesAsync() => _auth.GenerateBackupCodesAsync(_idToken);

    /// <summary>
    /// Authenticates with email and password rather than the stored ID token.
    /// </summary>
    public Task DisableMfaWithBackupCodeAsync(string email, string password, string backupCode) =>
        _auth.VerifyBackupCodeAndDisableMfaAsync(email, password, backupCode);

    public async Task FinalizeTotpEnrollmentAsync(string sessionInfo, string verificationCode)
    {
        // On success the new ID token replaces the old one and the refresh token is persisted. The
        // listener is then reconnected with the new token without being awaited.
        var session = await _auth.FinalizeTotpEnrollmentAsync(_idToken, sessionInfo, verificationCode, _userId);
        _idToken = session.IdToken;
        CredentialStore.SaveRefreshToken(session.RefreshToken);
        _ = ReconnectListenerNowAsync();
    }

    // Activity stats
    public Task<int> GetTodayFocusSecondsAsync() =>
        _activityStats.GetTodayFocusSecondsAsync(_userId, _idToken, CurrentSession, DateTimeOffset.Now);

    public async Task<int> GetCurrentStreakDaysAsync()
    {
        // Three server reads: the weekday setting and today's focus seconds computed with and
        // without the live session.
        var weekdaysOnly = await _userSettings.GetWeekdayOnlyStreaksAsync(_userId, _idToken);
        var now = DateTimeOffset.Now;
        // Only the live session's seconds are passed: the streak adds today's ended sessions itself.
        var liveSeconds = CurrentSession == null ? 0
            : await _activityStats.GetTodayFocusSecondsAsync(_userId, _idToken, CurrentSession, now)
                - await _activityStats.GetTodayFocusSecondsAsync(_userId, _idToken, null, now);
        return await _activityStats.GetCurrentStreakDaysAsync(_userId, _idToken, liveSeconds, weekdaysOnly, now);
    }

    /// <summary>
    /// Shares the gate, so it returns immediately if a timer pass is already running.
    /// </summary>
    public Task ReconcileCalendarNowAsync() => PollCalendarAsync();

    // Looks at the connected calendars for an event covering "now" (with the user's buffer
    // before it) and, if no session is running yet, starts one lasting until the event ends.
    private async Task PollCalendarAsync()
    {
        // The gate is acquired before the try, so the finally releases only a permit that was
        // actually taken.
        if (!await _calendarPollGate.WaitAsync(0)) return;
        try
        {
            var tokens = CalendarTokenStore.Load();
            // A provider counts as connected when its stored refresh token is non-empty. With
            // neither connected, the pass ends before any settings or network read.
            bool googleOn = !string.IsNullOrEmpty(tokens.GoogleRefreshToken);
            bool microsoftOn = !string.IsNullOrEmpty(tokens.MicrosoftRefreshToken);
            if (!googleOn && !microsoftOn) return;

            var bufferMinutes = await _userSettings.GetCalendarBufferMinutesAsync(_userId, _idToken);
            var buffer = TimeSpan.FromMinutes(bufferMinutes);
            var now = DateTimeOffset.UtcNow;
            // The fetch range passed to both providers is from 30 minutes ago to 4 hours ahead.
            var windowStart = now - TimeSpan.FromMinutes(30);
            var windowEnd = now + TimeSpan.FromHours(4);
            var events = new List<CalendarEvent>();

            if (googleOn)
            {
                var googleToken = await _calendarAuth.GetGoogleAccessTokenAsync();
                if (googleToken != null)
                {
                    var result = await _calendarEvents.FetchGoogleAsync(googleToken, windowStart, windowEnd);
                    // On Unauthorized, a token is requested again and the fetch is retried once. A
                    // null retry token yields an empty result, and the second result is used as it
                    // is.
                    if (result.Unauthorized)
                    {
                        var retryToken = await _calendarAuth.GetGoogleAccessTokenAsync();
                        result = retryToken != null
                            ? await _calendarEvents.FetchGoogleAsync(retryToken, windowStart, windowEnd)
                            : new GoogleFetchResult(new List<CalendarEvent>(), false);
                    }
                    events.AddRange(result.Events);
                }
            }

            if (microsoftOn)
            {
                var microsoftToken = await _calendarAuth.GetMicrosoftAccessTokenAsync();
                // There is no Unauthorized retry for Microsoft; the fetched events are added
                // directly.
                if (microsoftToken != null)
                    events.AddRange(await _calendarEvents.FetchMicrosoftAsync(microsoftToken, windowStart, windowEnd));
            }

            if (events.Count == 0) return;

            var windows = CalendarWindowMerger.Merge(events, buffer);
            // The first merged window covering now, widened by the buffer, is used. Example:
            // buffer 10 minutes, window 14:00–15:00, now 13:52. Since 13:52 ≥ 13:50 and 13:52 <
            // 15:00, the window is active.
            var activeWindow = windows.FirstOrDefault(w => now >= w.Start - buffer && now < w.End);
            if (activeWindow == null) return;

            // A session already active on the server, started from any device, suppresses a
            // calendar start.
            if (await _sessions.GetActiveSessionAsync(_userId, _idToken) != null) return;

            // Rounded up to whole minutes and clamped to at least 1. Example: End 15:00, now
            // 13:52:30 gives 67.5, which becomes 68 minutes.
            var durationMinutes = (int)Math.Ceiling((activeWindow.End - now).TotalMinutes);
            if (durationMinutes < 1) durationMinutes = 1;
            // The starter id is prefixed with "calendar:" to mark the session's origin; the stale
            // and schedule-end paths still treat it as this device's own and end it on the server.
            await _sessions.StartExplicitSessionAsync(_userId, _idToken, "calendar:" + _deviceId, now, durationMinutes);
        }
        catch
        {
        }
        finally
        {
            // Runs for the early returns inside the try as well, so the gate is never left held.
            _calendarPollGate.Release();
        }
    }

    public async Task<EmergencyExitOutcome> TryEmergencyUnblockAsync()
    {
        // The id is captured before the await. If another poll swaps sessions while the exit
        // request is in flight, the check after the await returns the outcome without ending or
        // deactivating anything.
        var sessionId = _activeSessionId;
        if (sessionId == null)
            throw new InvalidOperationException("No active session to unblock.");

        var outcome = await _emergencyExits.TryUseEmergencyExitAsync(_userId, _idToken);
        // Ungranted outcomes are returned with no session changes.
        if (outcome.Result != EmergencyExitResult.Granted) return outcome;
        if (_activeSessionId != sessionId) return outcome;

        try
        {
            // A failed end call is ignored, and local blocking still stops. A session left active
            // on the server would then be adopted again by the next poll, because nothing is
            // tracked locally.
            await _sessions.EndSessionAsync(_userId, _idToken, sessionId);
        }
        catch
        {
        }
        await DeactivateAsync();
        return outcome;
    }

    public void Start(TimeSpan fallbackPollInterval)
    {
        DebugLog("Start: fresh instance, no local session state carried over -- first server read follows immediately");
        // The first poll fires immediately, then repeats at the given interval; listener changes
        // add extra polls through the debounce timer.
        _pollTimer = new Timer(_ => OnTick(), null, TimeSpan.Zero, fallbackPollInterval);
        // Every 45 minutes the token is refreshed. The bool result is discarded, and a failure
        // leaves the old token until the next attempt or a poll-triggered refresh.
        _tokenRefreshTimer = new Timer(state => _ = TryRefreshIdTokenAsync(), null,
            TimeSpan.FromMinutes(45), TimeSpan.FromMinutes(45));
        _debounceTimer = new Timer(_ => OnTick(), null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);

        var projectId = FirebaseConfig.Load().ProjectId;
        _listenClient = new FirestoreListenClient(projectId, _userId, OnListenerChanged, OnListenerError);
        // Not awaited. A failed first attach is only logged, and polling covers sync until an
        // error-driven reconnect succeeds.
        _ = ConnectListenerWithLoggingAsync();

        // The first calendar pass runs immediately, then every 60 seconds.
        _calendarPollTimer = new Timer(state => _ = PollCalendarAsync(), null, TimeSpan.Zero, CalendarPollInterval);
        _ = RefreshConnectedCalendarProvidersAsync();

        _toggleBlockingHealthTimer = new Timer(state => _ = ReconcileToggleBlockingHealthAsync(), null,
            ToggleBlockingHealthCheckInterval, ToggleBlockingHealthCheckInterval);
    }

    // Re-pushes toggle-mode blocking if the service reports it is not blocking while a toggle
    // session is active on this device.
    private async Task ReconcileToggleBlockingHealthAsync()
    {
        // Only a toggle session currently enforced, and not paused, is checked.
        if (_activeSessionId == null || PausedSession != null) return;
        if (CurrentSession?.Settings?.Mode != "toggle") return;

        var expectedSessionId = _activeSessionId;
        try
        {
            var status = await _serviceClient.SendAsync(new ServiceCommand("GetStatus", null, null));
            // The session may have ended or changed during GetStatus. Re-pushing then would turn
            // blocking back on after DeactivateAsync sent StopBlocking.
            if (_activeSessionId != expectedSessionId)
            {
                DebugLog("ReconcileToggleBlockingHealthAsync: session ended while GetStatus was in flight -- not re-enabling blocking");
                return;
            }
            // BlockingActive is nullable: only an explicit true skips the push, so false or null
            // leads to a re-push.
            if (status.BlockingActive == true) return;

            List<string> hostnames;
            List<string> processNames;
            lock (_blocklistLock)
            {
                hostnames = _blockedHostnames.ToList();
                processNames = _blockedProcessNames.ToList();
            }
            DebugLog("ReconcileToggleBlockingHealthAsync: service reports not blocking during an active toggle session -- re-pushing (most likely cause: the service was killed and Windows' own Service Recovery restarted it, wiping its in-memory blocking state)");
            var pushed = await TryPushToggleBlockingAsync(hostnames, processNames, expectedSessionId);
            // A failed push sets the flag that PollAsync retries on its next tick for the same
            // session.
            _togglePushPending = !pushed;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each notification restarts the 2-second one-shot, so a burst of changes arriving less than 2
    /// seconds apart produces a single OnTick 2 seconds after the last one.
    /// </summary>
    private void OnListenerChanged() =>
        _debounceTimer?.Change(TimeSpan.FromSeconds(2), Timeout.InfiniteTimeSpan);

    private async Task ConnectListenerWithLoggingAsync()
    {
        try
        {
            // Start assigns _listenClient just before calling this, hence the null-forgiving
            // operator.
            await _listenClient!.ConnectAsync(_idToken);
            DebugLog("listener: initial attach succeeded");
        }
        catch (Exception ex)
        {
            DebugLog($"listener: initial attach failed, fallback poll will cover sync meanwhile: {ex}");
        }
    }

    private void OnListenerError(Exception ex)
    {
        DebugLog($"listener: stream error, will reconnect: {ex}");
        // Not awaited; the reconnect starts after a 10-second delay.
        _ = ReconnectListenerAsync();
    }

    /// <summary>
    /// Each failure schedules exactly one more attempt 10 seconds later. The loop ends on success
    /// or once Stop has set _listenClient to null, which is checked only after each delay.
    /// </summary>
    private async Task ReconnectListenerAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(10));
        if (_listenClient == null) return;
        try
        {
            await _listenClient.ConnectAsync(_idToken);
        }
        catch (Exception ex)
        {
            DebugLog($"listener: reconnect attempt failed, will retry: {ex}");
            _ = ReconnectListenerAsync();
        }
    }

    /// <summary>
    /// Reconnects without the delay, using whatever _idToken holds now, and falls back to the
    /// delayed loop if that fails.
    /// </summary>
    private async Task ReconnectListenerNowAsync()
    {
        if (_listenClient == null) return;
        try
        {
            await _listenClient.ConnectAsync(_idToken);
        }
        catch (Exception ex)
        {
            DebugLog($"listener: reconnect after token change failed, will retry: {ex}");
            _ = ReconnectListenerAsync();
        }
    }

    /// <summary>
    /// Returns false when no refresh token is stored or the refresh throws. On success it replaces
    /// the ID token, persists the new refresh token and reconnects the listener. Used by the
    /// 45-minute timer, which ignores the result, and by PollAsync after a failed read.
    /// </summary>
    private async Task<bool> TryRefreshIdTokenAsync()
    {
        var refreshToken = CredentialStore.TryLoadRefreshToken();
        if (refreshToken == null) return false;
        try
        {
            var session = await _auth.RefreshSignInAsync(refreshToken);
            _idToken = session.IdToken;
            CredentialStore.SaveRefreshToken(session.RefreshToken);
            _ = ReconnectListenerNowAsync();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public void UpdateBlocklists(IEnumerable<string> hostnames, IEnumerable<string> processNames)
    {
        // Contents are replaced in place, so the list instances stay the same for every later
        // snapshot.
        lock (_blocklistLock)
        {
            _blockedHostnames.Clear();
            _blockedHostnames.AddRange(hostnames);
            _blockedProcessNames.Clear();
            _blockedProcessNames.AddRange(processNames);
        }
        // Pushes only while a session is enforced. An idle or paused device just keeps the new
        // lists for its next activation.
        if (_activeSessionId != null)
            _ = PushBlocklistUpdateAsync();
    }

    /// <summary>
    /// Sends only the two lists, not StartBlocking. Failures are swallowed and, unlike the toggle
    /// push, leave no retry flag.
    /// </summary>
    private async Task PushBlocklistUpdateAsync()
    {
        try
        {
            List<string> hostnames;
            List<string> processNames;
            lock (_blocklistLock)
            {
                hostnames = _blockedHostnames.ToList();
                processNames = _blockedProcessNames.ToList();
            }
            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedHostnames", hostnames, null));
            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedProcesses", null, processNames));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Tears down timers, the orchestrator and the listener, but sends no StopBlocking, raises no
    /// events and leaves the session fields as they are.
    /// </summary>
    public void Stop()
    {
        _pollTimer?.Dispose();
        _pollTimer = null;
        _tokenRefreshTimer?.Dispose();
        _tokenRefreshTimer = null;
        _debounceTimer?.Dispose();
        _debounceTimer = null;
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _blockEventsPollTimer?.Dispose();
        _blockEventsPollTimer = null;
        _calendarPollTimer?.Dispose();
        _calendarPollTimer = null;
        _toggleBlockingHealthTimer?.Dispose();
        _toggleBlockingHealthTimer = null;
        _orchestrator?.Stop();
        _orchestrator = null;
        // The field is cleared before DisconnectAsync, so a pending ReconnectListenerAsync sees
        // null after its delay and stops. The disconnect is not awaited.
        var listenClient = _listenClient;
        _listenClient = null;
        if (listenClient != null)
            _ = listenClient.DisconnectAsync();
    }

    private void OnTick()
    {
        // Exchange returns the previous value. A 1 means a poll is running, so this tick is
        // dropped, not queued.
        if (Interlocked.Exchange(ref _polling, 1) == 1) return;
        // ContinueWith runs whether PollAsync completes or faults, so the flag is always reset.
        PollAsync().ContinueWith(_ => Interlocked.Exchange(ref _polling, 0));
    }

    private async Task PollAsync()
    {
        ActiveSession? active;
        try
        {
            active = await _sessions.GetActiveSessionAsync(_userId, _idToken);
        }
        catch (Exception ex)
        {
            DebugLog($"poll: GetActiveSessionAsync threw: {ex}");
            // One recovery attempt per tick: refresh the token, then read once more. If either
            // fails, the tick gives up, and _startupReconciled stays unset.
            if (!await TryRefreshIdTokenAsync())
            {
                DebugLog("poll: token refresh failed, giving up this tick");
                return;
            }
            try
            {
                active = await _sessions.GetActiveSessionAsync(_userId, _idToken);
            }
            catch (Exception retryEx)
            {
                DebugLog($"poll: retry after refresh also threw: {retryEx}");
                return;
            }
        }

        // Set only after a successful read, so first-reconcile handling waits for a real server
        // answer.
        var firstReconcile = !_startupReconciled;
        _startupReconciled = true;
        DebugLog($"poll: server says active={(active == null ? "none" : active.SessionId)} firstReconcile={firstReconcile} locallyTracked={_activeSessionId ?? "none"}");

        if (active == null)
        {
            // Only deactivates when something was tracked or paused, or on first reconcile;
            // otherwise repeated "no session" polls would send StopBlocking and raise
            // SessionBecameInactive every tick.
            if (_activeSessionId != null || PausedSession != null || firstReconcile)
            {
                DebugLog("poll: decision=end-local-copy (server has no active session)");
                await DeactivateAsync();
            }
            else
            {
                DebugLog("poll: decision=none (nothing tracked locally, nothing on the server)");
            }
            return;
        }

        // A different session id (or none tracked) means adopt, and so does a pause set on this
        // device during the enforced session, which ActivateAsync tears down; the same id with a
        // failed earlier toggle push means retry the push on this tick instead.
        if (_activeSessionId != active.SessionId
            || await _devices.GetIsBlockingPausedAsync(_userId, _idToken, _deviceId))
        {
            DebugLog($"poll: decision=adopt {active.SessionId} (was tracking {_activeSessionId ?? "none"})");
            await ActivateAsync(active);
        }
        else if (_togglePushPending)
        {
            List<string> hostnames;
            List<string> processNames;
            lock (_blocklistLock)
            {
                hostnames = _blockedHostnames.ToList();
                processNames = _blockedProcessNames.ToList();
            }
            var pushed = await TryPushToggleBlockingAsync(hostnames, processNames, active.SessionId);
            _togglePushPending = !pushed;
        }
    }

    private async Task ActivateAsync(ActiveSession active)
    {
        // A re-adopt first removes any schedule or elapsed timer from before, so two schedules
        // never run at once.
        _orchestrator?.Stop();
        _orchestrator = null;
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _togglePushPending = false;

        // Example: a session started 13 hours ago exceeds the 12-hour limit and is stale even in
        // toggle mode. A fixed session is also stale once its schedule phase is Ended.
        var abandoned = DateTimeOffset.UtcNow - active.StartedAt > MaxPlausibleSessionAge;
        if ((active.Settings.Mode == "fixed" && AlreadyExpired(active)) || abandoned)
        {
            // Every poll adopts again while nothing is tracked, and this return keeps a stale id
            // from being ended and deactivated on each tick.
            if (_lastReconciledStaleSessionId == active.SessionId) return;
            _lastReconciledStaleSessionId = active.SessionId;
            DebugLog($"ActivateAsync: {active.SessionId} is stale/expired (abandoned={abandoned}) — treating as no active session");
            // Only sessions started here, directly or through the calendar, are ended on the
            // server; any other device's stale session is just dropped locally.
            if (StartedHere(active))
            {
                try
                {
                    await _sessions.EndSessionAsync(_userId, _idToken, active.SessionId);
                }
                catch
                {
                }
            }
            await DeactivateAsync();
            return;
        }
        // Cleared once a live session arrives, so a later stale one is handled again.
        _lastReconciledStaleSessionId = null;

        // The pause flag is read on every poll, so a paused device stays paused while the flag is
        // set; the pause is reported once per session id.
        var paused = await _devices.GetIsBlockingPausedAsync(_userId, _idToken, _deviceId);
        if (paused)
        {
            if (_lastPausedSessionId == active.SessionId) return;
            _lastPausedSessionId = active.SessionId;
            DebugLog("ActivateAsync: " + active.SessionId + " -- blocking is paused on this device, not enforcing");
            // Enforcement stops only if something was enforced; a device that was idle sends no
            // StopBlocking here.
            if (_activeSessionId != null)
                await DeactivateAsync();
            // Must follow DeactivateAsync, which clears PausedSession. SessionBecameInactive
            // therefore fires before SessionPausedOnThisDevice.
            PausedSession = active;
            SessionPausedOnThisDevice?.Invoke(active);
            return;
        }
        // Cleared so that a later pause is reported again.
        _lastPausedSessionId = null;
        PausedSession = null;

        // Set before any push, so TryPushToggleBlockingAsync's expected-id check passes for this
        // session.
        _activeSessionId = active.SessionId;
        CurrentSession = active;

        List<string> hostnames;
        List<string> processNames;
        lock (_blocklistLock)
        {
            hostnames = _blockedHostnames.ToList();
            processNames = _blockedProcessNames.ToList();
        }
        DebugLog($"ActivateAsync: real session {active.SessionId} mode={active.Settings.Mode} hostnames=[{string.Join(",", hostnames)}] processes=[{string.Join(",", processNames)}]");

        if (active.Settings.Mode == "fixed")
        {
            // The orchestrator receives snapshot copies of the blocklists taken above.
            var orchestrator = new SessionOrchestrator(_serviceClient, hostnames, processNames);
            orchestrator.PhaseChanged += info => PhaseChanged?.Invoke(info);
            orchestrator.Tick += info => Tick?.Invoke(info);
            // The handler captures this session. HandleLocalScheduleEndedAsync ignores the end if
            // a different session has since been adopted.
            orchestrator.SessionEnded += () => _ = HandleLocalScheduleEndedAsync(active);
            orchestrator.WebsiteBlockingFailed += reason => WebsiteBlockingFailed?.Invoke(reason);
            // The server's start time is passed rather than now, so the schedule resumes at the
            // phase that matches elapsed time.
            orchestrator.Start(
                active.StartedAt,
                TimeSpan.FromMinutes(active.Settings.FocusMinutes),
                TimeSpan.FromMinutes(active.Settings.BreakMinutes),
                active.Settings.Cycles);
            _orchestrator = orchestrator;
        }
        else
        {
            // A local copy for the timer lambda, so ticks keep using this session's start time.
            var startedAt = active.StartedAt;
            _elapsedTimer = new Timer(_ => ElapsedTick?.Invoke(DateTimeOffset.UtcNow - startedAt), null,
                TimeSpan.Zero, TimeSpan.FromSeconds(1));
            // Awaited before SessionBecameActive is raised. A failed push still raises the event
            // and leaves the retry flag set.
            var pushed = await TryPushToggleBlockingAsync(hostnames, processNames, active.SessionId);
            _togglePushPending = !pushed;
        }

        // ActivateAsync does not dispose this timer at the top, so the previous one is disposed
        // here to avoid two drain loops.
        _blockEventsPollTimer?.Dispose();
        _blockEventsPollTimer = new Timer(state => _ = PollBlockEventsAsync(), null, TimeSpan.Zero, BlockEventsPollInterval);
        SessionBecameActive?.Invoke(active);
    }

    private async Task PollBlockEventsAsync()
    {
        try
        {
            // Each call drains the service's queued events. A null list means nothing to report,
            // and errors are swallowed until the next 1.5-second tick.
            var response = await _serviceClient.SendAsync(new ServiceCommand("DrainBlockEvents", null, null));
            if (response.BlockEvents == null) return;
            foreach (var blockEvent in response.BlockEvents)
                SomethingBlocked?.Invoke(blockEvent.Kind, blockEvent.Label);
        }
        catch
        {
        }
    }

    // Returns true once nothing more needs pushing (including when the session ended meanwhile),
    // false if the service could not be reached and the push should be retried.
    private async Task<bool> TryPushToggleBlockingAsync(List<string> hostnames, List<string> processNames, string expectedSessionId)
    {
        // Order matters: lists first, then a check that the session is still current, and only
        // then StartBlocking. Without the check, StartBlocking could follow a StopBlocking already
        // sent by DeactivateAsync.
        try
        {
            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedHostnames", hostnames, null));
            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedProcesses", null, processNames));
            if (_activeSessionId != expectedSessionId)
            {
                DebugLog("TryPushToggleBlockingAsync: session ended before StartBlocking -- refusing to send it");
                return true;
            }
            // Only an exception counts as a failure to retry. A response with Ok false or an Error
            // is logged and still returns true.
            var response = await _serviceClient.SendAsync(new ServiceCommand("StartBlocking", null, null));
            DebugLog($"TryPushToggleBlockingAsync: succeeded, Ok={response.Ok} Error={response.Error} BlockingActive={response.BlockingActive} WebsiteBlockerError={response.WebsiteBlockerError}");
            // A website-blocker error is reported through the event but still counts as pushed.
            if (response.WebsiteBlockerError != null)
                WebsiteBlockingFailed?.Invoke(response.WebsiteBlockerError);
            return true;
        }
        catch (Exception ex)
        {
            DebugLog($"TryPushToggleBlockingAsync: threw: {ex}");
            return false;
        }
    }

    /// <summary>
    /// Judged against the current UTC time, with the same inputs the orchestrator gets, so a fixed
    /// session whose schedule is over is treated as stale instead of started.
    /// </summary>
    private static bool AlreadyExpired(ActiveSession active) =>
        PomodoroSchedule.GetPhase(
            active.StartedAt,
            TimeSpan.FromMinutes(active.Settings.FocusMinutes),
            TimeSpan.FromMinutes(active.Settings.BreakMinutes),
            active.Settings.Cycles,
            DateTimeOffset.UtcNow).Phase == SessionPhase.Ended;

    // A session started here, directly or for a calendar meeting, is this device's own to end.
    private bool StartedHere(ActiveSession active) =>
        active.StartedByDeviceId == _deviceId || active.StartedByDeviceId == "calendar:" + _deviceId;

    private async Task HandleLocalScheduleEndedAsync(ActiveSession active)
    {
        // Ignores a schedule end from a session that has since been replaced or deactivated.
        if (_activeSessionId != active.SessionId) return;
        if (StartedHere(active))
        {
            try
            {
                await _sessions.EndSessionAsync(_userId, _idToken, active.SessionId);
            }
            catch
            {
            }
        }
        // Local deactivation happens whether or not the server end call succeeded.
        await DeactivateAsync();
    }

    private async Task DeactivateAsync()
    {
        DebugLog("DeactivateAsync: called");
        // Local state is cleared before StopBlocking is awaited, so in-flight checks that compare
        // _activeSessionId see the end immediately.
        _orchestrator?.Stop();
        _orchestrator = null;
        _elapsedTimer?.Dispose();
        _elapsedTimer = null;
        _blockEventsPollTimer?.Dispose();
        _blockEventsPollTimer = null;
        _activeSessionId = null;
        CurrentSession = null;
        PausedSession = null;
        _togglePushPending = false;
        try
        {
            // A failed StopBlocking is only logged, and SessionBecameInactive is raised
            // regardless, including on the first reconcile when nothing was tracked.
            var response = await _serviceClient.SendAsync(new ServiceCommand("StopBlocking", null, null));
            DebugLog($"DeactivateAsync: StopBlocking sent, Ok={response.Ok} Error={response.Error} BlockingActive={response.BlockingActive}");
        }
        catch (Exception ex)
        {
            DebugLog($"DeactivateAsync: StopBlocking threw: {ex}");
        }
        SessionBecameInactive?.Invoke();
    }

    private static void DebugLog(string message)
    {
        try
        {
            // Reopens and appends to the log on every call. FileShare.ReadWrite lets calls from
            // other threads open the file concurrently.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo");
            Directory.CreateDirectory(dir);
            using var stream = new FileStream(Path.Combine(dir, "sync-debug.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream);
            writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
        catch (Exception ex)
        {
            // If writing fails, the exception goes to a second file, and failures there are
            // ignored, so DebugLog never throws to its callers.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo");
                Directory.CreateDirectory(dir);
                File.AppendAllText(Path.Combine(dir, "sync-debug-log-errors.log"),
                    $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} DebugLog failed: {ex}{Environment.NewLine}");
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Only calls Stop, so disposing also sends no StopBlocking and raises no
    /// SessionBecameInactive.
    /// </summary>
    public void Dispose() => Stop();
}
