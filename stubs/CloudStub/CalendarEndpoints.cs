// Stands in for the OAuth 2.0 authorize and token endpoints of Google (accounts.google.com,
// oauth2.googleapis.com) and Microsoft's identity platform (login.microsoftonline.com), and for
// the two calendar APIs MelvaTo reads: Google Calendar's events list and insert, and Microsoft
// Graph's calendarView and event create. The authorize endpoints give consent at once (no person
// here) and redirect with a code; a code, its PKCE challenge and the calendar it opens are kept in
// ProviderState, so a run or test adds meetings through the insert APIs with a granted token.
using System.Buffers.Text;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace CloudStub;

/// <summary>
/// Token errors use OAuth's shape, {"error":"invalid_grant","error_description":...}; the calendar
/// APIs answer a missing or unknown access token with 401.
/// </summary>
public static class CalendarEndpoints
{
    private const string GoogleEvents = "/www.googleapis.com/calendar/v3/calendars/primary/events";

    public static void Map(WebApplication app, CloudState state)
    {
        var providers = ProviderState.Of(state);
        app.MapGet("/accounts.google.com/o/oauth2/v2/auth", (HttpRequest r) => Authorize(providers, "google", r));
        app.MapGet("/login.microsoftonline.com/{tenant}/oauth2/v2.0/authorize", (HttpRequest r) => Authorize(providers, "microsoft", r));
        app.MapPost("/oauth2.googleapis.com/token", async (HttpRequest r) => Token(providers, "google", await r.ReadFormAsync()));
        app.MapPost("/login.microsoftonline.com/{tenant}/oauth2/v2.0/token", async (HttpRequest r) => Token(providers, "microsoft", await r.ReadFormAsync()));
        app.MapGet(GoogleEvents, (HttpRequest r) => ListGoogle(providers, r));
        app.MapPost(GoogleEvents, async (HttpRequest r) => InsertGoogle(providers, r, await r.ReadFromJsonAsync<JsonObject>()));
        app.MapGet("/graph.microsoft.com/v1.0/me/calendarView", (HttpRequest r) => ListGraph(providers, r));
        app.MapPost("/graph.microsoft.com/v1.0/me/events", async (HttpRequest r) => InsertGraph(providers, r, await r.ReadFromJsonAsync<JsonObject>()));
    }

    /// <summary>
    /// The consent a person would give: a code for this client and redirect URI (and PKCE
    /// challenge, when sent) tied to a new calendar, sent back to the redirect URI with the state.
    /// </summary>
    internal static IResult Authorize(ProviderState providers, string provider, HttpRequest request)
    {
        string? clientId = request.Query["client_id"], redirectUri = request.Query["redirect_uri"];
        string? challenge = request.Query["code_challenge"], state = request.Query["state"];
        if (string.IsNullOrEmpty(clientId) || string.IsNullOrEmpty(redirectUri))
            return Results.BadRequest("client_id and redirect_uri are required");
        if (challenge != null && request.Query["code_challenge_method"] != "S256")
            return Results.BadRequest("code_challenge_method must be S256");

        var code = NewToken();
        lock (providers.Gate)
        {
            var calendarId = NewToken();
            providers.Calendars[calendarId] = new List<CalendarEntry>();
            providers.Codes[code] = new AuthorizeCode(provider, clientId, redirectUri, challenge, calendarId);
        }
        var location = redirectUri + (redirectUri.Contains('?') ? "&" : "?") + "code=" + Uri.EscapeDataString(code)
                       + (state is null ? "" : "&state=" + Uri.EscapeDataString(state));
        return Results.Redirect(location);
    }

    /// <summary>
    /// Redeems a code (same client and redirect URI, and a verifier whose S256 hash is the
    /// challenge) or a refresh token. Microsoft rotates the refresh token on every refresh and the
    /// old one stops working; Google keeps it.
    /// </summary>
    private static IResult Token(ProviderState providers, string provider, IFormCollection form)
    {
        string clientId = form["client_id"].ToString();
        CalendarToken grant;
        bool issueRefresh;
        switch (form["grant_type"].ToString())
        {
            case "authorization_code":
                var code = providers.TakeCode(form["code"]);
                if (code is null || code.Provider != provider || code.ClientId != clientId)
                    return OAuthError("invalid_grant", "The code is unknown, used, or for another client.");
                if (code.RedirectUri != form["redirect_uri"])
                    return OAuthError("invalid_grant", "redirect_uri does not match the authorize request.");
                if (code.Challenge != null && code.Challenge != S256(form["code_verifier"].ToString()))
                    return OAuthError("invalid_grant", "code_verifier does not match the code_challenge.");
                grant = new CalendarToken(provider, clientId, code.CalendarId);
                issueRefresh = true;
                break;
            case "refresh_token":
                string refresh = form["refresh_token"].ToString();
                lock (providers.Gate)
                {
                    if (!providers.RefreshTokens.TryGetValue(refresh, out var known) || known.Provider != provider || known.ClientId != clientId)
                        return OAuthError("invalid_grant", "The refresh token is unknown, revoked, or for another client.");
                    grant = known;
                    issueRefresh = provider == "microsoft";
                    if (issueRefresh) providers.RefreshTokens.Remove(refresh);
                }
                break;
            default:
                return OAuthError("unsupported_grant_type", "grant_type must be authorization_code or refresh_token.");
        }

        var reply = new JsonObject { ["token_type"] = "Bearer", ["expires_in"] = 3599 };
        lock (providers.Gate)
        {
            var access = NewToken();
            providers.AccessTokens[access] = grant;
            reply["access_token"] = access;
            if (issueRefresh)
            {
                var refresh = NewToken();
                providers.RefreshTokens[refresh] = grant;
                reply["refresh_token"] = refresh;
            }
        }
        return Results.Json(reply);
    }

