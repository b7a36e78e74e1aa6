using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// The Firestore REST calls and typed-value reads that the session, device and settings services
/// share. Writes go through field masks because the phone and web apps write the same documents:
/// each writer changes only its own fields.
/// </summary>
internal static class FirestoreRest
{
    private static readonly HttpClient Http = new();
    /// <summary>An empty field set: what a missing document or map reads as.</summary>
    public static readonly JsonElement NoFields = JsonDocument.Parse("{}").RootElement;

    /// <summary>The REST address of a path below documents/ (e.g. "users/u1"), routed through the stand-in when configured.</summary>
    public static string DocumentsUrl(string path) =>
        FirebaseConfig.Url($"https://firestore.googleapis.com/v1/{DocumentName(path)}");

    /// <summary>The resource name Firestore uses for a path below documents/.</summary>
    public static string DocumentName(string path) =>
        $"projects/{FirebaseConfig.Load().ProjectId}/databases/(default)/documents/{path}";

    /// <summary>
    /// Sends one authorised request and returns the body; null on 404, so a document nobody has
    /// written yet reads as defaults rather than an error.
    /// </summary>
    public static async Task<string?> SendAsync(HttpMethod method, string url, string idToken, object? body = null)
    {
        using var request = new HttpRequestMessage(method, url);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);
        if (body != null)
            request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

        using var response = await Http.SendAsync(request);
        if (response.StatusCode == HttpStatusCode.NotFound)
            return null;
        var raw = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Firestore {method} failed ({(int)response.StatusCode}): {raw}");
        return raw;
    }

    /// <summary>A document's fields; a missing document or one without fields reads as none.</summary>
    public static async Task<JsonElement> GetFieldsAsync(string path, string idToken)
    {
        var raw = await SendAsync(HttpMethod.Get, DocumentsUrl(path), idToken);
        return raw != null && JsonSerializer.Deserialize<JsonElement>(raw).TryGetProperty("fields", out var fields)
            ? fields
            : NoFields;
    }

    /// <summary>
    /// Writes exactly these fields (updateMask), creating the document if it is missing; a null
    /// value is left out of the body, which removes that field.
    /// </summary>
    public static Task PatchAsync(string path, string idToken, Dictionary<string, object?> fields)
    {
        var mask = string.Join("&", fields.Keys.Select(k => "updateMask.fieldPaths=" + Uri.EscapeDataString(k)));
        var body = new { fields = fields.Where(f => f.Value != null).ToDictionary(f => f.Key, f => f.Value) };
        return SendAsync(HttpMethod.Patch, DocumentsUrl(path) + "?" + mask, idToken, body);
    }

    public static object Timestamp(DateTimeOffset time) => new { timestampValue = time.UtcDateTime.ToString("o") };

    public static bool GetBool(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out var v) && v.TryGetProperty("booleanValue", out var b) && b.GetBoolean();

    public static string? GetString(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out var v) && v.TryGetProperty("stringValue", out var s) ? s.GetString() : null;

    /// <summary>REST sends integers as JSON strings.</summary>
    public static int? GetInt(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out var v) && v.TryGetProperty("integerValue", out var i) ? int.Parse(i.GetString()!) : null;

    public static DateTimeOffset? GetTimestamp(JsonElement fields, string name) =>
        fields.TryGetProperty(name, out var v) && v.TryGetProperty("timestampValue", out var t) ? DateTimeOffset.Parse(t.GetString()!) : null;
}
