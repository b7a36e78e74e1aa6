using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MelvaTo.Services;

/// <summary>
/// HTTP client for the Firebase Identity Toolkit REST API.
/// Authenticates a user with their email account.
/// All methods throw InvalidOperationException on service errors.
/// </summary>
public sealed class FirebaseAuthService
{
    /// <summary>
    /// One client is shared by every call so sockets are reused; the 20-second timeout surfaces as
    /// a TaskCanceledException, not an InvalidOperationException.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Signs in with email and password.
    /// Returns AuthSession with IdToken, RefreshToken, and UserId (uid).
    /// On a failed request, parses the error message from Firebase's response body.
    /// </summary>
    public async Task<AuthSession> SignInWithEmailPasswordAsync(string email, string password)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v1/accounts:signInWithPassword?key={config.ApiKey}");

        var response = await Http.PostAsJsonAsync(url, new
        {
            email,
            password,
            returnSecureToken = true
        });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            // Falls back to the bare status code when the body has no readable error message, e.g.
            // "HTTP 400".
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            AuthDiagnostics.LogSignInAnomaly("signInWithPassword failed",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(errMsg);
        }

        // MFA gate: when the account has TOTP enrolled, signInWithPassword does NOT
        // mint an idToken. Instead it returns { "mfaPendingCredential", "mfaInfo": [ ... ] }.
        // The caller must challenge the user and exchange that credential at
        // accounts:mfaSignIn:finalize before any idToken exists.
        if (TryExtractMfaChallenge(json, out var pendingCredential, out var enrollmentId))
        {
            // A pending credential with no TOTP entry still throws MfaRequiredException, but with
            // an empty enrollment id, so the anomaly is logged for diagnosis.
            if (string.IsNullOrEmpty(enrollmentId))
            {
                // The pending credential is stripped from the logged body so the log never holds a
                // value that could finish the sign-in.
                var loggedJson = string.IsNullOrEmpty(pendingCredential)
                    ? json
                    : json.Replace(pendingCredential, "[redacted]");
                AuthDiagnostics.LogSignInAnomaly(
                    "MFA challenge with no TOTP entry in mfaInfo[]",
                    (int)response.StatusCode, loggedJson);
            }
            // Thrown instead of returning, so callers cannot mistake a half-finished sign-in for
            // an AuthSession.
            throw new MfaRequiredException(pendingCredential, enrollmentId);
        }

        // Only reached once the body has no mfaPendingCredential; the challenge check must run
        // first because that body also deserializes here, with an empty IdToken.
        var result = JsonSerializer.Deserialize<SignInPasswordResponse>(json)
            ?? throw new InvalidOperationException("Unexpected empty response from Firebase.");

        // A success status without either shape is treated as an error rather than returning a
        // session with an empty token.
        if (string.IsNullOrEmpty(result.IdToken))
        {
            AuthDiagnostics.LogSignInAnomaly(
                "200 response with no idToken and no mfaPendingCredential",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(
                "Received an unexpected response from the sign-in service.");
        }

        return new AuthSession
        {
            IdToken = result.IdToken!,
            RefreshToken = result.RefreshToken,
            UserId = result.LocalId
        };
    }

    /// <summary>
    /// Finalizes an MFA sign-in by exchanging the mfaPendingCredential and the
    /// 6-digit code from the user's authenticator app at
    /// accounts:mfaSignIn:finalize (Identity Platform v2 REST). On success returns
    /// a full AuthSession with a real idToken.
    /// </summary>
    public async Task<AuthSession> FinalizeMfaSignInAsync(
        string mfaPendingCredential,
        string mfaEnrollmentId,
        string verificationCode)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v2/accounts/mfaSignIn:finalize?key={config.ApiKey}");

        // v2 mfaSignIn:finalize takes the top-level `mfaPendingCredential` plus a
        // typed `totpVerificationInfo`.
        var response = await Http.PostAsJsonAsync(url, new
        {
            mfaPendingCredential,
            mfaEnrollmentId,
            totpVerificationInfo = new { verificationCode }
        });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            AuthDiagnostics.LogSignInAnomaly(
                "mfaSignIn:finalize failed",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(errMsg);
        }

