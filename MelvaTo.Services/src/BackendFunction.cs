using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// Calls one of the project's HTTPS functions as the signed-in user. Status sync and focus blocks
/// hold provider tokens (Slack, Teams, calendar write grants) that must stay on the server, so the
/// app only hands over authorize codes and reads back what the server keeps.
/// </summary>
internal static class BackendFunction
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Posts <paramref name="body"/> with the id token as Bearer and returns the reply's JSON;
    /// a refusal throws InvalidOperationException with the server's message.
    /// </summary>
    public static async Task<JsonElement> CallAsync(string name, string idToken, object body)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, FirebaseConfig.Url("https://functions.example/" + name))
        {
            Content = JsonContent.Create(body)
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        using var response = await Http.SendAsync(request);
        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException(
                FirebaseAuthService.TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}");
        return string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<JsonElement>(json);
    }

    /// <summary>
    /// For connect, disconnect and toggle calls, whose callers only show "it failed": a refused
    /// code, a server error or no network all give false rather than an exception.
    /// </summary>
    public static async Task<bool> TryCallAsync(string name, string idToken, object body)
    {
        try
        {
            await CallAsync(name, idToken, body);
            return true;
        }
        catch (Exception ex) when (ex is InvalidOperationException or HttpRequestException or TaskCanceledException)
        {
            return false;
        }
    }
}
