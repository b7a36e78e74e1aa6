/*
 * Checks that the otpauth URI percent-escapes the account label, '+' as %2B and '@' as %40, and
 * that the image bytes begin with the PNG signature.
 */
using MelvaTo.Services;
using Xunit;

namespace MelvaTo.Tests;

public class TotpQrCodeTests
{
    [Fact]
    public void EnrolmentQrCarriesTheEscapedAccountAndSecretAsAPng()
    {
        var uri = TotpQrCode.BuildOtpAuthUri("ann+test@example.com", "JBFHX9CSUMMI2IFV");

        Assert.Equal("otpauth://totp/JALBETOR:ann%2Btest%40example.com?secret=JBFHX9CSUMMI2IFV&issuer=JALBETOR", uri);
        var png = TotpQrCode.GeneratePngBytes(uri, 8);
        Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }, png[..4]);
    }
}