        var result = JsonSerializer.Deserialize<SignInPasswordResponse>(json)
            ?? throw new InvalidOperationException("Unexpected empty response from Firebase.");

        // The finalize response may omit localId, so the uid is read from the token's claims; an
        // empty string results if neither source has it.
        var uid = string.IsNullOrEmpty(result.LocalId)
            ? ExtractUserIdFromIdToken(result.IdToken)
            : result.LocalId;

        return new AuthSession
        {
            IdToken = result.IdToken,
            RefreshToken = result.RefreshToken,
            UserId = uid
        };
    }

    /// <summary>
    /// Reads the unverified `user_id` (or `sub`) claim from a Firebase ID token
    /// JWT. Used as a fallback when the response of `mfaSignIn:finalize` doesn't
    /// include `localId` at the top level.
    /// </summary>
    private static string ExtractUserIdFromIdToken(string idToken)
    {
        try
        {
            // A JWT is header.payload.signature; only the payload segment is decoded and the
            // signature is never checked.
            var parts = idToken.Split('.');
            if (parts.Length < 2) return "";
            // JWT segments use base64url with padding removed; this maps them back to standard
            // base64 for Convert.FromBase64String.
            var payload = parts[1].Replace('-', '+').Replace('_', '/');
            // Restores padding from the length mod 4: a 22-char segment gets "==", a 23-char one
            // gets "=". A remainder of 1 is not valid base64 and ends in the catch.
            switch (payload.Length % 4)
            {
                case 2: payload += "=="; break;
                case 3: payload += "="; break;
            }
            var bytes = Convert.FromBase64String(payload);
            using var doc = JsonDocument.Parse(bytes);
            // user_id is preferred; sub is the fallback claim holding the same uid.
            if (doc.RootElement.TryGetProperty("user_id", out var u)) return u.GetString() ?? "";
            if (doc.RootElement.TryGetProperty("sub", out var s)) return s.GetString() ?? "";
            return "";
        }
        catch
        {
            // Any malformed token yields "" rather than an exception, so a failed decode leaves
            // UserId empty.
            return "";
        }
    }

    /// <summary>
    /// Emergency TOTP disable via a previously-generated backup code. Posts the
    /// email, password and backup code to the verifyBackupCodeAndDisableMfa
    /// function. Throws InvalidOperationException on errors returned by the backend.
    /// </summary>
    public async Task VerifyBackupCodeAndDisableMfaAsync(string email, string password, string backupCode)
    {
        var url = FirebaseConfig.Url("https://functions.example/verifyBackupCodeAndDisableMfa");

        var response = await Http.PostAsJsonAsync(url, new
        {
            email,
            password,
            backupCode
        });

        // A success response body is ignored; the only result is whether an exception is thrown.
        if (!response.IsSuccessStatusCode)
        {
            var body = await response.Content.ReadAsStringAsync();
            var errMsg = TryExtractErrorMessage(body) ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(errMsg);
        }
    }

    /// <summary>
    /// Looks up the user record via accounts:lookup and reports whether a second
    /// factor (TOTP) is currently enrolled on the account.
    /// </summary>
    public async Task<bool> IsMfaEnrolledAsync(string idToken)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v1/accounts:lookup?key={config.ApiKey}");

        var response = await Http.PostAsJsonAsync(url, new { idToken });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(errMsg);
        }

        using var doc = JsonDocument.Parse(json);

        // No users entry is read as "not enrolled" rather than as an error.
        if (!doc.RootElement.TryGetProperty("users", out var users) || users.GetArrayLength() == 0)
            return false;

        var firstUser = users[0];
        if (!firstUser.TryGetProperty("mfaInfo", out var mfaInfo))
            return false;

        // mfaInfo present but not an array, or an empty array, also counts as not enrolled.
        return mfaInfo.ValueKind == JsonValueKind.Array && mfaInfo.GetArrayLength() > 0;
    }

    /// <summary>
    /// Response from mfaEnrollment:start. <see cref="SharedSecretKey"/> is the
    /// Base32 TOTP secret to render in the QR code (and as the manual-entry
    /// fallback). <see cref="SessionInfo"/> is the opaque token Firebase needs
    /// when finalizing.
    /// </summary>
    public sealed class TotpEnrollmentStart
    {
        public string SharedSecretKey { get; init; } = "";
        public string SessionInfo { get; init; } = "";
    }

    /// <summary>
    /// Calls Firebase's accounts.mfaEnrollment:start. Returns the Base32 shared
    /// TOTP secret (used to build the otpauth:// URI for the QR) and the opaque
    /// session info (passed back when finalizing). No code is required at this
    /// step.
    /// </summary>
    public async Task<TotpEnrollmentStart> StartTotpEnrollmentAsync(string idToken)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v2/accounts/mfaEnrollment:start?key={config.ApiKey}");

        // Identity Platform v2 mfaEnrollment:start takes idToken in the body and
        // an empty totpEnrollmentInfo object saying this is TOTP.
        var response = await Http.PostAsJsonAsync(url, new
        {
            idToken,
            totpEnrollmentInfo = new { }
        });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            AuthDiagnostics.LogSignInAnomaly("mfaEnrollment:start failed",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(errMsg);
        }

        using var doc = JsonDocument.Parse(json);
        // The session info comes back as the `totpSessionInfo` object.
        // The secret and session info are nested inside totpSessionInfo, not at the top level.
        if (!doc.RootElement.TryGetProperty("totpSessionInfo", out var session))
        {
            AuthDiagnostics.LogSignInAnomaly(
                "mfaEnrollment:start response missing totpSessionInfo",
                (int)response.StatusCode, json);
            throw new InvalidOperationException("Received an unexpected response starting two-factor setup.");
        }
        // Missing fields inside totpSessionInfo become empty strings rather than failing here.
        return new TotpEnrollmentStart
        {
            SharedSecretKey = session.TryGetProperty("sharedSecretKey", out var secretKeyProp) ? secretKeyProp.GetString() ?? "" : "",
            SessionInfo = session.TryGetProperty("sessionInfo", out var sessionInfoProp) ? sessionInfoProp.GetString() ?? "" : ""
        };
    }

    /// <summary>
    /// Calls accounts.mfaEnrollment:finalize with the verification code generated
    /// by the user's authenticator app. On success the account is enrolled and a
    /// fresh AuthSession (with a refreshed idToken reflecting the new MFA state)
    /// is returned.
    /// </summary>
    public async Task<AuthSession> FinalizeTotpEnrollmentAsync(
        string idToken,
        string sessionInfo,
        string verificationCode,
        string userId)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v2/accounts/mfaEnrollment:finalize?key={config.ApiKey}");

        // displayName is the label the factor is stored under on the account.
        var response = await Http.PostAsJsonAsync(url, new
        {
            idToken,
            totpVerificationInfo = new { sessionInfo, verificationCode },
            displayName = "Windows"
        });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            AuthDiagnostics.LogSignInAnomaly("mfaEnrollment:finalize failed",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(errMsg);
        }

        using var doc = JsonDocument.Parse(json);
        var newIdToken = doc.RootElement.TryGetProperty("idToken", out var idTokenProp) ? idTokenProp.GetString() ?? "" : "";
        var newRefreshToken = doc.RootElement.TryGetProperty("refreshToken", out var refreshTokenProp) ? refreshTokenProp.GetString() ?? "" : "";

        // Enrollment changes the account's MFA state, so the caller needs the new token; a
        // response without one is rejected.
        if (string.IsNullOrEmpty(newIdToken))
        {
            AuthDiagnostics.LogSignInAnomaly(
                "mfaEnrollment:finalize response missing idToken",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(
                "Received an unexpected response finishing two-factor setup.");
        }

        // The finalize response carries no uid, so the caller's userId is passed through
        // unchanged.
        return new AuthSession
        {
            IdToken = newIdToken,
            RefreshToken = newRefreshToken,
            UserId = userId
        };
    }

    /// <summary>
    /// Calls the generateBackupCodes function with a Bearer Authorization
    /// header. Response shape: { "codes": ["XXXX-XXXX", ...], ... }.
    /// Returns the non-empty codes from the response.
    /// </summary>
    public async Task<List<string>> GenerateBackupCodesAsync(string idToken)
    {
        var url = FirebaseConfig.Url("https://functions.example/generateBackupCodes");

        using var request = new HttpRequestMessage(HttpMethod.Post, url);
        // This endpoint identifies the user from the Bearer token rather than a key in the URL.
        request.Headers.Authorization =
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", idToken);

        var response = await Http.SendAsync(request);

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            AuthDiagnostics.LogSignInAnomaly("generateBackupCodes failed",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(errMsg);
        }

        using var doc = JsonDocument.Parse(json);
        if (!doc.RootElement.TryGetProperty("codes", out var codesElem) ||
            codesElem.ValueKind != JsonValueKind.Array)
        {
            AuthDiagnostics.LogSignInAnomaly(
                "generateBackupCodes response missing codes[]",
                (int)response.StatusCode, json);
            throw new InvalidOperationException(
                "Received an unexpected response generating backup codes.");
        }

        var list = new List<string>();
        // Null and empty entries are dropped, so the list may be shorter than codes[] or empty.
        foreach (var item in codesElem.EnumerateArray())
        {
            var s = item.GetString();
            if (!string.IsNullOrEmpty(s)) list.Add(s);
        }
        return list;
    }

    /// <summary>
    /// Probes a signInWithPassword 200-response body for the MFA-challenge shape.
    /// When MFA is enrolled, Firebase omits idToken and returns
    /// { "mfaPendingCredential": "...", "mfaInfo": [ { "totpInfo": {...}, "mfaEnrollmentId": "..." } ] }.
    /// Returns true when mfaPendingCredential is present; false for the normal successful-sign-in shape.
    /// </summary>
    internal static bool TryExtractMfaChallenge(string json, out string mfaPendingCredential, out string totpEnrollmentId)
    {
        // Both outs are set to "" first so they hold a defined value on every return path.
        mfaPendingCredential = "";
        totpEnrollmentId = "";
        using var doc = JsonDocument.Parse(json);
        // The pending credential alone decides the result; a missing or mismatched mfaInfo still
        // returns true.
        if (!doc.RootElement.TryGetProperty("mfaPendingCredential", out var pending))
            return false;
        mfaPendingCredential = pending.GetString() ?? "";
        if (doc.RootElement.TryGetProperty("mfaInfo", out var info) && info.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in info.EnumerateArray())
            {
                // Only the first entry that has both totpInfo and an mfaEnrollmentId is used;
                // entries for other factor types are skipped.
                if (item.TryGetProperty("totpInfo", out _) &&
                    item.TryGetProperty("mfaEnrollmentId", out var enrollmentId))
                {
                    totpEnrollmentId = enrollmentId.GetString() ?? "";
                    break;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Creates a new Firebase account with email and password.
    /// </summary>
    public async Task<AuthSession> SignUpWithEmailPasswordAsync(string email, string password)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v1/accounts:signUp?key={config.ApiKey}");

        var response = await Http.PostAsJsonAsync(url, new
        {
            email,
            password,
            returnSecureToken = true
        });

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(errMsg);
        }

        var result = JsonSerializer.Deserialize<SignInPasswordResponse>(json)
            ?? throw new InvalidOperationException("Unexpected empty response from Firebase.");

        return new AuthSession
        {
            IdToken = result.IdToken,
            RefreshToken = result.RefreshToken,
            UserId = result.LocalId
        };
    }

    /// <summary>
    /// Refreshes an expired ID token using the refresh token.
    /// Returns new AuthSession with fresh IdToken and RefreshToken.
    /// </summary>
    public async Task<AuthSession> RefreshSignInAsync(string refreshToken)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://securetoken.googleapis.com/v1/token?key={config.ApiKey}");

        // The token endpoint takes a form-encoded body and returns snake_case fields, hence the
        // separate RefreshTokenResponse.
        var response = await Http.PostAsync(
            url,
            new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refreshToken
            }));

        var json = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(errMsg);
        }

        var result = JsonSerializer.Deserialize<RefreshTokenResponse>(json)
            ?? throw new InvalidOperationException("Unexpected empty response from Firebase.");

        return new AuthSession
        {
            IdToken = result.IdToken,
            RefreshToken = result.RefreshToken,
            UserId = result.UserId
        };
    }

    /// <summary>
    /// Changes password for the currently signed-in user.
    /// Throws if idToken is invalid or if password change fails.
    /// Returns the new session: the change revokes the user's earlier refresh tokens.
    /// </summary>
    public async Task<AuthSession> ChangePasswordAsync(string idToken, string newPassword)
    {
        var config = FirebaseConfig.Load();
        var url = FirebaseConfig.Url($"https://identitytoolkit.googleapis.com/v1/accounts:update?key={config.ApiKey}");

        var response = await Http.PostAsJsonAsync(url, new
        {
            idToken,
            password = newPassword,
            returnSecureToken = true
        });

        var json = await response.Content.ReadAsStringAsync();
        if (!response.IsSuccessStatusCode)
        {
            var errMsg = TryExtractErrorMessage(json) ?? $"HTTP {(int)response.StatusCode}";
            throw new InvalidOperationException(errMsg);
        }

        var result = JsonSerializer.Deserialize<SignInPasswordResponse>(json)
            ?? throw new InvalidOperationException("Unexpected empty response from Firebase.");

        return new AuthSession
        {
            IdToken = result.IdToken,
            RefreshToken = result.RefreshToken,
            UserId = result.LocalId
        };
    }

    /// <summary>
    /// Sends a password-reset email via the Jalbetor reset-password endpoint.
    /// Any non-success status code is reported as an error.
    /// </summary>
    public async Task SendPasswordResetAsync(string email)
    {
        var url = FirebaseConfig.Url("https://accounts.example/api/auth/reset-password");
        var response = await Http.PostAsJsonAsync(url, new { email });
        // The response body is not parsed here; only the status code is reported.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"HTTP {(int)response.StatusCode}");
        }
    }

    /// <summary>
    /// Extracts the error.message field from a Firebase error JSON response.
    /// Returns null if the field is missing or the JSON is malformed.
    /// </summary>
    internal static string? TryExtractErrorMessage(string json)
    {
        try
        {
            // Accepts three error shapes: { "error": { "message" } }, { "error": "text" } and {
            // "message": "text" }.
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            if (root.TryGetProperty("error", out var errorProp))
            {
                // An error.message that is not a string makes GetString throw, which the catch
                // turns into null.
                if (errorProp.ValueKind == JsonValueKind.Object &&
                    errorProp.TryGetProperty("message", out var msgProp))
                {
                    return msgProp.GetString();
                }
                if (errorProp.ValueKind == JsonValueKind.String)
                {
                    return errorProp.GetString();
                }
            }

            if (root.TryGetProperty("message", out var directMsg) &&
                directMsg.ValueKind == JsonValueKind.String)
            {
                return directMsg.GetString();
            }

            return null;
        }
        catch
        {
            // Non-JSON bodies (for example an HTML error page) return null so callers fall back to
            // "HTTP nnn".
            return null;
        }
    }

    // ─── Response DTOs ────────────────────────────────────────────────────────

    private sealed class SignInPasswordResponse
    {
        [JsonPropertyName("idToken")]
        public string IdToken { get; init; } = "";

        [JsonPropertyName("refreshToken")]
        public string RefreshToken { get; init; } = "";

        [JsonPropertyName("localId")]
        public string LocalId { get; init; } = "";
    }

    /// <summary>
    /// Property names match the token endpoint's snake_case fields: id_token, refresh_token,
    /// user_id.
    /// </summary>
    private sealed class RefreshTokenResponse
    {
        [JsonPropertyName("id_token")]
        public string IdToken { get; init; } = "";

        [JsonPropertyName("refresh_token")]
        public string RefreshToken { get; init; } = "";

        [JsonPropertyName("user_id")]
        public string UserId { get; init; } = "";
    }
}
