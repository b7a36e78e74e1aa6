/*
 * Builds a generic host that can run as the Windows service MelvaToService and hosts Worker,
 * blocking in Run until shutdown.
 */
using MelvaTo.Service;

internal class Program {
    private static void Main(string[] args) {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);

        builder.Services.AddWindowsService(options => {
            options.ServiceName = "MelvaToService";
        });

        builder.Services.AddHostedService<Worker>();

        var host = builder.Build();
        host.Run();
    }
}
