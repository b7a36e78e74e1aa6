using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Windows.Storage;

namespace MelvaTo;

/// <summary>
/// Checks GitHub Releases for a newer JALBETOR release, downloads and verifies the new installer,
/// and triggers its installation.
/// </summary>
public sealed class UpdateChecker
{
    private const string ReleasesApiUrl = "https://api.github.com/repos/example-owner/melvato-releases/releases/latest";
    /// <summary>The asset names the release must contain — the installer plus its signature.</summary>
    private const string InstallerAssetName = "JALBETOR.Installer.exe";
    private const string SignatureAssetName = "JALBETOR.Installer.exe.sig";

    /// <summary>
    /// The embedded RSA public key (modulus/exponent components) used to verify that a downloaded
    /// installer is an authorized release.
    /// </summary>
    private const string PublicKeyModulusBase64 =
        "oBnrKyh1vHzt6Y70kQpI44aYQDLcCTSwhXEY1wXuXmAmAVqwnZ3pBF5o/smahsTePT56trTxzAaVCd7pIYpLyGQs" +
        "GzOEsk+tsieVKfEtVx/+jiAMfUYdgSm6zDqvBuZadQBr+Gn8XRc8k+LD45SOvHPwR0Xm9/6A8ME/W05RoAge8UCn" +
        "tAb7IRMK8Zr8VmHecfrdNd+4eThhYxKtKm8DEzWMZRQiwUAU9rIinRtJxFQfUV630XckDeuhabOLcnsMXgkRloQ3" +
        "oPTDdZ7Y9uFfMA2ztQP+JxGOglPY1MqkLRCYqRsRin7hdSvONqVBzPzPW7XRLF/dmyees3TnE3MVmQ==";
    private const string PublicKeyExponentBase64 = "AQAB";

    /// <summary>
    /// One client is shared by all instances and calls.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient();
        // GitHub's API rejects requests that carry no User-Agent header.
        client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("MelvaTo-UpdateChecker", "1.0"));
        return client;
    }

    public async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        try
        {
            var json = await Http.GetStringAsync(ReleasesApiUrl);
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A tag like "v1.4.0" becomes "1.4.0". A tag Version can't parse, such as
            // "1.4.0-beta", is treated as no update.
            var tag = (root.GetProperty("tag_name").GetString() ?? "").TrimStart('v', 'V');
            if (!Version.TryParse(tag, out var latestVersion)) return null;

            var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0, 0);
            if (latestVersion <= currentVersion) return null;

            string? installerApiUrl = null;
            string? signatureApiUrl = null;
            foreach (var asset in root.GetProperty("assets").EnumerateArray())
            {
                var name = asset.GetProperty("name").GetString();
                if (name == InstallerAssetName) installerApiUrl = asset.GetProperty("url").GetString();
                else if (name == SignatureAssetName) signatureApiUrl = asset.GetProperty("url").GetString();
            }
            // A release missing either the installer or its signature is not offered, since it
            // couldn't be verified.
            if (installerApiUrl == null || signatureApiUrl == null) return null;

            return new UpdateInfo(latestVersion, installerApiUrl, signatureApiUrl);
        }
        catch
        {
            // Network or parse failures are non-fatal: the user just doesn't see an update this cycle.
            return null;
        }
    }

    /// <summary>
    /// Returns the downloaded installer path only if its detached RSA-PSS(SHA-256) signature
    /// verifies against the embedded public key. A missing or mismatched signature is a hard
    /// failure: nothing is written to disk and the installer is never exposed for launch.
    /// </summary>
    public async Task<string> DownloadAndVerifyAsync(UpdateInfo update, IProgress<double>? progress = null)
    {
        var downloadDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "JALBETOR", "Updates");
        Directory.CreateDirectory(downloadDir);

        var destPath = Path.Combine(downloadDir, InstallerAssetName);
        var sigDestPath = Path.Combine(downloadDir, SignatureAssetName);

        var installerBytes = await DownloadAssetBytesAsync(update.InstallerAssetApiUrl, progress);
        var signatureBytes = await DownloadAssetBytesAsync(update.SignatureAssetApiUrl);
        // The .sig asset holds base64 text. Trim drops a trailing newline, which would otherwise
        // make the base64 decode fail.
        var signatureBase64 = Encoding.ASCII.GetString(signatureBytes).Trim();

        // Verification runs before anything is written, so a signature mismatch throws and neither
        // file from this download reaches disk.
        if (!VerifySignature(installerBytes, signatureBase64))
            throw new UpdateVerificationException("The downloaded update's signature didn't match. It was not installed.");

        await File.WriteAllBytesAsync(destPath, installerBytes);
        // The saved signature is the trimmed base64 text, not the raw bytes as downloaded.
        await File.WriteAllTextAsync(sigDestPath, signatureBase64);
        return destPath;
    }

    private static bool VerifySignature(byte[] fileBytes, string signatureBase64)
    {
        byte[] signatureBytes;
        try
        {
            signatureBytes = Convert.FromBase64String(signatureBase64);
        }
        catch (FormatException)
        {
            return false; // Garbage in the .sig asset is just as untrusted as a missing one.
        }

        var pubKeyParams = new RSAParameters
        {
            Modulus = Convert.FromBase64String(PublicKeyModulusBase64),
            Exponent = Convert.FromBase64String(PublicKeyExponentBase64),
        };
        using var rsa = RSA.Create();
        rsa.ImportParameters(pubKeyParams);
        // The padding and hash here must match how the .sig was produced, or every release fails
        // verification.
        return rsa.VerifyData(fileBytes, signatureBytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);
    }

    /// <summary>
    /// Downloads a release asset's raw bytes via GitHub's API endpoint, reporting progress
    /// when the content length is known.
    /// </summary>
    private static async Task<byte[]> DownloadAssetBytesAsync(string assetApiUrl, IProgress<double>? progress = null)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, assetApiUrl);
        // Asking for application/octet-stream makes GitHub's asset API endpoint return the file's
        // bytes instead of the asset's JSON metadata.
        request.Headers.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/octet-stream"));
        using var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var totalBytes = response.Content.Headers.ContentLength;
        await using var responseStream = await response.Content.ReadAsStreamAsync();
        using var buffer = new MemoryStream(totalBytes is > 0 ? (int)totalBytes.Value : 0);

        var readBuffer = new byte[81920];
        long totalRead = 0;
        int readCount;
        while ((readCount = await responseStream.ReadAsync(readBuffer)) > 0)
        {
            buffer.Write(readBuffer, 0, readCount);
            totalRead += readCount;
            // Progress is a fraction from 0 to 1 and is reported only when Content-Length is
            // known. For 50 000 of 200 000 bytes, it reports 0.25.
            if (totalBytes is > 0) progress?.Report((double)totalRead / totalBytes.Value);
        }
        return buffer.ToArray();
    }

    /// <summary>Triggers the JALBETOR Update scheduled task.</summary>
    public static void TriggerUpdate()
    {
        var psi = new ProcessStartInfo
        {
            FileName = "schtasks.exe",
            Arguments = "/run /tn \"JALBETOR Update\"",
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        Process.Start(psi);
    }
}

/// <summary>
/// A newer release that has both assets, named by the GitHub API URLs that DownloadAndVerifyAsync
/// fetches them from.
/// </summary>
public sealed record UpdateInfo(Version Version, string InstallerAssetApiUrl, string SignatureAssetApiUrl);

/// <summary>
/// Its own type so MainWindow can tell a failed signature check (the update is refused) from a
/// failed download (which may be retried).
/// </summary>
public sealed class UpdateVerificationException(string message) : Exception(message);
