namespace MelvaTo.Services;

// SHELL: to be written (session-sync issue).
public sealed class FirestoreListenClient
{
    public FirestoreListenClient(string projectId, string userId, Action onChanged, Action<Exception> onError) { }
    public Task ConnectAsync(string idToken) => throw new NotImplementedException();
    public Task DisconnectAsync() => throw new NotImplementedException();
}
