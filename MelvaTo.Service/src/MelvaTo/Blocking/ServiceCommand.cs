namespace MelvaTo.Blocking.Ipc;

/// <summary>
/// One request to the blocking service; Hostnames goes with SetBlockedHostnames and Names with
/// SetBlockedProcesses.
/// </summary>
public sealed record ServiceCommand(string Command, List<string>? Hostnames = null, List<string>? Names = null);
