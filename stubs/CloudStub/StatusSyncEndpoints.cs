// Stands in for Slack's OAuth authorize page (slack.com) and for the project's status-sync and
// focus-block functions (functions.example): they redeem the codes the app catches on its
// loopback redirect, as the real backend does with its client secret, and keep per user what
// each call changes (ProviderState.Users), so the settings and status reads report it back. A
// user's organisation is set with ProviderState.SetOrg by a run or test.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CloudStub;

/// <summary>
/// Every function needs a Bearer id token of a signed-in user (401 otherwise); refusals answer
/// {"error":{"message":...}}, the message the client puts in its exception.
/// </summary>
public static class StatusSyncEndpoints
{
    /// <summary>Which authorize endpoint must have issued a code, and for which redirect path.</summary>
    private static readonly Dictionary<string, (string Issuer, string Path)> Grants = new()
    {
        ["slack"] = ("slack", "/slack"),
        ["teams"] = ("microsoft", "/teams"),
        ["google"] = ("google", "/google-focusblock"),
        ["microsoft"] = ("microsoft", "/microsoft-focusblock"),
    };

    public static void Map(WebApplication app, CloudState state)
    {
        var providers = ProviderState.Of(state);
        app.MapGet("/slack.com/oauth/v2/authorize", (HttpRequest r) => CalendarEndpoints.Authorize(providers, "slack", r));
        Function(app, state, providers, "getStatusSyncSettings", (user, _) => Results.Json(new
        {
            slackConnected = user.SlackConnected,
            teamsConnected = user.TeamsConnected,
            statusMessage = user.StatusMessage,
        }));
        Function(app, state, providers, "setStatusMessage", (user, body) =>
        {
            if (Str(body, "message") is not { } message) return Error(400, "message must be a string.");
            user.StatusMessage = message;
            return Results.Json(new { });
        });
        Function(app, state, providers, "exchangeStatusSyncCode", (user, body) =>
        {
            var provider = Provider(body, "slack", "teams");
            if (provider is null) return Error(400, "provider must be slack or teams.");
            if (!Redeem(providers, provider, body)) return Error(400, "The authorization code was refused.");
            if (provider == "slack") user.SlackConnected = true; else user.TeamsConnected = true;
            return Results.Json(new { });
        });
        Function(app, state, providers, "disconnectStatusSync", (user, body) =>
        {
            var provider = Provider(body, "slack", "teams");
            if (provider is null) return Error(400, "provider must be slack or teams.");
            if (provider == "slack") user.SlackConnected = false; else user.TeamsConnected = false;
            return Results.Json(new { });
        });
        Function(app, state, providers, "getFocusBlockStatus", (user, _) => Results.Json(new
        {
            inOrg = user.OrgName != null,
            orgName = user.OrgName,
            googleGrantConnected = user.GoogleGrant,
            microsoftGrantConnected = user.MicrosoftGrant,
            googleFocusBlockEnabled = user.GoogleEnabled,
            microsoftFocusBlockEnabled = user.MicrosoftEnabled,
        }));
        // A grant is asked for by turning focus blocks on, so a redeemed grant starts enabled.
        Function(app, state, providers, "exchangeFocusBlockCode", (user, body) =>
        {
            var provider = Provider(body, "google", "microsoft");
            if (provider is null) return Error(400, "provider must be google or microsoft.");
            if (user.OrgName is null) return Error(403, "Focus blocks are for organisation members.");
            if (!Redeem(providers, provider, body)) return Error(400, "The authorization code was refused.");
            if (provider == "google") user.GoogleGrant = user.GoogleEnabled = true;
            else user.MicrosoftGrant = user.MicrosoftEnabled = true;
            return Results.Json(new { });
        });
        Function(app, state, providers, "disconnectFocusBlock", (user, body) =>
        {
            var provider = Provider(body, "google", "microsoft");
            if (provider is null) return Error(400, "provider must be google or microsoft.");
            if (provider == "google") user.GoogleGrant = user.GoogleEnabled = false;
            else user.MicrosoftGrant = user.MicrosoftEnabled = false;
            return Results.Json(new { });
        });
        Function(app, state, providers, "setFocusBlockEnabled", (user, body) =>
        {
            var provider = Provider(body, "google", "microsoft");
            if (provider is null) return Error(400, "provider must be google or microsoft.");
            if (body["enabled"]?.GetValueKind() is not (JsonValueKind.True or JsonValueKind.False))
                return Error(400, "enabled must be true or false.");
            if (!(provider == "google" ? user.GoogleGrant : user.MicrosoftGrant))
                return Error(400, "Connect the calendar for focus blocks first.");
            if (provider == "google") user.GoogleEnabled = body["enabled"]!.GetValue<bool>();
            else user.MicrosoftEnabled = body["enabled"]!.GetValue<bool>();
            return Results.Json(new { });
        });
    }

    /// <summary>Maps one function: resolves the caller from the id token and runs the handler on
    /// the caller's record under the provider gate.</summary>
    private static void Function(WebApplication app, CloudState state, ProviderState providers, string name,
        Func<UserIntegrations, JsonObject, IResult> handle)
    {
        app.MapPost("/functions.example/" + name, async (HttpRequest request) =>
        {
            var uid = state.UidFromBearer(request);
            if (uid is null) return Error(401, "Unauthenticated.");
            var body = request.HasJsonContentType() ? await request.ReadFromJsonAsync<JsonObject>() : null;
            lock (providers.Gate) return handle(providers.User(uid), body ?? new JsonObject());
        });
    }

    /// <summary>The backend's exchange: the code must come from that provider's authorize page for
    /// this integration's redirect path, and works once.</summary>
    private static bool Redeem(ProviderState providers, string provider, JsonObject body)
    {
        var code = providers.TakeCode(Str(body, "code"));
        var (issuer, path) = Grants[provider];
        return code != null && code.Provider == issuer &&
               Uri.TryCreate(code.RedirectUri, UriKind.Absolute, out var uri) && uri.AbsolutePath == path;
    }

    private static string? Provider(JsonObject body, params string[] allowed) =>
        allowed.Contains(Str(body, "provider")) ? Str(body, "provider") : null;

    private static string? Str(JsonObject body, string key) =>
        body[key]?.GetValueKind() == JsonValueKind.String ? body[key]!.GetValue<string>() : null;

    private static IResult Error(int status, string message) =>
        Results.Json(new { error = new { code = status, message } }, statusCode: status);
}
