using MelvaTo.Blocking.Ipc;
using MelvaTo.Session;
using Xunit;

namespace MelvaTo.Tests;

public class SessionOrchestratorTests
{
    [Fact]
    public async Task FixedSession_BlocksDuringFocus_AndLiftsBlockingForTheBreak()
    {
        _ = TestEnvironment.Blocking;
        File.WriteAllText(TestEnvironment.HostsFile, "127.0.0.1 localhost\n");
        var seen = new List<(SessionPhase Phase, bool Blocking, bool HostsLine)>();
        var breakApplied = new TaskCompletionSource();
        using var orchestrator = new SessionOrchestrator(new ServiceClient(), ["focus.example"], []);
        // PhaseChanged fires once the phase's commands have been answered.
        orchestrator.PhaseChanged += info =>
        {
            lock (seen)
                seen.Add((info.Phase, TestEnvironment.Blocking.IsBlockingActive,
                    File.ReadAllText(TestEnvironment.HostsFile).Contains("0.0.0.0 focus.example ")));
            if (info.Phase == SessionPhase.Break)
                breakApplied.TrySetResult();
        };

        orchestrator.Start(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5), 2);
        await breakApplied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        orchestrator.Stop();

        lock (seen)
            Assert.Equal([(SessionPhase.Focus, true, true), (SessionPhase.Break, false, false)], seen);
    }
}
