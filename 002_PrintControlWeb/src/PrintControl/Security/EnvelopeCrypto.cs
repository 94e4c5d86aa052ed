using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PrintControl.Security;

/// <summary>
/// Wire encryption for JSON payloads exchanged with the cloud.
///
/// Both sides derive the same AES-256-GCM key from the license key (+ agent token
/// where available). The whole JSON payload is wrapped as
/// <c>{"v":1,"iv":"…","tag":"…","ct":"…"}</c>.
///
/// Backward compatible: an unwrap failure / non-envelope body round-trips unchanged
/// (legacy plaintext path).
/// </summary>
public static class EnvelopeCrypto
{
    private static readonly JsonSerializerOptions EnvJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
    };

    private sealed class EncDto
    {
        /// <summary>
        /// The explicit names fix the wire form as v/iv/tag/ct, whatever the naming policy does.
        /// </summary>
        [JsonPropertyName("v")] public int V { get; set; }
        [JsonPropertyName("iv")] public string Iv { get; set; } = "";
        [JsonPropertyName("tag")] public string Tag { get; set; } = "";
        [JsonPropertyName("ct")] public string Ct { get; set; } = "";
    }

    /// <summary>
    /// The key is SHA-256 of "licenseKey:" followed by the lowercase hex SHA-256 of the agent
    /// token, or of "licenseKey:" alone when the token is blank. It is always 32 bytes (AES-256),
    /// and both sides must build the same string byte for byte.
    /// </summary>
    public static byte[] DeriveKey(string licenseKey, string agentToken)
    {
        var extra = string.IsNullOrWhiteSpace(agentToken)
            ? ""
            : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(agentToken))).ToLowerInvariant();
        return SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey + ":" + extra));
    }

    public static string WrapJson(byte[] key, string json)
    {
        var plain = Encoding.UTF8.GetBytes(json);
        // Each message gets a fresh random 12-byte nonce, because GCM must never reuse a nonce
        // under one key.
        var iv = RandomNumberGenerator.GetBytes(12);
        // GCM ciphertext has the same length as the plaintext. For example, 10 bytes of JSON
        // become 20 hex characters of "ct" plus a 32-hex-character tag.
        var ct = new byte[plain.Length];
        var tag = new byte[16];
        using (var aes = new AesGcm(key, 16))
        {
            aes.Encrypt(iv, plain, ct, tag);
            var dto = new EncDto
            {
                V = 1,
                Iv = Convert.ToHexString(iv).ToLowerInvariant(),
                Tag = Convert.ToHexString(tag).ToLowerInvariant(),
                Ct = Convert.ToHexString(ct).ToLowerInvariant(),
            };
            return JsonSerializer.Serialize(dto, EnvJson);
        }
    }

    /// <summary>Unwrap an envelope body to its inner JSON string; returns the original
    /// body unchanged if it is not a valid envelope (legacy plaintext passes through).</summary>
    public static string UnwrapToJson(byte[] key, string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return body;
        EncDto? dto;
        try { dto = JsonSerializer.Deserialize<EncDto>(body, EnvJson); }
        catch { return body; }
        if (dto == null || dto.V != 1 || string.IsNullOrEmpty(dto.Iv) || string.IsNullOrEmpty(dto.Ct))
            return body; // plaintext / legacy

        try
        {
            var iv = Convert.FromHexString(dto.Iv);
            var tag = Convert.FromHexString(dto.Tag);
            var ct = Convert.FromHexString(dto.Ct);
            var plain = new byte[ct.Length];
            using var aes = new AesGcm(key, 16);
            aes.Decrypt(iv, ct, tag, plain);
            return Encoding.UTF8.GetString(plain);
        }
        catch
        {
            // Wrong-key / tampered envelope → body passes through unchanged.
            return body;
        }
    }
}
