using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using PrintControlService.Core.Models;

namespace PrintControl.Security;

/// <summary>
/// HttpClient construction for all cloud traffic. Every request carries:
///   Authorization: Bearer {licenseKey}         ← LicenseInfo.LicenseKey
///   X-Agent-Token: {agentToken}                ← LicenseInfo.AgentToken (when set)
///   X-PC-Enc: v1
/// </summary>
public static class CloudHttp
{
    public const string ClientName = "cloud";

    /// <summary>
    /// Fallback endpoint used when no endpoint has been stored.
    /// </summary>
    public const string DefaultEndpoint = "https://cloud.licensing.example";

    /// <summary>
    /// Named client with a 30 second timeout, restricted to TLS 1.2 and 1.3.
    /// </summary>
    public static IHttpClientBuilder AddCloudClient(this Microsoft.Extensions.DependencyInjection.IServiceCollection services) =>
        services.AddHttpClient(ClientName, c => { c.Timeout = TimeSpan.FromSeconds(30); })
            .ConfigurePrimaryHttpMessageHandler(() => new SocketsHttpHandler
            {
                SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
            });

    /// <summary>
    /// Creates a client stamped with the identity headers.
    /// </summary>
    public static HttpClient Create(IHttpClientFactory factory, LicenseInfo license)
    {
        var http = factory.CreateClient(ClientName);
        // Clear these first so each header keeps a single value; TryAddWithoutValidation adds to
        // any value already present rather than replacing it.
        http.DefaultRequestHeaders.Remove("Authorization");
        http.DefaultRequestHeaders.Remove("X-Agent-Token");
        http.DefaultRequestHeaders.Remove("X-PC-Enc");
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", license.LicenseKey);
        // This is the same blank test as EnvelopeCrypto.DeriveKey, so a whitespace-only token is
        // neither sent nor mixed into the envelope key.
        if (!string.IsNullOrWhiteSpace(license.AgentToken))
        {
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Agent-Token", license.AgentToken);
        }
        // Marker: this service speaks the encrypted envelope (see EnvelopeCrypto).
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-PC-Enc", "v1");
        return http;
    }

    /// <summary>
    /// Normalizes a base URL: falls back to DefaultEndpoint, strips a trailing
    /// `/api` (callers append /api/...), and promotes `http://` to `https://`
    /// for a non-loopback host.
    /// </summary>
    public static string NormalizeEndpoint(string? raw)
    {
        var e = string.IsNullOrWhiteSpace(raw) ? DefaultEndpoint : raw.Trim().TrimEnd('/');
        if (e.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
        {
            e = e[..^4].TrimEnd('/');
        }

        if (e.StartsWith("http://", StringComparison.OrdinalIgnoreCase) && !IsLoopback(e))
        {
            e = "https://" + e["http://".Length..];
        }

        return e;
    }

    public static async Task PostJsonAsync(
        HttpClient http, LicenseInfo license, string url, object payload,
        JsonSerializerOptions json, CancellationToken ct)
    {
        // This goes through the returning path, so a non-blank success body must still unwrap to
        // valid JSON even though the result is discarded.
        await PostJsonReturningAsync<object?>(http, license, url, payload, json, ct);
    }

    public static async Task<T?> PostJsonReturningAsync<T>(
        HttpClient http, LicenseInfo license, string url, object payload,
        JsonSerializerOptions json, CancellationToken ct)
    {
        // Envelope: request and response bodies are AES-GCM-wrapped.
        var key = EnvelopeCrypto.DeriveKey(license.LicenseKey, license.AgentToken);
        var wire = EnvelopeCrypto.WrapJson(key, JsonSerializer.Serialize(payload, json));
        using var content = new StringContent(wire, Encoding.UTF8, "application/json");
        using var response = await http.PostAsync(url, content, ct);
        // A non-success status throws before the body is read or unwrapped.
        response.EnsureSuccessStatusCode();
        var text = await response.Content.ReadAsStringAsync(ct);
        // A blank body skips unwrapping and deserialization, so T's default is returned.
        if (string.IsNullOrWhiteSpace(text))
        {
            return default;
        }
        // A body that is not an envelope passes through as plain JSON, and an envelope under a
        // different key throws CryptographicException.
        var inner = EnvelopeCrypto.UnwrapToJson(key, text);
        return JsonSerializer.Deserialize<T>(inner, json);
    }

    /// <summary>
    /// Envelope-aware GET: reads the (possibly envelope-wrapped) body and
    /// unwraps it with the same key as requests. HTTP 401/403 is thrown as
    /// HttpRequestException carrying the status code.
    /// </summary>
    public static async Task<T?> GetJsonAsync<T>(
        HttpClient http, LicenseInfo license, string url,
        JsonSerializerOptions json, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, ct);
        // This is checked before EnsureSuccessStatusCode so auth failures get their own message,
        // with the status code kept on the exception.
        if ((int)resp.StatusCode is 401 or 403)
        {
            throw new HttpRequestException("401/403", null, resp.StatusCode);
        }
        resp.EnsureSuccessStatusCode();
        // There is no blank-body shortcut here, unlike the POST path, so an empty success body
        // reaches Deserialize and throws.
        var body = await resp.Content.ReadAsStringAsync(ct);
        var key = EnvelopeCrypto.DeriveKey(license.LicenseKey, license.AgentToken);
        var inner = EnvelopeCrypto.UnwrapToJson(key, body);
        return JsonSerializer.Deserialize<T>(inner, json);
    }

    /// <summary>
    /// Fetches the raw response bytes; returns null on any non-success status.
    /// </summary>
    public static async Task<byte[]?> GetBytesAsync(
        HttpClient http, LicenseInfo license, string url, CancellationToken ct)
    {
        using var resp = await http.GetAsync(url, ct);
        // The body is returned as received, without envelope unwrapping.
        if (!resp.IsSuccessStatusCode) return null;
        return await resp.Content.ReadAsByteArrayAsync(ct);
    }

    /// <summary>
    /// Sends an envelope-wrapped JSON body with PATCH.
    /// </summary>
    public static async Task PatchJsonAsync(
        HttpClient http, LicenseInfo license, string url, object payload,
        JsonSerializerOptions json, CancellationToken ct)
    {
        // The PATCH response body is never read; only the status is checked.
        var key = EnvelopeCrypto.DeriveKey(license.LicenseKey, license.AgentToken);
        var wire = EnvelopeCrypto.WrapJson(key, JsonSerializer.Serialize(payload, json));
        using var content = new StringContent(wire, Encoding.UTF8, "application/json");
        using var request = new HttpRequestMessage(HttpMethod.Patch, url) { Content = content };
        using var response = await http.SendAsync(request, ct);
        response.EnsureSuccessStatusCode();
    }

    /// <summary>
    /// No envelope is used, and the caller owns the returned response and must dispose it.
    /// </summary>
    public static Task<HttpResponseMessage> DeleteAsync(HttpClient http, string url, CancellationToken ct) =>
        http.DeleteAsync(url, ct);

    private static bool IsLoopback(string url)
    {
        // A string that does not parse as an absolute URI counts as non-loopback, so it is still
        // promoted to https.
        return Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.IsLoopback || u.Host == "localhost" || u.Host == "127.0.0.1" || u.Host == "::1");
    }
}
