/*
 * Checks the licence verifier against the shipped key list, and the licence evaluator's decision
 * for a document given a device id and a point in time.
 */
using System.Text;
using CalleLix.Licensing;

namespace CalleLix.Tests;

public class LicensingTests
{
    /// <summary>
    /// One verifier is shared by every test: the embedded trusted keys, with test keys disabled.
    /// </summary>
    static readonly LicenseVerifier Shipped = new(TrustedKeyStore.LoadEmbedded(), allowTestKeys: false);

    [Theory]
    [InlineData("")]
    [InlineData("KPOSREQ1:abc")]
    [InlineData("KPOSLIC1:!!!not-base64")]
    public void Malformed_text_is_refused(string text)
        => Assert.Equal(VerifyStatus.Malformed, Shipped.Verify(text).Status);

    [Fact]
    public void Shipped_key_list_is_empty_so_any_key_id_is_unknown()
    {
        Assert.Empty(TrustedKeyStore.LoadEmbedded());
        var env = new LicenseEnvelope(Convert.ToBase64String(Encoding.UTF8.GetBytes("{}")), "vendor-2026", LicenseFormat.Alg,
            Convert.ToBase64String(new byte[256]));
        // Because the shipped list is empty, the envelope's key id is unknown and Verify reports
        // UnknownKey.
        var r = Shipped.Verify(LicenseFormat.EncodeLicense(env));
        Assert.Equal(VerifyStatus.UnknownKey, r.Status);
        Assert.False(r.IsOk);
    }

    static readonly DateTimeOffset From = new(2026, 3, 10, 0, 0, 0, TimeSpan.Zero);
    static readonly LicenseDocument Doc = new() { DeviceId = "DEV-1", ValidFrom = From, ExpiresAt = From.AddDays(30) };

    [Fact]
    public void Evaluator_checks_device_start_and_expiry()
    {
        Assert.Equal(LicenseStatus.DeviceMismatch, LicenseEvaluator.Evaluate(Doc, "DEV-2", From.AddDays(1)).Status);
        // A day of tolerance before the start, for time zones; earlier is not yet valid.
        Assert.Equal(LicenseStatus.NotYetValid, LicenseEvaluator.Evaluate(Doc, "dev-1", From.AddHours(-25)).Status);
        // 23 hours early falls within the one-day tolerance. The lower-case "dev-1" also matches
        // "DEV-1", so device ids are compared ignoring case.
        Assert.Equal(LicenseStatus.Valid, LicenseEvaluator.Evaluate(Doc, "dev-1", From.AddHours(-23)).Status);
        var expired = LicenseEvaluator.Evaluate(Doc, "DEV-1", From.AddDays(30));
        // At exactly thirty days after the start, the licence is expired with zero days left.
        Assert.Equal((LicenseStatus.Expired, (int?)0), (expired.Status, expired.DaysLeft));
        // At 28.8 days in, 1.2 days remain and are reported as 2, so days left rounds up.
        Assert.Equal(2, LicenseEvaluator.Evaluate(Doc, "DEV-1", From.AddDays(28.8)).DaysLeft);
    }
}
