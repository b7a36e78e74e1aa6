using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace MelvaTo.Services;

/// <summary>
/// How many emergency exits the user has used this month, and how many are left.
/// </summary>
public sealed record EmergencyExitQuota(int ExitsUsedThisMonth, int ExitsRemaining);

/// <summary>
/// Uses one emergency exit with an optimistic, precondition-guarded write: the read of the
/// counter and the write of the increment either both land or both don't.
///
/// The commit carries a <c>currentDocument</c> precondition:
///
/// <code>
/// { "writes": [{
///     "update": { "name": ".../users/{uid}", ... },
///     "updateMask": { "fieldPaths": ["emergencyExitsUsed", "emergencyExitsMonth"] },
///     "currentDocument": { "updateTime": "RFC3339 timestamp we last saw" }
/// }] }
/// </code>
///
/// If some other client wrote the document in between, the commit is rejected with
/// HTTP 409, the document is left untouched, and we retry from a fresh read. If we have
/// never seen the document (no doc yet), <c>exists: false</c> means "write only if it
/// doesn't exist yet".
///
/// Storage: the two fields live on the user document as plain map fields:
/// <c>emergencyExitsUsed</c> (integer) and <c>emergencyExitsMonth</c> (string, UTC "yyyy-MM").
/// </summary>
public sealed class EmergencyExitService
{
    private const int MonthlyLimit = 3;
    private const int MaxRetries = 5;
    private static readonly HttpClient Http = new();

    public async Task<EmergencyExitQuota> GetQuotaAsync(string userId, string idToken)
    {
        var cfg = FirebaseConfig.Load();
        var docUrl = FirebaseConfig.Url($"https://firestore.googleapis.com/v1/projects/{cfg.ProjectId}/databases/(default)" +
                     $"/documents/users/{userId}");

        var (used, month, _, _) = await ReadQuotaAsync(docUrl, idToken);
        var currentMonth = DateTime.UtcNow.ToString("yyyy-MM");
        // A stored month other than the current UTC month means the counter belongs to an earlier
        // month, so it counts as 0; with a limit of 3, a record of 2 used in an earlier month
        // reads as 0 used, 3 remaining.
        var effectiveUsed = month == currentMonth ? used : 0;
        // Math.Max keeps the remaining count from going negative if the stored counter is above
        // the limit.
        return new EmergencyExitQuota(effectiveUsed, Math.Max(0, MonthlyLimit - effectiveUsed));
    }

    /// <summary>
    /// Rolls over the month if needed, then increments <c>emergencyExitsUsed</c>,
    /// but only if the document has not changed since it was read (see the class doc for the
    /// precondition). Retries a few times on contention; throws on
    /// non-conflict failures or if the retry budget is exhausted.
    /// </summary>
    public async Task<EmergencyExitOutcome> TryUseEmergencyExitAsync(string userId, string idToken)
    {
        var cfg = FirebaseConfig.Load();
        var baseUrl = FirebaseConfig.Url($"https://firestore.googleapis.com/v1/projects/{cfg.ProjectId}/databases/(default)");
        var docName = $"projects/{cfg.ProjectId}/databases/(default)/documents/users/{userId}";
        var docUrl = $"{baseUrl}/documents/users/{userId}";

        for (var attempt = 0; attempt < MaxRetries; attempt++)
        {
            var (used, month, updateTime, exists) = await ReadQuotaAsync(docUrl, idToken);
            var currentMonth = DateTime.UtcNow.ToString("yyyy-MM");
            // The rollover is decided per attempt, so a retry that crosses midnight UTC at a month
            // boundary starts the new month at 0.
            var effectiveUsed = month == currentMonth ? used : 0;

            // Returns without writing once the limit is reached, so an exhausted quota never
            // changes the document.
            if (effectiveUsed >= MonthlyLimit)
                return new EmergencyExitOutcome(EmergencyExitResult.QuotaExhausted, effectiveUsed, 0);

            var newUsed = effectiveUsed + 1;

            // The commit writes the counter and the month together, so a rollover resets the month
            // and sets the counter to 1 in one guarded write.
            if (await TryCommitAsync(baseUrl, docName, idToken, newUsed, currentMonth, updateTime, exists))
                return new EmergencyExitOutcome(EmergencyExitResult.Granted, newUsed, MonthlyLimit - newUsed);

            // Precondition failed: someone else wrote the doc between our read and commit.
            // Loop to re-read the latest truth and try again.
        }

        // Reached only after five attempts in a row whose precondition failed; no exit was used
        // by this call.
        throw new InvalidOperationException(
            "Could not complete the emergency exit update after several attempts " +
            "(repeated contention on the account document).");
    }

