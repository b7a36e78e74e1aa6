// Stands in for Firebase Auth's REST API (identitytoolkit v1 and v2, securetoken's token refresh)
// and for the project's account functions (functions.example: generateBackupCodes and
// verifyBackupCodeAndDisableMfa; accounts.example: reset-password), in the shapes the services
// library's FirebaseAuthService sends and reads. Accounts, tokens and TOTP secrets live in
// CloudState; the TOTP codes are checked for real against the secret issued at enrolment.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using OtpNet;

namespace CloudStub;

/// <summary>
/// Account endpoints. Errors use Firebase's shape, {"error":{"code":400,"message":"CODE"}}, and
/// the functions' shape {"error":"code"}, because the client shows whichever message it finds.
/// </summary>
public static class AuthEndpoints
{
    private const string V1 = "/identitytoolkit.googleapis.com/v1/";
    private const string V2 = "/identitytoolkit.googleapis.com/v2/";
    private static readonly Regex EmailShape = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static void Map(WebApplication app, CloudState state)
    {
        app.MapPost(V1 + "accounts:signUp", async (HttpRequest r) => SignUp(state, await ReadJsonAsync(r)));
        app.MapPost(V1 + "accounts:signInWithPassword", async (HttpRequest r) => SignIn(state, await ReadJsonAsync(r)));
        app.MapPost(V1 + "accounts:update", async (HttpRequest r) => Update(state, await ReadJsonAsync(r)));
        app.MapPost(V1 + "accounts:lookup", async (HttpRequest r) => Lookup(state, await ReadJsonAsync(r)));
        app.MapPost(V2 + "accounts/mfaEnrollment:start", async (HttpRequest r) => StartEnrollment(state, await ReadJsonAsync(r)));
        app.MapPost(V2 + "accounts/mfaEnrollment:finalize", async (HttpRequest r) => FinalizeEnrollment(state, await ReadJsonAsync(r)));
        app.MapPost(V2 + "accounts/mfaSignIn:finalize", async (HttpRequest r) => FinalizeSignIn(state, await ReadJsonAsync(r)));
        app.MapPost("/securetoken.googleapis.com/v1/token", async (HttpRequest r) => Refresh(state, await r.ReadFormAsync()));
        app.MapPost("/functions.example/generateBackupCodes", (HttpRequest r) => GenerateBackupCodes(state, r));
        app.MapPost("/functions.example/verifyBackupCodeAndDisableMfa", async (HttpRequest r) => DisableMfaWithBackupCode(state, await ReadJsonAsync(r)));
        app.MapPost("/accounts.example/api/auth/reset-password", async (HttpRequest r) => SendResetMail(state, await ReadJsonAsync(r)));
    }

    private static IResult SignUp(CloudState state, JsonObject body)
    {
        var email = Str(body, "email");
        var password = Str(body, "password");
        if (string.IsNullOrEmpty(email)) return AuthError("MISSING_EMAIL");
        if (!EmailShape.IsMatch(email)) return AuthError("INVALID_EMAIL");
        if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
        if (password.Length < 6) return AuthError("WEAK_PASSWORD : Password should be at least 6 characters");
        Account account;
        lock (state.Gate)
        {
            if (state.AccountByEmail(email) is not null) return AuthError("EMAIL_EXISTS");
            account = new Account { Uid = NewId(28), Email = email.Trim().ToLowerInvariant(), Password = password };
            state.Accounts[account.Uid] = account;
        }
        return Json(NewSession(state, account));
    }

    /// <summary>
    /// With TOTP enrolled no token is minted: the reply is a pending credential that only
    /// mfaSignIn:finalize turns into a session.
    /// </summary>
    private static IResult SignIn(CloudState state, JsonObject body)
    {
        var email = Str(body, "email");
        var password = Str(body, "password");
        if (string.IsNullOrEmpty(email) || !EmailShape.IsMatch(email)) return AuthError("INVALID_EMAIL");
        if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
        var account = state.AccountByEmail(email);
        lock (state.Gate)
        {
            if (account is null || account.Password != password) return AuthError("INVALID_LOGIN_CREDENTIALS");
            if (account.TotpSecret is null) return Json(NewSession(state, account));
            var pending = NewId(40);
            state.MfaPendingCredentials[pending] = account.Uid;
            return Json(new JsonObject { ["mfaPendingCredential"] = pending, ["mfaInfo"] = new JsonArray(MfaInfo(account)) });
        }
    }

