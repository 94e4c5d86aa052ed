/*
 * Polls a printer over SNMP v2c and turns the answers into a PrinterStatus record. PollAsync first
 * reads the status code and lifetime page counter in one GET. PollTonersAsync then issues one GET
 * per supply index 1 to 4 and builds TonerInfo entries, which are stored as JSON. ReadInt and
 * ReadString convert raw SNMP values and return a fallback for types they do not handle. Any
 * exception in PollAsync, including a failed first request, yields a status of "Offline" with an
 * empty toner list instead of throwing.
 */
using System.Net;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using PrintControlService.Core.Models;

namespace PrintControlService.Snmp;

/// <summary>
/// Polluje tiskarnu pres SNMP - printer status, total page count, toners.
/// Standard OIDy (RFC 1759 + Printer MIB 2.0):
///   1.3.6.1.2.1.25.3.5.1.1.1                  - hrPrinterStatus
///   1.3.6.1.2.1.43.10.2.1.4.1.1               - prtMarkerLifeCount (total impressions)
///   1.3.6.1.2.1.43.11.1.1.6.1.{i}             - prtMarkerSuppliesDescription
///   1.3.6.1.2.1.43.11.1.1.8.1.{i}             - prtMarkerSuppliesMaxCapacity
///   1.3.6.1.2.1.43.11.1.1.9.1.{i}             - prtMarkerSuppliesLevel
/// </summary>
public static class SnmpPoller
{
    private const string OidPrinterStatus = "1.3.6.1.2.1.25.3.5.1.1.1";
    private const string OidLifePageCount = "1.3.6.1.2.1.43.10.2.1.4.1.1";
    private const string OidTonerDesc = "1.3.6.1.2.1.43.11.1.1.6.1";
    private const string OidTonerMax = "1.3.6.1.2.1.43.11.1.1.8.1";
    private const string OidTonerCurrent = "1.3.6.1.2.1.43.11.1.1.9.1";

    public static async Task<PrinterStatus> PollAsync(string printerName, string ipAddress,
        string community, int timeoutMs, CancellationToken ct)
    {
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            // The community string is wrapped once and shared by the status GET and every toner
            // GET.
            var communityStr = new OctetString(community);

            // 1) základní info
            var statusVars = new List<Variable>
            {
                new(new ObjectIdentifier(OidPrinterStatus)),
                new(new ObjectIdentifier(OidLifePageCount))
            };

            var statusResult = await Task.Run(() =>
                Messenger.Get(VersionCode.V2, endpoint, communityStr, statusVars, timeoutMs), ct);

            // Indexing assumes both values came back; a shorter result list throws and ends in the
            // Offline branch.
            var statusCode = ReadInt(statusResult[0].Data);
            var pageCount = ReadInt(statusResult[1].Data, -1);

            // Only status codes 3, 4 and 5 get names; e.g. 4 gives "Printing", while any other
            // code, including the -1 fallback, is "Unknown".
            var statusText = statusCode switch
            {
                3 => "Idle",
                4 => "Printing",
                5 => "Warmup",
                _ => "Unknown"
            };

            // 2) tonery, supplies index 1..4
            var toners = await PollTonersAsync(endpoint, communityStr, timeoutMs, ct);

            // TotalPageCount is floored at 0, so the -1 fallback for a missing or non-numeric
            // counter is never stored.
            return new PrinterStatus
            {
                PrinterName = printerName,
                IpAddress = ipAddress,
                Status = statusText,
                TotalPageCount = pageCount > 0 ? pageCount : 0,
                TonersJson = JsonSerializer.Serialize(toners),
                PolledAt = DateTime.UtcNow
            };
        }
        catch (Exception)
        {
            // The Offline result leaves TotalPageCount at its default but still stamps PolledAt,
            // so the poll time is recorded even on failure.
            return new PrinterStatus
            {
                PrinterName = printerName,
                IpAddress = ipAddress,
                Status = "Offline",
                TonersJson = "[]",
                PolledAt = DateTime.UtcNow
            };
        }
    }

    /// <summary>
    /// Probes supply indexes 1 to 4 one request at a time. Entries with no description, a
    /// non-positive maximum or a negative level are skipped. The first request that throws stops
    /// the loop, and the entries gathered so far are returned.
    /// </summary>
    private static async Task<List<TonerInfo>> PollTonersAsync(IPEndPoint endpoint, OctetString community,
        int timeoutMs, CancellationToken ct)
    {
        var toners = new List<TonerInfo>();
        for (var i = 1; i <= 4; i++)
        {
            try
            {
                var vars = new List<Variable>
                {
                    new(new ObjectIdentifier($"{OidTonerDesc}.{i}")),
                    new(new ObjectIdentifier($"{OidTonerMax}.{i}")),
                    new(new ObjectIdentifier($"{OidTonerCurrent}.{i}"))
                };

                var result = await Task.Run(() =>
                    Messenger.Get(VersionCode.V2, endpoint, community, vars, timeoutMs), ct);

                var desc = ReadString(result[0].Data);
                var max = ReadInt(result[1].Data);
                var current = ReadInt(result[2].Data);

                // The max <= 0 check also keeps the division below away from zero.
                if (string.IsNullOrWhiteSpace(desc) || max <= 0 || current < 0)
                    continue;

                // Percentage of capacity, rounded to nearest; e.g. current 37 and max 150 give
                // 24.67, stored as 25. Math.Round rounds halves to even by default, so 12.5
                // becomes 12, and Clamp caps a level above max at 100.
                var pct = (int)Math.Round((double)current / max * 100);
                toners.Add(new TonerInfo
                {
                    Description = NormaliseDesc(desc),
                    MaxLevel = max,
                    CurrentLevel = current,
                    Percentage = Math.Clamp(pct, 0, 100)
                });
            }
            catch
            {
                // A throw, such as a timeout or an absent index, ends probing, and later indexes
                // are not tried.
                break;
            }
        }
        return toners;
    }

    /// <summary>
    /// Maps a description starting with a colour word to that word, case-insensitively, e.g. "cyan
    /// toner cartridge" becomes "Cyan"; other text is trimmed and cut to 20 characters.
    /// </summary>
    private static string NormaliseDesc(string raw)
    {
        raw = raw.Trim();
        if (raw.StartsWith("Black", StringComparison.OrdinalIgnoreCase)) return "Black";
        if (raw.StartsWith("Cyan", StringComparison.OrdinalIgnoreCase)) return "Cyan";
        if (raw.StartsWith("Magenta", StringComparison.OrdinalIgnoreCase)) return "Magenta";
        if (raw.StartsWith("Yellow", StringComparison.OrdinalIgnoreCase)) return "Yellow";
        return raw.Length > 20 ? raw[..20] : raw;
    }

    /// <summary>
    /// Converts numeric SNMP types to int, casting unsigned and 64-bit values unchecked; any other
    /// type or null returns fallback.
    /// </summary>
    private static int ReadInt(ISnmpData? data, int fallback = -1)
    {
        return data switch
        {
            Integer32 i => i.ToInt32(),
            Counter32 c => (int)c.ToUInt32(),
            Counter64 c64 => (int)c64.ToUInt64(),
            Gauge32 g => (int)g.ToUInt32(),
            TimeTicks t => (int)t.ToUInt32(),
            _ => fallback
        };
    }

    /// <summary>
    /// Unlike the identity reader, only OctetString yields text here; anything else is "".
    /// </summary>
    private static string ReadString(ISnmpData? data)
    {
        return data is OctetString os ? os.ToString() : "";
    }
}