    /// <summary>
    /// Returns the raw monthly counter and the document's <c>updateTime</c>, which is used
    /// to build the precondition for the follow-up commit.
    /// A missing document is fine: counter 0, <c>exists: false</c>.
    /// </summary>
    private static async Task<(int Used, string Month, string? UpdateTime, bool Exists)> ReadQuotaAsync(
        string docUrl, string idToken)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, docUrl);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        var response = await Http.SendAsync(request);
        // 404 is checked before the body is read, so a missing document yields exists false and
        // the commit will require the document not to exist.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound)
            return (0, "", null, false);      // no doc yet — treat as fresh account

        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
            throw new InvalidOperationException($"Firestore read failed ({(int)response.StatusCode}): {json}");

        var root = JsonSerializer.Deserialize<JsonElement>(json);

        // updateTime is the precondition token for the optimistic commit.
        string? updateTime = root.TryGetProperty("updateTime", out var ut) ? ut.GetString() : null;

        // A document with no fields still exists and has an updateTime, so the commit is guarded
        // on that time rather than on exists false.
        if (!root.TryGetProperty("fields", out var fields))
            return (0, "", updateTime, true);

        // Firestore REST encodes integers as JSON strings, hence the parse of integerValue; a
        // non-numeric value would make int.Parse throw.
        var used = fields.TryGetProperty("emergencyExitsUsed", out var u) &&
                   u.TryGetProperty("integerValue", out var iv)
            ? int.Parse(iv.GetString() ?? "0")
            : 0;

        var month = fields.TryGetProperty("emergencyExitsMonth", out var m) &&
                    m.TryGetProperty("stringValue", out var sv)
            ? sv.GetString() ?? ""
            : "";

        return (used, month, updateTime, true);
    }

    /// <summary>
    /// POSTs a precondition-guarded write to
    /// <c>projects/{p}/databases/(default)/documents:commit</c>.
    ///
    /// <code>
    /// POST /v1/projects/{p}/databases/(default)/documents:commit
    /// {
    ///   "writes": [{
    ///     "update": {
    ///       "name": "projects/{p}/databases/(default)/documents/users/{uid}",
    ///       "fields": {
    ///         "emergencyExitsUsed":  {"integerValue": "1"},
    ///         "emergencyExitsMonth": {"stringValue": "2025-06"}
    ///       }
    ///     },
    ///     "updateMask": { "fieldPaths": ["emergencyExitsUsed", "emergencyExitsMonth"] },
    ///     "currentDocument": { "updateTime": "2025-06-12T10:30:00Z" }
    ///     // ... or: "currentDocument": { "exists": false }
    ///   }]
    /// }
    /// </code>
    ///
    /// Returns true on success, false when the precondition did not hold (HTTP 409, or 400
    /// FAILED_PRECONDITION) so the caller can re-read and retry; throws on any other non-2xx.
    /// </summary>
    private static async Task<bool> TryCommitAsync(
        string baseUrl, string docName, string idToken,
        int newUsed, string currentMonth, string? updateTime, bool exists)
    {
        // currentDocument guard: if we've seen the doc (updateTime), require it to be
        // unchanged; if we haven't, require it not to exist yet.
        object precondition = exists && updateTime != null
            ? new { updateTime }
            : new { exists = false };

        // The anonymous object's property names become the JSON keys of the REST request, so they
        // must keep these exact spellings.
        var body = new
        {
            writes = new object[]
            {
                new
                {
                    // With updateMask naming only the two counter fields, the other fields on the
                    // user document are left as they are.
                    update = new
                    {
                        name = docName,
                        fields = new
                        {
                            emergencyExitsUsed  = new { integerValue = newUsed.ToString() },
                            emergencyExitsMonth = new { stringValue  = currentMonth }
                        }
                    },
                    updateMask = new
                    {
                        fieldPaths = new[] { "emergencyExitsUsed", "emergencyExitsMonth" }
                    },
                    currentDocument = precondition
                }
            }
        };

        var request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/documents:commit")
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", idToken);

        var response = await Http.SendAsync(request);
        // Success means both fields were written together under the precondition.
        if (response.IsSuccessStatusCode)
            return true;

        // The precondition did not hold: HTTP 409 when the document now exists, 400
        // FAILED_PRECONDITION when it changed since its updateTime. Anything else is a genuine error.
        var err = await response.Content.ReadAsStringAsync();
        if (response.StatusCode == System.Net.HttpStatusCode.Conflict
            || (response.StatusCode == System.Net.HttpStatusCode.BadRequest && err.Contains("\"FAILED_PRECONDITION\"")))
            return false;

        // Any other failure is thrown with its status and body, which ends the retry loop in the
        // caller.
        throw new InvalidOperationException($"Firestore commit failed ({(int)response.StatusCode}): {err}");
    }
}
