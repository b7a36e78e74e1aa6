using MelvaTo.Services;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;

namespace MelvaTo.Pages;

/// <summary>
/// The signed-out screen: log in (then the two-factor code, or a backup code, when the account
/// asks for one), create an account, or ask for a password-reset mail. A session is handed to
/// MainWindow.CompleteSignInAsync, which takes it from there.
/// </summary>
public sealed partial class SignInPage : Page
{
    private static readonly SolidColorBrush ErrorBrush = new(Windows.UI.Color.FromArgb(255, 214, 69, 69));
    private static readonly SolidColorBrush StatusBrush = new(Windows.UI.Color.FromArgb(255, 153, 153, 158));

    private MainWindow _owner = null!;
    /// <summary>login, signup, reset, resetSent, mfa or backup.</summary>
    private string _step = "login";
    /// <summary>From the two-factor challenge of the last log-in; the code step finishes it.</summary>
    private string? _mfaPendingCredential;
    private string? _mfaEnrollmentId;

    public SignInPage()
    {
        InitializeComponent();
        // A complete code submits itself, as in Settings' two-factor setup.
        MfaCodeBox.Completed += (_, _) => PrimaryButton_Click(PrimaryButton, new RoutedEventArgs());
    }

    protected override void OnNavigatedTo(NavigationEventArgs e)
    {
        base.OnNavigatedTo(e);
        _owner = (MainWindow)e.Parameter;
        EmailBox.Text = LocalAppSettingsStore.Load().LastSignedInEmail ?? "";
        SetStep("login");
    }

    /// <summary>A message from MainWindow, e.g. that the stored sign-in couldn't be checked.</summary>
    public void ShowNotice(string message) => ShowStatus(message, isError: true);

    /// <summary>
    /// The email and password boxes are shared by the steps that use them, so switching between
    /// log-in, sign-up and reset keeps what was typed, and the backup-code step still has the
    /// password it needs.
    /// </summary>
    private void SetStep(string step)
    {
        _step = step;
        var (title, subtitle, button) = step switch
        {
            "signup" => ("Auth_SignUp_Title", "Auth_SignUp_Subtitle", "Auth_CreateAccountButton"),
            "reset" => ("Auth_ResetPassword_Title", "Auth_ResetPassword_Subtitle", "Auth_SendResetLinkButton"),
            "resetSent" => ("Auth_CheckYourEmail_Title", "Auth_ResetLinkSent_Subtitle", "Auth_BackToLogIn"),
            "mfa" => ("Auth_Mfa_Title", "Auth_Mfa_Subtitle", "Auth_VerifyButton"),
            "backup" => ("Auth_BackupCode_Title", "Auth_BackupCode_Subtitle", "Auth_VerifyAndSignInButton"),
            _ => ("Auth_WelcomeBack_Title", "Auth_WelcomeBack_Subtitle", "Auth_LogInButton"),
        };
        TitleText.Text = LocalizedStrings.Get(title);
        SubtitleText.Text = step == "resetSent"
            ? string.Format(LocalizedStrings.Get(subtitle), EmailBox.Text.Trim())
            : LocalizedStrings.Get(subtitle);
        PrimaryButton.Content = LocalizedStrings.Get(button);

        EmailBox.Visibility = VisibleIf(step is "login" or "signup" or "reset");
        SignInPasswordBox.Visibility = VisibleIf(step is "login" or "signup");
        ConfirmPasswordBox.Visibility = VisibleIf(step == "signup");
        MfaCodeBox.Visibility = VisibleIf(step == "mfa");
        BackupCodeBox.Visibility = VisibleIf(step == "backup");
        ForgotPasswordLink.Visibility = VisibleIf(step == "login");
        CreateAccountLink.Visibility = VisibleIf(step == "login");
        UseBackupCodeLink.Visibility = VisibleIf(step == "mfa");
        BackLink.Visibility = VisibleIf(step is "signup" or "reset" or "mfa" or "backup");
        BackLink.Content = LocalizedStrings.Get(step == "signup" ? "Auth_AlreadyHaveAccountLink" : "Auth_BackToLogIn");
        ShowStatus("", isError: false);
        if (step == "mfa") MfaCodeBox.Clear();
    }

    private static Visibility VisibleIf(bool visible) => visible ? Visibility.Visible : Visibility.Collapsed;

    private void ShowStatus(string text, bool isError)
    {
        StatusText.Foreground = isError ? ErrorBrush : StatusBrush;
        StatusText.Text = text;
        StatusText.Visibility = VisibleIf(text.Length > 0);
    }

    private async void PrimaryButton_Click(object sender, RoutedEventArgs e)
    {
        // Disabled while a request runs, so a double click or a second completed code sends once.
        if (!PrimaryButton.IsEnabled) return;
        if (_step == "resetSent")
        {
            SetStep("login");
            return;
        }

        PrimaryButton.IsEnabled = false;
        try
        {
            await (_step switch
            {
                "signup" => SignUpAsync(),
                "reset" => SendResetLinkAsync(),
                "mfa" => VerifyMfaCodeAsync(),
                "backup" => VerifyBackupCodeAsync(),
                _ => LogInAsync(),
            });
        }
        finally
        {
            PrimaryButton.IsEnabled = true;
        }
    }

