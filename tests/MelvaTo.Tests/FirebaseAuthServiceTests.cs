/*
 * Exercises FirebaseAuthService against the auth endpoints of TestEnvironment.Cloud, each test
 * with a freshly signed-up account. TOTP codes are computed with OtpNet from the shared secret
 * that enrolment returns, as an authenticator app would. Failures are checked through the server's
 * error string carried in InvalidOperationException.Message, or through MfaRequiredException when
 * a second factor is due.
 */
using CloudStub;
using MelvaTo.Services;
using OtpNet;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>Sign-in, two-factor, tokens, password and reset mail through FirebaseAuthService, against the cloud stand-in.</summary>
public class FirebaseAuthServiceTests
{
    private const string Password = "first-pass";
    private readonly FirebaseAuthService _auth = new();

    private static CloudState Cloud => TestEnvironment.Cloud;

    private async Task<(string Email, AuthSession Session)> SignUpAsync()
    {
        _ = Cloud;
        var email = $"user-{Guid.NewGuid():N}@example.com";
        return (email, await _auth.SignUpWithEmailPasswordAsync(email, Password));
    }

    /// <summary>Enrols TOTP as the app does, computing the authenticator's code from the issued secret.</summary>
    private async Task<string> EnrolTotpAsync(AuthSession session)
    {
        var start = await _auth.StartTotpEnrollmentAsync(session.IdToken);
        // Finalising with a correct current code completes enrolment; the secret is returned so
        // the test can make later codes.
        await _auth.FinalizeTotpEnrollmentAsync(session.IdToken, start.SessionInfo, Code(start.SharedSecretKey), session.UserId);
        return start.SharedSecretKey;
    }

    /// <summary>
    /// Gives the current six-digit code for the Base32 secret at OtpNet's default 30-second step.
    /// </summary>
    private static string Code(string secret) => new Totp(Base32Encoding.ToBytes(secret)).ComputeTotp();

