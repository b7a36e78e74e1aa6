using System.Text.Json;

namespace MelvaTo.Services;

public sealed class FirebaseConfig
{
    private static FirebaseConfig? _instance;

    public static FirebaseConfig Load()
    {
        // The settings file is read once per process; edits to it take effect only after restart.
        if (_instance is not null)
            return _instance;

        // Missing settings file or a missing apiKey/projectId property throws here on first use.
        var configPath = Path.Combine(AppContext.BaseDirectory, "firebase-config.json");
        var json = File.ReadAllText(configPath);
        var doc  = JsonSerializer.Deserialize<JsonElement>(json);

        _instance = new FirebaseConfig
        {
            ApiKey    = doc.GetProperty("apiKey").GetString() ?? "",
            ProjectId = doc.GetProperty("projectId").GetString() ?? "",
            EmulatorHost       = doc.TryGetProperty("emulatorHost", out var e) ? e.GetString() : null,
            ListenEmulatorHost = doc.TryGetProperty("listenEmulatorHost", out var l) ? l.GetString() : null
        };

        return _instance;
    }

    public string ApiKey    { get; init; } = "";
    public string ProjectId { get; init; } = "";

    /// <summary>
    /// Optional "host:port" of a local stand-in; when set, every HTTPS call goes there instead
    /// (see <see cref="Url"/>).
    /// </summary>
    public string? EmulatorHost { get; init; }

    /// <summary>
    /// Optional "host:port" of a local stand-in for the Firestore Listen stream (gRPC cleartext).
    /// </summary>
    public string? ListenEmulatorHost { get; init; }

    /// <summary>
    /// Maps https://host/path?query to http://{EmulatorHost}/host/path?query when an emulator is
    /// configured, so one switch points every service at the stand-in; otherwise the URL is kept.
    /// </summary>
    public static string Url(string httpsUrl)
    {
        var host = Load().EmulatorHost;
        if (string.IsNullOrEmpty(host))
            return httpsUrl;
        var uri = new Uri(httpsUrl);
        return $"http://{host}/{uri.Authority}{uri.PathAndQuery}";
    }
}
