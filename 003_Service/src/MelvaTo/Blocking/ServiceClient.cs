namespace MelvaTo.Blocking.Ipc;

// SHELL: to be written (blocking-service issue).
public sealed class ServiceClient
{
    public Task<ServiceResponse> SendAsync(ServiceCommand command) => throw new NotImplementedException();
    public Task<ServiceResponse> SendAsync(ServiceCommand command, TimeSpan timeout) => throw new NotImplementedException();
}
