/*
 * Turns an authentication exception into a localized message by checking its text for known error
 * codes in a fixed order, so the first match wins. If nothing matches, the caller's verb key is
 * localized and placed into a generic fallback message.
 */
using System;

namespace MelvaTo;

internal static class AuthErrorMessages
{
    public static string Friendly(Exception ex, string fallbackVerbKey)
    {
        var msg = ex.Message;
        // Contains compares ordinally and is case-sensitive, so a message that holds both
        // EMAIL_EXISTS and WEAK_PASSWORD gets the email message.
        if (msg.Contains("INVALID_LOGIN_CREDENTIALS") || msg.Contains("INVALID_PASSWORD") || msg.Contains("EMAIL_NOT_FOUND"))
            return LocalizedStrings.Get("Error_IncorrectEmailOrPassword");
        if (msg.Contains("EMAIL_EXISTS"))
            return LocalizedStrings.Get("Error_EmailAlreadyExists");
        if (msg.Contains("WEAK_PASSWORD"))
            return LocalizedStrings.Get("Common_PasswordTooShort");
        if (msg.Contains("INVALID_EMAIL"))
            return LocalizedStrings.Get("Error_InvalidEmail");
        if (msg.Contains("USER_DISABLED"))
            return LocalizedStrings.Get("Error_UserDisabled");
        // Both spellings are listed because the check is case-sensitive.
        if (msg.Contains("TOO_MANY_ATTEMPTS_TRY_LATER") || msg.Contains("too_many_attempts"))
            return LocalizedStrings.Get("Error_TooManyAttempts");
        if (RequiresFreshSignIn(ex))
            return LocalizedStrings.Get("Error_RequiresFreshSignIn");
        if (msg.Contains("INVALID_CODE") || msg.Contains("invalid-verification-code"))
            return LocalizedStrings.Get("Error_InvalidCode");
        if (msg.Contains("invalid_credentials"))
            return LocalizedStrings.Get("Error_InvalidBackupCredentials");
        var verb = LocalizedStrings.Get(fallbackVerbKey);
        return string.Format(LocalizedStrings.Get("Error_GenericFallback"), verb);
    }

    /// <summary>
    /// Public so callers can test for the re-sign-in case on its own, apart from message lookup.
    /// </summary>
    public static bool RequiresFreshSignIn(Exception ex) =>
        ex.Message.Contains("CREDENTIAL_TOO_OLD_LOGIN_AGAIN");
}
