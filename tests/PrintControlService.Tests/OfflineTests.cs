/*
 * Exercises SpatAuthority's offline vouchers and PolicyHmac. A token is minted from a licence and
 * a job, then checked locally against user, printer, licence key, signed body and expiry. Tokens
 * take the form base64url body "." base64url signature, and the tests rebuild and alter them by
 * hand to check that they are refused.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using PrintControlService.Core.Models;
using PrintControlService.Offline;

namespace PrintControlService.Tests;

public class OfflineTests
{
    /// <summary>
    /// One SpatAuthority is shared by every test.
    /// </summary>
    private static readonly SpatAuthority Spat = new(
        new ServiceCollection().AddHttpClient().BuildServiceProvider().GetRequiredService<IHttpClientFactory>(),
        NullLogger<SpatAuthority>.Instance);

    /// <summary>
    /// Active, cloud offline, and offline mode "hold": the licence state under which vouchers are
    /// minted.
    /// </summary>
    private static LicenseInfo License(string key = "KEY-1") =>
        new() { LicenseKey = key, AgentToken = "agent", IsActive = true, CloudOnline = false, OfflineMode = "hold" };

    private static readonly PrintJob Job = new() { UserName = @"CORP\alice", PrinterName = "Office", PageCount = 2 };

    [Fact]
    public void OfflineVoucher_VerifiesOnlyForItsUserPrinterAndLicence_AndIsRefusedUnlicensedOrFailClosed()
    {
        var token = Spat.MintOffline(License(), Job)!;
        // User and printer are compared without regard to case.
        Assert.True(Spat.VerifyLocal(License(), token, @"corp\ALICE", "office"));
        Assert.False(Spat.VerifyLocal(License(), token, "bob", "Office"));
        Assert.False(Spat.VerifyLocal(License(), token, @"CORP\alice", "Lobby"));
        // A different licence key gives a different signing key, so the same token is refused.
        Assert.False(Spat.VerifyLocal(License("KEY-2"), token, @"CORP\alice", "Office"));

        var parts = token.Split('.');
        var body = Encoding.UTF8.GetString(Convert.FromBase64String(B64(parts[0])));
        // Changes the page count from 2 to 1 and re-encodes the body as base64url, keeping the old
        // signature. The signature must then no longer match.
        var tampered = Convert.ToBase64String(Encoding.UTF8.GetBytes(body.Replace("\"pg\":2", "\"pg\":1"))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        Assert.False(Spat.VerifyLocal(License(), tampered + "." + parts[1], @"CORP\alice", "Office"));

        // No voucher is minted for an inactive licence or in "failClosed" mode.
        Assert.Null(Spat.MintOffline(new LicenseInfo { LicenseKey = "KEY-1", IsActive = false }, Job));
        var failClosed = License();
        failClosed.OfflineMode = "failClosed";
        Assert.Null(Spat.MintOffline(failClosed, Job));
    }

    [Fact]
    public void VerifyLocal_RefusesAnExpiredToken()
    {
        // Same signing key as PolicyHmac: licenceKey + ":" + sha256(agentToken).
        string Signed(long exp)
        {
            // Builds a body by hand with the given exp. The hex HMAC is turned into bytes and
            // encoded as base64url, the same shape MintOffline produces.
            var body = Convert.ToBase64String(JsonSerializer.SerializeToUtf8Bytes(new { v = 1, sub = "alice", aud = "Office", exp }))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var sig = Convert.FromHexString(PolicyHmac.Compute("KEY-1", "agent", body));
            return body + "." + Convert.ToBase64String(sig).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A token expiring 30 s from now is accepted; one that expired 1 s ago is refused.
        Assert.True(Spat.VerifyLocal(License(), Signed(now + 30), "alice", "Office"));
        Assert.False(Spat.VerifyLocal(License(), Signed(now - 1), "alice", "Office"));
    }

    [Fact]
    public void PolicyHmac_AcceptsTheSignature_CaseAndSpaceTolerant_RefusesOtherJsonTokenOrNone()
    {
        const string json = """{"offlineMode":"hold"}""";
        var mac = PolicyHmac.Compute("KEY-1", "agent", json);
        // Verify trims spaces and ignores the case of the hex.
        Assert.True(PolicyHmac.Verify("KEY-1", "agent", json, " " + mac.ToUpperInvariant() + " "));
        Assert.False(PolicyHmac.Verify("KEY-1", "agent", json.Replace("hold", "failopen"), mac));
        Assert.False(PolicyHmac.Verify("KEY-1", "other", json, mac));
        Assert.False(PolicyHmac.Verify("KEY-1", "agent", json, null));
        // The agent token is part of the key, so changing it changes the MAC.
        Assert.NotEqual(mac, PolicyHmac.Compute("KEY-1", "", json));
    }

    /// <summary>
    /// Turns base64url back into standard Base64 and pads to a multiple of 4. For example, length 6
    /// gets (4 − 6 % 4) % 4 = 2 "=", and length 8 gets none.
    /// </summary>
    private static string B64(string s) => s.Replace('-', '+').Replace('_', '/').PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
}
