using System.Runtime.CompilerServices;
using System.Text.Json;
using CloudStub;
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
}
