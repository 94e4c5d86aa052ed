/*
 * Picks the Windows queue name that matches a configured printer name or IP address, drawing
 * candidates only from WindowsQueueEnumerator.ListPhysicalQueues. Resolve tries looser rules in
 * turn: exact name, a queue whose TCP/IP port points at the IP, substring containment, then the
 * longest name token. The port check queries WMI for printer ports and printers. A null result
 * means no rule matched or no physical queue exists.
 */
using System.Management;
using System.Net;
using System.Runtime.Versioning;

namespace PrintControlService.Spooler;

/// <summary>
/// Mapuje jmeno nebo IP na skutecnou Windows printer queue.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsQueueResolver
{
    public static string? Resolve(string? configuredName, string? ipAddress = null)
    {
        var queues = WindowsQueueEnumerator.ListPhysicalQueues();
        if (queues.Count == 0)
            return null;

        // A null name is treated as empty, which skips every name-based rule.
        var want = (configuredName ?? "").Trim();
        if (want.Length > 0)
        {
            var exact = queues.FirstOrDefault(q =>
                string.Equals(q, want, StringComparison.OrdinalIgnoreCase));
            if (exact != null)
                return exact;
        }

        var ip = NormalizeIp(ipAddress) ?? NormalizeIp(want);
        if (ip != null)
        {
            var byPort = FindQueueByPortIp(queues, ip);
            if (byPort != null)
                return byPort;
        }

        if (want.Length > 0)
        {
            // Matches in either direction, so "Printer 2F" matches a queue named "Printer 2F (Copy
            // 1)", and "Printer 2F Main" matches a queue named "Printer 2F". The first queue in
            // enumerator order wins.
            var containsMatch = queues.FirstOrDefault(q =>
                q.Contains(want, StringComparison.OrdinalIgnoreCase) ||
                want.Contains(q, StringComparison.OrdinalIgnoreCase));
            if (containsMatch != null)
                return containsMatch;

            // The last resort is the longest token of at least 4 characters after splitting on _,
            // - and space. For example, "Office_Lab-2F" splits into Office, Lab and 2F, and only
            // "Office" qualifies. OrderByDescending is stable, so equal-length tokens keep their
            // original order.
            var token = want.Split(new[] { '_', '-', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .OrderByDescending(t => t.Length)
                .FirstOrDefault(t => t.Length >= 4);
            if (token != null)
            {
                var partial = queues.FirstOrDefault(q =>
                    q.Contains(token, StringComparison.OrdinalIgnoreCase));
                if (partial != null)
                    return partial;
            }
        }

        return null;
    }

    /// <summary>
    /// Keeps the segment after the last backslash and returns it only if it parses as an IP
    /// address.
    /// </summary>
    private static string? NormalizeIp(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        var t = value.Trim();
        if (t.Contains('\\'))
            t = t.Split('\\')[^1];
        return IPAddress.TryParse(t, out _) ? t : null;
    }

    /// <summary>
    /// Builds a map from port name to host from Win32_TCPIPPrinterPort, then walks the
    /// Win32_Printer entries that are non-virtual and present in queues. It returns the first one
    /// whose port name is the IP, contains it, or maps to it as host.
    /// </summary>
    private static string? FindQueueByPortIp(IReadOnlyList<string> queues, string ip)
    {
        try
        {
            var portHosts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using (var ports = new ManagementObjectSearcher(
                       "SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort"))
            {
                foreach (ManagementObject obj in ports.Get())
                {
                    var name = obj["Name"]?.ToString() ?? "";
                    var host = obj["HostAddress"]?.ToString() ?? "";
                    if (name.Length > 0 && host.Length > 0)
                        portHosts[name] = host;
                }
            }

            using var printers = new ManagementObjectSearcher(
                "SELECT Name, PortName FROM Win32_Printer WHERE Local = TRUE OR Network = TRUE");
            foreach (ManagementObject p in printers.Get())
            {
                var name = p["Name"]?.ToString()?.Trim();
                var portName = p["PortName"]?.ToString() ?? "";
                // Restricting to names already in queues keeps this path consistent with the
                // enumerator's filtering.
                if (string.IsNullOrEmpty(name) || WindowsQueueEnumerator.IsVirtual(name) ||
                    !queues.Contains(name, StringComparer.OrdinalIgnoreCase))
                    continue;

                if (string.Equals(portName, ip, StringComparison.OrdinalIgnoreCase) ||
                    System.Text.RegularExpressions.Regex.IsMatch(portName, $@"(?<![\d.]){System.Text.RegularExpressions.Regex.Escape(ip)}(?![\d.])"))
                    return name;

                // Covers ports whose name lacks the IP; the host comparison is exact text, so a
                // port registered by hostname does not match.
                if (portHosts.TryGetValue(portName, out var host) &&
                    string.Equals(host, ip, StringComparison.OrdinalIgnoreCase))
                    return name;
            }
        }
        catch
        {
            // port/WMI fallback volitelny
        }

        // Any WMI failure also ends here as null, letting Resolve go on to the name-based rules.
        return null;
    }
}
