// Stands in for what the OAuth providers (Google, Microsoft, Slack), the two calendar APIs and
// the project's status-sync and focus-block functions keep: issued authorize codes, calendar
// tokens, each grant's calendar, and per user the integrations the functions report back.
// In memory, one per CloudState, shared by CalendarEndpoints and StatusSyncEndpoints.
using System.Runtime.CompilerServices;

namespace CloudStub;

/// <summary>An authorize code: who may redeem it (client, redirect URI, PKCE challenge) and the
/// calendar the consent gave access to.</summary>
public sealed record AuthorizeCode(string Provider, string ClientId, string RedirectUri, string? Challenge, string CalendarId);

/// <summary>A token of a calendar grant; a refresh token also remembers the client it belongs to.</summary>
public sealed record CalendarToken(string Provider, string ClientId, string CalendarId);

/// <summary>A calendar entry: its times, whether it is all-day, and its body as inserted.</summary>
public sealed record CalendarEntry(DateTimeOffset Start, DateTimeOffset End, bool AllDay, System.Text.Json.Nodes.JsonObject Body);

/// <summary>What the status-sync and focus-block functions keep for one user.</summary>
public sealed class UserIntegrations
{
    public bool SlackConnected { get; set; }
    public bool TeamsConnected { get; set; }
    public string StatusMessage { get; set; } = "";
    public string? OrgName { get; set; }
    public bool GoogleGrant { get; set; }
    public bool MicrosoftGrant { get; set; }
    public bool GoogleEnabled { get; set; }
    public bool MicrosoftEnabled { get; set; }
}

/// <summary>Every collection here is read and written under <see cref="Gate"/>.</summary>
public sealed class ProviderState
{
    private static readonly ConditionalWeakTable<CloudState, ProviderState> All = new();

    /// <summary>The provider state that goes with <paramref name="cloud"/>.</summary>
    public static ProviderState Of(CloudState cloud) => All.GetValue(cloud, _ => new ProviderState());

    public object Gate { get; } = new();
    public Dictionary<string, AuthorizeCode> Codes { get; } = new();
    public Dictionary<string, CalendarToken> RefreshTokens { get; } = new();
    public Dictionary<string, CalendarToken> AccessTokens { get; } = new();
    /// <summary>Entries by calendar id; each consent creates a calendar of its own.</summary>
    public Dictionary<string, List<CalendarEntry>> Calendars { get; } = new();
    public Dictionary<string, UserIntegrations> Users { get; } = new();

    /// <summary>The user's record, created empty on first use; call under <see cref="Gate"/>.</summary>
    public UserIntegrations User(string uid) =>
        Users.TryGetValue(uid, out var user) ? user : Users[uid] = new UserIntegrations();

    /// <summary>Puts the user in an organisation (or out of it, with null), as an admin's claim would.</summary>
    public void SetOrg(string uid, string? orgName)
    {
        lock (Gate) User(uid).OrgName = orgName;
    }

    /// <summary>Takes a code out for redeeming: a code works once, whatever the outcome.</summary>
    public AuthorizeCode? TakeCode(string? code)
    {
        if (code is null) return null;
        lock (Gate) return Codes.Remove(code, out var grant) ? grant : null;
    }
}
