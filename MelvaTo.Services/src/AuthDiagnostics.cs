using System.Text.Json;
using System.Text.Json.Nodes;

namespace MelvaTo.Services;

/// Captures full raw auth responses for *anomaly* cases only — the request itself failed
/// (HTTP error), or it reported something other than what we expected.
/// Successful responses are never logged, so this adds no overhead to the normal path.
///
/// Sensitive tokens (idToken / refreshToken and their camelCase/snake/newXxx variants) are
/// redacted before writing to disk.
internal static class AuthDiagnostics
{
    /// <summary>
    /// Matching ignores case, so "IDTOKEN" and "idtoken" are redacted too; names not listed here,
    /// like camelCase "accessToken", are kept.
    /// </summary>
    private static readonly HashSet<string> SensitiveFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "idToken", "refreshToken", "newIdToken", "newRefreshToken",
        "id_token", "refresh_token", "access_token",
        "mfaPendingCredential", "password", "oobCode", "verificationCode",
        "totpVerificationInfo", "sharedSecretKey", "phoneNumber",
        "codes", "backupCode",
    };

    private static string PathOnDisk =>
        Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "MelvaTo", "auth-debug.log");

    public static void LogSignInAnomaly(string context, int statusCode, string rawJson)
    {
        try
        {
            // The caller needs nothing back: every failure here, including directory creation, is
            // swallowed by the catch below.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOnDisk)!);
            string sanitized = Redact(rawJson);
            File.AppendAllText(PathOnDisk,
                $"[{DateTimeOffset.Now:O}] {context} (HTTP {statusCode}):{Environment.NewLine}{sanitized}{Environment.NewLine}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never be the thing that breaks sign-in handling.
        }
    }

    internal static string Redact(string rawJson)
    {
        try
        {
            JsonNode? node = JsonNode.Parse(rawJson);
            RedactNode(node);
            return node?.ToJsonString(new JsonSerializerOptions { WriteIndented = true }) ?? rawJson;
        }
        catch
        {
            // Input that is not valid JSON is returned unredacted.
            return rawJson;
        }
    }

    private static void RedactNode(JsonNode? node)
    {
        switch (node)
        {
            case JsonObject obj:
                // Keys are copied to a list first because assigning obj[key] while enumerating the
                // object would change it mid-enumeration.
                foreach (string key in obj.Select(kv => kv.Key).ToList())
                {
                    // A sensitive key is replaced whole, whatever it holds, so objects or arrays
                    // under names like "codes" are never walked.
                    if (SensitiveFieldNames.Contains(key))
                        obj[key] = "[REDACTED]";
                    else
                        RedactNode(obj[key]);
                }
                break;
            case JsonArray arr:
                foreach (JsonNode? item in arr)
                    RedactNode(item);
                break;
        }
    }
}
