namespace MelvaTo.Blocking.Ipc;

// SHELL: to be written (blocking-service issue).
public sealed class BlockingServiceHost
{
    public bool IsBlockingActive => throw new NotImplementedException();
    public Task RunAsync(CancellationToken cancellationToken) => throw new NotImplementedException();
}
