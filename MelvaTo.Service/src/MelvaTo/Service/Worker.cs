/*
 * Runs a BlockingServiceHost as a hosted background service. ExecuteAsync logs, awaits the host's
 * RunAsync until the stopping token cancels, then logs again. StopAsync checks the host's
 * IsBlockingActive and, when it is set, holds shutdown for five seconds before the base stop
 * cancels that token.
 */
using MelvaTo.Blocking.Ipc;

namespace MelvaTo.Service;

public sealed class Worker : BackgroundService {
    private readonly ILogger<Worker> _logger;
    private readonly BlockingServiceHost _host;

    public Worker(ILogger<Worker> logger) {
        _logger = logger;
        _host = new BlockingServiceHost();
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
        // The pipe name is a literal that appears only in this message; it is not passed to the
        // host.
        _logger.LogInformation(
            "JALBETOR background service starting, listening on pipe '{PipeName}'.",
            "MelvaToServicePipe");

        await _host.RunAsync(stoppingToken);

        _logger.LogInformation("JALBETOR background service stopped.");
    }

    public override async Task StopAsync(CancellationToken cancellationToken) {
        // If anything is currently blocked, pause briefly before letting the
        // base class stop the service.
        if (_host.IsBlockingActive) {
            _logger.LogWarning(
                "Stop requested while blocking is active for a session — delaying briefly before complying.");
            try {
                await Task.Delay(TimeSpan.FromSeconds(5), CancellationToken.None);
            }
            catch (OperationCanceledException) {
                // ignore — we're already shutting down
            }
        }

        await base.StopAsync(cancellationToken);
    }
}
