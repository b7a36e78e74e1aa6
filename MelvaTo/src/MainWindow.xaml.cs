using System.Collections.ObjectModel;
using System.Windows.Input;
using H.NotifyIcon.Core;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Pages;
using MelvaTo.Services;
using MelvaTo.Session;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Navigation;
using Microsoft.Win32;

namespace MelvaTo;

/// <summary>
/// The app's one main window: the sign-in screen while signed out, else the Home / Block list /
/// Settings pages, which read and change the signed-in state through it. Signed in, it owns the
/// sync loop that follows the account's sessions, so it lives on hidden in the tray when closed.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>The name the user sees, as in the localized strings.</summary>
    private const string AppName = "JALBETOR";
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValueName = "MelvaTo";

    private readonly TrayIconWithContextMenu _trayIcon = new();
    /// <summary>Kept for the app's lifetime: the tray shows this icon's handle.</summary>
    private readonly System.Drawing.Icon _trayIconImage = new(Path.Combine(AppContext.BaseDirectory, "Assets", "TrayIcon.ico"));
    private readonly UpdateChecker _updateChecker = new();
    /// <summary>Completed once the content is on screen; dialogs need its XamlRoot.</summary>
    private readonly TaskCompletionSource _contentLoaded = new();
    private UpdateInfo? _pendingUpdate;
    private bool _showCountdownInTray;
    private bool _startOnLogin;
    private string _deviceType;
    private bool _exiting;

    public FirebaseAuthService Auth { get; } = new();
    /// <summary>Null while signed out.</summary>
    public SessionSyncLoop? SessionSync { get; private set; }
    public ObservableCollection<BlockedSiteEntry> BlockedSites { get; }
    public List<string> BlockedProcessNames { get; }
    public bool IsSessionActive => SessionSync?.IsSessionActive == true;
    public string? SignedInEmail { get; private set; }
    public bool IsMfaGateActive { get; private set; }
    public ICommand SignOutCommand { get; }

    public MainWindow()
    {
        InitializeComponent();
        Title = AppName;

        var settings = LocalAppSettingsStore.Load();
        _showCountdownInTray = settings.ShowCountdownInTray;
        _startOnLogin = settings.StartOnLogin;
        _deviceType = settings.DeviceType;
        var blocklists = LocalBlocklistStore.Load();
        BlockedSites = new ObservableCollection<BlockedSiteEntry>(blocklists.BlockedSites);
        BlockedProcessNames = blocklists.BlockedProcessNames;

        var signOut = new XamlUICommand();
        signOut.ExecuteRequested += (_, _) => SignOut();
        SignOutCommand = signOut;

        RootGrid.Loaded += (_, _) => _contentLoaded.TrySetResult();
        AppWindow.Closing += OnClosing;
        Closed += (_, _) =>
        {
            _trayIcon.Dispose();
            SessionSync?.Stop();
        };

        // The tray icon runs its own message thread, so its clicks are brought to the UI thread.
        _trayIcon.Icon = _trayIconImage.Handle;
        _trayIcon.ToolTip = AppName;
        _trayIcon.UseStandardTooltip = true;
        _trayIcon.ContextMenu = BuildTrayMenu();
        _trayIcon.MessageWindow.MouseEventReceived += (_, e) =>
        {
            if (e.MouseEvent == MouseEvent.IconLeftMouseUp)
                DispatcherQueue.TryEnqueue(BringToForeground);
        };
        _trayIcon.Create();
        LocalizationManager.LanguageChanged += () => _trayIcon.ContextMenu = BuildTrayMenu();

        ApplyStartOnLogin(_startOnLogin);
        _ = RestoreSignInAsync();
        _ = OfferUpdateAsync();
    }

    public bool ShowCountdownInTray
    {
        get => _showCountdownInTray;
        set
        {
            _showCountdownInTray = value;
            SaveSetting(s => s.ShowCountdownInTray = value);
            // Off shows the name at once; on waits for the next tick.
            if (!value) ShowTrayCountdown(null);
        }
    }

    public bool StartOnLogin
    {
        get => _startOnLogin;
        set
        {
            _startOnLogin = value;
            SaveSetting(s => s.StartOnLogin = value);
            ApplyStartOnLogin(value);
        }
    }

    /// <summary>"personal" or "company"; SettingsPage also sends it to the server.</summary>
    public string DeviceType
    {
        get => _deviceType;
        set
        {
            _deviceType = value;
            SaveSetting(s => s.DeviceType = value);
        }
    }

    /// <summary>
    /// Saved on disk first, so the lists are there at the next start, then handed to the sync
    /// loop, which pushes them to the blocking service at once while a session runs.
    /// </summary>
    public void SaveBlocklists()
    {
        LocalBlocklistStore.Save(new BlocklistData { BlockedSites = BlockedSites.ToList(), BlockedProcessNames = BlockedProcessNames });
        SessionSync?.UpdateBlocklists(BlockedHostnames(), BlockedProcessNames);
    }

    /// <summary>
    /// The --autostart launch at sign-in: App skips Activate, and the app waits in the tray,
    /// following sessions, until the user opens it.
    /// </summary>
    public void StartHidden() => AppWindow.Hide();

    public void BringToForeground()
    {
        AppWindow.Show();
        if (AppWindow.Presenter is OverlappedPresenter { State: OverlappedPresenterState.Minimized } presenter)
            presenter.Restore();
        Activate();
    }

    public void ClearMfaGate() => SetMfaGate(false);

    public void GoToHomeAfterMfaGateCleared() => ContentFrame.Navigate(typeof(HomePage), this);

    /// <summary>
    /// Everything a sign-in leads to, whether from the sign-in screen or from the stored refresh
    /// token at start.
    /// </summary>
    public async Task CompleteSignInAsync(AuthSession session, string? email)
    {
        SignedInEmail = email;
        var settings = LocalAppSettingsStore.Load();
        settings.LastSignedInEmail = email;
        // Made once and kept, so this computer keeps one device document (type, language, pause
        // flag) on the account across sign-ins.
        settings.DeviceId ??= Guid.NewGuid().ToString("N");
        LocalAppSettingsStore.Save(settings);
        // Before Start: the loop refreshes its ID token from the stored refresh token.
        CredentialStore.SaveRefreshToken(session.RefreshToken);

        var sync = new SessionSyncLoop(new ServiceClient(), session.UserId, session.IdToken, settings.DeviceId,
            BlockedHostnames(), BlockedProcessNames);
        sync.SomethingBlocked += (_, label) => DispatcherQueue.TryEnqueue(() => BlockedOverlayWindow.ShowFor(label));
        sync.Tick += info => ShowTrayCountdown(info.Phase == SessionPhase.Ended ? null
            : $"{LocalizedStrings.Get(info.Phase == SessionPhase.Focus ? "Home_PhaseFocus" : "Home_PhaseBreak")} {FormatCountdown(info.RemainingInPhase)}");
        sync.ElapsedTick += elapsed => ShowTrayCountdown($"{LocalizedStrings.Get("Home_PhaseFocus")} {FormatCountdown(elapsed)}");
        sync.SessionBecameInactive += () => ShowTrayCountdown(null);
        sync.SessionPausedOnThisDevice += _ => ShowTrayCountdown(null);
        SessionSync = sync;
        sync.Start(SessionSyncLoop.DefaultPollInterval);
        _ = SendDeviceSettingsAsync(sync);

        var gate = await IsMfaRequiredButNotEnrolledAsync(session, sync);
        // The pages are built once the window is first shown: a start in the tray waits for the
        // user to open it, while the loop above already follows the sessions.
        await _contentLoaded.Task;
        // Signed out from the tray meanwhile.
        if (SessionSync != sync) return;
        SetMfaGate(gate);
        SignInFrame.Visibility = Visibility.Collapsed;
        SignInFrame.Content = null;
        NavView.Visibility = Visibility.Visible;
        ContentFrame.Navigate(gate ? typeof(SettingsPage) : typeof(HomePage), this);
        _ = ShowOrgDeletionNoticeAsync(sync);
    }

    /// <summary>
    /// A stored refresh token signs in without the screen. The server refusing it (revoked,
    /// account disabled) clears it; no answer at all (offline) keeps it for the next start, and
    /// the sign-in screen says so.
    /// </summary>
    private async Task RestoreSignInAsync()
    {
        var refreshToken = CredentialStore.TryLoadRefreshToken();
        if (refreshToken is null)
        {
            ShowSignIn(null);
            return;
        }
        AuthSession session;
        try
        {
            session = await Auth.RefreshSignInAsync(refreshToken);
        }
        catch (InvalidOperationException)
        {
            CredentialStore.Clear();
            ShowSignIn(null);
            return;
        }
        catch (Exception)
        {
            ShowSignIn(LocalizedStrings.Get("Auth_CouldntReachServerKeepingSession"));
            return;
        }
        await CompleteSignInAsync(session, LocalAppSettingsStore.Load().LastSignedInEmail);
    }

    private void ShowSignIn(string? notice)
    {
        NavView.Visibility = Visibility.Collapsed;
        SignInFrame.Visibility = Visibility.Visible;
        SignInFrame.Navigate(typeof(SignInPage), this);
        if (notice is not null)
            ((SignInPage)SignInFrame.Content).ShowNotice(notice);
    }

    /// <summary>
    /// Refused while a session is active: blocking must not end by signing out.
    /// </summary>
    private async void SignOut()
    {
        if (SessionSync is null) return;
        if (IsSessionActive)
        {
            BringToForeground();
            await ShowDialogAsync(new ContentDialog
            {
                Title = LocalizedStrings.Get("Auth_CantLogOutTitle"),
                Content = LocalizedStrings.Get("Auth_CantLogOutMessage"),
                CloseButtonText = LocalizedStrings.Get("Common_CloseButton"),
            });
            return;
        }

        CredentialStore.Clear();
        SessionSync.Stop();
        SessionSync = null;
        SignedInEmail = null;
        SetMfaGate(false);
        OrgRemovedInfoBar.IsOpen = false;
        ShowTrayCountdown(null);
        ShowSignIn(null);
    }

    /// <summary>
    /// While the gate is on, Settings (where two-factor is set up) is the only page open to the
    /// user; finishing enrolment there clears it.
    /// </summary>
    private void SetMfaGate(bool on)
    {
        IsMfaGateActive = on;
        HomeNavItem.IsEnabled = !on;
        BlockListNavItem.IsEnabled = !on;
    }

    /// <summary>
    /// The organisation's rule is on the user's settings document. If either read fails the
    /// window opens as usual; the gate is checked again at the next sign-in or start.
    /// </summary>
    private static async Task<bool> IsMfaRequiredButNotEnrolledAsync(AuthSession session, SessionSyncLoop sync)
    {
        try
        {
            return await new UserSettingsService().GetOrgRequiresMfaAsync(session.UserId, session.IdToken)
                && !await sync.IsMfaEnrolledAsync();
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The other apps show this device by its type and use its language, and both may have
    /// changed while signed out. Offline, they are sent at the next sign-in.
    /// </summary>
    private async Task SendDeviceSettingsAsync(SessionSyncLoop sync)
    {
        try
        {
            await sync.SetDeviceTypeAsync(DeviceType);
            await sync.SetLanguageAsync(LocalizationManager.CurrentLanguageCode);
        }
        catch (Exception)
        {
        }
    }

    private async Task ShowOrgDeletionNoticeAsync(SessionSyncLoop sync)
    {
        try
        {
            var scheduledAt = await sync.GetOrgDeletionScheduledAtAsync();
            if (scheduledAt is null || SessionSync != sync) return;
            OrgRemovedInfoBar.Title = LocalizedStrings.Get("OrgRemoved_Title");
            OrgRemovedInfoBar.Message = string.Format(LocalizedStrings.Get("OrgRemoved_Body"), scheduledAt.Value.ToLocalTime().ToString("D"));
            OrgRemovedInfoBar.IsOpen = true;
        }
        catch (Exception)
        {
        }
    }

    private IEnumerable<string> BlockedHostnames() => BlockedSites.SelectMany(site => site.Domains);

    private void NavView_SelectionChanged(NavigationView sender, NavigationViewSelectionChangedEventArgs args)
    {
        var page = args.SelectedItemContainer == SettingsNavItem ? typeof(SettingsPage)
            : args.SelectedItemContainer == BlockListNavItem ? typeof(BlockListPage)
            : typeof(HomePage);
        // ContentFrame_Navigated selects the item of the page just shown; that goes nowhere.
        if (ContentFrame.SourcePageType != page)
            ContentFrame.Navigate(page, this);
    }

    /// <summary>
    /// Pages also navigate the frame themselves (Home's "View block list"), so the pane's
    /// selection follows the frame.
    /// </summary>
    private void ContentFrame_Navigated(object sender, NavigationEventArgs e)
    {
        NavView.SelectedItem = e.SourcePageType == typeof(SettingsPage) ? SettingsNavItem
            : e.SourcePageType == typeof(BlockListPage) ? BlockListNavItem
            : HomeNavItem;
    }

    /// <summary>
    /// Signed in, the sync loop must keep following the account's sessions, so closing the window
    /// only hides it to the tray; the tray's Exit ends the app.
    /// </summary>
    private void OnClosing(AppWindow sender, AppWindowClosingEventArgs args)
    {
        if (SessionSync is null || _exiting) return;
        args.Cancel = true;
        sender.Hide();
    }

    private void ExitApp()
    {
        _exiting = true;
        Close();
        Application.Current.Exit();
    }

    private PopupMenu BuildTrayMenu() => new()
    {
        Items =
        {
            new PopupMenuItem(LocalizedStrings.Get("Tray_OpenJalbetor"), (_, _) => DispatcherQueue.TryEnqueue(BringToForeground)),
            new PopupMenuItem(LocalizedStrings.Get("Tray_SignOut"), (_, _) => DispatcherQueue.TryEnqueue(() => SignOutCommand.Execute(null))),
            new PopupMenuItem(LocalizedStrings.Get("Tray_Exit"), (_, _) => DispatcherQueue.TryEnqueue(ExitApp)),
        },
    };

    /// <summary>
    /// The loop's ticks come from timer threads, so the tooltip is written on the UI thread, in
    /// order; a tick that lands after the session ended finds it inactive and shows the name.
    /// </summary>
    private void ShowTrayCountdown(string? countdown) => DispatcherQueue.TryEnqueue(() =>
        _trayIcon.UpdateToolTip(countdown is not null && ShowCountdownInTray && IsSessionActive ? $"{AppName} · {countdown}" : AppName));

    /// <summary>For example 25:00, 4:59 or, past an hour, 1:02:03.</summary>
    private static string FormatCountdown(TimeSpan span) =>
        span.TotalHours >= 1 ? $"{(int)span.TotalHours}:{span:mm\\:ss}" : span.ToString(@"m\:ss");

    /// <summary>
    /// Checked once per start; a start in the tray makes the offer when the window is first shown.
    /// </summary>
    private async Task OfferUpdateAsync()
    {
        _pendingUpdate = await _updateChecker.CheckForUpdateAsync();
        if (_pendingUpdate is null) return;
        UpdateDialog.PrimaryButtonText = LocalizedStrings.Get("Update_RestartButton");
        UpdateDialog.CloseButtonText = LocalizedStrings.Get("Update_LaterButton");
        await ShowDialogAsync(UpdateDialog);
    }

    /// <summary>
    /// Restart: the dialog stays open through the download so its progress and any failure show
    /// in it. Only an installer whose signature verified reaches the update task, and the app then
    /// exits for the installer.
    /// </summary>
    private async void UpdateDialog_PrimaryButtonClick(ContentDialog sender, ContentDialogButtonClickEventArgs args)
    {
        args.Cancel = true;
        sender.IsPrimaryButtonEnabled = false;
        UpdateProgressBar.Value = 0;
        UpdateProgressBar.Visibility = Visibility.Visible;
        UpdateStatusText.Text = LocalizedStrings.Get("Update_Downloading");
        UpdateStatusText.Visibility = Visibility.Visible;
        try
        {
            await _updateChecker.DownloadAndVerifyAsync(_pendingUpdate!, new Progress<double>(p => UpdateProgressBar.Value = p));
            UpdateChecker.TriggerUpdate();
            ExitApp();
            return;
        }
        catch (UpdateVerificationException)
        {
            UpdateStatusText.Text = LocalizedStrings.Get("Update_VerificationFailed");
        }
        catch (Exception ex)
        {
            UpdateStatusText.Text = string.Format(LocalizedStrings.Get("Update_DownloadFailed"), ex.Message);
        }
        UpdateProgressBar.Visibility = Visibility.Collapsed;
        sender.IsPrimaryButtonEnabled = true;
    }

    /// <summary>
    /// A dialog needs the XamlRoot of content on screen, so one asked for while the app sits in
    /// the tray waits until the window is opened. WinUI allows one open dialog at a time and
    /// throws for a second ("Only a single ContentDialog can be open"); that one is not shown.
    /// </summary>
    private async Task ShowDialogAsync(ContentDialog dialog)
    {
        await _contentLoaded.Task;
        dialog.XamlRoot = Content.XamlRoot;
        try
        {
            await dialog.ShowAsync();
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// LocalizationManager saves the same file, so each change starts from what is on disk.
    /// </summary>
    private static void SaveSetting(Action<AppSettingsData> change)
    {
        var settings = LocalAppSettingsStore.Load();
        change(settings);
        LocalAppSettingsStore.Save(settings);
    }

    /// <summary>
    /// The Run key's value starts this exe with --autostart at sign-in to Windows, which App turns
    /// into a start hidden in the tray. Applied at every start too, so it follows a moved exe.
    /// </summary>
    private static void ApplyStartOnLogin(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (enabled)
            run.SetValue(RunValueName, $"\"{Environment.ProcessPath}\" --autostart");
        else
            run.DeleteValue(RunValueName, throwOnMissingValue: false);
    }
}
