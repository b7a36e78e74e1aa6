using System.IO.Pipes;

namespace MelvaTo.Blocking.Ipc;

/// <summary>
/// Talks to the blocking service: each call opens the pipe, sends one command, reads one reply
/// and closes, so callers on any thread can share one client.
/// </summary>
public sealed class ServiceClient
{
    internal const string PipeName = "MelvaToServicePipe";

    /// <summary>
    /// Long enough for a busy service to answer, short enough that a session tick or a UI check
    /// does not hang when the service is not installed or not running.
    /// </summary>
    private static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(5);

    public Task<ServiceResponse> SendAsync(ServiceCommand command) => SendAsync(command, DefaultTimeout);

    /// <summary>
    /// The timeout covers connecting and the reply; a service that cannot be reached in time gives
    /// a TimeoutException.
    /// </summary>
    public async Task<ServiceResponse> SendAsync(ServiceCommand command, TimeSpan timeout)
    {
        using var cts = new CancellationTokenSource(timeout);
        await using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        try
        {
            await pipe.ConnectAsync(cts.Token);
            await PipeMessage.WriteAsync(pipe, command, cts.Token);
            return await PipeMessage.ReadAsync<ServiceResponse>(pipe, cts.Token)
                ?? throw new InvalidOperationException("The blocking service closed the pipe without replying.");
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested)
        {
            throw new TimeoutException($"The blocking service did not answer '{command.Command}' within {timeout.TotalSeconds:0.#} s.");
        }
    }
}
