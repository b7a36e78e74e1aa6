/*
 * Builds the OAuth authorize URLs for Google and Microsoft calendar access, exchanges the code
 * sent back to the redirect for a refresh token kept in CalendarTokenStore, and later trades that
 * stored refresh token for an access token. The caller must pass the same codeVerifier to the
 * exchange whose challenge went into the authorize URL. Until an exchange succeeds, the
 * access-token methods return null. Every token request goes through PostFormAsync, which turns
 * HTTP errors, network exceptions and unparseable bodies into null, so callers see false or null
 * instead of exceptions.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace MelvaTo.Services;

/// Handles the Google Calendar + Microsoft Outlook *sign-in* half of the
/// pre-meeting silence feature (CalendarTokenStore is where the tokens land
/// once obtained). This side is a desktop app, so it uses the installed-application
/// OAuth flow: open the provider's consent page in the user's browser and catch
/// the redirect on a localhost URI. "Disconnect" is just clearing what's stored
/// locally.
public sealed class CalendarAuthService
{
    // OAuth client credentials; PKCE is the per-request protection.
    private const string GoogleClientId = "YOUR_GOOGLE_CLIENT_ID";
    /// <summary>
    /// Sent to Google's token endpoint on both the code exchange and the refresh; Microsoft
    /// requests carry no secret, only the PKCE verifier or the refresh token.
    /// </summary>
    private const string GoogleClientSecret = "YOUR_GOOGLE_CLIENT_SECRET";
    private const string GoogleTokenEndpoint = "https://oauth2.googleapis.com/token";
    private const string GoogleScope = "https://www.googleapis.com/auth/calendar.readonly";
    /// <summary>
    /// Must match the redirect_uri in both the authorize URL and the code exchange, or the token
    /// endpoint rejects the code. It shares port 51234 with MicrosoftRedirectUri, so only the path
    /// tells the two providers apart.
    /// </summary>
    public const string GoogleRedirectUri = "http://localhost:51234/google-calendar";

    private const string MicrosoftClientId = "YOUR_MICROSOFT_CLIENT_ID";
    private const string MicrosoftTokenEndpoint = "https://login.microsoftonline.com/organizations/oauth2/v2.0/token";
    /// <summary>
    /// offline_access is the scope that makes Microsoft return a refresh_token; without it
    /// ExchangeMicrosoftCodeAsync would always return false.
    /// </summary>
    private const string MicrosoftScope = "offline_access https://graph.microsoft.com/Calendars.Read";
    public const string MicrosoftRedirectUri = "http://localhost:51234/microsoft-calendar";

    private static readonly HttpClient Http = new();

    /// Full authorize-URL (PKCE + `state`) for the provider — the caller opens
    /// this in the user's default browser and waits for the redirect back.
    public string GoogleAuthorizeUrl(string state, string codeChallenge) => FirebaseConfig.Url(
        "https://accounts.google.com/o/oauth2/v2/auth"
        + "?client_id=" + Uri.EscapeDataString(GoogleClientId)
        + "&redirect_uri=" + Uri.EscapeDataString(GoogleRedirectUri)
        + "&response_type=code"
        + "&scope=" + Uri.EscapeDataString(GoogleScope)
        + "&access_type=offline&prompt=consent"
        + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
        + "&code_challenge_method=S256"
        + "&state=" + Uri.EscapeDataString(state));

    /// <summary>
    /// response_mode=query makes Microsoft put code and state in the redirect's query string, the
    /// same place Google puts them.
    /// </summary>
    public string MicrosoftAuthorizeUrl(string state, string codeChallenge) => FirebaseConfig.Url(
        "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize"
        + "?client_id=" + Uri.EscapeDataString(MicrosoftClientId)
        + "&response_type=code"
        + "&redirect_uri=" + Uri.EscapeDataString(MicrosoftRedirectUri)
        + "&response_mode=query"
        + "&scope=" + Uri.EscapeDataString(MicrosoftScope)
        + "&code_challenge=" + Uri.EscapeDataString(codeChallenge)
        + "&code_challenge_method=S256"
        + "&state=" + Uri.EscapeDataString(state));

    /// <summary>
    /// Google returns a refresh_token only because the authorize URL asked for access_type=offline;
    /// prompt=consent makes it issue one again when the user reconnects.
    /// </summary>
    public async Task<bool> ExchangeGoogleCodeAsync(string code, string codeVerifier)
    {
        string body = "client_id=" + Uri.EscapeDataString(GoogleClientId)
                    + "&client_secret=" + Uri.EscapeDataString(GoogleClientSecret)
                    + "&grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                    + "&redirect_uri=" + Uri.EscapeDataString(GoogleRedirectUri)
                    + "&code_verifier=" + Uri.EscapeDataString(codeVerifier);
        using JsonDocument? doc = await PostFormAsync(GoogleTokenEndpoint, body);
        // The result is false when the post failed, refresh_token is absent, or it is empty; in
        // each of these cases nothing is saved, so an earlier stored token stays in place.
        string? refreshToken = doc?.RootElement.TryGetProperty("refresh_token", out var rt) == true ? rt.GetString() : null;
        if (string.IsNullOrEmpty(refreshToken)) return false;
        CalendarTokenStore.SaveGoogleRefreshToken(refreshToken);
        return true;
    }

    public async Task<bool> ExchangeMicrosoftCodeAsync(string code, string codeVerifier)
    {
        string body = "client_id=" + Uri.EscapeDataString(MicrosoftClientId)
                    + "&grant_type=authorization_code&code=" + Uri.EscapeDataString(code)
                    + "&redirect_uri=" + Uri.EscapeDataString(MicrosoftRedirectUri)
                    + "&code_verifier=" + Uri.EscapeDataString(codeVerifier);
        using JsonDocument? doc = await PostFormAsync(MicrosoftTokenEndpoint, body);
        string? refreshToken = doc?.RootElement.TryGetProperty("refresh_token", out var rt) == true ? rt.GetString() : null;
        if (string.IsNullOrEmpty(refreshToken)) return false;
        CalendarTokenStore.SaveMicrosoftRefreshToken(refreshToken);
        return true;
    }

    public async Task<string?> GetGoogleAccessTokenAsync()
    {
        string? refreshToken = CalendarTokenStore.Load().GoogleRefreshToken;
        if (string.IsNullOrEmpty(refreshToken)) return null;
        string body = "client_id=" + Uri.EscapeDataString(GoogleClientId)
                    + "&client_secret=" + Uri.EscapeDataString(GoogleClientSecret)
                    + "&grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken);
        using JsonDocument? doc = await PostFormAsync(GoogleTokenEndpoint, body);
        // Null when no refresh token is stored, the request fails, or the response lacks
        // access_token; the stored Google refresh token is never replaced here.
        return doc?.RootElement.TryGetProperty("access_token", out var at) == true ? at.GetString() : null;
    }

    public async Task<string?> GetMicrosoftAccessTokenAsync()
    {
        string? refreshToken = CalendarTokenStore.Load().MicrosoftRefreshToken;
        if (string.IsNullOrEmpty(refreshToken)) return null;
        string body = "client_id=" + Uri.EscapeDataString(MicrosoftClientId)
                    + "&grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken)
                    + "&scope=" + Uri.EscapeDataString(MicrosoftScope);
        using JsonDocument? doc = await PostFormAsync(MicrosoftTokenEndpoint, body);
        if (doc is null) return null;
        // Microsoft may return a new refresh token with each refresh; it is saved before returning
        // so the next call refreshes with the newest one.
        if (doc.RootElement.TryGetProperty("refresh_token", out var rt))
        {
            string? renewed = rt.GetString();
            if (!string.IsNullOrEmpty(renewed)) CalendarTokenStore.SaveMicrosoftRefreshToken(renewed);
        }
        return doc.RootElement.TryGetProperty("access_token", out var at) ? at.GetString() : null;
    }

    private static async Task<JsonDocument?> PostFormAsync(string endpoint, string body)
    {
        try
        {
            var request = new HttpRequestMessage(HttpMethod.Post, FirebaseConfig.Url(endpoint))
            {
                Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded"),
            };
            HttpResponseMessage response = await Http.SendAsync(request);
            string raw = await response.Content.ReadAsStringAsync();
            // A non-success status gives null, and the error body is discarded. JsonDocument.Parse
            // throws on a malformed body, which the catch below also turns into null.
            return response.IsSuccessStatusCode ? JsonDocument.Parse(raw) : null;
        }
        catch
        {
            return null;
        }
    }
}
