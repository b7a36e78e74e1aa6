/*
 * Runs SessionOrchestrator against the in-process blocking service, watching its PhaseChanged and
 * Tick events and reading the service's state and the hosts file at each phase change. The second
 * test uses a FIFO as the hosts file to keep the service busy across the change from focus to
 * break. It then checks that a health check stalled there does not switch blocking back on during
 * the break.
 */
using System.Diagnostics;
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

        // The session starts now with 1.5 s of focus, 1.5 s of break and 2 cycles, so the break
        // begins about 1.5 s in.
        orchestrator.Start(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(1.5), TimeSpan.FromSeconds(1.5), 2);
        await breakApplied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Stopping at the first break keeps the list to exactly one focus entry and one break
        // entry.
        orchestrator.Stop();

        lock (seen)
            Assert.Equal([(SessionPhase.Focus, true, true), (SessionPhase.Break, false, false)], seen);
    }

    [Fact]
    public async Task ASelfHealStillWaitingWhenTheBreakBeginsLeavesTheBreakUnblocked()
    {
        _ = TestEnvironment.Blocking;
        File.WriteAllText(TestEnvironment.HostsFile, "127.0.0.1 localhost\n");
        // The service holds its lock while it reads a hosts file that is a FIFO, so every command
        // waits until the test writes to it.
        var fifo = TestEnvironment.HostsFile + ".fifo";
        Process.Start("mkfifo", fifo).WaitForExit();
        var client = new ServiceClient();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // the events.
        var focusApplied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var breakTicked = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var breakApplied = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        using var orchestrator = new SessionOrchestrator(client, ["focus.example"], []);
        orchestrator.PhaseChanged += info => (info.Phase == SessionPhase.Focus ? focusApplied : breakApplied).TrySetResult();
        orchestrator.Tick += info => { if (info.Phase == SessionPhase.Break) breakTicked.TrySetResult(); };

        // A 30-second break outlasts the rest of the test, so the final check falls inside the
        // break.
        orchestrator.Start(DateTimeOffset.UtcNow, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30), 2);
        await focusApplied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // The service loses its blocking, as after a restart, and is busy when the next tick's
        // health check asks for its status; the break begins while that check waits.
        Environment.SetEnvironmentVariable("MELVATO_HOSTS_FILE", fifo);
        var lostBlocking = client.SendAsync(new ServiceCommand("StopBlocking"), TimeSpan.FromSeconds(30));
        try
        {
            await breakTicked.Task.WaitAsync(TimeSpan.FromSeconds(10));
            // Keeps the service busy a little way into the break before the FIFO is released.
            await Task.Delay(300);
        }
        finally
        {
            Environment.SetEnvironmentVariable("MELVATO_HOSTS_FILE", TestEnvironment.HostsFile);
            // The variable goes back first; writing to the FIFO then releases the service's
            // pending read so its lock frees, and the FIFO is deleted afterwards.
            File.WriteAllText(fifo, "127.0.0.1 localhost\n");
            File.Delete(fifo);
        }
        await lostBlocking;
        await breakApplied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // Leaves a second for any late re-enabling of blocking to show before the check.
        await Task.Delay(1000);

        Assert.False(TestEnvironment.Blocking.IsBlockingActive);
    }
}
