/*
 * Sends a small plain-text test page over a raw TCP connection to port 9100 at the given address.
 * SendTestPageAsync builds the page with BuildTestPage, then connects, writes and flushes under a
 * 10-second limit that is linked to the caller's token. Any failure, including a timeout or caller
 * cancellation, is logged and returns false instead of throwing.
 */
using System.Net.Sockets;
using System.Text;

namespace PrintControlService.Printing;

/// <summary>
/// Raw TCP port 9100 client for sending test pages to a printer on the LAN.
/// </summary>
public static class RawPrintClient
{
    /// <summary>
    /// Opens a short-lived TCP connection, sends a tiny PJL+PCL test page, and closes.
    /// </summary>
    public static async Task<bool> SendTestPageAsync(
        string ip,
        string printerName,
        ILogger logger,
        CancellationToken ct = default)
    {
        try
        {
            // Encoding.ASCII turns any non-ASCII character in the printer name into '?'.
            var data = Encoding.ASCII.GetBytes(BuildTestPage(printerName));

            using var tcp = new TcpClient();
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // One 10-second budget covers the connect, the write and the flush together.
            cts.CancelAfter(TimeSpan.FromSeconds(10));

            await tcp.ConnectAsync(ip, 9100, cts.Token);
            await using var stream = tcp.GetStream();
            await stream.WriteAsync(data, cts.Token);
            await stream.FlushAsync(cts.Token);

            logger.LogInformation("Test page sent to {Printer} ({Ip}:9100).", printerName, ip);
            return true;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Test page failed for {Printer} ({Ip}:9100).", printerName, ip);
            return false;
        }
    }

    /// <summary>
    /// The text is wrapped in a PJL job that switches to PCL and resets with ESC E. A form feed
    /// ejects the page, and a second reset, the EOJ and a final universal exit leave the printer
    /// ready for the next job.
    /// </summary>
    private static string BuildTestPage(string printerName)
    {
        var sb = new StringBuilder();
        // PJL envelope
        sb.Append('\x1b').Append("%-12345X@PJL JOB NAME=\"PrintControl Test\"\r\n");
        sb.Append("@PJL ENTER LANGUAGE=PCL\r\n");
        // Reset the PCL printer
        sb.Append('\x1b').Append('E');
        sb.Append("\r\n\r\n\r\n");
        // Body
        sb.Append("      PrintControl  -  Test Page\r\n");
        sb.Append("      ============================\r\n\r\n");
        sb.Append($"      Printer : {printerName}\r\n");
        // The agent host's local time is used, not UTC.
        sb.Append($"      Time    : {DateTime.Now:yyyy-MM-dd HH:mm:ss}\r\n\r\n");
        sb.Append("      If you can read this, the connection from the\r\n");
        sb.Append("      cloud dashboard, through the local agent, to\r\n");
        sb.Append("      this printer is working correctly.\r\n");
        // Flush and reset
        sb.Append('\x0c'); // form feed
        sb.Append('\x1b').Append('E');
        sb.Append('\x1b').Append("%-12345X@PJL EOJ\r\n");
        sb.Append('\x1b').Append("%-12345X");
        return sb.ToString();
    }
}
