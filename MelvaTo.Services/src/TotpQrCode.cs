using QRCoder;

namespace MelvaTo.Services;

/// <summary>
/// The QR code an authenticator app scans to add the account's TOTP secret during two-factor
/// enrolment. It lives here rather than in the WinUI app so it runs, and is tested, anywhere.
/// </summary>
public static class TotpQrCode
{
    /// <summary>The app's name as authenticator apps show it above the code.</summary>
    private const string Issuer = "JALBETOR";

    /// <summary>
    /// The otpauth key URI authenticator apps read, e.g.
    /// otpauth://totp/JALBETOR:ann%40example.com?secret=ABC&amp;issuer=JALBETOR. The issuer is both
    /// the label's prefix and a parameter because some apps read only one of the two; the
    /// algorithm, digits and period are left at their defaults (SHA-1, 6, 30 s), which are what
    /// the sign-in's TOTP factor uses.
    /// </summary>
    public static string BuildOtpAuthUri(string email, string secret) =>
        $"otpauth://totp/{Uri.EscapeDataString(Issuer)}:{Uri.EscapeDataString(email)}" +
        $"?secret={Uri.EscapeDataString(secret)}&issuer={Uri.EscapeDataString(Issuer)}";

    /// <summary>
    /// A black-on-white PNG with the standard quiet zone; each module is pixelsPerModule pixels
    /// square. Medium error correction keeps the code small enough to scan from a screen.
    /// </summary>
    public static byte[] GeneratePngBytes(string uri, int pixelsPerModule) =>
        PngByteQRCodeHelper.GetQRCode(uri, QRCodeGenerator.ECCLevel.M, pixelsPerModule);
}
