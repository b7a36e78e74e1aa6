using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaTo.Services;

/// <summary>
/// A signed-in Firebase Auth session.
/// </summary>
public sealed class AuthSession
{
    /// <summary>
    /// The three values are init-only, so a session is fixed once built and is replaced rather than
    /// changed.
    /// </summary>
    public string IdToken      { get; init; } = "";
    public string RefreshToken { get; init; } = "";
    public string UserId       { get; init; } = "";
}

/// <summary>
/// Thrown when the account has two-factor authentication enabled and the sign-in must be
/// completed with the second factor, using <see cref="MfaPendingCredential"/> and
/// <see cref="TotpEnrollmentId"/>.
/// </summary>
public sealed class MfaRequiredException : Exception
{
    /// <summary>The short-lived pending credential returned in place of a full session.</summary>
    public string MfaPendingCredential { get; }

    /// <summary>The enrolled TOTP factor's id.</summary>
    public string TotpEnrollmentId { get; }

    /// <summary>
    /// Both values are needed to finish the two-factor sign-in, so the exception carries them
    /// instead of a session.
    /// </summary>
    public MfaRequiredException(string mfaPendingCredential, string totpEnrollmentId)
        : base("Two-factor authentication is required.")
    {
        MfaPendingCredential = mfaPendingCredential;
        TotpEnrollmentId = totpEnrollmentId;
    }
}