    /// <summary>A password change ends every refresh token of the user, so the reply carries new ones.</summary>
    private static IResult Update(CloudState state, JsonObject body)
    {
        if (AccountOf(state, Str(body, "idToken")) is not { } account) return AuthError("INVALID_ID_TOKEN");
        // Only the password changes here. Firebase's accounts:update can also change fields such
        // as email or displayName, which this stub ignores. Firebase returns tokens only when
        // returnSecureToken is true, but this stub always replies with a new session.
        var password = Str(body, "password");
        if (string.IsNullOrEmpty(password)) return AuthError("MISSING_PASSWORD");
        if (password.Length < 6) return AuthError("WEAK_PASSWORD : Password should be at least 6 characters");
        lock (state.Gate) account.Password = password;
        state.RevokeRefreshTokens(account.Uid);
        return Json(NewSession(state, account));
    }

    private static IResult Lookup(CloudState state, JsonObject body)
    {
        if (AccountOf(state, Str(body, "idToken")) is not { } account) return AuthError("INVALID_ID_TOKEN");
        // Firebase's lookup reply gives more fields for each user, such as emailVerified and
        // providerUserInfo. This stub returns only the uid, the email and, when TOTP is enrolled,
        // the two-factor entry.
        var user = new JsonObject { ["localId"] = account.Uid, ["email"] = account.Email };
        lock (state.Gate)
            if (account.TotpSecret is not null) user["mfaInfo"] = new JsonArray(MfaInfo(account));
        return Json(new JsonObject { ["users"] = new JsonArray(user) });
    }

    private static IResult StartEnrollment(CloudState state, JsonObject body)
    {
        if (AccountOf(state, Str(body, "idToken")) is not { } account) return AuthError("INVALID_ID_TOKEN");
        var secret = Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        var sessionInfo = NewId(40);
        lock (state.Gate) state.TotpEnrollments[sessionInfo] = (account.Uid, secret);
        return Json(new JsonObject
        {
            ["totpSessionInfo"] = new JsonObject
            {
                ["sharedSecretKey"] = secret,
                ["verificationCodeLength"] = 6,
                ["hashingAlgorithm"] = "SHA1",
                ["periodSec"] = 30,
                ["sessionInfo"] = sessionInfo
            }
        });
    }

    private static IResult FinalizeEnrollment(CloudState state, JsonObject body)
    {
        if (AccountOf(state, Str(body, "idToken")) is not { } account) return AuthError("INVALID_ID_TOKEN");
        var info = body["totpVerificationInfo"] as JsonObject ?? new JsonObject();
        lock (state.Gate)
        {
            if (Str(info, "sessionInfo") is not { } sessionInfo
                || !state.TotpEnrollments.TryGetValue(sessionInfo, out var enrollment)
                || enrollment.Uid != account.Uid)
                return AuthError("INVALID_SESSION_INFO");
            if (!CodeMatches(enrollment.Secret, Str(info, "verificationCode"))) return AuthError("INVALID_CODE");
            state.TotpEnrollments.Remove(sessionInfo);
            account.TotpSecret = enrollment.Secret;
            account.MfaEnrollmentId = NewId(20);
            account.EnrolledAt = DateTime.UtcNow;
        }
        return Json(IdAndRefreshTokens(state, account.Uid));
    }

    /// <summary>Like Firebase's v2 reply, this one has no localId: the client reads the uid from the token.</summary>
    private static IResult FinalizeSignIn(CloudState state, JsonObject body)
    {
        var code = (body["totpVerificationInfo"] as JsonObject) is { } info ? Str(info, "verificationCode") : null;
        string? uid = null;
        lock (state.Gate)
        {
            if (Str(body, "mfaPendingCredential") is not { } pending || !state.MfaPendingCredentials.TryGetValue(pending, out uid))
                return AuthError("INVALID_MFA_PENDING_CREDENTIAL");
            var account = state.Accounts[uid];
            if (account.TotpSecret is null || account.MfaEnrollmentId != Str(body, "mfaEnrollmentId"))
                return AuthError("MFA_ENROLLMENT_NOT_FOUND");
            if (!CodeMatches(account.TotpSecret, code)) return AuthError("INVALID_CODE");
            state.MfaPendingCredentials.Remove(pending);
        }
        return Json(IdAndRefreshTokens(state, uid!));
    }

    /// <summary>Keeps the refresh token, as the real endpoint does, and mints a new id token.</summary>
    private static IResult Refresh(CloudState state, IFormCollection form)
    {
        if (form["grant_type"] != "refresh_token") return AuthError("INVALID_GRANT_TYPE");
        string refreshToken = form["refresh_token"].ToString();
        if (state.UidForRefreshToken(refreshToken) is not { } uid) return AuthError("INVALID_REFRESH_TOKEN");
        var idToken = state.IssueIdToken(uid);
        return Json(new JsonObject
        {
            ["access_token"] = idToken,
            ["expires_in"] = "3600",
            ["token_type"] = "Bearer",
            ["refresh_token"] = refreshToken,
            ["id_token"] = idToken,
            ["user_id"] = uid
        });
    }

