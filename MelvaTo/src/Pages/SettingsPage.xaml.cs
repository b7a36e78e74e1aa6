/*
 * Drives the settings page: it mirrors preferences held by the MainWindow owner into switches, and
 * runs dialogs for changing the password, setting up or removing two-factor, sending feedback and
 * emergency unblocking. OnNavigatedTo takes the owner from the navigation parameter and starts
 * several loads without awaiting them, and most of them return quietly when the owner's
 * SessionSync is null. Connecting Slack, Teams, Google or Microsoft calendars and focus-block
 * grants follows one pattern: open the browser, wait for the redirect on a loopback listener,
 * check the returned state, then exchange the code. Loading flags stop change handlers from
 * reacting while code sets controls, and busy flags block repeat clicks while a flow runs.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Controls;
using MelvaTo.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Windows.System;

namespace MelvaTo.Pages;

public sealed partial class SettingsPage : Page
{
    /// <summary>
    /// Foreground for validation and failure messages in the password, two-factor and feedback
    /// dialogs.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush AuthErrorBrush =
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 214, 69, 69));
    /// <summary>
    /// Neutral foreground for progress text, and the colour each new attempt resets to so an
    /// earlier error colour does not linger.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.Media.SolidColorBrush AuthStatusBrush =
        new Microsoft.UI.Xaml.Media.SolidColorBrush(Windows.UI.Color.FromArgb(255, 153, 153, 158));

    /// <summary>
    /// Set from the navigation parameter in OnNavigatedTo and null until then, which is why
    /// OnLanguageChanged checks it before refreshing anything that reads it.
    /// </summary>
    private MainWindow _owner = null!;
    /// <summary>
    /// Set while a loaded value is pushed into WeekdayStreaksToggle, so its Toggled handler does
    /// not send that same value back to the server.
    /// </summary>
    private bool _loadingWeekdayStreaks;
    /// <summary>
    /// Set while OnNavigatedTo sets PersonalDeviceToggle, so the handler does not rewrite
    /// DeviceType with the value just read from it.
    /// </summary>
    private bool _loadingPersonalDevice;
    /// <summary>
    /// Last known Slack connection state; it picks the button label, the visibility of the DND
    /// note, and whether a click disconnects or connects.
    /// </summary>
    private bool _slackConnected;
    /// <summary>
    /// Teams counterpart of _slackConnected; it picks the label and whether TeamsConnectButton
    /// disconnects or connects.
    /// </summary>
    private bool _teamsConnected;
    /// <summary>
    /// True while a Slack connect or disconnect runs; it disables the button, switches to the
    /// Connecting or Disconnecting label and makes a second click return early.
    /// </summary>
    private bool _slackBusy;
    /// <summary>
    /// Teams counterpart of _slackBusy.
    /// </summary>
    private bool _teamsBusy;
    /// <summary>
    /// Last result of GetFocusBlockStatusAsync, null until it loads; the focus-block toggles read
    /// the grant flags from it and ChainFocusBlockConnectAsync skips its chain while it is null.
    /// </summary>
    private MelvaTo.Services.FocusBlockStatus? _focusBlockStatus;
    /// <summary>
    /// Set during a Google focus-block grant or disconnect so the switch is disabled and further
    /// Toggled events are ignored.
    /// </summary>
    private bool _googleFocusBlockBusy;
    /// <summary>
    /// Microsoft counterpart of _googleFocusBlockBusy.
    /// </summary>
    private bool _microsoftFocusBlockBusy;
    /// <summary>
    /// Silences both focus-block Toggled handlers while UpdateFocusBlockUi or a failure path sets
    /// IsOn, so those changes do not start a grant or a disconnect.
    /// </summary>
    private bool _loadingFocusBlockToggles;
    /// <summary>
    /// True during the Google calendar OAuth flow; RefreshCalendarUi then shows the Connecting
    /// label and disables the button, and the click handler returns early.
    /// </summary>
    private bool _googleCalendarBusy;
    /// <summary>
    /// Microsoft counterpart of _googleCalendarBusy.
    /// </summary>
    private bool _microsoftCalendarBusy;
    /// <summary>
    /// Set while the stored buffer is shown in CalendarBufferCombo, so SelectionChanged does not
    /// save the loaded value back.
    /// </summary>
    private bool _loadingCalendarBuffer;
    /// <summary>
    /// Cancellation source for the three-second confirm countdown in the emergency unblock dialog;
    /// each countdown start replaces it, and either cancel control cancels it.
    /// </summary>
    private CancellationTokenSource? _emergencyUnblockConfirmCts;
    /// <summary>
    /// Pending MFA credential from a sign-in that asked for a second factor during a password
    /// change; while it is non-null the Save button submits a code instead of passwords.
    /// </summary>
    private string? _changePasswordMfaCredential;
    /// <summary>
    /// Enrollment id passed with the pending credential to FinalizeMfaSignInAsync.
    /// </summary>
    private string? _changePasswordMfaEnrollmentId;
    /// <summary>
    /// New password kept from the MFA prompt until the code succeeds or ResetChangePasswordMfaState
    /// clears it, because the password fields are hidden during the code step.
    /// </summary>
    private string? _changePasswordPendingNewPassword;
    /// <summary>
    /// Session info from StartTotpEnrollmentAsync; the verify handler returns early while it is
    /// null and clears it after a successful enrollment.
    /// </summary>
    private string? _twoFactorSessionInfo;
    /// <summary>
    /// Set when verifying an enrollment clears the owner's MFA gate; TwoFactorDialog_Closed
    /// consumes it to go home once the dialog shuts.
    /// </summary>
    private bool _navigateHomeOnDialogClose;

    public SettingsPage()
    {
        InitializeComponent();
        // Routes the code box's Completed event to the same verification as the button, with all
        // its checks.
        TwoFactorCodeBox.Completed += TwoFactorCodeBox_Completed;
        // LanguageChanged is reached through the type, so it is a static event; the Unloaded
        // unsubscribe stops it from keeping a reference to this page and refreshing it after it
        // leaves the screen.
        LocalizationManager.LanguageChanged += OnLanguageChanged;
        Unloaded += (_, _) => LocalizationManager.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// Re-applies every string this page sets from code so it switches to the new language.
    /// </summary>
    private void OnLanguageChanged()
    {
        // The event can arrive before OnNavigatedTo has set the owner, and the refresh calls below
        // read from it.
        if (_owner == null)
        {
            return;
        }

        UpdateLanguageStatusText();
        RefreshCalendarUi();
        UpdateStatusSyncUi();
        // The label follows the password-change step: Verify while an MFA code is pending, Save
        // otherwise.
        ChangePasswordSaveButton.Content = _changePasswordMfaCredential != null
            ? LocalizedStrings.Get("Auth_VerifyButton")
            : LocalizedStrings.Get("Common_SaveButton");
        UpdateAppVersionText();
    }

    private void UpdateAppVersionText()
    {
        var version = Assembly.GetExecutingAssembly().GetName().Version;
        AppVersionText.Text = version is null
            ? ""
            : string.Format(
                LocalizedStrings.Get("Settings_VersionLabel"),
                $"{version.Major}.{version.Minor}.{version.Build}");
    }

    private void UpdateLanguageStatusText()
    {
        // Any language other than Estonian is shown as English.
        LanguageStatusInlineText.Text = LocalizationManager.CurrentLanguage == AppLanguage.Estonian ? "Eesti" : "English";
    }

    private void TwoFactorCodeBox_Completed(object? sender, string code)
    {
        // The code argument is ignored; the handler reads the box's Text itself, trims it and
        // checks it.
        TwoFactorVerifyButton_Click(TwoFactorVerifyButton, new RoutedEventArgs());
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        // The navigation parameter must be the MainWindow; any other value makes this cast throw.
        _owner = (MainWindow)e.Parameter;
        // The pattern shows the email only when it is non-null and non-empty; otherwise a generic
        // signed-in label is used.
        SignedInAsText.Text = _owner.SignedInEmail is { Length: > 0 } email
            ? string.Format(LocalizedStrings.Get("Settings_SignedInAsEmail"), email)
            : LocalizedStrings.Get("Settings_SignedIn");
        CountdownToggle.IsOn = _owner.ShowCountdownInTray;
        StartOnLoginToggle.IsOn = _owner.StartOnLogin;
        // Any DeviceType other than "company", null included, counts as personal; the flag keeps
        // this programmatic set from being written back.
        _loadingPersonalDevice = true;
        PersonalDeviceToggle.IsOn = _owner.DeviceType != "company";
        _loadingPersonalDevice = false;
        // Sign-out is disabled and dimmed to half opacity while a session is active, and a note is
        // shown instead.
        LogOutButton.IsEnabled = !_owner.IsSessionActive;
        LogOutButton.Opacity = _owner.IsSessionActive ? 0.5 : 1.0;
        LogOutActiveSessionText.Visibility = _owner.IsSessionActive ? Visibility.Visible : Visibility.Collapsed;
        UpdateLanguageStatusText();
        UpdateAppVersionText();
        MfaGateBanner.Visibility = _owner.IsMfaGateActive ? Visibility.Visible : Visibility.Collapsed;
        // While the owner's MFA gate is active the two-factor dialog opens straight away, not
        // awaited, so the loads below still start.
        if (_owner.IsMfaGateActive)
        {
            _ = OpenTwoFactorDialogAsync();
        }
        // These loads run at the same time and are not awaited; each one fills its own part of the
        // page when its server call returns.
        _ = LoadWeekdayStreaksAsync();
        _ = LoadTwoFactorStatusInlineAsync();
        _ = LoadStatusSyncAsync();
        _ = LoadFocusBlockStatusAsync();
        // Draws the calendar buttons from the connection state already held locally; the remote
        // refresh next redraws them once the server answers.
        RefreshCalendarUi();
        _ = RefreshRemoteCalendarProvidersAsync();
        _ = LoadCalendarBufferAsync();
        // Starts a calendar reconcile without awaiting it; a null SessionSync skips it.
        _owner.SessionSync?.ReconcileCalendarNowAsync();
    }

    private async Task LoadCalendarBufferAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        // A failed read leaves the combo as it was, and the finally clears the flag whatever
        // happens.
        try
        {
            var minutes = await sync.GetCalendarBufferMinutesAsync();
            // Set after the await so the flag covers only the programmatic selection below.
            _loadingCalendarBuffer = true;
            // Maps stored minutes to a combo index: 0, 5, 10 and 15 select items 0 to 3, and any
            // other value, such as 20, falls back to item 1.
            CalendarBufferCombo.SelectedIndex = minutes switch
            {
                0 => 0,
                5 => 1,
                10 => 2,
                15 => 3,
                _ => 1
            };
        }
        catch
        {
        }
        finally
        {
            _loadingCalendarBuffer = false;
        }
    }

    /// <summary>
    /// Saves the chosen item's Tag as whole minutes; a selection that is not a ComboBoxItem, or
    /// whose Tag does not parse as an integer, is ignored.
    /// </summary>
    private async void CalendarBufferCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_loadingCalendarBuffer)
        {
            return;
        }

        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        if (CalendarBufferCombo.SelectedItem is not ComboBoxItem item ||
            !int.TryParse(item.Tag?.ToString(), out var minutes))
        {
            return;
        }

        await sync.SetCalendarBufferMinutesAsync(minutes);
    }

    private async Task LoadWeekdayStreaksAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        try
        {
            // A failed read is swallowed and the switch keeps whatever state it had.
            var weekdayOnly = await sync.GetWeekdayOnlyStreaksAsync();
            _loadingWeekdayStreaks = true;
            WeekdayStreaksToggle.IsOn = weekdayOnly;
        }
        catch
        {
        }
        finally
        {
            _loadingWeekdayStreaks = false;
        }
    }

    private void CountdownToggle_Toggled(object sender, RoutedEventArgs e)
    {
        // Writes straight to the owner without a loading guard, so the initial set in
        // OnNavigatedTo can only write back the value the owner already holds.
        _owner.ShowCountdownInTray = CountdownToggle.IsOn;
    }

    private void WeekdayStreaksToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingWeekdayStreaks)
        {
            return;
        }

        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        // Saved without awaiting, so errors from the call are not observed here.
        _ = sync.SetWeekdayOnlyStreaksAsync(WeekdayStreaksToggle.IsOn);
    }

    private void StartOnLoginToggle_Toggled(object sender, RoutedEventArgs e)
    {
        _owner.StartOnLogin = StartOnLoginToggle.IsOn;
    }

    private void PersonalDeviceToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingPersonalDevice)
        {
            return;
        }

        // On maps to "personal" and off to "company", the same strings OnNavigatedTo compares
        // against; the server update is not awaited.
        var deviceType = PersonalDeviceToggle.IsOn ? "personal" : "company";
        _owner.DeviceType = deviceType;
        _owner.SessionSync?.SetDeviceTypeAsync(deviceType);
    }

    /// <summary>
    /// Opens the dialog from a clean state: empty fields, hidden status, and the password step
    /// instead of any leftover code step.
    /// </summary>
    private async void ChangePassword_Click(object sender, RoutedEventArgs e)
    {
        CurrentPasswordBox.Password = "";
        NewPasswordBox.Password = "";
        ConfirmNewPasswordBox.Password = "";
        ChangePasswordStatusText.Foreground = AuthStatusBrush;
        ChangePasswordStatusText.Text = "";
        // Visibility follows whether the text is non-empty; this pattern repeats for every status
        // line on the page, so clearing the text also hides the line.
        ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        ResetChangePasswordMfaState();
        // A ContentDialog needs the page's XamlRoot before ShowAsync can place it.
        ChangePasswordDialog.XamlRoot = XamlRoot;
        await ChangePasswordDialog.ShowAsync();
    }

    /// <summary>
    /// Returns the dialog to its first step and forgets the pending credential, enrollment id and
    /// new password, so the next Save starts with a fresh sign-in.
    /// </summary>
    private void ResetChangePasswordMfaState()
    {
        _changePasswordMfaCredential = null;
        _changePasswordMfaEnrollmentId = null;
        _changePasswordPendingNewPassword = null;
        ChangePasswordFieldsPanel.Visibility = Visibility.Visible;
        ChangePasswordMfaPanel.Visibility = Visibility.Collapsed;
        ChangePasswordMfaCodeBox.Text = "";
        ChangePasswordSaveButton.Content = LocalizedStrings.Get("Common_SaveButton");
    }

    /// <summary>
    /// Cancelling also drops any pending code step so the next opening starts at the password
    /// fields.
    /// </summary>
    private void ChangePasswordCancelButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        ResetChangePasswordMfaState();
        ChangePasswordDialog.Hide();
    }

    /// <summary>
    /// Two-step save: signing in again with the current password gives an id token, which
    /// ChangePasswordAsync then uses to set the new password. If that sign-in asks for MFA, the
    /// dialog switches to a code panel and the next press goes to SubmitChangePasswordMfaCodeAsync.
    /// </summary>
    private async void ChangePasswordSaveButton_Click(object sender, RoutedEventArgs e)
    {
        if (_changePasswordMfaCredential != null)
        {
            await SubmitChangePasswordMfaCodeAsync();
            return;
        }

        var currentPassword = CurrentPasswordBox.Password;
        var newPassword = NewPasswordBox.Password;
        var confirm = ConfirmNewPasswordBox.Password;
        // Checks run in order: current password present, new password at least 8 characters (7
        // fails, 8 passes), then the confirmation identical.
        if (string.IsNullOrEmpty(currentPassword))
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = LocalizedStrings.Get("Settings_EnterCurrentPassword");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        if (newPassword.Length < 8)
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = LocalizedStrings.Get("Common_PasswordTooShort");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        if (newPassword != confirm)
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = LocalizedStrings.Get("Common_PasswordsDontMatch");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        // The button stays disabled for the whole attempt; the finally re-enables it on every
        // exit, including the early returns inside the try.
        ChangePasswordSaveButton.IsEnabled = false;
        ChangePasswordStatusText.Foreground = AuthStatusBrush;
        ChangePasswordStatusText.Text = "";
        ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            var email = _owner.SignedInEmail;
            // Signing in again needs the signed-in email; without it the current password cannot
            // be checked.
            if (email == null)
            {
                ChangePasswordStatusText.Foreground = AuthErrorBrush;
                ChangePasswordStatusText.Text = LocalizedStrings.Get("Common_CouldntVerifySession");
                ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            AuthSession session;
            try
            {
                // The fresh sign-in proves the current password and yields the id token that
                // ChangePasswordAsync needs.
                session = await _owner.Auth.SignInWithEmailPasswordAsync(email, currentPassword);
            }
            catch (MfaRequiredException ex)
            {
                // Keeps what the code step needs, including the new password, because the fields
                // panel is hidden from here on.
                _changePasswordMfaCredential = ex.MfaPendingCredential;
                _changePasswordMfaEnrollmentId = ex.TotpEnrollmentId;
                _changePasswordPendingNewPassword = newPassword;
                ChangePasswordFieldsPanel.Visibility = Visibility.Collapsed;
                ChangePasswordMfaPanel.Visibility = Visibility.Visible;
                ChangePasswordMfaCodeBox.Text = "";
                ChangePasswordSaveButton.Content = LocalizedStrings.Get("Auth_VerifyButton");
                ChangePasswordStatusText.Text = "";
                ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            catch (Exception)
            {
                // Any other sign-in failure is reported as a wrong current password, whatever its
                // cause.
                ChangePasswordStatusText.Foreground = AuthErrorBrush;
                ChangePasswordStatusText.Text = LocalizedStrings.Get("Settings_CurrentPasswordIncorrect");
                ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
                return;
            }
            // A failure here falls to the outer catch, which builds a readable message from the
            // exception.
            var changed = await _owner.Auth.ChangePasswordAsync(session.IdToken, newPassword);
            // The change revokes every earlier refresh token, so the one it returns is stored.
            CredentialStore.SaveRefreshToken(changed.RefreshToken);
            // Success closes the dialog without a confirmation message.
            ChangePasswordDialog.Hide();
        }
        catch (Exception ex)
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = AuthErrorMessages.Friendly(ex, "Verb_ChangePassword");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            ChangePasswordSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Completes the code branch: finalizes the pending sign-in with the code, changes the password
    /// with the resulting id token and stores the returned refresh token, as the direct path does.
    /// </summary>
    private async Task SubmitChangePasswordMfaCodeAsync()
    {
        // All three pending values must exist; if any is missing the user is told to close the
        // dialog and retry.
        if (_changePasswordMfaCredential == null || string.IsNullOrEmpty(_changePasswordMfaEnrollmentId) || _changePasswordPendingNewPassword == null)
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = LocalizedStrings.Get("Settings_SomethingWentWrongCloseRetry");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        var code = ChangePasswordMfaCodeBox.Text.Trim();
        // The trimmed code must be exactly six characters that char.IsDigit accepts: " 123456 "
        // passes, while "12345" and "12a456" fail.
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = LocalizedStrings.Get("Auth_Mfa_EnterCodePrompt");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        ChangePasswordSaveButton.IsEnabled = false;
        ChangePasswordStatusText.Foreground = AuthStatusBrush;
        ChangePasswordStatusText.Text = "";
        ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            // A wrong code or a failed change keeps the code panel and the pending values, so the
            // user can try another code.
            var session = await _owner.Auth.FinalizeMfaSignInAsync(_changePasswordMfaCredential, _changePasswordMfaEnrollmentId, code);
            var changed = await _owner.Auth.ChangePasswordAsync(session.IdToken, _changePasswordPendingNewPassword);
            CredentialStore.SaveRefreshToken(changed.RefreshToken);
            // Resetting before hiding drops the pending new password and credential once they have
            // been used.
            ResetChangePasswordMfaState();
            ChangePasswordDialog.Hide();
        }
        catch (Exception ex)
        {
            ChangePasswordStatusText.Foreground = AuthErrorBrush;
            ChangePasswordStatusText.Text = AuthErrorMessages.Friendly(ex, "Verb_VerifyCode");
            ChangePasswordStatusText.Visibility = string.IsNullOrEmpty(ChangePasswordStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
        finally
        {
            ChangePasswordSaveButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills the inline On/Off label; a failed check blanks it so no state is shown.
    /// </summary>
    private async Task LoadTwoFactorStatusInlineAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        try
        {
            var enrolled = await sync.IsMfaEnrolledAsync();
            TwoFactorStatusInlineText.Text = LocalizedStrings.Get(enrolled ? "Common_On" : "Common_Off");
        }
        catch
        {
            TwoFactorStatusInlineText.Text = "";
        }
    }

    /// <summary>
    /// Shows one of six panels by name: loading, off, on, disable, setup or backupCodes. Any other
    /// name, such as the empty string, hides all six. The close row is hidden only for the disable
    /// panel.
    /// </summary>
    private void SetTwoFactorPanel(string panel)
    {
        TwoFactorLoadingPanel.Visibility = panel == "loading" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorOffPanel.Visibility = panel == "off" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorOnPanel.Visibility = panel == "on" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorDisablePanel.Visibility = panel == "disable" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorSetupPanel.Visibility = panel == "setup" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorBackupCodesPanel.Visibility = panel == "backupCodes" ? Visibility.Visible : Visibility.Collapsed;
        TwoFactorCloseRow.Visibility = panel == "disable" ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clears the disable form and any old status before switching to the disable panel, which asks
    /// for both the password and a backup code.
    /// </summary>
    private void DisableTwoFactor_Tapped(object sender, TappedRoutedEventArgs e)
    {
        TwoFactorDisablePasswordBox.Password = "";
        TwoFactorDisableBackupCodeBox.Text = "";
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = "";
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        SetTwoFactorPanel("disable");
    }

    private void TwoFactorDisableCancel_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Backs out to the enrolled panel without changing anything.
        SetTwoFactorPanel("on");
    }

    /// <summary>
    /// Turns two-factor off with the email, the password and a trimmed backup code in one call.
    /// Success sets the inline label and the dialog to off; on failure ShowTwoFactorError decides
    /// whether a fresh sign-in is needed.
    /// </summary>
    private async void TwoFactorDisableConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        var password = TwoFactorDisablePasswordBox.Password;
        var backupCode = TwoFactorDisableBackupCodeBox.Text.Trim();

        // Both fields are required; an empty password, or a backup code that is empty after
        // trimming, stops here.
        if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(backupCode))
        {
            TwoFactorStatusText.Foreground = AuthErrorBrush;
            TwoFactorStatusText.Text = LocalizedStrings.Get("Auth_BackupCode_FillAllFields");
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        var email = _owner.SignedInEmail;
        if (string.IsNullOrEmpty(email))
        {
            TwoFactorStatusText.Foreground = AuthErrorBrush;
            TwoFactorStatusText.Text = LocalizedStrings.Get("Common_CouldntVerifySession");
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        // The button is disabled while the call runs and the finally re-enables it whatever the
        // outcome.
        TwoFactorDisableConfirmButton.IsEnabled = false;
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = LocalizedStrings.Get("Common_Verifying");
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            await sync.DisableMfaWithBackupCodeAsync(email, password, backupCode);
            TwoFactorStatusInlineText.Text = LocalizedStrings.Get("Common_Off");
            TwoFactorStatusText.Text = "";
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            SetTwoFactorPanel("off");
        }
        catch (Exception ex)
        {
            ShowTwoFactorError(ex, "Verb_DisableTwoFactor");
        }
        finally
        {
            TwoFactorDisableConfirmButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Shows the error in the two-factor dialog and reveals TwoFactorSignOutButton when the
    /// error requires a fresh sign-in. Returns whether a fresh sign-in is required.
    /// </summary>
    private bool ShowTwoFactorError(Exception ex, string fallbackVerb)
    {
        TryLogTwoFactorDebug($"ShowTwoFactorError ({fallbackVerb}): {ex}");
        TwoFactorStatusText.Foreground = AuthErrorBrush;
        TwoFactorStatusText.Text = AuthErrorMessages.Friendly(ex, fallbackVerb);
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        var terminal = AuthErrorMessages.RequiresFreshSignIn(ex);
        TwoFactorSignOutButton.Visibility = terminal ? Visibility.Visible : Visibility.Collapsed;
        // When a fresh sign-in is needed no panel is of use, so all are hidden, leaving only the
        // message and the sign-out button.
        if (terminal)
        {
            SetTwoFactorPanel("");
        }
        return terminal;
    }

    /// <summary>
    /// Appends to %LOCALAPPDATA%\MelvaTo\sync-debug.log.
    /// </summary>
    private static void TryLogTwoFactorDebug(string message)
    {
        // Every failure, from creating the folder to writing, is swallowed so logging cannot break
        // the dialog. FileShare.ReadWrite lets the file be opened while others have it open, and
        // each line starts with a local timestamp to the millisecond.
        try
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MelvaTo");
            System.IO.Directory.CreateDirectory(dir);
            using var stream = new System.IO.FileStream(
                System.IO.Path.Combine(dir, "sync-debug.log"),
                System.IO.FileMode.Append,
                System.IO.FileAccess.Write,
                System.IO.FileShare.ReadWrite);
            using var writer = new System.IO.StreamWriter(stream);
            writer.WriteLine($"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff} {message}");
        }
        catch
        {
        }
    }

    private async void TwoFactor_Click(object sender, RoutedEventArgs e)
    {
        await OpenTwoFactorDialogAsync();
    }

    /// <summary>
    /// Resets the dialog to its loading panel, starts the status check without awaiting it, then
    /// shows the dialog; ShowAsync completes only when the dialog closes, so the check has to run
    /// alongside it.
    /// </summary>
    private async Task OpenTwoFactorDialogAsync()
    {
        // Dropping earlier session info stops the verify handler from finalizing an enrollment
        // started in an earlier opening.
        _twoFactorSessionInfo = null;
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = "";
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        TwoFactorSignOutButton.Visibility = Visibility.Collapsed;
        SetTwoFactorPanel("loading");
        _ = LoadTwoFactorStatusForDialogAsync();
        TwoFactorDialog.XamlRoot = XamlRoot;
        await TwoFactorDialog.ShowAsync();
    }

    private void TwoFactorSignOutButton_Click(object sender, RoutedEventArgs e)
    {
        // Hides the dialog first, then runs the owner's sign-out command.
        TwoFactorDialog.Hide();
        _owner.SignOutCommand.Execute(null);
    }

    /// <summary>
    /// Picks the first panel: enrolled users see the on panel and others go straight into
    /// enrollment setup, never the off panel. A missing SessionSync shows an error over the off
    /// panel.
    /// </summary>
    private async Task LoadTwoFactorStatusForDialogAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            TwoFactorStatusText.Foreground = AuthErrorBrush;
            TwoFactorStatusText.Text = LocalizedStrings.Get("Common_CouldntVerifySession");
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            SetTwoFactorPanel("off");
            return;
        }
        try
        {
            var enrolled = await sync.IsMfaEnrolledAsync();
            if (enrolled)
            {
                SetTwoFactorPanel("on");
            }
            else
            {
                await StartTotpEnrollmentFlowAsync();
            }
        }
        catch (Exception ex)
        {
            // A non-terminal error falls back to the off panel; a terminal one leaves all panels
            // hidden beside the sign-out button.
            if (!ShowTwoFactorError(ex, "Verb_CheckTwoFactorStatus"))
            {
                SetTwoFactorPanel("off");
            }
        }
    }

    private async void TwoFactorEnableButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled for the whole enrollment start so repeated clicks cannot begin several
        // enrollments at once.
        TwoFactorEnableButton.IsEnabled = false;
        try
        {
            await StartTotpEnrollmentFlowAsync();
        }
        finally
        {
            TwoFactorEnableButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Starts a TOTP enrollment and fills the setup panel: keeps the session info for verification,
    /// shows the shared secret for manual entry, clears the code box and renders a QR image of an
    /// otpauth URI built from the email and the secret.
    /// </summary>
    private async Task StartTotpEnrollmentFlowAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = "";
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            var enrollment = await sync.StartTotpEnrollmentAsync();
            _twoFactorSessionInfo = enrollment.SessionInfo;
            TwoFactorSecretKeyBox.Text = enrollment.SharedSecretKey;
            TwoFactorCodeBox.Clear();
            // A null email becomes an empty string in the URI.
            var pngBytes = TotpQrCode.GeneratePngBytes(TotpQrCode.BuildOtpAuthUri(_owner.SignedInEmail ?? "", enrollment.SharedSecretKey), 8);
            TwoFactorQrImage.Source = await BytesToBitmapImageAsync(pngBytes);
            SetTwoFactorPanel("setup");
        }
        catch (Exception ex)
        {
            // As on the dialog's first load, a non-terminal error falls back to the off panel.
            if (!ShowTwoFactorError(ex, "Verb_StartTwoFactorSetup"))
            {
                SetTwoFactorPanel("off");
            }
        }
    }

    /// <summary>
    /// Turns PNG bytes into a BitmapImage through an in-memory WinRT stream.
    /// </summary>
    private static async Task<Microsoft.UI.Xaml.Media.Imaging.BitmapImage> BytesToBitmapImageAsync(byte[] pngBytes)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        using (var writer = new Windows.Storage.Streams.DataWriter(stream))
        {
            writer.WriteBytes(pngBytes);
            await writer.StoreAsync();
            await writer.FlushAsync();
            // Detaching keeps the stream open when the writer is disposed at the end of this
            // block, since the bitmap still has to read from it.
            writer.DetachStream();
        }
        // Rewinds to the start; writing left the position at the end, where the decoder would find
        // no data.
        stream.Seek(0);
        var bitmap = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        await bitmap.SetSourceAsync(stream);
        return bitmap;
    }

    /// <summary>
    /// Finalizes the enrollment that StartTotpEnrollmentFlowAsync began using the six-digit code,
    /// then fetches and shows the first backup codes.
    /// </summary>
    private async void TwoFactorVerifyButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        var sessionInfo = _twoFactorSessionInfo;
        // Returns quietly when no enrollment is pending, such as after one has finished or when
        // the code box completes before setup.
        if (sync == null || sessionInfo == null)
        {
            return;
        }

        var code = TwoFactorCodeBox.Text.Trim();
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            TwoFactorStatusText.Foreground = AuthErrorBrush;
            TwoFactorStatusText.Text = LocalizedStrings.Get("Auth_Mfa_EnterCodePrompt");
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        TwoFactorVerifyButton.IsEnabled = false;
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = "";
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            await sync.FinalizeTotpEnrollmentAsync(sessionInfo, code);
            // Cleared at once so a repeated press cannot finalize the same enrollment twice.
            _twoFactorSessionInfo = null;
            TwoFactorStatusInlineText.Text = LocalizedStrings.Get("Common_On");
            // Enrolling meets the owner's MFA gate: the gate is cleared, the banner hidden, and
            // going home waits until the dialog closes.
            if (_owner.IsMfaGateActive)
            {
                _owner.ClearMfaGate();
                _navigateHomeOnDialogClose = true;
                MfaGateBanner.Visibility = Visibility.Collapsed;
            }
            TwoFactorStatusText.Text = LocalizedStrings.Get("Settings_GettingBackupCodes");
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            // If fetching codes fails here, two-factor is already on; the catch shows the error
            // and the setup panel stays.
            var codes = await sync.GenerateBackupCodesAsync();
            // One code per line, separated by Environment.NewLine.
            TwoFactorBackupCodesBox.Text = string.Join(Environment.NewLine, codes);
            TwoFactorStatusText.Text = "";
            TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            SetTwoFactorPanel("backupCodes");
        }
        catch (Exception ex)
        {
            ShowTwoFactorError(ex, "Verb_VerifyCode");
        }
        finally
        {
            TwoFactorVerifyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Replaces the shown backup codes with a new set from the server and switches to the
    /// backup-codes panel.
    /// </summary>
    private async void TwoFactorNewBackupCodesButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        TwoFactorNewBackupCodesButton.IsEnabled = false;
        TwoFactorStatusText.Foreground = AuthStatusBrush;
        TwoFactorStatusText.Text = "";
        TwoFactorStatusText.Visibility = string.IsNullOrEmpty(TwoFactorStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        try
        {
            var codes = await sync.GenerateBackupCodesAsync();
            TwoFactorBackupCodesBox.Text = string.Join(Environment.NewLine, codes);
            SetTwoFactorPanel("backupCodes");
        }
        catch (Exception ex)
        {
            ShowTwoFactorError(ex, "Verb_GetNewBackupCodes");
        }
        finally
        {
            TwoFactorNewBackupCodesButton.IsEnabled = true;
        }
    }

    private void TwoFactorDoneButton_Click(object sender, RoutedEventArgs e)
    {
        TwoFactorDialog.Hide();
    }

    private void TwoFactorCloseButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        TwoFactorDialog.Hide();
    }

    /// <summary>
    /// Runs on every close, however the dialog was closed, but goes home only once per cleared gate
    /// because the flag is reset before navigating.
    /// </summary>
    private void TwoFactorDialog_Closed(ContentDialog sender, ContentDialogClosedEventArgs args)
    {
        if (!_navigateHomeOnDialogClose)
        {
            return;
        }
        _navigateHomeOnDialogClose = false;
        _owner.GoToHomeAfterMfaGateCleared();
    }

    private async void ContactSupport_Click(object sender, RoutedEventArgs e)
    {
        // Opens the default mail handler addressed to support.
        await Launcher.LaunchUriAsync(new Uri("mailto:support@focusapp.example"));
    }

    private async void ReportBug_Click(object sender, RoutedEventArgs e)
    {
        BugReportMessageBox.Text = "";
        BugReportStatusText.Foreground = AuthStatusBrush;
        BugReportStatusText.Text = "";
        BugReportStatusText.Visibility = string.IsNullOrEmpty(BugReportStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        BugReportDialog.XamlRoot = XamlRoot;
        await BugReportDialog.ShowAsync();
    }

    /// <summary>
    /// Sends trimmed feedback text with the signed-in email, which may be null; an empty or
    /// whitespace-only message is rejected before anything is sent.
    /// </summary>
    private void BugReportSendButton_Click(object sender, RoutedEventArgs e)
    {
        var message = BugReportMessageBox.Text.Trim();
        if (message.Length == 0)
        {
            BugReportStatusText.Foreground = AuthErrorBrush;
            BugReportStatusText.Text = LocalizedStrings.Get("Settings_ReportBugEmptyMessage");
            BugReportStatusText.Visibility = string.IsNullOrEmpty(BugReportStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            return;
        }

        try
        {
            // The call is synchronous; any exception shows the failure message and keeps the text
            // for another try.
            JalbetorSentry.SubmitFeedback(message, _owner.SignedInEmail);
            BugReportStatusText.Foreground = AuthStatusBrush;
            BugReportStatusText.Text = LocalizedStrings.Get("Settings_ReportBugSentMessage");
            BugReportStatusText.Visibility = string.IsNullOrEmpty(BugReportStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
            // The box is cleared only after the send succeeds.
            BugReportMessageBox.Text = "";
        }
        catch
        {
            BugReportStatusText.Foreground = AuthErrorBrush;
            BugReportStatusText.Text = LocalizedStrings.Get("Settings_ReportBugFailedMessage");
            BugReportStatusText.Visibility = string.IsNullOrEmpty(BugReportStatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    private void BugReportCloseButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        BugReportDialog.Hide();
    }

    private async void PrivacyPolicy_Click(object sender, RoutedEventArgs e)
    {
        // Opens the privacy policy in the default browser.
        await Launcher.LaunchUriAsync(new Uri("https://focusapp.example/privacy"));
    }

    private void LogOut_Click(object sender, RoutedEventArgs e)
    {
        _owner.SignOutCommand.Execute(null);
    }

    private void LanguageEnglish_Click(object sender, RoutedEventArgs e)
    {
        // Applies the language locally first, then stores its code on the server without awaiting;
        // with no SessionSync the choice stays local.
        LocalizationManager.SetLanguage(AppLanguage.English);
        _owner.SessionSync?.SetLanguageAsync(LocalizationManager.CurrentLanguageCode);
    }

    private void LanguageEstonian_Click(object sender, RoutedEventArgs e)
    {
        LocalizationManager.SetLanguage(AppLanguage.Estonian);
        _owner.SessionSync?.SetLanguageAsync(LocalizationManager.CurrentLanguageCode);
    }

    /// <summary>
    /// Probes the blocking service with a GetStatus command over its IPC client: a reply within
    /// three seconds counts as ready and any exception as not ready. The reply's content is not
    /// inspected.
    /// </summary>
    private async void CheckBlockingStatus_Click(object sender, RoutedEventArgs e)
    {
        BlockingStatusInlineText.Text = LocalizedStrings.Get("Common_Checking");
        try
        {
            var client = new ServiceClient();
            await client.SendAsync(new ServiceCommand("GetStatus", null, null), TimeSpan.FromSeconds(3));
            BlockingStatusInlineText.Text = LocalizedStrings.Get("Settings_BlockingReady");
        }
        catch
        {
            BlockingStatusInlineText.Text = LocalizedStrings.Get("Settings_BlockingNotReady");
        }
    }

    /// <summary>
    /// Shows the dialog without awaiting it, then loads the quota while it is open. Without an
    /// active session the unblock button is hidden and a large cancel button replaces the cancel
    /// link; with one, the button stays disabled until the countdown ends.
    /// </summary>
    private async void EmergencyUnblock_Click(object sender, RoutedEventArgs e)
    {
        EmergencyUnblockStatusText.Text = "";
        EmergencyUnblockQuotaText.Text = LocalizedStrings.Get("Common_Checking");
        EmergencyUnblockActionButton.Content = LocalizedStrings.Get("Settings_Unblock");
        EmergencyUnblockActionButton.IsEnabled = false;
        EmergencyUnblockActionButton.Visibility = _owner.IsSessionActive ? Visibility.Visible : Visibility.Collapsed;
        EmergencyUnblockNoSessionText.Visibility = _owner.IsSessionActive ? Visibility.Collapsed : Visibility.Visible;
        EmergencyUnblockCancelLink.Visibility = _owner.IsSessionActive ? Visibility.Visible : Visibility.Collapsed;
        EmergencyUnblockCancelBigButton.Visibility = _owner.IsSessionActive ? Visibility.Collapsed : Visibility.Visible;
        EmergencyUnblockDialog.XamlRoot = XamlRoot;
        _ = EmergencyUnblockDialog.ShowAsync();

        try
        {
            var sync = _owner.SessionSync;
            if (sync != null)
            {
                var quota = await sync.GetEmergencyExitQuotaAsync();
                EmergencyUnblockQuotaText.Text = string.Format(LocalizedStrings.Get("Settings_UnblocksLeftThisMonth"), quota.ExitsRemaining);
                // The countdown runs only with an active session and at least one unblock left;
                // with 0 remaining the button stays disabled.
                if (_owner.IsSessionActive && quota.ExitsRemaining > 0)
                {
                    await StartEmergencyUnblockConfirmCountdownAsync();
                }
            }
            else
            {
                EmergencyUnblockQuotaText.Text = LocalizedStrings.Get("Common_NotSignedIn");
            }
        }
        catch (Exception ex)
        {
            // The exception's message is inserted into the localized text.
            EmergencyUnblockQuotaText.Text = string.Format(LocalizedStrings.Get("Settings_CouldntCheckQuota"), ex.Message);
        }
    }

    /// <summary>
    /// Enables the unblock button after a countdown shown on the button: 3, 2, 1, one second each.
    /// Starting again cancels any earlier countdown, so only the newest one can enable the button.
    /// </summary>
    private async Task StartEmergencyUnblockConfirmCountdownAsync()
    {
        _emergencyUnblockConfirmCts?.Cancel();
        var cts = new CancellationTokenSource();
        _emergencyUnblockConfirmCts = cts;
        for (int secondsLeft = 3; secondsLeft > 0; secondsLeft--)
        {
            EmergencyUnblockActionButton.Content = string.Format(LocalizedStrings.Get("Settings_ConfirmInSeconds"), secondsLeft);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(1), cts.Token);
            }
            catch (TaskCanceledException)
            {
                return;
            }
        }

        // Covers a cancel that lands after the last delay has already completed, so a dismissed
        // dialog's button is not re-enabled.
        if (cts.Token.IsCancellationRequested)
        {
            return;
        }
        EmergencyUnblockActionButton.Content = LocalizedStrings.Get("Settings_Unblock");
        EmergencyUnblockActionButton.IsEnabled = true;
    }

    private void EmergencyUnblockCancelButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        // Both cancel controls stop the countdown before hiding, so a countdown still pending
        // cannot enable the button after the dialog closes.
        _emergencyUnblockConfirmCts?.Cancel();
        EmergencyUnblockDialog.Hide();
    }

    private void EmergencyUnblockCancelBigButton_Click(object sender, RoutedEventArgs e)
    {
        _emergencyUnblockConfirmCts?.Cancel();
        EmergencyUnblockDialog.Hide();
    }

    /// <summary>
    /// Asks for one emergency exit. Granted closes the dialog; a refusal shows the remaining count
    /// and the exhausted message with the button left disabled; an exception shows its message and
    /// re-enables the button for another attempt.
    /// </summary>
    private async void EmergencyUnblockAction_Click(object sender, RoutedEventArgs e)
    {
        EmergencyUnblockActionButton.IsEnabled = false;
        EmergencyUnblockStatusText.Text = LocalizedStrings.Get("Settings_Unblocking");
        try
        {
            var sync = _owner.SessionSync;
            if (sync == null)
            {
                EmergencyUnblockStatusText.Text = LocalizedStrings.Get("Common_NotSignedIn");
                return;
            }
            var outcome = await sync.TryEmergencyUnblockAsync();
            if (outcome.Result == EmergencyExitResult.Granted)
            {
                EmergencyUnblockDialog.Hide();
                return;
            }

            EmergencyUnblockQuotaText.Text = string.Format(LocalizedStrings.Get("Settings_UnblocksLeftThisMonth"), outcome.ExitsRemaining);
            EmergencyUnblockStatusText.Text = LocalizedStrings.Get("Settings_EmergencyUnblocksExhausted");
        }
        catch (Exception ex)
        {
            EmergencyUnblockStatusText.Text = string.Format(LocalizedStrings.Get("Settings_CouldntUnblock"), ex.Message);
            EmergencyUnblockActionButton.IsEnabled = true;
        }
    }

    private async Task LoadStatusSyncAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        try
        {
            // Connection flags and the saved status message arrive in one call; a failure keeps
            // the current values.
            var (slackConnected, teamsConnected, statusMessage) = await sync.GetStatusSyncSettingsAsync();
            _slackConnected = slackConnected;
            _teamsConnected = teamsConnected;
            StatusMessageBox.Text = statusMessage;
            UpdateStatusSyncUi();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Each label comes from two flags: busy and connected gives Disconnecting, busy and not
    /// connected gives Connecting, and when not busy it is Disconnect or Connect.
    /// </summary>
    private void UpdateStatusSyncUi()
    {
        SlackConnectButton.Content = _slackBusy
            ? LocalizedStrings.Get(_slackConnected ? "Common_Disconnecting" : "Common_Connecting")
            : LocalizedStrings.Get(_slackConnected ? "Common_Disconnect" : "Common_Connect");
        SlackConnectButton.IsEnabled = !_slackBusy;
        SlackReconnectForDndNote.Visibility = _slackConnected ? Visibility.Visible : Visibility.Collapsed;
        TeamsConnectButton.Content = _teamsBusy
            ? LocalizedStrings.Get(_teamsConnected ? "Common_Disconnecting" : "Common_Connecting")
            : LocalizedStrings.Get(_teamsConnected ? "Common_Disconnect" : "Common_Connect");
        TeamsConnectButton.IsEnabled = !_teamsBusy;
    }

    /// <summary>
    /// When connected, disconnects. Otherwise it opens the authorize URL in the browser, waits for
    /// the redirect at /slack on the loopback listener, checks the state, and exchanges the code on
    /// the server.
    /// </summary>
    private async void SlackConnectButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null || _slackBusy)
        {
            return;
        }
        StatusSyncErrorText.Visibility = Visibility.Collapsed;
        if (_slackConnected)
        {
            _slackBusy = true;
            UpdateStatusSyncUi();
            await sync.DisconnectSlackAsync();
            _slackConnected = false;
            _slackBusy = false;
            UpdateStatusSyncUi();
            return;
        }

        _slackBusy = true;
        UpdateStatusSyncUi();
        // A fresh value of 32 hex digits for each attempt; a redirect carrying any other state is
        // rejected in the same way as a missing code.
        var state = Guid.NewGuid().ToString("N");
        await Launcher.LaunchUriAsync(new Uri(sync.SlackAuthorizeUrl(state)));
        var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/slack", 120000);
        // A null query, a missing code or state, or a state that does not match all end in the
        // same failure message.
        if (query == null || !query.TryGetValue("code", out var code) || !query.TryGetValue("state", out var returnedState) || returnedState != state)
        {
            _slackBusy = false;
            StatusSyncErrorText.Text = LocalizedStrings.Get("Settings_SlackConnectFailed");
            StatusSyncErrorText.Visibility = Visibility.Visible;
            UpdateStatusSyncUi();
            return;
        }

        // The exchange reports success as a bool; only true marks Slack as connected.
        var ok = await sync.ExchangeSlackAsync(code);
        _slackBusy = false;
        if (ok)
        {
            _slackConnected = true;
        }
        else
        {
            StatusSyncErrorText.Text = LocalizedStrings.Get("Settings_SlackConnectFailed");
            StatusSyncErrorText.Visibility = Visibility.Visible;
        }
        UpdateStatusSyncUi();
    }

    /// <summary>
    /// Same flow as the Slack button, with the /teams redirect path and Teams error text.
    /// </summary>
    private async void TeamsConnectButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null || _teamsBusy)
        {
            return;
        }
        StatusSyncErrorText.Visibility = Visibility.Collapsed;
        if (_teamsConnected)
        {
            _teamsBusy = true;
            UpdateStatusSyncUi();
            await sync.DisconnectTeamsAsync();
            _teamsConnected = false;
            _teamsBusy = false;
            UpdateStatusSyncUi();
            return;
        }

        _teamsBusy = true;
        UpdateStatusSyncUi();
        var state = Guid.NewGuid().ToString("N");
        await Launcher.LaunchUriAsync(new Uri(sync.TeamsAuthorizeUrl(state)));
        var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/teams", 120000);
        if (query == null || !query.TryGetValue("code", out var code) || !query.TryGetValue("state", out var returnedState) || returnedState != state)
        {
            _teamsBusy = false;
            StatusSyncErrorText.Text = LocalizedStrings.Get("Settings_TeamsConnectFailed");
            StatusSyncErrorText.Visibility = Visibility.Visible;
            UpdateStatusSyncUi();
            return;
        }

        var ok = await sync.ExchangeTeamsAsync(code);
        _teamsBusy = false;
        if (ok)
        {
            _teamsConnected = true;
        }
        else
        {
            StatusSyncErrorText.Text = LocalizedStrings.Get("Settings_TeamsConnectFailed");
            StatusSyncErrorText.Visibility = Visibility.Visible;
        }
        UpdateStatusSyncUi();
    }

    /// <summary>
    /// Saves the message each time the box loses focus, even when it is unchanged.
    /// </summary>
    private async void StatusMessageBox_LostFocus(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        await sync.SetStatusMessageAsync(StatusMessageBox.Text);
    }

    /// <summary>
    /// Caches the status for the toggles and the post-connect chain, then redraws the card; a
    /// failed load keeps the previous status.
    /// </summary>
    private async Task LoadFocusBlockStatusAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        try
        {
            _focusBlockStatus = await sync.GetFocusBlockStatusAsync();
            UpdateFocusBlockUi();
        }
        catch
        {
        }
    }

    private void UpdateFocusBlockUi()
    {
        var status = _focusBlockStatus;
        var googleConnected = _owner.SessionSync?.IsGoogleCalendarConnected() == true;
        var microsoftConnected = _owner.SessionSync?.IsMicrosoftCalendarConnected() == true;

        // The org name shows whenever the status has one, even when the card below stays hidden.
        if (!string.IsNullOrEmpty(status?.OrgName))
        {
            OrgNameText.Text = status.OrgName;
            OrgNameText.Visibility = Visibility.Visible;
        }
        else
        {
            OrgNameText.Visibility = Visibility.Collapsed;
        }

        // The card needs org membership and at least one connected calendar; each provider section
        // needs that provider's grant, and its switch is on only when the grant exists and blocks
        // are enabled.
        if (status == null || !status.InOrg || (!googleConnected && !microsoftConnected))
        {
            FocusBlocksCard.Visibility = Visibility.Collapsed;
            return;
        }

        FocusBlocksCard.Visibility = Visibility.Visible;
        GoogleFocusBlockSection.Visibility = status.GoogleGrantConnected ? Visibility.Visible : Visibility.Collapsed;
        MicrosoftFocusBlockSection.Visibility = status.MicrosoftGrantConnected ? Visibility.Visible : Visibility.Collapsed;
        GoogleFocusBlockToggle.IsEnabled = !_googleFocusBlockBusy;
        MicrosoftFocusBlockToggle.IsEnabled = !_microsoftFocusBlockBusy;
        // Guarded so that setting IsOn from server state does not start a grant or a disconnect.
        _loadingFocusBlockToggles = true;
        GoogleFocusBlockToggle.IsOn = status.GoogleGrantConnected && status.GoogleFocusBlockEnabled;
        MicrosoftFocusBlockToggle.IsOn = status.MicrosoftGrantConnected && status.MicrosoftFocusBlockEnabled;
        _loadingFocusBlockToggles = false;
    }

    /// <summary>
    /// Switch position and cached grant choose among three paths: no grant and switched on runs the
    /// OAuth grant, grant present and switched off disconnects the grant, and grant present and
    /// switched on enables blocks. Switching off with no grant does nothing.
    /// </summary>
    private async void GoogleFocusBlockToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingFocusBlockToggles || _googleFocusBlockBusy)
        {
            return;
        }
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        FocusBlockErrorText.Visibility = Visibility.Collapsed;
        var wantOn = GoogleFocusBlockToggle.IsOn;
        // A status that has not loaded yet counts as having no grant.
        var needsGrant = _focusBlockStatus?.GoogleGrantConnected != true;
        if (needsGrant)
        {
            if (!wantOn)
            {
                return;
            }

            _googleFocusBlockBusy = true;
            GoogleFocusBlockToggle.IsEnabled = false;
            var state = Guid.NewGuid().ToString("N");
            await Launcher.LaunchUriAsync(new Uri(sync.GoogleFocusBlockAuthorizeUrl(state)));
            var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/google-focusblock", 120000);
            string? code = null;
            var success = query != null && query.TryGetValue("code", out code) &&
                          query.TryGetValue("state", out var returnedState) && returnedState == state;
            if (success)
            {
                // The exchange runs only after the state check passes, and a false result is
                // handled like a bad redirect.
                success = await sync.ExchangeFocusBlockGoogleAsync(code!);
            }
            _googleFocusBlockBusy = false;
            if (!success)
            {
                FocusBlockErrorText.Text = LocalizedStrings.Get("Settings_GoogleCalendarConnectFailed");
                FocusBlockErrorText.Visibility = Visibility.Visible;
                // The failure path turns the switch back off under the loading flag so that change
                // is not taken as a new request.
                _loadingFocusBlockToggles = true;
                GoogleFocusBlockToggle.IsOn = false;
                GoogleFocusBlockToggle.IsEnabled = true;
                _loadingFocusBlockToggles = false;
                return;
            }
            // Reloading the status lets UpdateFocusBlockUi set the switch and sections from the
            // server.
            await LoadFocusBlockStatusAsync();
            return;
        }

        if (!wantOn)
        {
            _googleFocusBlockBusy = true;
            GoogleFocusBlockToggle.IsEnabled = false;
            // Switching blocks off removes the grant itself; this path never calls
            // SetFocusBlockEnabledAsync with false.
            await sync.DisconnectFocusBlockGoogleAsync();
            _googleFocusBlockBusy = false;
            await LoadFocusBlockStatusAsync();
            return;
        }

        // Reached only with a grant present and the switch on.
        await sync.SetFocusBlockEnabledAsync("google", true);
    }

    /// <summary>
    /// Microsoft counterpart of the Google handler, with the /microsoft-focusblock redirect path
    /// and Outlook error text.
    /// </summary>
    private async void MicrosoftFocusBlockToggle_Toggled(object sender, RoutedEventArgs e)
    {
        if (_loadingFocusBlockToggles || _microsoftFocusBlockBusy)
        {
            return;
        }
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        FocusBlockErrorText.Visibility = Visibility.Collapsed;
        var wantOn = MicrosoftFocusBlockToggle.IsOn;
        var needsGrant = _focusBlockStatus?.MicrosoftGrantConnected != true;
        if (needsGrant)
        {
            if (!wantOn)
            {
                return;
            }

            _microsoftFocusBlockBusy = true;
            MicrosoftFocusBlockToggle.IsEnabled = false;
            var state = Guid.NewGuid().ToString("N");
            await Launcher.LaunchUriAsync(new Uri(sync.MicrosoftFocusBlockAuthorizeUrl(state)));
            var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/microsoft-focusblock", 120000);
            string? code = null;
            var success = query != null && query.TryGetValue("code", out code) &&
                          query.TryGetValue("state", out var returnedState) && returnedState == state;
            if (success)
            {
                success = await sync.ExchangeFocusBlockMicrosoftAsync(code!);
            }
            _microsoftFocusBlockBusy = false;
            if (!success)
            {
                FocusBlockErrorText.Text = LocalizedStrings.Get("Settings_OutlookCalendarConnectFailed");
                FocusBlockErrorText.Visibility = Visibility.Visible;
                _loadingFocusBlockToggles = true;
                MicrosoftFocusBlockToggle.IsOn = false;
                MicrosoftFocusBlockToggle.IsEnabled = true;
                _loadingFocusBlockToggles = false;
                return;
            }
            await LoadFocusBlockStatusAsync();
            return;
        }

        if (!wantOn)
        {
            _microsoftFocusBlockBusy = true;
            MicrosoftFocusBlockToggle.IsEnabled = false;
            await sync.DisconnectFocusBlockMicrosoftAsync();
            _microsoftFocusBlockBusy = false;
            await LoadFocusBlockStatusAsync();
            return;
        }

        await sync.SetFocusBlockEnabledAsync("microsoft", true);
    }

    /// <summary>
    /// Pulls the connected providers from the server, then redraws the calendar buttons.
    /// </summary>
    private async Task RefreshRemoteCalendarProvidersAsync()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }
        await sync.RefreshConnectedCalendarProvidersAsync();
        RefreshCalendarUi();
    }

    /// <summary>
    /// Redraws both calendar buttons from SessionSync's connection state and the busy flags. The
    /// buffer section shows only while a calendar is connected, and the focus-block card is redrawn
    /// too because its visibility depends on a calendar being connected.
    /// </summary>
    private void RefreshCalendarUi()
    {
        var sync = _owner.SessionSync;
        if (sync == null)
        {
            return;
        }

        var googleConnected = sync.IsGoogleCalendarConnected();
        var microsoftConnected = sync.IsMicrosoftCalendarConnected();

        GoogleCalendarButton.Content = _googleCalendarBusy
            ? LocalizedStrings.Get(googleConnected ? "Common_Disconnecting" : "Common_Connecting")
            : LocalizedStrings.Get(googleConnected ? "Common_Disconnect" : "Common_Connect");
        GoogleCalendarButton.IsEnabled = !_googleCalendarBusy;

        MicrosoftCalendarButton.Content = _microsoftCalendarBusy
            ? LocalizedStrings.Get(microsoftConnected ? "Common_Disconnecting" : "Common_Connecting")
            : LocalizedStrings.Get(microsoftConnected ? "Common_Disconnect" : "Common_Connect");
        MicrosoftCalendarButton.IsEnabled = !_microsoftCalendarBusy;

        CalendarBufferSection.Visibility = (googleConnected || microsoftConnected) ? Visibility.Visible : Visibility.Collapsed;
        UpdateFocusBlockUi();
    }

    /// <summary>
    /// When connected, disconnects at once and redraws. Otherwise it runs an OAuth flow with PKCE,
    /// sending the challenge in the authorize URL and the verifier with the code exchange, after
    /// the same state check as the other flows.
    /// </summary>
    private async void GoogleCalendarButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null || _googleCalendarBusy)
        {
            return;
        }

        CalendarErrorText.Visibility = Visibility.Collapsed;
        if (sync.IsGoogleCalendarConnected())
        {
            await sync.DisconnectGoogleCalendarAsync();
            RefreshCalendarUi();
            return;
        }

        _googleCalendarBusy = true;
        RefreshCalendarUi();
        var state = Guid.NewGuid().ToString("N");
        // The verifier lives only in this call, so the exchange has to happen in this same call.
        var pkce = Pkce.Generate();
        await Launcher.LaunchUriAsync(new Uri(sync.GoogleCalendarAuthorizeUrl(state, pkce.Challenge)));
        var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/google-calendar", 120000);
        if (query == null || !query.TryGetValue("code", out var code) || !query.TryGetValue("state", out var returnedState) || returnedState != state)
        {
            _googleCalendarBusy = false;
            CalendarErrorText.Text = LocalizedStrings.Get("Settings_GoogleCalendarConnectFailed");
            CalendarErrorText.Visibility = Visibility.Visible;
            RefreshCalendarUi();
            return;
        }

        var ok = await sync.ExchangeGoogleCalendarCodeAsync(code, pkce.Verifier);
        _googleCalendarBusy = false;
        if (!ok)
        {
            CalendarErrorText.Text = LocalizedStrings.Get("Settings_GoogleCalendarConnectFailed");
            CalendarErrorText.Visibility = Visibility.Visible;
            RefreshCalendarUi();
            return;
        }

        // After a good exchange: records Google as connected, starts a reconcile without awaiting
        // it, and for org users offers the focus-block grant before the final redraw.
        await sync.MarkCalendarProviderConnectedAsync("google");
        sync.ReconcileCalendarNowAsync();
        await ChainFocusBlockConnectAsync("google", sync);
        RefreshCalendarUi();
    }

    private async Task ChainFocusBlockConnectAsync(string provider, MelvaTo.Services.SessionSyncLoop sync)
    {
        // Org-claimed users with an unconnected grant get an inline chain instead of a passive prompt.
        var status = _focusBlockStatus;
        // A null cached status also skips the chain, so if the status load is still running when
        // the calendar connects, no grant is offered.
        if (status == null || !status.InOrg || (provider == "google" ? status.GoogleGrantConnected : status.MicrosoftGrantConnected))
        {
            return;
        }
        var state = Guid.NewGuid().ToString("N");
        var authorizeUrl = provider == "google"
            ? sync.GoogleFocusBlockAuthorizeUrl(state)
            : sync.MicrosoftFocusBlockAuthorizeUrl(state);
        await Launcher.LaunchUriAsync(new Uri(authorizeUrl));
        var path = provider == "google" ? "/google-focusblock" : "/microsoft-focusblock";
        var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, path, 120000);
        // A bad or mismatched redirect ends the chain silently while the calendar stays connected.
        // The exchange result is not checked; the status reload shows what the server now holds.
        if (query != null && query.TryGetValue("code", out var code) &&
            query.TryGetValue("state", out var returnedState) && returnedState == state)
        {
            if (provider == "google")
            {
                await sync.ExchangeFocusBlockGoogleAsync(code!);
            }
            else
            {
                await sync.ExchangeFocusBlockMicrosoftAsync(code!);
            }
            await LoadFocusBlockStatusAsync();
        }
    }

    /// <summary>
    /// Microsoft counterpart of the Google calendar button, using the /microsoft-calendar path and
    /// Outlook error text.
    /// </summary>
    private async void MicrosoftCalendarButton_Click(object sender, RoutedEventArgs e)
    {
        var sync = _owner.SessionSync;
        if (sync == null || _microsoftCalendarBusy)
        {
            return;
        }

        CalendarErrorText.Visibility = Visibility.Collapsed;
        if (sync.IsMicrosoftCalendarConnected())
        {
            await sync.DisconnectMicrosoftCalendarAsync();
            RefreshCalendarUi();
            return;
        }

        _microsoftCalendarBusy = true;
        RefreshCalendarUi();
        var state = Guid.NewGuid().ToString("N");
        var pkce = Pkce.Generate();
        await Launcher.LaunchUriAsync(new Uri(sync.MicrosoftCalendarAuthorizeUrl(state, pkce.Challenge)));
        var query = await LoopbackOAuthServer.AwaitRedirectAsync(51234, "/microsoft-calendar", 120000);
        if (query == null || !query.TryGetValue("code", out var code) || !query.TryGetValue("state", out var returnedState) || returnedState != state)
        {
            _microsoftCalendarBusy = false;
            CalendarErrorText.Text = LocalizedStrings.Get("Settings_OutlookCalendarConnectFailed");
            CalendarErrorText.Visibility = Visibility.Visible;
            RefreshCalendarUi();
            return;
        }

        var ok = await sync.ExchangeMicrosoftCalendarCodeAsync(code, pkce.Verifier);
        _microsoftCalendarBusy = false;
        if (!ok)
        {
            CalendarErrorText.Text = LocalizedStrings.Get("Settings_OutlookCalendarConnectFailed");
            CalendarErrorText.Visibility = Visibility.Visible;
            RefreshCalendarUi();
            return;
        }

        await sync.MarkCalendarProviderConnectedAsync("microsoft");
        sync.ReconcileCalendarNowAsync();
        await ChainFocusBlockConnectAsync("microsoft", sync);
        RefreshCalendarUi();
    }
}
