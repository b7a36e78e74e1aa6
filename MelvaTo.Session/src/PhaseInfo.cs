/*
 * Defines session phase kinds and an immutable snapshot of session progress.
 */
namespace MelvaTo.Session;

public enum SessionPhase
{
    Focus,
    Break,
    Ended
}

public sealed record PhaseInfo(
    SessionPhase Phase,
    int CycleNumber,
    int TotalCycles,
    TimeSpan RemainingInPhase,
    TimeSpan ElapsedTotal);
