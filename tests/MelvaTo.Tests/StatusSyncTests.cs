/*
 * Checks SessionSyncLoop's calls for Slack status sync and Microsoft focus blocks against the
 * provider functions TestEnvironment.Cloud serves. Each test signs up a fresh user, builds a loop
 * with empty blocklists, and disposes it with using. Authorization runs through
 * CalendarTests.ConsentAsync, which follows an authorize URL and returns the values of the
 * redirect to the given loopback path. Only the cloud is started here, not the blocking service.
 */
using CloudStub;
using MelvaTo.Blocking.Ipc;
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>Status sync and focus blocks through SessionSyncLoop, against the stand-in's functions.</summary>
public class StatusSyncTests
{
    private static async Task<(AuthSession User, SessionSyncLoop Loop)> SignedInAsync()
    {
        // Touching Cloud starts it before the sign-up request.
        _ = TestEnvironment.Cloud;
        var user = await new FirebaseAuthService().SignUpWithEmailPasswordAsync($"sync-{Guid.NewGuid():N}@example.com", "secret-pass");
        return (user, new SessionSyncLoop(new ServiceClient(), user.UserId, user.IdToken, "device-1", [], []));
    }

    [Fact]
    public async Task SlackConnectsThroughTheLoopbackAndSettingsReportIt()
    {
        var (_, loop) = await SignedInAsync();
        using var _ = loop;

        var redirect = await CalendarTests.ConsentAsync(loop.SlackAuthorizeUrl("s1"), "/slack");
        // The state passed into the authorize URL comes back unchanged in the redirect.
        Assert.Equal("s1", redirect!["state"]);
        Assert.True(await loop.ExchangeSlackAsync(redirect["code"]));
        await loop.SetStatusMessageAsync("Heads down until 3");
        Assert.Equal((true, false, "Heads down until 3"), await loop.GetStatusSyncSettingsAsync());

        Assert.True(await loop.DisconnectSlackAsync());
        Assert.Equal((false, false, "Heads down until 3"), await loop.GetStatusSyncSettingsAsync());
    }

    [Fact]
    public async Task FocusBlockGrantEnableAndDisconnectAreReported()
    {
        var (user, loop) = await SignedInAsync();
        using var _ = loop;
        // Puts the user in the org whose name the status must report.
        ProviderState.Of(TestEnvironment.Cloud).SetOrg(user.UserId, "Acme");

        var redirect = await CalendarTests.ConsentAsync(loop.MicrosoftFocusBlockAuthorizeUrl("s2"), "/microsoft-focusblock");
        Assert.True(await loop.ExchangeFocusBlockMicrosoftAsync(redirect!["code"]));
        var granted = await loop.GetFocusBlockStatusAsync();
        Assert.True(granted is { InOrg: true, OrgName: "Acme", MicrosoftGrantConnected: true, MicrosoftFocusBlockEnabled: true, GoogleGrantConnected: false });

        Assert.True(await loop.SetFocusBlockEnabledAsync("microsoft", false));
        Assert.False((await loop.GetFocusBlockStatusAsync()).MicrosoftFocusBlockEnabled);

        Assert.True(await loop.DisconnectFocusBlockMicrosoftAsync());
        Assert.False((await loop.GetFocusBlockStatusAsync()).MicrosoftGrantConnected);
        // Without a grant there is nothing to enable.
        Assert.False(await loop.SetFocusBlockEnabledAsync("microsoft", true));
    }

    [Fact]
    public async Task RefusedCodesGiveFalseAndRefusedReadsThrowTheServersMessage()
    {
        var (_, loop) = await SignedInAsync();
        using var _ = loop;

        // A refused code gives false and stores nothing, so the settings stay at false, false and
        // an empty message.
        Assert.False(await loop.ExchangeTeamsAsync("not-a-code"));
        Assert.Equal((false, false, ""), await loop.GetStatusSyncSettingsAsync());

        // A loop with an invalid token: the server's refusal surfaces as InvalidOperationException
        // carrying the server's message.
        using var signedOut = new SessionSyncLoop(new ServiceClient(), "nobody", "not-a-token", "device-1", [], []);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => signedOut.GetFocusBlockStatusAsync());
        Assert.Equal("Unauthenticated.", error.Message);
    }
}
