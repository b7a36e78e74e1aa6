using System.Text.Json;

namespace MelvaTo.Blocking.Ipc;

/// <summary>
/// One JSON message on one line. JSON without indentation never contains a raw newline, so the
/// newline marks the end of the message on both Windows pipes and Unix sockets.
/// </summary>
internal static class PipeMessage
{
    public static async Task WriteAsync<T>(Stream pipe, T message, CancellationToken cancellationToken)
    {
        await pipe.WriteAsync((byte[])[.. JsonSerializer.SerializeToUtf8Bytes(message), (byte)'\n'], cancellationToken);
        await pipe.FlushAsync(cancellationToken);
    }

    /// <summary>Null when the other side hung up before sending a line.</summary>
    public static async Task<T?> ReadAsync<T>(Stream pipe, CancellationToken cancellationToken)
    {
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var line = await reader.ReadLineAsync(cancellationToken);
        return line is null ? default : JsonSerializer.Deserialize<T>(line);
    }
}
