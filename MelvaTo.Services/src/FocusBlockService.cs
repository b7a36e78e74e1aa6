using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// What the server knows about the user's focus blocks. Focus blocks are an organisation
/// feature, so the Settings card shows only for org members (InOrg); each provider's row needs its
/// own grant, separate from the read-only calendar connection.
/// </summary>
public sealed class FocusBlockStatus
{
    public bool InOrg { get; init; }
    public string? OrgName { get; init; }
    public bool GoogleGrantConnected { get; init; }
    public bool MicrosoftGrantConnected { get; init; }
    public bool GoogleFocusBlockEnabled { get; init; }
    public bool MicrosoftFocusBlockEnabled { get; init; }
}

/// <summary>
/// Focus blocks: the server writes focus time into the user's calendar, which needs a write grant
/// the server keeps. The app opens the consent page, catches the code on the loopback redirect and
/// hands it to the server, which redeems it with its own client secret (hence no PKCE here).
/// </summary>
public sealed class FocusBlockService
{
    private const string GoogleClientId = "YOUR_GOOGLE_FOCUSBLOCK_CLIENT_ID";
    private const string GoogleScope = "https://www.googleapis.com/auth/calendar.events";
    private const string GoogleRedirectUri = "http://localhost:51234/google-focusblock";

    private const string MicrosoftClientId = "YOUR_MICROSOFT_FOCUSBLOCK_CLIENT_ID";
    private const string MicrosoftScope = "offline_access https://graph.microsoft.com/Calendars.ReadWrite";
    private const string MicrosoftRedirectUri = "http://localhost:51234/microsoft-focusblock";

    public string GoogleAuthorizeUrl(string state) => FirebaseConfig.Url(
        "https://accounts.google.com/o/oauth2/v2/auth"
        + "?client_id=" + Uri.EscapeDataString(GoogleClientId)
        + "&redirect_uri=" + Uri.EscapeDataString(GoogleRedirectUri)
        + "&response_type=code"
        + "&scope=" + Uri.EscapeDataString(GoogleScope)
        + "&access_type=offline&prompt=consent"
        + "&state=" + Uri.EscapeDataString(state));

    public string MicrosoftAuthorizeUrl(string state) => FirebaseConfig.Url(
        "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize"
        + "?client_id=" + Uri.EscapeDataString(MicrosoftClientId)
        + "&response_type=code"
        + "&redirect_uri=" + Uri.EscapeDataString(MicrosoftRedirectUri)
        + "&response_mode=query"
        + "&scope=" + Uri.EscapeDataString(MicrosoftScope)
        + "&state=" + Uri.EscapeDataString(state));

    /// <summary>Throws InvalidOperationException with the server's message on a refusal.</summary>
    public async Task<FocusBlockStatus> GetStatusAsync(string idToken)
    {
        var reply = await BackendFunction.CallAsync("getFocusBlockStatus", idToken, new { });
        return reply.Deserialize<FocusBlockStatus>(JsonSerializerOptions.Web)
            ?? throw new InvalidOperationException("Unexpected empty focus block status.");
    }

    /// <summary>False when the server could not redeem the code (refused, expired, used).</summary>
    public Task<bool> ExchangeGoogleAsync(string idToken, string code) =>
        BackendFunction.TryCallAsync("exchangeFocusBlockCode", idToken, new { provider = "google", code });

    public Task<bool> ExchangeMicrosoftAsync(string idToken, string code) =>
        BackendFunction.TryCallAsync("exchangeFocusBlockCode", idToken, new { provider = "microsoft", code });

    public Task<bool> DisconnectGoogleAsync(string idToken) =>
        BackendFunction.TryCallAsync("disconnectFocusBlock", idToken, new { provider = "google" });

    public Task<bool> DisconnectMicrosoftAsync(string idToken) =>
        BackendFunction.TryCallAsync("disconnectFocusBlock", idToken, new { provider = "microsoft" });

    /// <summary><paramref name="provider"/> is "google" or "microsoft"; false when refused.</summary>
    public Task<bool> SetEnabledAsync(string idToken, string provider, bool enabled) =>
        BackendFunction.TryCallAsync("setFocusBlockEnabled", idToken, new { provider, enabled });
}
