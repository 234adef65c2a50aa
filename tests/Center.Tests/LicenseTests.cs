/*
 * Each test signs a payload with CreateKey and reads it back through Decode or Evaluate, using the
 * same in-memory RSA key, so no file or server is involved. Payload builds the licence JSON around
 * a plugin list, and the constants give one perpetual and one subscription grant for Workspace.
 * The local Evaluate helper fixes the plugin, customer, zip and key, so a test only names what it
 * changes. Today anchors every date sum below.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using RALSAVEL.Licensing;
using Xunit;

// Keys made by CreateKey with a test key pair, read back by Decode and Evaluate with its
// public key. The built-in public key is never used here.
public class LicenseTests
{
    /// <summary>
    /// Generated anew in each run, so keys made by one run never verify in another.
    /// </summary>
    private static readonly RSACryptoServiceProvider TestKey = new RSACryptoServiceProvider(2048);
    private static readonly DateTime Today = new DateTime(2027, 9, 20);

    /// <summary>
    /// `extra` is spliced in before the plugin list, as a leading comma and a field, to add
    /// top-level fields such as renewBy.
    /// </summary>
    private static string Payload(string plugins, string extra = "")
    {
        return "{\"v\":1,\"licenseId\":\"L-1\",\"customer\":\"Test AG\",\"customerCode\":\"C-100\",\"zipCode\":\"12345\","
             + "\"brand\":\"ACME\",\"issued\":\"2027-01-01\",\"graceDays\":10" + extra + ",\"plugins\":[" + plugins + "]}";
    }

    private const string Perpetual = "{\"id\":\"Workspace\",\"type\":\"perpetual\",\"updatesUntil\":\"2027-06-30\"}";
    private const string Subscription = "{\"id\":\"Workspace\",\"type\":\"subscription\",\"validUntil\":\"2027-09-30\"}";

    private static LicenseResult Evaluate(string key, DateTime today, string zip = "12345", string customer = "C-100",
                                          bool revoked = false, DateTime? buildDate = null)
    {
        return RalsavelLicense.Evaluate(key, "Workspace", customer, zip, today, null, buildDate, revoked, TestKey);
    }

    [Fact]
    public void ValidGrantsAndTheirTerms()
    {
        var perpetual = Evaluate(RalsavelLicense.CreateKey(Payload(Perpetual), TestKey), Today);
        Assert.Equal(LicenseStatus.Valid, perpetual.Status);
        Assert.Equal(LicenseProblem.None, perpetual.Problem);
        // A perpetual grant has no end, and DaysLeft reports -1 for it.
        Assert.Equal(-1, perpetual.DaysLeft);
        Assert.Equal("ACME", perpetual.Payload.Brand);
        Assert.False(perpetual.UpdatesExpired);

        var subscription = Evaluate(RalsavelLicense.CreateKey(Payload(Subscription), TestKey), Today);
        Assert.Equal(LicenseStatus.Valid, subscription.Status);
        // Today is ten days before the subscription's validUntil, so DaysLeft is 10.
        Assert.Equal(10, subscription.DaysLeft);

        // A build released after the included updates ended keeps the licence, flagged.
        var late = Evaluate(RalsavelLicense.CreateKey(Payload(Perpetual), TestKey), Today, buildDate: new DateTime(2027, 7, 1));
        // The build date is one day after updatesUntil: the status stays Valid and only
        // UpdatesExpired changes.
        Assert.Equal(LicenseStatus.Valid, late.Status);
        Assert.True(late.UpdatesExpired);
    }

    [Fact]
    public void AnExpiredSubscriptionWarnsThroughItsGraceThenStops()
    {
        string key = RalsavelLicense.CreateKey(Payload(Subscription), TestKey);
        // Grace runs from the day after the end: 2027-10-01 + 10 days.
        var warning = Evaluate(key, new DateTime(2027, 10, 5));
        // Five days past validUntil the key still works, with a warning, and six of the ten grace
        // days remain.
        Assert.Equal(LicenseProblem.Expired, warning.Problem);
        Assert.Equal(LicenseStatus.Warning, warning.Status);
        Assert.Equal(6, warning.DaysLeft);

        // Eleven days past validUntil the grace is used up: DaysLeft is 0 and the status is
        // Disabled.
        var disabled = Evaluate(key, new DateTime(2027, 10, 11));
        Assert.Equal(LicenseStatus.Disabled, disabled.Status);
        Assert.Equal(0, disabled.DaysLeft);
    }

    [Fact]
    public void ProblemsOfAReadableKey()
    {
        string key = RalsavelLicense.CreateKey(Payload(Perpetual), TestKey);
        // Whitespace and case in the zip code don't matter; another customer does.
        Assert.Equal(LicenseProblem.None, Evaluate(key, Today, zip: " 123 45 ").Problem);
        // For a key issued to another customer code, DaysLeft is
        // RalsavelLicense.NoLicenseGraceDays.
        var wrong = Evaluate(key, Today, customer: "C-200");
        Assert.Equal(LicenseProblem.WrongCustomer, wrong.Problem);
        Assert.Equal(RalsavelLicense.NoLicenseGraceDays, wrong.DaysLeft);

        // Asks for a plugin the key doesn't list; the direct call is needed because the helper
        // always asks for Workspace.
        var other = RalsavelLicense.Evaluate(key, "Receipt", "C-100", "12345", Today, null, null, false, TestKey);
        Assert.Equal(LicenseProblem.PluginNotLicensed, other.Problem);
        Assert.Equal(LicenseProblem.Revoked, Evaluate(key, Today, revoked: true).Problem);
    }

    [Fact]
    public void KeysThatCannotBeRead()
    {
        string key = RalsavelLicense.CreateKey(Payload(Perpetual), TestKey);
        LicenseProblem problem;
        string detail;

        // A key wrapped over lines still verifies.
        string wrapped = key.Substring(0, 40) + "\r\n  " + key.Substring(40, 40) + "\n" + key.Substring(80);
        // The split points need a key of at least 80 characters; the test expects Decode to ignore
        // the CR, LF and spaces before verifying.
        Assert.NotNull(RalsavelLicense.Decode(wrapped, TestKey, out problem, out detail));
        Assert.Equal(LicenseProblem.None, problem);

        // A changed body no longer matches its signature.
        string[] parts = key.Split('.');
        // Header and signature are kept, and only the body is swapped for another payload's.
        string forged = parts[0] + "." + RalsavelLicense.B64UrlEncode(Encoding.UTF8.GetBytes(Payload(Subscription))) + "." + parts[2];
        Assert.Null(RalsavelLicense.Decode(forged, TestKey, out problem, out detail));
        Assert.Equal(LicenseProblem.BadSignature, problem);

        // A signed body that isn't JSON.
        string signed = RalsavelLicense.Prefix + "." + RalsavelLicense.B64UrlEncode(Encoding.UTF8.GetBytes("{\"v\":1,"));
        // Signs with RSA, SHA-256 and PKCS#1 padding over the ASCII of prefix, dot and body. The
        // signature check therefore passes, and only the JSON fails.
        byte[] sig = TestKey.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        Assert.Null(RalsavelLicense.Decode(signed + "." + RalsavelLicense.B64UrlEncode(sig), TestKey, out problem, out detail));
        Assert.Equal(LicenseProblem.BadFormat, problem);

        Assert.Null(RalsavelLicense.Decode("  ", TestKey, out problem, out detail));
        Assert.Equal(LicenseProblem.NoKey, problem);
    }

    [Theory]
    [InlineData("{\"id\":\"Workspace\",\"type\":\"lifetime\"}")]
    [InlineData(Perpetual + "," + Perpetual)]
    [InlineData("{\"id\":\"Workspace\",\"type\":\"subscription\"}")]
    public void ParsePayloadRefuses(string plugins)
    {
        // The three cases are an unknown grant type, the same plugin twice, and a subscription
        // with neither validUntil nor renewBy. CreateKey refuses them too, so such a key can't be
        // made.
        Assert.Throws<FormatException>(() => RalsavelLicense.ParsePayload(Payload(plugins)));
        Assert.Throws<FormatException>(() => RalsavelLicense.CreateKey(Payload(plugins), TestKey));
    }

    [Fact]
    public void ASubscriptionWithoutEndRunsToRenewBy()
    {
        // Without validUntil the subscription runs to the top-level renewBy, five days after
        // Today, so DaysLeft is 5.
        var open = Evaluate(RalsavelLicense.CreateKey(Payload("{\"id\":\"Workspace\",\"type\":\"subscription\"}", ",\"renewBy\":\"2027-09-25\""), TestKey), Today);
        Assert.Equal(LicenseStatus.Valid, open.Status);
        Assert.Equal(5, open.DaysLeft);
    }
}
