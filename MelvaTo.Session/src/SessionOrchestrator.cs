using MelvaTo.Blocking.Ipc;
using System.IO;

namespace MelvaTo.Session;

public sealed class SessionOrchestrator : IDisposable
{
    private static void DebugLog(string message)
    {
        try
        {
            var path = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MelvaTo",
                "sync-debug.log");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream);
            writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
        catch { /* diagnostics must never break a session */ }
    }

    public event Action<PhaseInfo>? PhaseChanged;
    public event Action? SessionEnded;
    public event Action<PhaseInfo>? Tick;

    private readonly ServiceClient _serviceClient;
    private readonly List<string> _blockedHostnames;
    private readonly List<string> _blockedProcessNames;

    private Timer? _timer;
    private DateTimeOffset _startedAt;
    private TimeSpan _focus, _break;
    private int _cycles;
    private SessionPhase? _lastAppliedPhase;
    /// <summary>
    /// Cleared by Start so each new session resends its block lists.
    /// </summary>
    private bool _blocklistsConfigured;  // SetBlockedHostnames/SetBlockedProcesses sent once per session, not on every phase toggle
    private DateTimeOffset _lastHealthCheck = DateTimeOffset.MinValue;
    private static readonly TimeSpan HealthCheckInterval = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Read by timer callbacks on pool threads, hence volatile.
    /// </summary>
    private volatile bool _stopped = true;  // starts true; Start() flips it false -- session ended / not yet started

    public SessionOrchestrator(
        ServiceClient serviceClient,
        IEnumerable<string> blockedHostnames,
        IEnumerable<string> blockedProcessNames)
    {
        _serviceClient = serviceClient;
        _blockedHostnames = blockedHostnames.ToList();
        _blockedProcessNames = blockedProcessNames.ToList();
    }

    public event Action<string>? WebsiteBlockingFailed;  // fires when StartBlocking returns a non-null WebsiteBlockerError

    public void Start(DateTimeOffset startedAt, TimeSpan focus, TimeSpan brk, int cycles)
    {
        _startedAt = startedAt;
        _focus = focus;
        _break = brk;
        _cycles = cycles;
        _lastAppliedPhase = null;
        _blocklistsConfigured = false;
        _lastHealthCheck = DateTimeOffset.MinValue;

        // Callbacks already queued from an earlier session may still be running, since Stop does
        // not wait for them.
        _stopped = false;  // before the Timer is even created, so no async callback can observe the wiped state above
        // Due time zero makes the first tick apply the current phase at once; the callback is
        // fire-and-forget, so ticks can overlap if a service call takes more than a second.
        _timer = new Timer(_ => _ = TickAsync(), null, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }

    public void Stop()
    {
        _stopped = true;
        _timer?.Dispose();
        _timer = null;
    }

    private async Task TickAsync()
    {
        var info = PomodoroSchedule.GetPhase(_startedAt, _focus, _break, _cycles, DateTimeOffset.UtcNow);
        Tick?.Invoke(info);

        // Phase commands go out only on a change of phase, not every second.
        if (_lastAppliedPhase != info.Phase)
        {
            // Set before the await so overlapping ticks do not send the same phase command again.
            _lastAppliedPhase = info.Phase;
            try
            {
                await ApplyPhaseAsync(info.Phase);
            }
            catch
            {
                // Clearing it makes the next tick treat the phase as new and resend its commands.
                _lastAppliedPhase = null;  // allow retry on next tick
                return;
            }

            PhaseChanged?.Invoke(info);
            // Stop runs only after StopBlocking has been sent successfully, so a failed send keeps
            // the timer retrying.
            if (info.Phase == SessionPhase.Ended)
            {
                Stop();
                SessionEnded?.Invoke();
            }
        }
        else if (info.Phase == SessionPhase.Focus &&
                 DateTimeOffset.UtcNow - _lastHealthCheck >= HealthCheckInterval)
        {
            // During focus, periodically check that the service still reports blocking;
            // if it doesn't, re-apply focus protection from the session's own block lists.
            _lastHealthCheck = DateTimeOffset.UtcNow;
            await SelfHealFocusBlockingAsync();
        }
    }

    private async Task SelfHealFocusBlockingAsync()
    {
        try
        {
            var statusResponse = await _serviceClient.SendAsync(new ServiceCommand("GetStatus"));
            if (_stopped || _lastAppliedPhase != SessionPhase.Focus)
            {
                // Session ended or moved on from focus while GetStatus was in flight; a stale
                // response must not re-enable blocking for a break phase that already began.
                DebugLog("SelfHealFocusBlockingAsync: session ended or left focus while GetStatus was in flight -- not re-enabling blocking");
                return;
            }
            // A null status counts as not blocking and triggers a re-apply.
            if (statusResponse.BlockingActive == true)
                return;  // blocking is actually fine -- nothing to self-heal

            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedHostnames") { Hostnames = _blockedHostnames });
            await _serviceClient.SendAsync(new ServiceCommand("SetBlockedProcesses") { Names = _blockedProcessNames });
            _blocklistsConfigured = true;  // only after both sends succeed -- a failed config send must leave this false so the next focus phase retries the lists, not just StartBlocking
            // Checked again because the two list sends above awaited and the session may have
            // ended or left focus meanwhile.
            if (_stopped || _lastAppliedPhase != SessionPhase.Focus)
            {
                DebugLog("SelfHealFocusBlockingAsync: session ended or left focus before StartBlocking -- refusing to send it");
                return;
            }
            var response = await _serviceClient.SendAsync(new ServiceCommand("StartBlocking"));
            if (response.WebsiteBlockerError is not null)
                WebsiteBlockingFailed?.Invoke(response.WebsiteBlockerError);
        }
        catch
        {
            // Best-effort; the next health check tries again.
        }
    }

    /// <summary>
    /// Focus sends block lists when needed and then StartBlocking; Break and Ended both lift
    /// blocking. Exceptions propagate so the caller can retry.
    /// </summary>
    private async Task ApplyPhaseAsync(SessionPhase phase)
    {
        switch (phase)
        {
            case SessionPhase.Focus:
                if (!_blocklistsConfigured)
                {
                    // Send the block set once per session, not on every focus phase toggle.
                    await _serviceClient.SendAsync(new ServiceCommand("SetBlockedHostnames") { Hostnames = _blockedHostnames });
                    await _serviceClient.SendAsync(new ServiceCommand("SetBlockedProcesses") { Names = _blockedProcessNames });
                    _blocklistsConfigured = true;  // only after both sends succeed -- a failed config send must leave this false so the next focus phase retries the lists, not just StartBlocking
                }
                // Checked after the list sends, so an ended session, or one a later tick has
                // moved to its break, can still leave lists configured but never arms blocking.
                if (_stopped || _lastAppliedPhase != SessionPhase.Focus)
                {
                    // Session ended or left focus while this phase-apply was in flight;
                    // a stale async tick must not arm blocking after the focus period is over.
                    DebugLog("ApplyPhaseAsync: session ended or left focus before StartBlocking -- refusing to send it");
                    break;
                }
                var response = await _serviceClient.SendAsync(new ServiceCommand("StartBlocking"));
                if (response.WebsiteBlockerError is not null)
                    WebsiteBlockingFailed?.Invoke(response.WebsiteBlockerError);
                break;
            case SessionPhase.Break:
            case SessionPhase.Ended:
                await _serviceClient.SendAsync(new ServiceCommand("StopBlocking"));
                break;
        }
    }

    /// <summary>
    /// Disposing only stops the timer; it sends nothing to the service.
    /// </summary>
    public void Dispose() => Stop();
}