    [Fact]
    public async Task SignUpThenSignInReachTheSameAccount()
    {
        var (email, signUp) = await SignUpAsync();

        var signIn = await _auth.SignInWithEmailPasswordAsync(email, Password);

        Assert.Equal(signUp.UserId, signIn.UserId);
        Assert.False(await _auth.IsMfaEnrolledAsync(signIn.IdToken));
        // Signing up again with an address that is already taken fails with EMAIL_EXISTS.
        var again = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.SignUpWithEmailPasswordAsync(email, Password));
        Assert.Equal("EMAIL_EXISTS", again.Message);
    }

    [Fact]
    public async Task WrongPasswordGivesTheServersMessage()
    {
        var (email, _) = await SignUpAsync();

        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.SignInWithEmailPasswordAsync(email, "not-the-password"));

        // A wrong password surfaces the server's INVALID_LOGIN_CREDENTIALS string as the message.
        Assert.Equal("INVALID_LOGIN_CREDENTIALS", ex.Message);
    }

    [Fact]
    public async Task TwoFactorSignInFinishesWithARealCode()
    {
        var (email, session) = await SignUpAsync();
        var start = await _auth.StartTotpEnrollmentAsync(session.IdToken);
        // Shifting by 500000 modulo a million always yields a different code: 123456 becomes
        // 623456, 700000 becomes 200000, and D6 keeps leading zeros.
        var wrong = ((int.Parse(Code(start.SharedSecretKey)) + 500_000) % 1_000_000).ToString("D6");
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            _auth.FinalizeTotpEnrollmentAsync(session.IdToken, start.SessionInfo, wrong, session.UserId));
        Assert.Equal("INVALID_CODE", refused.Message);
        await _auth.FinalizeTotpEnrollmentAsync(session.IdToken, start.SessionInfo, Code(start.SharedSecretKey), session.UserId);

        // Once TOTP is enrolled, a correct password no longer signs in on its own; it yields a
        // pending credential and the enrolment id to finish with a code.
        var challenge = await Assert.ThrowsAsync<MfaRequiredException>(() => _auth.SignInWithEmailPasswordAsync(email, Password));
        var finished = await _auth.FinalizeMfaSignInAsync(challenge.MfaPendingCredential, challenge.TotpEnrollmentId, Code(start.SharedSecretKey));

        Assert.NotEmpty(challenge.TotpEnrollmentId);
        Assert.Equal(session.UserId, finished.UserId);
        Assert.True(await _auth.IsMfaEnrolledAsync(finished.IdToken));
    }

    [Fact]
    public async Task RefreshGivesAWorkingIdToken()
    {
        var (_, session) = await SignUpAsync();

        var refreshed = await _auth.RefreshSignInAsync(session.RefreshToken);

        Assert.Equal(session.UserId, refreshed.UserId);
        // Refreshing issues a new ID token for the same user.
        Assert.NotEqual(session.IdToken, refreshed.IdToken);
        Assert.False(await _auth.IsMfaEnrolledAsync(refreshed.IdToken));
    }

    [Fact]
    public async Task ChangePasswordReturnsTheSessionThatKeepsRefreshing()
    {
        var (email, session) = await SignUpAsync();

        var changed = await _auth.ChangePasswordAsync(session.IdToken, "second-pass");

        Assert.Equal(session.UserId, changed.UserId);
        Assert.Equal(session.UserId, (await _auth.RefreshSignInAsync(changed.RefreshToken)).UserId);
        // Changing the password revokes the old refresh token; only the token of the returned
        // session still refreshes.
        var revoked = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.RefreshSignInAsync(session.RefreshToken));
        Assert.Equal("INVALID_REFRESH_TOKEN", revoked.Message);
        Assert.Equal(session.UserId, (await _auth.SignInWithEmailPasswordAsync(email, "second-pass")).UserId);
    }

    [Fact]
    public async Task BackupCodeTurnsTwoFactorOffOnceAndOnlyFromTheLatestSet()
    {
        var (email, session) = await SignUpAsync();
        await EnrolTotpAsync(session);
        var replaced = await _auth.GenerateBackupCodesAsync(session.IdToken);
        // This second call replaces the first set of ten codes, so replaced[0] is expected to
        // fail.
        var codes = await _auth.GenerateBackupCodesAsync(session.IdToken);
        Assert.Equal(10, codes.Count);

        var oldCode = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.VerifyBackupCodeAndDisableMfaAsync(email, Password, replaced[0]));
        var wrongPassword = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.VerifyBackupCodeAndDisableMfaAsync(email, "not-it", codes[0]));
        await _auth.VerifyBackupCodeAndDisableMfaAsync(email, Password, codes[0]);
        var reused = await Assert.ThrowsAsync<InvalidOperationException>(() => _auth.VerifyBackupCodeAndDisableMfaAsync(email, Password, codes[0]));

        // All three failures share one message, so a caller cannot tell a stale code, a wrong
        // password and a reused code apart.
        Assert.All(new[] { oldCode, wrongPassword, reused }, ex => Assert.Equal("invalid_credentials", ex.Message));
        var plain = await _auth.SignInWithEmailPasswordAsync(email, Password);
        // The used backup code removed the second factor, so a plain password sign-in works again.
        Assert.False(await _auth.IsMfaEnrolledAsync(plain.IdToken));
    }

    [Fact]
    public async Task ResetMailGoesOnlyToAKnownAddress()
    {
        var (email, _) = await SignUpAsync();
        var unknown = $"nobody-{Guid.NewGuid():N}@example.com";

        await _auth.SendPasswordResetAsync(email);
        // Asking for a reset for an unknown address returns normally but sends no mail.
        await _auth.SendPasswordResetAsync(unknown);

        lock (Cloud.Gate)
        {
            Assert.Contains(email, Cloud.PasswordResetMails);
            Assert.DoesNotContain(unknown, Cloud.PasswordResetMails);
        }
    }
}
