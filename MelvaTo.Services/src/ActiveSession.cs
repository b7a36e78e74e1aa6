namespace MelvaTo.Services;

/// <summary>
/// How a session runs: Mode "fixed" follows the Pomodoro schedule of FocusMinutes, BreakMinutes
/// and Cycles; "toggle" blocks from start until the session is ended.
/// </summary>
public sealed record SessionSettings(string Mode, int FocusMinutes, int BreakMinutes, int Cycles);

/// <summary>
/// The account's session that is active now, as stored under users/{uid}/sessions; the device
/// that started it is the one that ends it on the server.
/// </summary>
public sealed record ActiveSession(
    string SessionId,
    DateTimeOffset StartedAt,
    SessionSettings Settings,
    string? StartedByDeviceId);
