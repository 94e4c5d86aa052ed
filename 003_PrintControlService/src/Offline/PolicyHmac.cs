/*
 * Derives an HMAC-SHA256 key from the license key and the lowercase hex SHA-256 of the agent
 * token, signs the canonical policy JSON with it, and checks a presented tag against a freshly
 * computed one, so both sides must use byte-identical JSON.
 */
using System.Security.Cryptography;
using System.Text;

namespace PrintControlService.Offline;

/// <summary>
/// Offline Pack HMAC: key = licenseKey + ":" + sha256(agentToken).
/// The UTF-8 payload authenticates the policy JSON issued for this install.
/// </summary>
public static class PolicyHmac
{
    public static string Compute(string licenseKey, string agentToken, string canonicalJson)
    {
        // A blank or whitespace token adds an empty hash, so the key becomes the license key
        // followed by a bare colon.
        var tokenHash = string.IsNullOrWhiteSpace(agentToken)
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(agentToken))).ToLowerInvariant();
        byte[] key = Encoding.UTF8.GetBytes(licenseKey + ":" + tokenHash);
        byte[] data = Encoding.UTF8.GetBytes(canonicalJson);
        return Convert.ToHexString(HMACSHA256.HashData(key, data)).ToLowerInvariant();
    }

    public static bool Verify(string licenseKey, string agentToken, string canonicalJson, string? presented)
    {
        if (string.IsNullOrWhiteSpace(presented))
            return false;
        var expected = Compute(licenseKey, agentToken, canonicalJson);
        var a = Encoding.UTF8.GetBytes(expected);
        // The presented tag is trimmed and lowercased to match the lowercase hex from Compute, and
        // a tag of a different length returns false before the fixed-time comparison.
        var b = Encoding.UTF8.GetBytes(presented.Trim().ToLowerInvariant());
        return a.Length == b.Length && CryptographicOperations.FixedTimeEquals(a, b);
    }
}
