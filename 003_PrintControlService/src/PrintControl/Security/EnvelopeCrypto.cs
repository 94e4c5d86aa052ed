using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintControl.Security;

/// <summary>
/// Wire envelope: AES-256-GCM with a 12-byte random IV and 16-byte tag.
///   key  = SHA256(licenseKey + ":" + tokenHash), tokenHash = hex SHA256(agentToken) or ""
///   body = { "v":1, "iv":"&lt;hex&gt;", "tag":"&lt;hex&gt;", "ct":"&lt;hex&gt;" }
/// A body that is not a valid envelope is passed through unchanged.
/// </summary>
public static class EnvelopeCrypto
{
    /// <summary>SHA256 over the pairing string; tokenHash "" without an agent token.</summary>
    public static byte[] DeriveKey(string licenseKey, string? agentToken)
    {
        // Hex is lower-cased, so the same token always yields the same key. Without a token the
        // input is "licenseKey:" with the colon still present.
        var tokenHash = string.IsNullOrWhiteSpace(agentToken)
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(agentToken))).ToLowerInvariant();
        // The 32-byte SHA-256 output is what makes this an AES-256 key.
        return SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey + ":" + tokenHash));
    }

    public static string WrapJson(byte[] key, string json)
    {
        var plain = Encoding.UTF8.GetBytes(json);
        // A fresh random IV is drawn per message; reusing an IV under the same GCM key breaks its
        // security.
        var iv = RandomNumberGenerator.GetBytes(12);
        // GCM adds no padding, so ciphertext length equals plaintext length.
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        // The 16 fixes the tag size, and UnwrapToJson must use the same value.
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(iv, plain, cipher, tag);
        var dto = new EncDto { V = 1, Iv = Convert.ToHexString(iv).ToLowerInvariant(), Tag = Convert.ToHexString(tag).ToLowerInvariant(), Ct = Convert.ToHexString(cipher).ToLowerInvariant() };
        return JsonSerializer.Serialize(dto, EnvJson);
    }

    /// <summary>
    /// Unwrap an envelope body back to plain JSON text; on a structural failure
    /// return the body unchanged so failures surface as the normal deserialization
    /// errors rather than new ones. An envelope that fails authentication (tampered,
    /// or sealed with another key) throws CryptographicException.
    /// </summary>
    public static string UnwrapToJson(byte[] key, string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return body;
        try
        {
            var dto = JsonSerializer.Deserialize<EncDto>(body, EnvJson);
            // A version other than 1, or a missing iv or ct, is treated as plain JSON and returned
            // as is.
            if (dto == null || dto.V != 1 || string.IsNullOrEmpty(dto.Iv) || string.IsNullOrEmpty(dto.Ct)) return body;
            var iv = Convert.FromHexString(dto.Iv);
            var tag = Convert.FromHexString(dto.Tag);
            var cipher = Convert.FromHexString(dto.Ct);
            var plain = new byte[cipher.Length];
            using var gcm = new AesGcm(key, 16);
            gcm.Decrypt(iv, cipher, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is not CryptographicException) { return body; }
    }

    /// <summary>
    /// Case-insensitive matching lets "V" or "IV" bind as well as "v" and "iv".
    /// </summary>
    private static readonly JsonSerializerOptions EnvJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private sealed class EncDto
    {
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("iv")] public string Iv { get; set; } = "";
        [JsonPropertyName("tag")] public string Tag { get; set; } = "";
        [JsonPropertyName("ct")] public string Ct { get; set; } = "";
    }
}
