/*
 * Delivers a payload over raw TCP, preceded by a one-line ASCII header "SPAT:" plus the trimmed
 * token and a newline. SendAsync and BuildPreamble produce the same header; BuildPreamble lets the
 * spooler path prepend it without opening a socket.
 */
using System.Net.Sockets;
using System.Text;

namespace PrintControlService.Printing;

/// <summary>
/// Sends raw TCP port-9100 data with a gateway SPAT preamble line (Find-Me delivery).
/// </summary>
public static class RawSpatClient
{
    /// <summary>
    /// Connects to host:port, writes <c>SPAT:{token}\n</c>, then the PCL/PJL payload.
    /// </summary>
    public static async Task<bool> SendAsync(
        string host,
        int port,
        string spatToken,
        byte[] payload,
        ILogger logger,
        CancellationToken ct = default)
    {
        // A blank host or token, or an empty payload, returns false without connecting.
        if (string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(spatToken) || payload.Length == 0)
            return false;

        try
        {
            var preamble = Encoding.ASCII.GetBytes("SPAT:" + spatToken.Trim() + "\n");

            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // A single 30-second budget covers the connect, both writes and the flush.
            cts.CancelAfter(TimeSpan.FromSeconds(30));

            await tcp.ConnectAsync(host, port, cts.Token);
            await using var stream = tcp.GetStream();
            // The header is written first so the receiver reads it before any payload bytes.
            await stream.WriteAsync(preamble, cts.Token);
            await stream.WriteAsync(payload, cts.Token);
            await stream.FlushAsync(cts.Token);

            logger.LogInformation("RawSpatClient sent {Bytes} bytes (+SPAT) to {Host}:{Port}.", payload.Length, host, port);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "RawSpatClient failed for {Host}:{Port}.", host, port);
            return false;
        }
    }

    /// <summary>
    /// Prefix bytes: SPAT:token\n
    /// </summary>
    public static byte[] BuildPreamble(string spatToken)
    {
        // Example: " abc " becomes "SPAT:abc\n", which is 9 bytes.
        return Encoding.ASCII.GetBytes("SPAT:" + spatToken.Trim() + "\n");
    }
}
