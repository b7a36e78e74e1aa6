/*
 * Computes session timing from a start time, focus and break lengths and a cycle count, with no
 * break after the last focus. GetPhase uses GetTotalLength to detect the end, then maps a clock
 * reading to the phase, the 1-based cycle and the time left. GetFocusSecondsElapsed walks the
 * segments up to a cutoff and sums only focus time.
 */
namespace MelvaTo.Session;

public static class PomodoroSchedule
{
    /// <summary>
    /// Example: 25-minute focus, 5-minute break and 4 cycles give 100 + 15 = 115 minutes; Math.Max
    /// keeps zero cycles from giving a negative break total.
    /// </summary>
    public static TimeSpan GetTotalLength(TimeSpan focus, TimeSpan brk, int cycles) =>
        focus * cycles + brk * Math.Max(0, cycles - 1);

    public static PhaseInfo GetPhase(DateTimeOffset startedAt, TimeSpan focus, TimeSpan brk, int cycles, DateTimeOffset now)
    {
        if (cycles < 1)
            throw new ArgumentOutOfRangeException(nameof(cycles), "A session needs at least one cycle.");

        var elapsed = now - startedAt;
        if (elapsed < TimeSpan.Zero)
            elapsed = TimeSpan.Zero;

        var cycleLength = focus + brk;
        var totalLength = GetTotalLength(focus, brk, cycles);

        if (elapsed >= totalLength)
            return new PhaseInfo(SessionPhase.Ended, cycles, cycles, TimeSpan.Zero, totalLength);

        // A zero cycle length would divide by zero, so all time falls in cycle 0.
        var cycleIndex = cycleLength > TimeSpan.Zero
            ? (int)(elapsed.Ticks / cycleLength.Ticks)
            : 0;
        if (cycleIndex >= cycles)
            cycleIndex = cycles - 1;

        var elapsedInCycle = elapsed - TimeSpan.FromTicks(cycleLength.Ticks * cycleIndex);

        if (elapsedInCycle < focus)
        {
            var remaining = focus - elapsedInCycle;
            return new PhaseInfo(SessionPhase.Focus, cycleIndex + 1, cycles, remaining, elapsed);
        }

        var breakElapsed = elapsedInCycle - focus;
        var breakRemaining = brk - breakElapsed;
        return new PhaseInfo(SessionPhase.Break, cycleIndex + 1, cycles, breakRemaining, elapsed);
    }

    // A cutoff exactly on a focus/break boundary counts the just-finished focus fully and the
    // next (not-yet-worked) segment not at all.
    public static TimeSpan GetFocusSecondsElapsed(DateTimeOffset startedAt, TimeSpan focus, TimeSpan brk, int cycles, DateTimeOffset cutoff)
    {
        var cycleCount = Math.Max(cycles, 1);
        var remaining = cutoff - startedAt;
        if (remaining < TimeSpan.Zero)
            remaining = TimeSpan.Zero;

        var focusTotal = TimeSpan.Zero;
        // Uses up elapsed time one segment at a time, focus then break, each capped at its full
        // length. Example: 25/5 minutes with a 32-minute cutoff gives 25 focus, 5 break and 2
        // focus, for 27 minutes.
        for (int i = 0; i < cycleCount; i++)
        {
            var focusChunk = remaining < focus ? remaining : focus;
            focusTotal += focusChunk;
            remaining -= focusChunk;
            if (remaining <= TimeSpan.Zero)
                break;

            if (i == cycleCount - 1)
                break;  // the final cycle's break never happens

            var breakChunk = remaining < brk ? remaining : brk;
            remaining -= breakChunk;
            if (remaining <= TimeSpan.Zero)
                break;
        }

        return focusTotal;
    }
}
