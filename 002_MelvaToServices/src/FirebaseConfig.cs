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
            ProjectId = doc.GetProperty("projectId").GetString() ?? ""
        };

        return _instance;
    }

    public string ApiKey    { get; init; } = "";
    public string ProjectId { get; init; } = "";
}