    private async Task LogInAsync()
    {
        var email = EmailBox.Text.Trim();
        ShowStatus(LocalizedStrings.Get("Common_SigningIn"), isError: false);
        try
        {
            var session = await _owner.Auth.SignInWithEmailPasswordAsync(email, SignInPasswordBox.Password);
            await _owner.CompleteSignInAsync(session, email);
        }
        catch (MfaRequiredException ex)
        {
            _mfaPendingCredential = ex.MfaPendingCredential;
            _mfaEnrollmentId = ex.TotpEnrollmentId;
            // A challenge that names no authenticator-app factor can't be answered here.
            if (string.IsNullOrEmpty(ex.TotpEnrollmentId))
                ShowStatus(LocalizedStrings.Get("Auth_Mfa_SomethingWentWrong"), isError: true);
            else
                SetStep("mfa");
        }
        catch (Exception ex)
        {
            ShowStatus(AuthErrorMessages.Friendly(ex, "Verb_SignIn"), isError: true);
        }
    }

    private async Task VerifyMfaCodeAsync()
    {
        var code = MfaCodeBox.Text;
        if (code.Length != 6 || !code.All(char.IsDigit))
        {
            ShowStatus(LocalizedStrings.Get("Auth_Mfa_EnterCodePrompt"), isError: true);
            return;
        }

        ShowStatus(LocalizedStrings.Get("Common_Verifying"), isError: false);
        try
        {
            var session = await _owner.Auth.FinalizeMfaSignInAsync(_mfaPendingCredential!, _mfaEnrollmentId!, code);
            await _owner.CompleteSignInAsync(session, EmailBox.Text.Trim());
        }
        catch (Exception ex)
        {
            ShowStatus(AuthErrorMessages.Friendly(ex, "Verb_VerifyCode"), isError: true);
        }
    }

    /// <summary>
    /// A backup code turns two-factor off for the account (with the password typed at log-in),
    /// after which the password alone signs in.
    /// </summary>
    private async Task VerifyBackupCodeAsync()
    {
        var backupCode = BackupCodeBox.Text.Trim();
        if (backupCode.Length == 0)
        {
            ShowStatus(LocalizedStrings.Get("Auth_BackupCode_FillAllFields"), isError: true);
            return;
        }

        var email = EmailBox.Text.Trim();
        var password = SignInPasswordBox.Password;
        ShowStatus(LocalizedStrings.Get("Common_Verifying"), isError: false);
        try
        {
            await _owner.Auth.VerifyBackupCodeAndDisableMfaAsync(email, password, backupCode);
            var session = await _owner.Auth.SignInWithEmailPasswordAsync(email, password);
            await _owner.CompleteSignInAsync(session, email);
        }
        catch (InvalidOperationException ex)
        {
            // The server's answer, e.g. a wrong password or backup code.
            ShowStatus(AuthErrorMessages.Friendly(ex, "Verb_VerifyCode"), isError: true);
        }
        catch (Exception)
        {
            ShowStatus(LocalizedStrings.Get("Auth_BackupCode_VerifyFailed"), isError: true);
        }
    }

    private async Task SignUpAsync()
    {
        var email = EmailBox.Text.Trim();
        var password = SignInPasswordBox.Password;
        // The same rules as Settings' password change, checked before any request.
        if (password.Length < 8)
        {
            ShowStatus(LocalizedStrings.Get("Common_PasswordTooShort"), isError: true);
            return;
        }
        if (password != ConfirmPasswordBox.Password)
        {
            ShowStatus(LocalizedStrings.Get("Common_PasswordsDontMatch"), isError: true);
            return;
        }

        ShowStatus(LocalizedStrings.Get("Auth_CreatingAccount"), isError: false);
        try
        {
            var session = await _owner.Auth.SignUpWithEmailPasswordAsync(email, password);
            await _owner.CompleteSignInAsync(session, email);
        }
        catch (Exception ex)
        {
            ShowStatus(AuthErrorMessages.Friendly(ex, "Verb_CreateAccount"), isError: true);
        }
    }

    private async Task SendResetLinkAsync()
    {
        ShowStatus(LocalizedStrings.Get("Common_Sending"), isError: false);
        try
        {
            await _owner.Auth.SendPasswordResetAsync(EmailBox.Text.Trim());
            SetStep("resetSent");
        }
        catch (Exception ex)
        {
            ShowStatus(AuthErrorMessages.Friendly(ex, "Verb_SendResetLink"), isError: true);
        }
    }

    private void ForgotPasswordLink_Click(object sender, RoutedEventArgs e) => SetStep("reset");

    private void CreateAccountLink_Click(object sender, RoutedEventArgs e) => SetStep("signup");

    private void UseBackupCodeLink_Click(object sender, RoutedEventArgs e)
    {
        BackupCodeBox.Text = "";
        SetStep("backup");
    }

    private void BackLink_Click(object sender, RoutedEventArgs e) => SetStep("login");
}
