/*
 * Shows the home screen of a focus-session app in one of three views (idle, active or paused),
 * driven by the MainWindow that arrives as the navigation parameter. On arrival it reads the
 * blocked site and app counts, subscribes to the owner's SessionSync events, picks a view from the
 * current or paused session, and starts a refresh of today's focus time and streak. Leaving the
 * page detaches the same handlers. Each event handler queues its UI work on the DispatcherQueue.
 * Active sessions in "fixed" mode show a countdown for the current phase, while other modes show
 * elapsed time.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using MelvaTo.Services;
using MelvaTo.Session;
using System;
using System.IO;
using Windows.UI;

namespace MelvaTo.Pages;

public sealed partial class HomePage : Page
{
    /// <summary>
    /// Assigned in OnNavigatedTo; until then it is null despite the null! marker, so members that
    /// read it must not run before navigation.
    /// </summary>
    private MainWindow _owner = null!;

    public HomePage()
    {
        InitializeComponent();
        // Required caching reuses this instance, so OnNavigatedTo runs again on every return;
        // OnNavigatedFrom must detach the handlers or each visit would add a second subscription.
        NavigationCacheMode = Microsoft.UI.Xaml.Navigation.NavigationCacheMode.Required;
    }

    protected override void OnNavigatedTo(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);

        // The parameter must be a MainWindow; any other object makes this cast throw.
        _owner = (MainWindow)e.Parameter;
        UpdateBlockingStat();

        var sync = _owner.SessionSync;
        if (sync is not null)
        {
            sync.SessionBecameActive += OnSessionBecameActive;
            sync.SessionBecameInactive += OnSessionBecameInactive;
            sync.SessionPausedOnThisDevice += OnSessionPausedOnThisDevice;
            sync.Tick += OnTick;
            sync.ElapsedTick += OnElapsedTick;
            sync.WebsiteBlockingFailed += OnWebsiteBlockingFailed;

            // A current session takes priority over a paused one, and idle is the fallback when
            // neither exists.
            if (sync.CurrentSession is { } session)
                ShowActive(session);
            else if (sync.PausedSession is { } paused)
                ShowPaused(paused);
            else
                ShowIdle();

            // The task is discarded, which is acceptable only because RefreshStatsAsync catches
            // its own exceptions.
            _ = RefreshStatsAsync();
        }
        else
        {
            // Without a sync service the stat texts are not refreshed.
            ShowIdle();
        }
    }

    private async System.Threading.Tasks.Task RefreshStatsAsync()
    {
        var sync = _owner.SessionSync;
        if (sync is null) return;

        // Placeholders are written before the awaits so no stale figures remain; if either fetch
        // throws, these zeros stay visible.
        StreakText.Text = string.Format(LocalizedStrings.Get("Home_DayStreak"), 0);
        IdleFocusTimeStatText.Text = "0s";
        ActiveFocusTimeStatText.Text = "0s";

        try
        {
            var focusSeconds = await sync.GetTodayFocusSecondsAsync();
            var streak = await sync.GetCurrentStreakDaysAsync();
            // The writes are queued so they run on the UI thread, whichever thread resumes after
            // the awaits.
            DispatcherQueue.TryEnqueue(() =>
            {
                var formatted = FormatFocusStat(TimeSpan.FromSeconds(focusSeconds));
                IdleFocusTimeStatText.Text = formatted;
                ActiveFocusTimeStatText.Text = formatted;
                StreakText.Text = string.Format(LocalizedStrings.Get("Home_DayStreak"), streak);
            });
        }
        catch (Exception ex)
        {
            TryLogStatsError(ex);
        }
    }

    /// <summary>
    /// Seconds are dropped above one minute. For example, 3725 s gives "1h 2m", 90 s gives "1m",
    /// and 45 s gives "45s".
    /// </summary>
    private static string FormatFocusStat(TimeSpan span)
    {
        if (span.TotalHours >= 1)
            return $"{(int)span.TotalHours}h {span.Minutes}m";
        if (span.TotalMinutes >= 1)
            return $"{(int)span.TotalMinutes}m";
        return $"{(int)span.TotalSeconds}s";
    }

    private void UpdateBlockingStat()
    {
        var siteCount = _owner.BlockedSites.Count;
        var appCount = _owner.BlockedProcessNames.Count;
        // Only a count of exactly 1 takes the singular label, so 0 sites uses the plural label.
        var siteLabel = LocalizedStrings.Get(siteCount == 1 ? "Home_Site" : "Home_Sites");
        var appLabel = LocalizedStrings.Get(appCount == 1 ? "Home_App" : "Home_Apps");
        // The format string receives four arguments in the order site count, site label, app
        // count, app label.
        var stat = string.Format(
            LocalizedStrings.Get("Home_BlockingStat"), siteCount, siteLabel, appCount, appLabel);
        IdleBlockingStatText.Text = stat;
        ActiveBlockingStatText.Text = stat;
    }

    /// <summary>
    /// Appends a timestamped line to sync-debug.log under LocalApplicationData\MelvaTo. Any failure
    /// while logging is swallowed, so an error can never escape from the catch block in
    /// RefreshStatsAsync.
    /// </summary>
    private static void TryLogStatsError(Exception ex)
    {
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo");
            Directory.CreateDirectory(dir);
            using var stream = new FileStream(
                Path.Combine(dir, "sync-debug.log"), FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            using var writer = new StreamWriter(stream);
            writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} HomePage.RefreshStatsAsync failed: {ex}");
        }
        catch { }
    }

    protected override void OnNavigatedFrom(Microsoft.UI.Xaml.Navigation.NavigationEventArgs e)
    {
        base.OnNavigatedFrom(e);

        var sync = _owner.SessionSync;
        if (sync is not null)
        {
            sync.SessionBecameActive -= OnSessionBecameActive;
            sync.SessionBecameInactive -= OnSessionBecameInactive;
            sync.SessionPausedOnThisDevice -= OnSessionPausedOnThisDevice;
            sync.Tick -= OnTick;
            sync.ElapsedTick -= OnElapsedTick;
            sync.WebsiteBlockingFailed -= OnWebsiteBlockingFailed;
        }
    }

    /// <summary>
    /// Sync events may be raised off the UI thread, so every view change, and the stats refresh
    /// that writes TextBlocks before its first await, goes through the DispatcherQueue.
    /// </summary>
    private void OnSessionBecameActive(ActiveSession active)
    {
        DispatcherQueue.TryEnqueue(() => { ShowActive(active); _ = RefreshStatsAsync(); });
    }

    private void OnSessionBecameInactive()
    {
        DispatcherQueue.TryEnqueue(() => { ShowIdle(); _ = RefreshStatsAsync(); });
    }

    private void OnSessionPausedOnThisDevice(ActiveSession active)
    {
        // Unlike the active and inactive handlers, this one does not refresh the stats.
        DispatcherQueue.TryEnqueue(() => ShowPaused(active));
    }

    private void OnTick(PhaseInfo info)
    {
        DispatcherQueue.TryEnqueue(() => UpdateFixedTimer(info));
    }

    private void OnElapsedTick(TimeSpan elapsed)
    {
        DispatcherQueue.TryEnqueue(() => UpdateToggleTimer(elapsed));
    }

    private void OnWebsiteBlockingFailed(string reason)
    {
        DispatcherQueue.TryEnqueue(() =>
        {
            BlockingFailedReasonText.Text = reason;
            BlockingFailedBanner.Visibility = Visibility.Visible;
        });
    }

    private void ShowIdle()
    {
        MainPanel.Visibility = Visibility.Visible;
        PausedPanel.Visibility = Visibility.Collapsed;
        IdleContent.Visibility = Visibility.Visible;
        ActiveContent.Visibility = Visibility.Collapsed;
        // The card is dimmed when idle and restored to full opacity by ShowActive.
        CardImage.Opacity = 0.85;
        StopPulseGlow();
    }

    private void ShowPaused(ActiveSession active)
    {
        MainPanel.Visibility = Visibility.Collapsed;
        PausedPanel.Visibility = Visibility.Visible;
        StopPulseGlow();
    }

    private void StopPulseGlow()
    {
        // The start animation is stopped first so that it and the stop animation never run at the
        // same time; ShowActive does the reverse.
        PulseGlowStartStoryboard.Stop();
        PulseGlowStopStoryboard.Begin();
    }

    private void ShowActive(ActiveSession active)
    {
        MainPanel.Visibility = Visibility.Visible;
        PausedPanel.Visibility = Visibility.Collapsed;
        IdleContent.Visibility = Visibility.Collapsed;
        ActiveContent.Visibility = Visibility.Visible;
        CardImage.Opacity = 1.0;

        PulseGlowStopStoryboard.Stop();
        PulseGlowStartStoryboard.Begin();

        // Clears a banner left from an earlier failure; only OnWebsiteBlockingFailed shows it
        // again.
        BlockingFailedBanner.Visibility = Visibility.Collapsed;

        // This is an exact string match, so any other Mode value, including null, takes the
        // elapsed-time branch.
        if (active.Settings.Mode == "fixed")
        {
            // Computes the phase right away from the start time and the current time, so the timer
            // is correct before the first Tick arrives.
            var info = PomodoroSchedule.GetPhase(
                active.StartedAt,
                TimeSpan.FromMinutes(active.Settings.FocusMinutes),
                TimeSpan.FromMinutes(active.Settings.BreakMinutes),
                active.Settings.Cycles,
                DateTimeOffset.UtcNow);

            UpdateFixedTimer(info);
        }
        else
        {
            PhaseBadgeText.Text = LocalizedStrings.Get("Home_PhaseFocus");
            TimerSubtext.Visibility = Visibility.Visible;
            TimerSubtext.Text = LocalizedStrings.Get("Home_FocusedRunsUntilEnd");
            UpdateToggleTimer(DateTimeOffset.UtcNow - active.StartedAt);
        }
    }

    private void UpdateFixedTimer(PhaseInfo info)
    {
        // Ignores ticks while the active view is hidden, such as a tick already queued before the
        // page switched to idle or paused.
        if (ActiveContent.Visibility != Visibility.Visible) return;

        PhaseBadgeText.Text = LocalizedStrings.Get(info.Phase switch
        {
            SessionPhase.Focus => "Home_PhaseFocus",
            SessionPhase.Break => "Home_PhaseBreak",
            _ => "Home_PhaseEnded"
        });

        TimerText.Text = FormatDuration(info.RemainingInPhase);

        // With a single cycle the counter is hidden, and so is the subtext that the elapsed-time
        // branch sets.
        if (info.TotalCycles > 1)
        {
            TimerSubtext.Visibility = Visibility.Visible;
            TimerSubtext.Text = string.Format(LocalizedStrings.Get("Home_CycleCount"), info.CycleNumber, info.TotalCycles);
        }
        else
        {
            TimerSubtext.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Hours are totalled rather than wrapped at 24. For example, 1h 5m 3s gives "1h 5m 3s", 125 s
    /// gives "2m 5s", and 25 h gives "25h 0m 0s".
    /// </summary>
    private static string FormatDuration(TimeSpan span)
    {
        var hours = (int)span.TotalHours;
        return hours > 0
            ? $"{hours}h {span.Minutes}m {span.Seconds}s"
            : $"{span.Minutes}m {span.Seconds}s";
    }

    private void UpdateToggleTimer(TimeSpan elapsed)
    {
        if (ActiveContent.Visibility != Visibility.Visible) return;
        TimerText.Text = FormatDuration(elapsed);
    }

    private void ViewBlockList_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Passes the same owner forward so the next page receives the same navigation parameter.
        Frame.Navigate(typeof(BlockListPage), _owner);
    }
}
