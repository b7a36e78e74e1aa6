namespace MelvaTo.Services;

/// <summary>
/// Slack and Teams status sync: while a session runs, the server sets the user's status (and
/// Slack's do-not-disturb) with the message chosen here. The server holds the provider tokens, so
/// connecting means sending it the code from the provider's consent page.
/// </summary>
public sealed class StatusSyncService
{
    private const string SlackClientId = "YOUR_SLACK_CLIENT_ID";
    // Profile for the status text, dnd for do-not-disturb; user scopes, as the status is the user's own.
    private const string SlackUserScope = "users.profile:write,dnd:write";
    private const string SlackRedirectUri = "http://localhost:51234/slack";

    private const string TeamsClientId = "YOUR_TEAMS_CLIENT_ID";
    private const string TeamsScope = "offline_access https://graph.microsoft.com/Presence.ReadWrite";
    private const string TeamsRedirectUri = "http://localhost:51234/teams";

    public string SlackAuthorizeUrl(string state) => FirebaseConfig.Url(
        "https://slack.com/oauth/v2/authorize"
        + "?client_id=" + Uri.EscapeDataString(SlackClientId)
        + "&user_scope=" + Uri.EscapeDataString(SlackUserScope)
        + "&redirect_uri=" + Uri.EscapeDataString(SlackRedirectUri)
        + "&state=" + Uri.EscapeDataString(state));

    public string TeamsAuthorizeUrl(string state) => FirebaseConfig.Url(
        "https://login.microsoftonline.com/organizations/oauth2/v2.0/authorize"
        + "?client_id=" + Uri.EscapeDataString(TeamsClientId)
        + "&response_type=code"
        + "&redirect_uri=" + Uri.EscapeDataString(TeamsRedirectUri)
        + "&response_mode=query"
        + "&scope=" + Uri.EscapeDataString(TeamsScope)
        + "&state=" + Uri.EscapeDataString(state));

    /// <summary>
    /// The server identifies the user from the id token, so <paramref name="userId"/> is not sent.
    /// Throws InvalidOperationException with the server's message on a refusal.
    /// </summary>
    public async Task<(bool slackConnected, bool teamsConnected, string statusMessage)> GetSettingsAsync(string userId, string idToken)
    {
        var reply = await BackendFunction.CallAsync("getStatusSyncSettings", idToken, new { });
        return (reply.GetProperty("slackConnected").GetBoolean(),
                reply.GetProperty("teamsConnected").GetBoolean(),
                reply.GetProperty("statusMessage").GetString() ?? "");
    }

    /// <summary>Throws InvalidOperationException with the server's message on a refusal.</summary>
    public Task SetStatusMessageAsync(string userId, string idToken, string message) =>
        BackendFunction.CallAsync("setStatusMessage", idToken, new { message });

    /// <summary>False when the server could not redeem the code (refused, expired, used).</summary>
    public Task<bool> ExchangeSlackAsync(string idToken, string code) =>
        BackendFunction.TryCallAsync("exchangeStatusSyncCode", idToken, new { provider = "slack", code });

    public Task<bool> ExchangeTeamsAsync(string idToken, string code) =>
        BackendFunction.TryCallAsync("exchangeStatusSyncCode", idToken, new { provider = "teams", code });

    public Task<bool> DisconnectSlackAsync(string idToken) =>
        BackendFunction.TryCallAsync("disconnectStatusSync", idToken, new { provider = "slack" });

    public Task<bool> DisconnectTeamsAsync(string idToken) =>
        BackendFunction.TryCallAsync("disconnectStatusSync", idToken, new { provider = "teams" });
}
