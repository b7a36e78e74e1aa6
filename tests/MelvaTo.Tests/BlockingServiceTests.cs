using System.Diagnostics;
using MelvaTo.Blocking.Ipc;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>
/// The in-process blocking service through the pipe, as the app and the session library use it.
/// Each test leaves the service not blocking, with empty lists and the test hosts file.
/// </summary>
public class BlockingServiceTests : IAsyncLifetime
{
    /// <summary>
    /// A copy of sleep under a name no other process on the machine has, so blocking it ends only
    /// the test's own process (Linux process names stop at 15 characters).
    /// </summary>
    private const string AppName = "melvato-testapp";
    private static readonly Lazy<string> AppPath = new(() =>
    {
        var path = Path.Combine(Path.GetTempPath(), AppName);
        if (!File.Exists(path))
            File.Copy("/usr/bin/sleep", path);
        return path;
    });

    private readonly ServiceClient _client = new();
    private Process? _app;

    public Task InitializeAsync()
    {
        _ = TestEnvironment.Blocking;
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        Environment.SetEnvironmentVariable("MELVATO_HOSTS_FILE", TestEnvironment.HostsFile);
        await Send("StopBlocking");
        await Send("SetBlockedHostnames", hostnames: []);
        await Send("SetBlockedProcesses", names: []);
        await Send("DrainBlockEvents");
        if (_app is { HasExited: false })
            _app.Kill();
        _app?.Dispose();
    }

    private Task<ServiceResponse> Send(string command, List<string>? hostnames = null, List<string>? names = null) =>
        _client.SendAsync(new ServiceCommand(command, hostnames, names));

    private Process StartApp() => _app = Process.Start(AppPath.Value, "60");

    [Fact]
    public async Task StartBlocking_EndsListedApp_AndDrainEmptiesTheQueue()
    {
        var app = StartApp();
        // Named the Windows way: other case, with .exe.
        await Send("SetBlockedProcesses", names: [AppName.ToUpperInvariant() + ".exe"]);

        var start = await Send("StartBlocking");

        Assert.True(start.Ok);
        Assert.True(start.BlockingActive);
        Assert.True(app.WaitForExit(3000));
        Assert.Equal([new BlockEvent("app", AppName)], (await Send("DrainBlockEvents")).BlockEvents!);
        Assert.Empty((await Send("DrainBlockEvents")).BlockEvents!);
    }

    [Fact]
    public async Task HostsLinesFollowTheListWhileBlocking_AndStopRestoresTheFileExactly()
    {
        // Windows line endings and no final newline must both come back byte for byte.
        var original = "# the user's own\r\n127.0.0.1 localhost\r\n10.0.0.5 intranet.local"u8.ToArray();
        File.WriteAllBytes(TestEnvironment.HostsFile, original);
        await Send("SetBlockedHostnames", hostnames: ["example.com"]);

        await Send("StartBlocking");
        var lines = File.ReadAllLines(TestEnvironment.HostsFile);
        Assert.Contains(lines, l => l.StartsWith("0.0.0.0 example.com "));
        Assert.Contains(lines, l => l.StartsWith("0.0.0.0 www.example.com "));

        await Send("SetBlockedHostnames", hostnames: ["news.example.org"]);
        var text = File.ReadAllText(TestEnvironment.HostsFile);
        Assert.DoesNotContain("example.com", text);
        Assert.Contains("0.0.0.0 www.news.example.org ", text);

        var stop = await Send("StopBlocking");
        Assert.False(stop.BlockingActive);
        Assert.Equal(original, File.ReadAllBytes(TestEnvironment.HostsFile));
    }

    [Fact]
    public async Task UnwritableHostsFile_GivesWebsiteBlockerError_WhileAppBlockingRuns()
    {
        // Running as root, any file is writable; one in a folder that does not exist is not.
        Environment.SetEnvironmentVariable("MELVATO_HOSTS_FILE", Path.Combine(TestEnvironment.HostsFile + ".missing", "hosts"));
        await Send("SetBlockedHostnames", hostnames: ["example.com"]);
        await Send("SetBlockedProcesses", names: [AppName]);

        var start = await Send("StartBlocking");
        Assert.NotNull(start.WebsiteBlockerError);
        Assert.True(start.BlockingActive);

        // Started after StartBlocking, so only the once-a-second pass can end it.
        Assert.True(StartApp().WaitForExit(3000));
    }

    [Fact]
    public async Task ServesManyClientsAtOnce_AndRefusesAnUnknownCommand()
    {
        var replies = await Task.WhenAll(Enumerable.Range(0, 20)
            .Select(i => Send(i == 0 ? "Bogus" : "GetStatus")));

        Assert.False(replies[0].Ok);
        Assert.Contains("Bogus", replies[0].Error);
        Assert.All(replies[1..], r => Assert.True(r.Ok));
    }

    [Fact]
    public Task SendAsync_ThrowsWhenNoReplyComesInTime() =>
        Assert.ThrowsAsync<TimeoutException>(() => _client.SendAsync(new ServiceCommand("GetStatus"), TimeSpan.Zero));
}
