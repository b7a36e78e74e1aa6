/*
 * Tests EmergencyExitService's monthly quota of three exits, kept as a counter and a month on the
 * user document users/{uid}. Tests read and write that document directly through
 * TestEnvironment.Cloud under its Gate lock. One test hooks the DocumentRead event to put a
 * competing write between the service's read and its commit.
 */
using System.Text.Json.Nodes;
using CloudStub;
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

/// <summary>Emergency exits through EmergencyExitService, on user documents in the cloud stand-in.</summary>
public class EmergencyExitServiceTests
{
    private readonly EmergencyExitService _exits = new();

    private static CloudState Cloud => TestEnvironment.Cloud;

    /// <summary>
    /// This is the same yyyy-MM UTC form the service stores, so a counter written with it counts as
    /// this month.
    /// </summary>
    private static string CurrentMonth => DateTime.UtcNow.ToString("yyyy-MM");

    private static async Task<AuthSession> NewUserAsync()
    {
        _ = Cloud;
        return await new FirebaseAuthService().SignUpWithEmailPasswordAsync($"exit-{Guid.NewGuid():N}@example.com", "secret-pass");
    }

    private static JsonObject Counter(int used, string month) => new()
    {
        ["emergencyExitsUsed"] = new JsonObject { ["integerValue"] = used.ToString() },
        ["emergencyExitsMonth"] = new JsonObject { ["stringValue"] = month },
        ["deviceName"] = new JsonObject { ["stringValue"] = "laptop" }
    };

    private static StoredDocument UserDocument(string uid)
    {
        lock (Cloud.Gate) return Cloud.Documents[$"users/{uid}"];
    }

    [Fact]
    public async Task ThreeExitsAMonthThenQuotaExhaustedWithoutAWrite()
    {
        var user = await NewUserAsync();
        // Each grant returns the count used so far and the count left: 1 and 2, then 2 and 1, then
        // 3 and 0.
        for (var i = 1; i <= 3; i++)
            Assert.Equal(new EmergencyExitOutcome(EmergencyExitResult.Granted, i, 3 - i), await _exits.TryUseEmergencyExitAsync(user.UserId, user.IdToken));
        var before = UserDocument(user.UserId).UpdateTime;

        var refused = await _exits.TryUseEmergencyExitAsync(user.UserId, user.IdToken);

        Assert.Equal(new EmergencyExitOutcome(EmergencyExitResult.QuotaExhausted, 3, 0), refused);
        // An unchanged UpdateTime shows that the refused fourth request wrote nothing.
        Assert.Equal(before, UserDocument(user.UserId).UpdateTime);
        Assert.Equal(new EmergencyExitQuota(3, 0), await _exits.GetQuotaAsync(user.UserId, user.IdToken));
    }

    [Fact]
    public async Task ACounterFromAnEarlierMonthReadsAsZero()
    {
        var user = await NewUserAsync();
        // A full counter from an earlier month, with an unrelated field alongside it.
        Cloud.WriteDocument($"users/{user.UserId}", Counter(3, "2000-01"));

        Assert.Equal(new EmergencyExitQuota(0, 3), await _exits.GetQuotaAsync(user.UserId, user.IdToken));
        Assert.Equal(new EmergencyExitOutcome(EmergencyExitResult.Granted, 1, 2), await _exits.TryUseEmergencyExitAsync(user.UserId, user.IdToken));
        var fields = UserDocument(user.UserId).Fields;
        Assert.Equal(CurrentMonth, (string?)fields["emergencyExitsMonth"]!["stringValue"]);
        // The reset counter is written without dropping the document's other fields.
        Assert.Equal("laptop", (string?)fields["deviceName"]!["stringValue"]);
    }

    [Fact]
    public async Task AWriteBetweenReadAndCommitMakesItRetry()
    {
        var user = await NewUserAsync();
        var path = $"users/{user.UserId}";
        Cloud.WriteDocument(path, Counter(1, CurrentMonth));
        var reads = 0;
        // Another device uses an exit right after this client's first read, before its commit.
        void OtherDeviceWrites(string readPath)
        {
            // Only the first read of the user document triggers the competing write; Interlocked
            // keeps the count exact if reads overlap.
            if (readPath == path && Interlocked.Increment(ref reads) == 1)
                Cloud.WriteDocument(path, Counter(2, CurrentMonth));
        }

        Cloud.DocumentRead += OtherDeviceWrites;
        EmergencyExitOutcome outcome;
        try
        {
            outcome = await _exits.TryUseEmergencyExitAsync(user.UserId, user.IdToken);
        }
        finally
        {
            Cloud.DocumentRead -= OtherDeviceWrites;
        }

        // The retry reads 2 used, so this exit becomes the third: 3 used, 0 left, after exactly
        // two reads.
        Assert.Equal(new EmergencyExitOutcome(EmergencyExitResult.Granted, 3, 0), outcome);
        Assert.Equal(2, reads);
    }
}
