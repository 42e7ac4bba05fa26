/*
 * Tests the licence and trial services against the shared app-data folder. Activation is pointed
 * at a local server that refuses it, through an environment variable. Validation gets missing,
 * malformed and foreign-signed tokens. The trial is checked by writing its first-run stamp
 * directly. Each test first deletes the file it later asserts on, so leftovers from earlier runs
 * cannot decide the result.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using WelbeTia.Services;

namespace WelbeTia.Tests;

// Job 11: trial, licence and registration.
public class LicenseTests
{
    [Fact]
    public async Task Activation_RefusedByServer_ReturnsItsCodeAndWritesNoLicense()
    {
        // The licence file is deleted first, so the final "no file" check can only pass if
        // activation itself wrote nothing.
        var licensePath = Path.Combine(TestPaths.AppDataDir, "license.xml");
        File.Delete(licensePath);
        // The refusing server binds the probed loopback port straight away.
        var port = TestHttpServer.FreePort();
        using var server = LicenseServer.RefusingLicenseServer.Start($"http://127.0.0.1:{port}/");
        // The server address is set process-wide, so the finally block clears it again to keep it
        // from leaking into later tests.
        Environment.SetEnvironmentVariable("CAMERAVIEWER_LICENSE_SERVER", $"http://127.0.0.1:{port}");
        try
        {
            var result = await new LicenseService().ActivateAsync("Escape GmbH", "ABCD-EFGH");

            Assert.False(result.Success);
            // The error code is the one the refusing server sends back, passed through unchanged.
            Assert.Equal("invalid_key", result.ErrorCode);
            Assert.False(File.Exists(licensePath));
        }
        finally
        {
            Environment.SetEnvironmentVariable("CAMERAVIEWER_LICENSE_SERVER", null);
        }
    }

    [Fact]
    public void Validate_RejectsMissingMalformedAndForeignSignedTokens()
    {
        var service = new LicenseService();
        // Three early failures: no info at all, a key with no token, and a token that is not valid
        // base64.
        Assert.Null(service.Validate(null));
        Assert.Null(service.Validate(new LicenseInfo { LicenseKey = "KEY" }));
        Assert.Null(service.Validate(new LicenseInfo { LicenseKey = "KEY", Token = "not base64!", Signature = "x" }));

        // A token that matches this device, version and key, signed with a key that is not the embedded one.
        var payload = JsonSerializer.SerializeToUtf8Bytes(new
        {
            v = 1, key = "KEY", hwid = new HardwareIdService().GetHardwareId(), major = LicenseService.AppMajor, seats = 5
        });
        // A freshly generated P-256 key pair signs the payload in DER form, so the key that made
        // the signature is the only thing that differs from a matching licence.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var signature = foreign.SignData(payload, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        var info = new LicenseInfo { LicenseKey = "KEY", Token = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) };

        // Both Validate and IsValid must reject it, which shows the check covers the signature and
        // not only the payload fields.
        Assert.Null(service.Validate(info));
        Assert.False(service.IsValid(info));
    }

    [Fact]
    public void Trial_FreshHasFourteenDays_OldStampIsExpired()
    {
        // The stamp holds the trial start as a round-trip "o" timestamp, and deleting it makes the
        // next TrialService report a fresh 14-day trial.
        var stamp = Path.Combine(TestPaths.AppDataDir, ".firstrun");
        File.Delete(stamp);
        var fresh = new TrialService();
        Assert.Equal(14, fresh.DaysLeft);
        Assert.False(fresh.IsExpired);

        // Fifteen days back is one day past the 14-day window, so DaysLeft must floor at 0 rather
        // than go to -1.
        File.WriteAllText(stamp, DateTime.UtcNow.AddDays(-15).ToString("o", CultureInfo.InvariantCulture));
        var old = new TrialService();
        Assert.True(old.IsExpired);
        Assert.Equal(0, old.DaysLeft);
        // Removed at the end so an expired stamp cannot affect later tests.
        File.Delete(stamp);
    }
}
