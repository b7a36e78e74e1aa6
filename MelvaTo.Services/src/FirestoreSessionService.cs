using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// The session documents under users/{uid}/sessions, which every app of the user reads and
/// writes: state "active" or "ended", startedAt, endedAt, a settings map (mode, focusMinutes,
/// breakMinutes, cycles) and startedByDeviceId, the device that ends the session on the server.
/// </summary>
public sealed class FirestoreSessionService
{
    /// <summary>The newest session whose state is "active", or null when none is.</summary>
    public async Task<ActiveSession?> GetActiveSessionAsync(string userId, string idToken)
    {
        var query = new
        {
            structuredQuery = new
            {
                from = new object[] { new { collectionId = "sessions" } },
                where = new
                {
                    fieldFilter = new
                    {
                        field = new { fieldPath = "state" },
                        op = "EQUAL",
                        value = new { stringValue = "active" }
                    }
                },
                // Two devices may start a session at the same moment; every device follows the
                // newer one.
                orderBy = new object[] { new { field = new { fieldPath = "startedAt" }, direction = "DESCENDING" } },
                limit = 1
            }
        };
        var raw = await FirestoreRest.SendAsync(HttpMethod.Post, FirestoreRest.DocumentsUrl($"users/{userId}") + ":runQuery", idToken, query)
            ?? throw new InvalidOperationException("Firestore session query failed (404).");

        // runQuery answers with rows; a row without a document only carries the read time.
        foreach (var row in JsonSerializer.Deserialize<JsonElement>(raw).EnumerateArray())
        {
            if (!row.TryGetProperty("document", out var document)) continue;
            var fields = document.TryGetProperty("fields", out var f) ? f : FirestoreRest.NoFields;
            var startedAt = FirestoreRest.GetTimestamp(fields, "startedAt");
            // A session without a start time cannot be scheduled or timed, so it is not followed.
            if (startedAt == null) continue;
            // A session without a settings map reads every setting as its default.
            var settings = fields.TryGetProperty("settings", out var s) && s.TryGetProperty("mapValue", out var m) && m.TryGetProperty("fields", out var map)
                ? map
                : FirestoreRest.NoFields;
            return new ActiveSession(
                document.GetProperty("name").GetString()!.Split('/')[^1],
                startedAt.Value,
                new SessionSettings(
                    FirestoreRest.GetString(settings, "mode") ?? "fixed",
                    FirestoreRest.GetInt(settings, "focusMinutes") ?? 0,
                    FirestoreRest.GetInt(settings, "breakMinutes") ?? 0,
                    FirestoreRest.GetInt(settings, "cycles") ?? 1),
                FirestoreRest.GetString(fields, "startedByDeviceId"));
        }
        return null;
    }

    /// <summary>
    /// Marks the session ended now; only state and endedAt are written, so what other apps keep
    /// on the document stays.
    /// </summary>
    public Task EndSessionAsync(string userId, string idToken, string sessionId) =>
        FirestoreRest.PatchAsync($"users/{userId}/sessions/{sessionId}", idToken, new Dictionary<string, object?>
        {
            ["state"] = new { stringValue = "ended" },
            ["endedAt"] = FirestoreRest.Timestamp(DateTimeOffset.UtcNow)
        });

    /// <summary>
    /// Starts an active fixed session of one focus period lasting durationMinutes, e.g. to cover
    /// a calendar meeting; every device of the user then follows it.
    /// </summary>
    public Task StartExplicitSessionAsync(string userId, string idToken, string startedByDeviceId, DateTimeOffset now, int durationMinutes)
    {
        var document = new
        {
            fields = new
            {
                state = new { stringValue = "active" },
                startedAt = FirestoreRest.Timestamp(now),
                startedByDeviceId = new { stringValue = startedByDeviceId },
                settings = new
                {
                    mapValue = new
                    {
                        fields = new
                        {
                            mode = new { stringValue = "fixed" },
                            focusMinutes = new { integerValue = durationMinutes.ToString() },
                            breakMinutes = new { integerValue = "0" },
                            cycles = new { integerValue = "1" }
                        }
                    }
                }
            }
        };
        var url = FirestoreRest.DocumentsUrl($"users/{userId}/sessions") + "?documentId=" + Guid.NewGuid().ToString("N");
        return FirestoreRest.SendAsync(HttpMethod.Post, url, idToken, document);
    }
}
