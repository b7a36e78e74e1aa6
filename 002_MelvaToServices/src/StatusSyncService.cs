namespace MelvaTo.Services;

// SHELL: to be written (status-sync issue).
public sealed class StatusSyncService
{
    public string SlackAuthorizeUrl(string state) => throw new NotImplementedException();
    public string TeamsAuthorizeUrl(string state) => throw new NotImplementedException();
    public Task<(bool slackConnected, bool teamsConnected, string statusMessage)> GetSettingsAsync(string userId, string idToken) => throw new NotImplementedException();
    public Task SetStatusMessageAsync(string userId, string idToken, string message) => throw new NotImplementedException();
    public Task<bool> ExchangeSlackAsync(string idToken, string code) => throw new NotImplementedException();
    public Task<bool> ExchangeTeamsAsync(string idToken, string code) => throw new NotImplementedException();
    public Task<bool> DisconnectSlackAsync(string idToken) => throw new NotImplementedException();
    public Task<bool> DisconnectTeamsAsync(string idToken) => throw new NotImplementedException();
}
