namespace MelvaTo.Blocking.Ipc;

/// <summary>
/// Something the service blocked, e.g. Kind "app" with the ended process's name as Label.
/// </summary>
public sealed record BlockEvent(string Kind, string Label);

/// <summary>
/// The service's one reply to a command. WebsiteBlockerError is set when the hosts file could
/// not be written, while app blocking still runs.
/// </summary>
public sealed class ServiceResponse
{
    public bool Ok { get; init; }
    public string? Error { get; init; }
    public bool? BlockingActive { get; init; }
    public string? WebsiteBlockerError { get; init; }
    public List<BlockEvent>? BlockEvents { get; init; }
}
