/*
 * Issues and checks short-lived print approval tokens of the form base64url(JSON body) "."
 * base64url(HMAC-SHA256 of that text). TryMintAsync asks the cloud capability endpoint for a token
 * and verifies it with VerifyLocal before returning it; on any exception it falls back to
 * MintOffline, which builds and signs a body locally. Both paths share the key built by Sign from
 * the license, so VerifyLocal accepts a token from either path. The only mutable state is
 * _enabled: while it is false, a licensed mint returns the marker "spat-disabled" without
 * contacting the cloud.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using PrintControl.Security;
using PrintControlService.Core.Models;
using PrintControlService.License;

namespace PrintControlService.Offline;

/// <summary>
/// Single Print Approval Token authority.
/// Cloud-minted short-lived token, verified locally before a job is forwarded.
/// </summary>
public sealed class SpatAuthority
{
    /// <summary>
    /// Camel-case names plus case-insensitive matching let fields like "token" and "denied" bind to
    /// CapabilityResponse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<SpatAuthority> _logger;
    private bool _enabled = true;

    public SpatAuthority(IHttpClientFactory httpFactory, ILogger<SpatAuthority> logger)
    {
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public void SetEnabled(bool enabled) => _enabled = enabled;

    public bool Enabled => _enabled;

    /// <summary>Cloud-first mint; offline HMAC voucher fallback. Respects the license gate.</summary>
    public async Task<string?> TryMintAsync(LicenseInfo license, PrintJob job, CancellationToken ct = default)
    {
        // The license check comes before the enabled check, so an unlicensed caller gets null
        // rather than "spat-disabled".
        if (!LicenseGate.IsLicensed(license))
        {
            _logger.LogWarning("SPAT mint refused — license inactive/revoked/expired.");
            return null;
        }

        if (!_enabled)
            return "spat-disabled";

        try
        {
            using var http = CloudHttp.Create(_httpFactory, license);
            var baseUrl = CloudHttp.NormalizeEndpoint(license.CloudEndpoint);
            var cap = await CloudHttp.PostJsonReturningAsync<CapabilityResponse>(
                http,
                license,
                $"{baseUrl}/api/sync/capability",
                new
                {
                    userName = job.UserName,
                    printerName = job.PrinterName,
                    pageCount = job.PageCount,
                    isColor = job.IsColor,
                    documentName = job.DocumentName,
                    jobHash = HashJob(job),
                },
                Json,
                ct);

            // Callers get null for a refusal, and "spat-disabled" or "path-lock-enforce" as
            // markers in place of a token; a null result does not go to the offline fallback, only
            // exceptions do.
            if (cap is null)
                return null;
            // Enabled defaults to true, so a response without that field counts as enabled.
            if (!cap.Enabled)
                return "spat-disabled";
            if (string.Equals(cap.Denied, "path_lock_enforce", StringComparison.OrdinalIgnoreCase))
                return "path-lock-enforce";
            if (string.IsNullOrWhiteSpace(cap.Token))
                return null;

            // A cloud token must pass the same signature, expiry, user and printer checks as an
            // offline voucher.
            if (!VerifyLocal(license, cap.Token, job.UserName, job.PrinterName))
            {
                _logger.LogWarning("SPAT mint returned token that failed local verify");
                return null;
            }

            return cap.Token;
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation through ct, ends here and falls back to an
            // offline voucher.
            _logger.LogWarning(ex, "SPAT cloud mint failed — trying offline voucher");
            return MintOffline(license, job);
        }
    }

    /// <summary>Offline voucher when cloud is unreachable. Refused when offlineMode=failClosed and the cloud is offline.</summary>
    public string? MintOffline(LicenseInfo license, PrintJob job)
    {
        if (!LicenseGate.IsLicensed(license))
            return null;
        // Vouchers are refused only when offlineMode is failClosed (any case) and the cloud is
        // marked offline.
        if (string.Equals(license.OfflineMode, "failClosed", StringComparison.OrdinalIgnoreCase) && !license.CloudOnline)
            return null;

        var iat = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Vouchers live 60 seconds, e.g. iat 1000 gives exp 1060, and VerifyLocal still accepts
        // one at second 1060.
        var exp = iat + 60;
        // jti is random for each voucher, iss falls back to "local", and pg is at least 1, so a
        // zero page count is recorded as 1; VerifyLocal reads only v, exp, sub and aud.
        var payload = new Dictionary<string, object>
        {
            ["v"] = 1,
            ["iss"] = string.IsNullOrEmpty(license.TenantId) ? "local" : license.TenantId,
            ["sub"] = job.UserName,
            ["aud"] = job.PrinterName,
            ["jti"] = Guid.NewGuid().ToString("N"),
            ["iat"] = iat,
            ["exp"] = exp,
            ["pg"] = Math.Max(1, job.PageCount),
            ["clr"] = job.IsColor ? 1 : 0,
            ["kind"] = "spat",
            ["vou"] = 1,
        };

        var json = JsonSerializer.Serialize(payload);
        var body = Base64Url(Encoding.UTF8.GetBytes(json));
        // The HMAC covers the base64url text, not the raw JSON, so verification recomputes it over
        // parts[0] exactly as received.
        var sig = Sign(license, body);
        return body + "." + Base64Url(sig);
    }

    /// <summary>Offline verify for both cloud-minted and offline vouchers.</summary>
    public bool VerifyLocal(LicenseInfo license, string token, string userName, string printerName)
    {
        var parts = token.Split('.');
        if (parts.Length != 2)
            return false;
        var expected = Sign(license, parts[0]);
        byte[] actual;
        try
        {
            actual = Base64UrlDecode(parts[1]);
        }
        catch
        {
            return false;
        }

        // The signature is compared in constant time before the body is decoded, so an unsigned
        // body is never parsed.
        if (actual.Length != expected.Length || !CryptographicOperations.FixedTimeEquals(actual, expected))
            return false;

        try
        {
            // A missing property or a wrong JSON type throws here and ends in the catch, which
            // returns false.
            var bodyJson = Encoding.UTF8.GetString(Base64UrlDecode(parts[0]));
            using var doc = JsonDocument.Parse(bodyJson);
            var root = doc.RootElement;
            if (root.GetProperty("v").GetInt32() != 1)
                return false;
            var exp = root.GetProperty("exp").GetInt64();
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            if (exp < now)
                return false;
            var sub = root.GetProperty("sub").GetString() ?? "";
            var aud = root.GetProperty("aud").GetString() ?? "";
            if (!string.Equals(sub, userName, StringComparison.OrdinalIgnoreCase))
                return false;
            if (!string.Equals(aud, printerName, StringComparison.OrdinalIgnoreCase))
                return false;
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static byte[] Sign(LicenseInfo license, string body)
    {
        // The key is LicenseKey, a colon, then the lowercase hex SHA-256 of AgentToken, or nothing
        // after the colon when the agent token is blank.
        var keyMaterial = string.IsNullOrWhiteSpace(license.AgentToken)
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(license.AgentToken))).ToLowerInvariant();
        var signingKey = Encoding.UTF8.GetBytes(license.LicenseKey + ":" + keyMaterial);
        return HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(body));
    }

    private static string HashJob(PrintJob job)
    {
        var raw = $"{job.UserName}|{job.PrinterName}|{job.DocumentName}|{job.PageCount}|{job.SpoolerJobId}";
        // Keeps the first 16 hex characters (64 bits) of the SHA-256 over the pipe-joined fields,
        // lowercased.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw))).Substring(0, 16).ToLowerInvariant();
    }

    private static string Base64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string s)
    {
        var t = s.Replace('-', '+').Replace('_', '/');
        // Restores padding, e.g. a 32-byte signature encodes to 43 characters, and 43 % 4 = 3 gets
        // one "="; a remainder of 1 is invalid and FromBase64String throws, which VerifyLocal
        // catches.
        switch (t.Length % 4)
        {
            case 2:
                t += "==";
                break;
            case 3:
                t += "=";
                break;
        }

        return Convert.FromBase64String(t);
    }

    private sealed class CapabilityResponse
    {
        public bool Enabled { get; set; } = true;
        public string? Token { get; set; }
        public string? Denied { get; set; }
        public long Exp { get; set; }
    }
}
