using System.ComponentModel;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace MelvaTo.Blocking.Ipc;

/// <summary>
/// The service side of the pipe. The block lists, the blocking flag and the event queue are shared
/// by every client, so each command and each app-blocking pass runs under one lock.
/// </summary>
public sealed class BlockingServiceHost
{
    /// <summary>
    /// Ends each hosts line this service writes, so StopBlocking removes exactly those lines and
    /// never one the user wrote.
    /// </summary>
    private const string HostsMarker = "# MelvaTo blocking";
    private static readonly Regex OwnHostsLine = new("^[^\n]*" + Regex.Escape(HostsMarker) + "\r?\n", RegexOptions.Multiline);

    private readonly object _lock = new();
    private List<string> _hostnames = [];
    private List<string> _processNames = [];
    private readonly List<BlockEvent> _blockEvents = [];
    private volatile bool _blockingActive;

    public bool IsBlockingActive => _blockingActive;

    /// <summary>
    /// Read at every write rather than once, so a test can point a running host at another file.
    /// </summary>
    private static string HostsFilePath =>
        Environment.GetEnvironmentVariable("MELVATO_HOSTS_FILE") is { Length: > 0 } path ? path
        : OperatingSystem.IsWindows() ? Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? @"C:\Windows", @"System32\drivers\etc\hosts")
        : "/etc/hosts";

    /// <summary>
    /// Each connection is served on its own task while the next one is awaited, so a slow client
    /// never holds up another. Returns (without throwing) once cancelled.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken)
    {
        var appBlocking = EndBlockedProcessesEverySecondAsync(cancellationToken);
        var pipe = CreatePipe();
        try
        {
            while (true)
            {
                await pipe.WaitForConnectionAsync(cancellationToken);
                // The next instance opens before this client is served: on Unix, disposing the
                // last open instance closes the shared socket and resets the clients queued on it.
                var connected = pipe;
                pipe = CreatePipe();
                _ = ServeClientAsync(connected);
            }
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
        }
        finally
        {
            await pipe.DisposeAsync();
        }
        await appBlocking;
    }

    /// <summary>
    /// On Windows the service runs as LocalSystem and the app as the signed-in user, whom the
    /// default pipe ACL would refuse. The service's own account needs full control to open more
    /// than one instance of the pipe.
    /// </summary>
    private static NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(
                new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(
                WindowsIdentity.GetCurrent().User!, PipeAccessRights.FullControl, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(ServiceClient.PipeName, PipeDirection.InOut,
                NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 0, security);
        }
        return new NamedPipeServerStream(ServiceClient.PipeName, PipeDirection.InOut,
            NamedPipeServerStream.MaxAllowedServerInstances, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeClientAsync(NamedPipeServerStream pipe)
    {
        await using (pipe)
        {
            try
            {
                ServiceResponse response;
                try
                {
                    var command = await PipeMessage.ReadAsync<ServiceCommand>(pipe, CancellationToken.None);
                    if (command is null)
                        return;
                    response = Handle(command);
                }
                catch (JsonException ex)
                {
                    response = new ServiceResponse { Error = "Malformed command: " + ex.Message };
                }
                await PipeMessage.WriteAsync(pipe, response, CancellationToken.None);
            }
            catch (IOException)
            {
                // The client hung up mid-message; only its own connection is lost.
            }
        }
    }

    private ServiceResponse Handle(ServiceCommand command)
    {
        lock (_lock)
        {
            string? websiteError = null;
            switch (command.Command)
            {
                case "SetBlockedHostnames":
                    _hostnames = command.Hostnames ?? [];
                    if (_blockingActive)
                        websiteError = WriteHostsFile();
                    break;
                case "SetBlockedProcesses":
                    // The list may name apps as Windows shows them ("chrome.exe"); process names
                    // carry no extension.
                    _processNames = (command.Names ?? [])
                        .Select(n => n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n)
                        .ToList();
                    if (_blockingActive)
                        EndBlockedProcesses();
                    break;
                case "StartBlocking":
                    _blockingActive = true;
                    websiteError = WriteHostsFile();
                    EndBlockedProcesses();
                    break;
                case "StopBlocking":
                    _blockingActive = false;
                    websiteError = WriteHostsFile();
                    break;
                case "GetStatus":
                    break;
                case "DrainBlockEvents":
                    var events = _blockEvents.ToList();
                    _blockEvents.Clear();
                    return new ServiceResponse { Ok = true, BlockingActive = _blockingActive, BlockEvents = events };
                default:
                    return new ServiceResponse { Error = $"Unknown command '{command.Command}'." };
            }
            return new ServiceResponse { Ok = true, BlockingActive = _blockingActive, WebsiteBlockerError = websiteError };
        }
    }

    /// <summary>
    /// Removes this service's lines and, while blocking, puts the current list back at the top.
    /// Latin-1 maps every byte to one char, so the user's part of the file is written back byte
    /// for byte whatever its encoding. Returns the error when the file cannot be written.
    /// </summary>
    private string? WriteHostsFile()
    {
        var path = HostsFilePath;
        try
        {
            var text = File.Exists(path) ? File.ReadAllText(path, Encoding.Latin1) : "";
            var ownLines = _blockingActive
                ? string.Concat(_hostnames
                    .SelectMany(h => h.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? [h] : new[] { h, "www." + h })
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Select(h => $"0.0.0.0 {h} {HostsMarker}{Environment.NewLine}"))
                : "";
            var updated = ownLines + OwnHostsLine.Replace(text, "");
            if (updated != text)
                File.WriteAllText(path, updated, Encoding.Latin1);
            return null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return ex.Message;
        }
    }

    private async Task EndBlockedProcessesEverySecondAsync(CancellationToken cancellationToken)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                lock (_lock)
                {
                    if (_blockingActive)
                        EndBlockedProcesses();
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private void EndBlockedProcesses()
    {
        if (_processNames.Count == 0)
            return;
        foreach (var process in Process.GetProcesses())
        {
            using (process)
            {
                try
                {
                    if (!_processNames.Contains(process.ProcessName, StringComparer.OrdinalIgnoreCase))
                        continue;
                    process.Kill();
                    _blockEvents.Add(new BlockEvent("app", process.ProcessName));
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception or NotSupportedException)
                {
                    // It exited meanwhile, or the system refuses to end it; the next pass tries again.
                }
            }
        }
    }
}
