namespace MelvaTo.Services;

// SHELL: to be written (status-sync issue).
public sealed class FocusBlockStatus
{
    public bool InOrg { get; init; }
    public string? OrgName { get; init; }
    public bool GoogleGrantConnected { get; init; }
    public bool MicrosoftGrantConnected { get; init; }
    public bool GoogleFocusBlockEnabled { get; init; }
    public bool MicrosoftFocusBlockEnabled { get; init; }
}

public sealed class FocusBlockService
{
    public string GoogleAuthorizeUrl(string state) => throw new NotImplementedException();
    public string MicrosoftAuthorizeUrl(string state) => throw new NotImplementedException();
    public Task<FocusBlockStatus> GetStatusAsync(string idToken) => throw new NotImplementedException();
    public Task<bool> ExchangeGoogleAsync(string idToken, string code) => throw new NotImplementedException();
    public Task<bool> ExchangeMicrosoftAsync(string idToken, string code) => throw new NotImplementedException();
    public Task<bool> DisconnectGoogleAsync(string idToken) => throw new NotImplementedException();
    public Task<bool> DisconnectMicrosoftAsync(string idToken) => throw new NotImplementedException();
    public Task<bool> SetEnabledAsync(string idToken, string provider, bool enabled) => throw new NotImplementedException();
}
