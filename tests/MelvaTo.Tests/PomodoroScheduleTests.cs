using MelvaTo.Session;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>All cases use 25-minute focus and 5-minute breaks; two cycles last 55 minutes.</summary>
public class PomodoroScheduleTests
{
    private static readonly DateTimeOffset Start = new(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);
    private static readonly TimeSpan Focus = TimeSpan.FromMinutes(25), Break = TimeSpan.FromMinutes(5);

    [Theory]
    [InlineData(-10, SessionPhase.Focus, 1, 25, 0)]   // a future start reports the first focus in full
    [InlineData(25, SessionPhase.Break, 1, 5, 25)]    // the focus/break boundary belongs to the break
    [InlineData(30, SessionPhase.Focus, 2, 25, 30)]   // the cycle boundary belongs to the next focus
    [InlineData(54, SessionPhase.Focus, 2, 1, 54)]    // the last cycle has no break
    [InlineData(55, SessionPhase.Ended, 2, 0, 55)]
    [InlineData(70, SessionPhase.Ended, 2, 0, 55)]    // elapsed is capped at the schedule's length
    public void GetPhase_AtBoundaries(int minutes, SessionPhase phase, int cycle, int remaining, int elapsed)
    {
        var info = PomodoroSchedule.GetPhase(Start, Focus, Break, 2, Start.AddMinutes(minutes));

        Assert.Equal(new PhaseInfo(phase, cycle, 2, TimeSpan.FromMinutes(remaining), TimeSpan.FromMinutes(elapsed)), info);
    }

    [Fact]
    public void GetPhase_RefusesASessionWithoutCycles() =>
        Assert.Throws<ArgumentOutOfRangeException>(() => PomodoroSchedule.GetPhase(Start, Focus, Break, 0, Start));

    [Theory]
    [InlineData(-5, 2, 0)]
    [InlineData(25, 2, 25)]    // a cutoff on the boundary counts the finished focus fully
    [InlineData(30, 2, 25)]    // and the next focus, not yet worked, not at all
    [InlineData(31, 2, 26)]
    [InlineData(100, 2, 50)]   // the final break never happens
    [InlineData(100, 0, 25)]   // no cycles counts as one
    public void GetFocusSecondsElapsed_AtBoundaries(int cutoffMinutes, int cycles, int focusMinutes) =>
        Assert.Equal(TimeSpan.FromMinutes(focusMinutes),
            PomodoroSchedule.GetFocusSecondsElapsed(Start, Focus, Break, cycles, Start.AddMinutes(cutoffMinutes)));
}
