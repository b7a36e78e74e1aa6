using System.Runtime.CompilerServices;
using System.Text.Json;
using CloudStub;
using MelvaTo.Blocking.Ipc;
using Xunit;

// The blocking service, its pipe and the local files are one per machine, so tests run one at a
// time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelvaTo.Tests;

/// <summary>
/// Starts what the tests need in this process: the cloud stand-in on the hosts named by the
/// test's firebase-config.json, and a temporary folder for the app's local files.
/// </summary>
internal static class TestEnvironment
{
    private static readonly Lazy<CloudState> CloudLazy = new(StartCloud);

    [ModuleInitializer]
    internal static void PointLocalFilesAtTempFolder()
    {
        // LocalApplicationData is $XDG_DATA_HOME on Linux, so the stores write below this folder.
        var dir = Path.Combine(Path.GetTempPath(), "melvato-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dir);
    }

    /// <summary>The running stand-in's state; started on first use and kept for the test run.</summary>
    public static CloudState Cloud => CloudLazy.Value;

    private static CloudState StartCloud()
    {
        using var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "firebase-config.json")));
        var state = new CloudState();
        var app = CloudStubHost.Create(
            config.RootElement.GetProperty("emulatorHost").GetString()!,
            config.RootElement.GetProperty("listenEmulatorHost").GetString()!,
            state);
        app.StartAsync().GetAwaiter().GetResult();
        return state;
    }

    private static readonly Lazy<BlockingServiceHost> BlockingLazy = new(StartBlocking);

    /// <summary>
    /// The hosts file the in-process blocking service edits; MELVATO_HOSTS_FILE points here from
    /// the start, so no test ever writes the machine's own hosts file.
    /// </summary>
    public static string HostsFile { get; } = Path.Combine(Path.GetTempPath(), "melvato-hosts-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void PointHostsFileAtTempFile()
    {
        File.WriteAllText(HostsFile, "127.0.0.1 localhost\n");
        Environment.SetEnvironmentVariable("MELVATO_HOSTS_FILE", HostsFile);
    }

    /// <summary>
    /// The blocking service on the real pipe name, which `new ServiceClient()` reaches; started on
    /// first use and kept for the test run.
    /// </summary>
    public static BlockingServiceHost Blocking => BlockingLazy.Value;

    private static BlockingServiceHost StartBlocking()
    {
        var host = new BlockingServiceHost();
        _ = Task.Run(() => host.RunAsync(CancellationToken.None));
        return host;
    }
}
