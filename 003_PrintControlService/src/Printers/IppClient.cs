/*
 * Speaks IPP by hand. SendAsync encodes one binary IPP request, POSTs it as application/ipp and
 * parses the reply into a map from attribute name to raw bytes. GetAttributesAsync decodes
 * printer-state and the model string from that map. The three job calls send a job-id and report
 * only whether the printer answered with success. One HttpClient with a five-second timeout and a
 * request counter live until DisposeAsync.
 */
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Text;

namespace PrintControlService.Printers;

/// <summary>
/// Minimal IPP/1.1 client (RFC 8010/8011) over HTTP to http://ip:port/ipp/print:
/// Get-Printer-Attributes, Hold-Job, Release-Job and Cancel-Job.
/// </summary>
public sealed class IppClient : IAsyncDisposable
{
    private const short GetPrinterAttributes = 0x000B, HoldJob = 0x000C, ReleaseJob = 0x000D, CancelJob = 0x0008;
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(5) };
    private readonly string _url;
    private readonly string _printerUri;
    /// <summary>
    /// Incremented atomically per request, so concurrent calls carry distinct request ids.
    /// </summary>
    private int _requestId;

    public IppClient(string ip, int port)
    {
        _url = $"http://{ip}:{port}/ipp/print";
        _printerUri = $"ipp://{ip}:{port}/ipp/print";
    }

    /// <summary>printer-state and printer-make-and-model, or null when the printer does not answer.</summary>
    public async Task<IppPrinterAttributes?> GetAttributesAsync(CancellationToken ct = default)
    {
        // Network failures, malformed replies and HttpClient timeouts all give null. Only a
        // cancellation of the caller's own token is rethrown.
        try
        {
            var attrs = await SendAsync(GetPrinterAttributes, null, ct);
            if (attrs is null) return null;
            // printer-state is a 4-byte big-endian enum where 3, 4 and 5 mean Idle, Printing and
            // Stopped. A missing or wrongly sized value gives Unknown.
            var state = attrs.TryGetValue("printer-state", out var s) && s.Length == 4
                ? BinaryPrimitives.ReadInt32BigEndian(s) switch { 3 => "Idle", 4 => "Printing", 5 => "Stopped", _ => "Unknown" }
                : "Unknown";
            var model = attrs.TryGetValue("printer-make-and-model", out var m) ? Encoding.UTF8.GetString(m) : null;
            return new IppPrinterAttributes(state, model);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    public Task<bool> HoldJobAsync(string jobId, CancellationToken ct = default) => JobAsync(HoldJob, jobId, ct);
    public Task<bool> ReleaseJobAsync(string jobId, CancellationToken ct = default) => JobAsync(ReleaseJob, jobId, ct);
    public Task<bool> CancelJobAsync(string jobId, CancellationToken ct = default) => JobAsync(CancelJob, jobId, ct);

    /// <summary>
    /// A job id that does not parse as an integer fails without sending anything. Otherwise success
    /// means SendAsync returned a map, that is, both HTTP and IPP status were successful.
    /// </summary>
    private async Task<bool> JobAsync(short operation, string jobId, CancellationToken ct)
        => int.TryParse(jobId, out var id) && await SendAsync(operation, id, ct) is not null;

    /// <summary>Sends one request; returns the response's attributes (name → raw value) when the status is successful.</summary>
    private async Task<Dictionary<string, byte[]>?> SendAsync(short operation, int? jobId, CancellationToken ct)
    {
        var body = new MemoryStream();
        // Short writes a big-endian 16-bit value. Attr writes tag, name length, name, value length
        // and value.
        void Write(params byte[] b) => body.Write(b);
        void Short(int v) => Write((byte)(v >> 8), (byte)v);
        void Attr(byte tag, string name, byte[] value)
        {
            Write(tag); Short(name.Length); Write(Encoding.ASCII.GetBytes(name)); Short(value.Length); Write(value);
        }

        // Header: version 1.1, the operation id and a 4-byte request id. 0x01 then opens the
        // operation-attributes group, and 0x03 closes the message.
        Write(1, 1); Short(operation);
        var requestId = Interlocked.Increment(ref _requestId);
        Write((byte)(requestId >> 24), (byte)(requestId >> 16), (byte)(requestId >> 8), (byte)requestId);
        Write(0x01);
        Attr(0x47, "attributes-charset", Encoding.ASCII.GetBytes("utf-8"));
        Attr(0x48, "attributes-natural-language", Encoding.ASCII.GetBytes("en"));
        Attr(0x45, "printer-uri", Encoding.ASCII.GetBytes(_printerUri));
        if (jobId is int id)
        {
            var v = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(v, id);
            Attr(0x21, "job-id", v);
        }
        Attr(0x42, "requesting-user-name", Encoding.ASCII.GetBytes("PrintControl"));
        Write(0x03);

        using var content = new ByteArrayContent(body.ToArray());
        content.Headers.ContentType = new MediaTypeHeaderValue("application/ipp");
        using var resp = await _http.PostAsync(_url, content, ct);
        if (!resp.IsSuccessStatusCode) return null;
        var data = await resp.Content.ReadAsByteArrayAsync(ct);
        // A reply shorter than the 8-byte header plus one byte counts as failure. So does a status
        // code of 0x0100 or above, meaning not a successful-ok code.
        if (data.Length < 9 || BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(2)) >= 0x0100) return null;

        // Walk the attribute groups; additional values of a 1setOf (empty name) are skipped.
        var attrs = new Dictionary<string, byte[]>();
        var pos = 8;
        while (pos < data.Length && data[pos] != 0x03)
        {
            // Bytes below 0x10 are group delimiters and are stepped over. Anything else starts an
            // attribute: tag, 2-byte name length, name, 2-byte value length, value.
            if (data[pos] < 0x10) { pos++; continue; }
            var nameLen = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos + 1));
            var name = Encoding.ASCII.GetString(data, pos + 3, nameLen);
            pos += 3 + nameLen;
            var valueLen = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(pos));
            // For a repeated name the first value is kept.
            if (name.Length > 0) attrs.TryAdd(name, data.AsSpan(pos + 2, valueLen).ToArray());
            pos += 2 + valueLen;
        }
        return attrs;
    }

    public ValueTask DisposeAsync()
    {
        _http.Dispose();
        return ValueTask.CompletedTask;
    }
}

public sealed record IppPrinterAttributes(string State, string? Model);
