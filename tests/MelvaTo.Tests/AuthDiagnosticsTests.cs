/*
 * Checks that AuthDiagnostics.Redact masks secret-named keys at any depth of a JSON payload,
 * leaves other values alone and returns text that isn't JSON unchanged.
 */
using System.Text.Json.Nodes;
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

public class AuthDiagnosticsTests
{
    [Fact]
    public void RedactHidesSecretsAtAnyDepthAndKeepsTheRest()
    {
        const string raw = """
            {"error":{"message":"X","details":[{"idToken":"a.b.c","nested":{"refresh_token":"r1"}}]},
             "codes":["AAAA-BBBB"],"localId":"u1"}
            """;

        var redacted = JsonNode.Parse(AuthDiagnostics.Redact(raw))!;

        Assert.Equal("[REDACTED]", (string?)redacted["error"]!["details"]![0]!["idToken"]);
        Assert.Equal("[REDACTED]", (string?)redacted["error"]!["details"]![0]!["nested"]!["refresh_token"]);
        // An array under a masked key is replaced whole by the marker string.
        Assert.Equal("[REDACTED]", (string?)redacted["codes"]);
        Assert.Equal("X", (string?)redacted["error"]!["message"]);
        Assert.Equal("u1", (string?)redacted["localId"]);
        Assert.Equal("<html>not json</html>", AuthDiagnostics.Redact("<html>not json</html>"));
    }
}