    /// <summary>Events overlapping [timeMin, timeMax), by start, in Google's events-list shape.</summary>
    private static IResult ListGoogle(ProviderState providers, HttpRequest request)
    {
        if (CalendarOf(providers, request, "google") is not { } calendar) return Unauthorized();
        if (!TryTime(request.Query["timeMin"], out var from) || !TryTime(request.Query["timeMax"], out var to))
            return Results.BadRequest(new { error = new { code = 400, message = "timeMin and timeMax are required" } });
        var items = new JsonArray();
        lock (providers.Gate)
            foreach (var e in calendar.Where(e => e.End > from && e.Start < to).OrderBy(e => e.Start))
                items.Add(e.Body.DeepClone());
        return Results.Json(new JsonObject { ["kind"] = "calendar#events", ["items"] = items });
    }

    /// <summary>Takes start/end as {"dateTime": RFC 3339} or, for all-day events, {"date": "yyyy-MM-dd"}.</summary>
    private static IResult InsertGoogle(ProviderState providers, HttpRequest request, JsonObject? body)
    {
        if (CalendarOf(providers, request, "google") is not { } calendar) return Unauthorized();
        if (body is null || !TryGoogleTime(body["start"], out var start, out var allDay) || !TryGoogleTime(body["end"], out var end, out _))
            return Results.BadRequest(new { error = new { code = 400, message = "Missing start or end time." } });
        body["id"] = NewToken().ToLowerInvariant();
        lock (providers.Gate) calendar.Add(new CalendarEntry(start, end, allDay, body));
        return Results.Json(body);
    }

    /// <summary>
    /// Events overlapping [startDateTime, endDateTime), recurrences already single, with times
    /// given in UTC as the client asks through its Prefer header.
    /// </summary>
    private static IResult ListGraph(ProviderState providers, HttpRequest request)
    {
        if (CalendarOf(providers, request, "microsoft") is not { } calendar) return Unauthorized();
        if (!TryTime(request.Query["startDateTime"], out var from) || !TryTime(request.Query["endDateTime"], out var to))
            return Results.BadRequest(new { error = new { code = "ErrorInvalidParameter", message = "startDateTime and endDateTime are required." } });
        var value = new JsonArray();
        lock (providers.Gate)
            foreach (var e in calendar.Where(e => e.End > from && e.Start < to).OrderBy(e => e.Start))
                value.Add(new JsonObject
                {
                    ["id"] = e.Body["id"]?.DeepClone(),
                    ["subject"] = e.Body["subject"]?.DeepClone(),
                    ["isAllDay"] = e.AllDay,
                    ["start"] = GraphTime(e.Start),
                    ["end"] = GraphTime(e.End),
                });
        return Results.Json(new JsonObject { ["value"] = value });
    }

    /// <summary>Takes start/end as {"dateTime": local time, "timeZone": zone id} and isAllDay.</summary>
    private static IResult InsertGraph(ProviderState providers, HttpRequest request, JsonObject? body)
    {
        if (CalendarOf(providers, request, "microsoft") is not { } calendar) return Unauthorized();
        if (body is null || !TryGraphTime(body["start"], out var start) || !TryGraphTime(body["end"], out var end))
            return Results.BadRequest(new { error = new { code = "ErrorInvalidRequest", message = "Missing or unreadable start or end." } });
        body["id"] = NewToken();
        var allDay = body["isAllDay"]?.GetValue<bool>() == true;
        lock (providers.Gate) calendar.Add(new CalendarEntry(start, end, allDay, body));
        return Results.Created((string?)null, body);
    }

    private static List<CalendarEntry>? CalendarOf(ProviderState providers, HttpRequest request, string provider)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return null;
        lock (providers.Gate)
            return providers.AccessTokens.TryGetValue(header[7..].Trim(), out var token) && token.Provider == provider
                ? providers.Calendars[token.CalendarId]
                : null;
    }

    private static bool TryTime(string? text, out DateTimeOffset time) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out time);

    /// <summary>An all-day date is taken as that UTC day, enough to place it in a window.</summary>
    private static bool TryGoogleTime(JsonNode? node, out DateTimeOffset time, out bool allDay)
    {
        allDay = node?["dateTime"] is null && node?["date"] is not null;
        return TryTime(node?[allDay ? "date" : "dateTime"]?.GetValue<string>(), out time);
    }

    private static bool TryGraphTime(JsonNode? node, out DateTimeOffset time)
    {
        time = default;
        if (!DateTime.TryParse(node?["dateTime"]?.GetValue<string>(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var local))
            return false;
        if (!TimeZoneInfo.TryFindSystemTimeZoneById(node?["timeZone"]?.GetValue<string>() ?? "UTC", out var zone))
            return false;
        time = new DateTimeOffset(DateTime.SpecifyKind(local, DateTimeKind.Unspecified), zone.GetUtcOffset(local));
        return true;
    }

    private static JsonObject GraphTime(DateTimeOffset time) => new()
    {
        ["dateTime"] = time.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
        ["timeZone"] = "UTC",
    };

    private static string S256(string verifier) =>
        Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));

    private static IResult OAuthError(string error, string description) =>
        Results.Json(new { error, error_description = description }, statusCode: 400);

    private static IResult Unauthorized() =>
        Results.Json(new { error = new { code = 401, message = "Request had invalid authentication credentials." } }, statusCode: 401);
}
