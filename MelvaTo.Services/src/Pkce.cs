using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;

namespace MelvaTo.Services;

/// <summary>
/// A PKCE pair (RFC 7636, S256) for one authorize attempt: a desktop app cannot keep a client
/// secret, so the verifier, known only to this process, is what proves that the code caught on the
/// loopback redirect is being redeemed by the app that asked for it.
/// </summary>
public sealed record Pkce(string Verifier, string Challenge)
{
    /// <summary>
    /// 32 random bytes give a 43-character base64url verifier, the shortest the RFC allows; the
    /// challenge is the base64url SHA-256 of the verifier's ASCII text.
    /// </summary>
    public static Pkce Generate()
    {
        var verifier = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
        var challenge = Base64Url.EncodeToString(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return new Pkce(verifier, challenge);
    }
}