    /// <summary>Each call replaces the account's codes, so earlier ones stop working.</summary>
    private static IResult GenerateBackupCodes(CloudState state, HttpRequest request)
    {
        if (state.UidFromBearer(request) is not { } uid) return FunctionError("unauthenticated", 401);
        var codes = Enumerable.Range(0, 10)
            .Select(_ => RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 8).Insert(4, "-"))
            .ToList();
        lock (state.Gate) state.Accounts[uid].BackupCodes = codes;
        return Json(new JsonObject { ["codes"] = new JsonArray(codes.Select(c => (JsonNode)c).ToArray()) });
    }

    /// <summary>Spends one backup code to turn two-factor off for a user who lost the authenticator.</summary>
    private static IResult DisableMfaWithBackupCode(CloudState state, JsonObject body)
    {
        var code = Str(body, "backupCode")?.Trim().ToUpperInvariant();
        if (string.IsNullOrEmpty(code)) return FunctionError("missing_fields", 400);
        var account = state.AccountByEmail(Str(body, "email"));
        lock (state.Gate)
        {
            if (account is null || account.Password != Str(body, "password") || !account.BackupCodes.Remove(code))
                return FunctionError("invalid_credentials", 401);
            account.TotpSecret = null;
            account.MfaEnrollmentId = null;
        }
        return Json(new JsonObject { ["success"] = true });
    }

    /// <summary>
    /// Answers 200 for an unknown address as well, so the endpoint does not tell which addresses
    /// have accounts; only known ones get a mail.
    /// </summary>
    private static IResult SendResetMail(CloudState state, JsonObject body)
    {
        var email = Str(body, "email");
        if (string.IsNullOrEmpty(email) || !EmailShape.IsMatch(email)) return FunctionError("invalid_email", 400);
        if (state.AccountByEmail(email) is { } account)
            lock (state.Gate) state.PasswordResetMails.Add(account.Email);
        return Json(new JsonObject());
    }

    private static Account? AccountOf(CloudState state, string? idToken)
    {
        var uid = state.UidForIdToken(idToken);
        lock (state.Gate) return uid is null ? null : state.Accounts.GetValueOrDefault(uid);
    }

    /// <summary>
    /// Firebase's sign-up and sign-in replies carry a kind field, and the sign-in reply also
    /// carries registered; this stub's session has neither.
    /// </summary>
    private static JsonObject NewSession(CloudState state, Account account)
    {
        var session = IdAndRefreshTokens(state, account.Uid);
        session["localId"] = account.Uid;
        session["email"] = account.Email;
        session["expiresIn"] = "3600";
        return session;
    }

    private static JsonObject IdAndRefreshTokens(CloudState state, string uid) => new()
    {
        ["idToken"] = state.IssueIdToken(uid),
        ["refreshToken"] = state.IssueRefreshToken(uid)
    };

    private static JsonObject MfaInfo(Account account) => new()
    {
        ["mfaEnrollmentId"] = account.MfaEnrollmentId,
        ["displayName"] = "Windows",
        ["enrolledAt"] = account.EnrolledAt.ToString("yyyy-MM-dd'T'HH:mm:ss.ffffff'Z'"),
        ["totpInfo"] = new JsonObject()
    };

    /// <summary>The usual one-step window either side of now allows for clock drift.</summary>
    private static bool CodeMatches(string secret, string? code) =>
        code is { Length: 6 }
        && new Totp(Base32Encoding.ToBytes(secret)).VerifyTotp(code, out _, VerificationWindow.RfcSpecifiedNetworkDelay);

    private static string NewId(int length) =>
        RandomNumberGenerator.GetString("ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789", length);

    internal static async Task<JsonObject> ReadJsonAsync(HttpRequest request)
    {
        try
        {
            return await JsonSerializer.DeserializeAsync<JsonObject>(request.Body) ?? new JsonObject();
        }
        catch (JsonException)
        {
            // A body that is not a JSON object reads as empty, so the missing-field errors answer it.
            return new JsonObject();
        }
    }

    internal static string? Str(JsonObject body, string name) =>
        body[name] is JsonValue value && value.TryGetValue(out string? text) ? text : null;

    internal static IResult Json(JsonNode node, int status = 200) =>
        Results.Content(node.ToJsonString(), "application/json", statusCode: status);

    private static IResult AuthError(string message) =>
        Json(new JsonObject { ["error"] = new JsonObject { ["code"] = 400, ["message"] = message } }, 400);

    private static IResult FunctionError(string code, int status) => Json(new JsonObject { ["error"] = code }, status);
}
