/*
 * Backs a printers page that lists the printers stored in the database and offers new candidates,
 * found through the local Windows spooler and an SNMP sweep of a /24 subnet. The scan POST saves
 * its results as JSON in TempData and redirects. The next GET reads them back, merges them with
 * the spooler printers, removes duplicate IPs and flags addresses already configured. The add,
 * manual-add and remove POSTs change ConfiguredPrinters through an upsert keyed on IP address,
 * then redirect with a message in TempData that the GET copies into ViewData. Between requests,
 * state lives only in TempData and the database.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using System.Management;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb.Pages.Printers;

public class IndexModel : PageModel
{
    private readonly WebDbContext _db;
    /// <summary>
    /// Filled by OnGetAsync, sorted by name; the page does not keep it across requests.
    /// </summary>
    public List<ConfiguredPrinter> Configured { get; set; } = new();
    /// <summary>
    /// Merged and deduplicated candidate list built on each GET.
    /// </summary>
    public List<DetectedPrinter> Candidates { get; set; } = new();

    // Scan form fields
    [BindProperty] public string Subnet { get; set; } = "";
    /// <summary>
    /// Blank input falls back to "public" when the scan runs.
    /// </summary>
    [BindProperty] public string ScanCommunity { get; set; } = "public";

    // Add-selection fields
    [BindProperty] public List<string> SelectedPrinters { get; set; } = new();

    // Manual add fields
    [BindProperty] public string ManualName { get; set; } = "";
    [BindProperty] public string ManualIp { get; set; } = "";
    [BindProperty] public string ManualCommunity { get; set; } = "public";

    public IndexModel(WebDbContext db) => _db = db;

    public bool IsArabic => Ui.IsArabic(Request);

    public async Task OnGetAsync()
    {
        Configured = await _db.ConfiguredPrinters.OrderBy(p => p.Name).ToListAsync();

        var windowsDetected = DetectWindowsPrinters();
        var scanResults = new List<DetectedPrinter>();
        // Reading TempData marks the entry for removal, so scan results appear on the first GET
        // after the scan and are gone on a later refresh.
        var scanJson = TempData["ScanResults"] as string;
        if (scanJson != null)
            scanResults = System.Text.Json.JsonSerializer.Deserialize<List<DetectedPrinter>>(scanJson) ?? new();

        // Rows with an empty IP are left out, so they never mark a candidate as already added; the
        // comparison ignores case, as the grouping below does.
        var addedIps = Configured.Where(c => !string.IsNullOrEmpty(c.IpAddress)).Select(c => c.IpAddress)
                                  .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Spooler printers come before scan results, so when both report the same IP, g.First()
        // keeps the spooler entry and its name. Sorting on a bool puts false first, so printers
        // not yet added are listed before configured ones, each group ordered by name.
        Candidates = windowsDetected.Concat(scanResults)
            .GroupBy(p => p.IpAddress, StringComparer.OrdinalIgnoreCase)
            .Select(g => { var p = g.First(); p.AlreadyAdded = addedIps.Contains(g.Key); return p; })
            .OrderBy(p => p.AlreadyAdded)
            .ThenBy(p => p.Name)
            .ToList();

        // Reuses the subnet from the last scan when there is one, otherwise takes a guess from the
        // local network interfaces.
        Subnet = TempData["LastSubnet"] as string ?? GuessLocalSubnet();
        ViewData["Error"]   = TempData["Error"];
        ViewData["Success"] = TempData["Success"];
    }

    public async Task<IActionResult> OnPostScanAsync()
    {
        var ar = Ui.IsArabic(Request);
        var subnet = NormaliseSubnet(Subnet);
        // A null result means the input was neither three nor four dot-separated parts, so the
        // scan is skipped and an error is shown.
        if (subnet is null)
        {
            TempData["Error"] = Ui.T(ar, "أدخل أول ثلاثة مقاطع من الشبكة الفرعية، مثل 192.168.1", "Enter the first three octets of the subnet, e.g. 192.168.1");
            return RedirectToPage();
        }
        var found = await ScanSubnetAsync(subnet, string.IsNullOrWhiteSpace(ScanCommunity) ? "public" : ScanCommunity.Trim());
        // Serialized because TempData holds simple values; OnGetAsync deserializes it after the
        // redirect.
        TempData["ScanResults"] = System.Text.Json.JsonSerializer.Serialize(found);
        TempData["LastSubnet"] = subnet;
        TempData["Success"] = found.Count > 0
            ? Ui.T(ar, $"وُجدت {found.Count} طابعة على {subnet}.x", $"Found {found.Count} printer(s) on {subnet}.x")
            : Ui.T(ar, $"لم تُعثر على طابعات SNMP في {subnet}.x — تحقق من الشبكة ومجتمع SNMP.",
                       $"No SNMP printers found on {subnet}.x — check the subnet and community string.");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAddAsync()
    {
        var ar = Ui.IsArabic(Request);
        int added = 0;
        foreach (var entry in SelectedPrinters)
        {
            var parts = entry.Split("|||");
            if (parts.Length >= 2)
            {
                await UpsertPrinterAsync(parts[0], parts[1], parts.Length >= 3 ? parts[2] : "public");
                // The count goes up once per entry, so two entries with the same IP count twice
                // even though the upsert leaves a single row.
                added++;
            }
        }
        TempData["Success"] = added > 0
            ? Ui.T(ar, $"أُضيفت {added} طابعة. سيلتقطها الوكيل تلقائياً خلال دقيقة.", $"Added {added} printer(s). The agent will pick it up automatically within 1 minute.")
            : Ui.T(ar, "لم يُحدد أي عنصر.", "Nothing was selected.");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostAddManualAsync()
    {
        var ar = Ui.IsArabic(Request);
        if (string.IsNullOrWhiteSpace(ManualName) || string.IsNullOrWhiteSpace(ManualIp))
        {
            TempData["Error"] = Ui.T(ar, "الاسم وعنوان IP مطلوبان.", "Name and IP address are required.");
            return RedirectToPage();
        }
        await UpsertPrinterAsync(ManualName.Trim(), ManualIp.Trim(), string.IsNullOrWhiteSpace(ManualCommunity) ? "public" : ManualCommunity.Trim());
        TempData["Success"] = Ui.T(ar, $"أُضيفت «{ManualName}». سيلتقطها الوكيل تلقائياً خلال دقيقة.", $"Added '{ManualName}'. The agent will pick it up automatically within 1 minute.");
        return RedirectToPage();
    }

    public async Task<IActionResult> OnPostRemoveAsync(string name)
    {
        var ar = Ui.IsArabic(Request);
        // Removes only the first row with that exact name. The success message is set even if no
        // row matched.
        var existing = await _db.ConfiguredPrinters.FirstOrDefaultAsync(p => p.Name == name);
        if (existing != null)
        {
            _db.ConfiguredPrinters.Remove(existing);
            await _db.SaveChangesAsync();
        }
        TempData["Success"] = Ui.T(ar, $"أُزيلت «{name}». سيتوقف الوكيل عن مراقبتها خلال دقيقة.", $"Removed '{name}'. The agent will stop monitoring it within 1 minute.");
        return RedirectToPage();
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private async Task UpsertPrinterAsync(string name, string ip, string community)
    {
        // Matches on IP, not on name. An existing row takes the new name and community and is
        // reactivated, while its AddedAt stays unchanged.
        var existing = await _db.ConfiguredPrinters.FirstOrDefaultAsync(p => p.IpAddress == ip);
        if (existing == null)
        {
            _db.ConfiguredPrinters.Add(new ConfiguredPrinter
            {
                Name          = name,
                IpAddress     = ip,
                SnmpCommunity = community,
                IsActive      = true,
                AddedAt       = DateTime.UtcNow
            });
        }
        else
        {
            existing.Name          = name;
            existing.SnmpCommunity = community;
            existing.IsActive      = true;
        }
        await _db.SaveChangesAsync();
    }

    /// <summary>
    /// Probes hosts .1 to .254 of the subnet with one SNMP v2c GET each on UDP port 161, asking for
    /// sysName and hrDeviceStatus, and returns the hosts that answer as printers, ordered by IP.
    /// </summary>
    private static async Task<List<DetectedPrinter>> ScanSubnetAsync(string subnet, string community, int timeoutMs = 800)
    {
        // Limits in-flight probes to 30. The release in finally frees the slot even when a probe
        // throws.
        using var sem   = new SemaphoreSlim(30);
        var probeVars   = new List<Variable>
        {
            new(new ObjectIdentifier("1.3.6.1.2.1.1.5.0")),       // sysName
            new(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1")) // hrDeviceStatus
        };

        var tasks = Enumerable.Range(1, 254).Select(async i =>
        {
            var ip = $"{subnet}.{i}";
            // Every host is still given a task, but it waits here until a slot frees up.
            await sem.WaitAsync();
            // A timeout, a bad address or any other probe failure lands in the catch and counts as
            // "no printer".
            try
            {
                var endpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse(ip), 161);
                // Messenger.Get blocks, so it runs on the thread pool. If most hosts time out, 254
                // probes in waves of 30 give 9 waves of 800 ms, roughly 7 seconds.
                var result   = await Task.Run(() =>
                    Messenger.Get(VersionCode.V2, endpoint,
                        new OctetString(community), probeVars, timeoutMs));

                if (result == null || result.Count < 2) return null;
                // Only a numeric hrDeviceStatus counts as a printer; hosts whose second value is
                // any other type are dropped.
                if (result[1].Data is not (Integer32 or Gauge32 or Counter32)) return null;

                // A missing or blank sysName falls back to the IP address so the row still has a
                // label.
                var sysName = result[0].Data is OctetString s ? s.ToString()?.Trim() : "";
                if (string.IsNullOrEmpty(sysName)) sysName = ip;
                return new DetectedPrinter { Name = sysName, IpAddress = ip, Source = "SNMP Scan" };
            }
            catch { return null; }
            finally { sem.Release(); }
        });

        var results = await Task.WhenAll(tasks);
        return results.OfType<DetectedPrinter>().OrderBy(p => p.IpAddress).ToList();
    }

    private static List<DetectedPrinter> DetectWindowsPrinters()
    {
        // Off Windows there is no WMI, so no spooler printers are listed.
        if (!OperatingSystem.IsWindows()) return new();
        var printers = new List<DetectedPrinter>();
        // Maps port name to host address, ignoring case, and is later looked up by each printer's
        // PortName.
        var portMap  = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            try
            {
                // MSFT_PrinterPort is read first and sets map entries directly. The
                // Win32_TCPIPPrinterPort pass below uses TryAdd, so it only fills in port names
                // not found here. Each query has its own catch so that one failing does not stop
                // the other.
                var scope = new ManagementScope(@"root\StandardCimv2");
                using var searcher = new ManagementObjectSearcher(scope, new ObjectQuery("SELECT Name, PrinterHostAddress FROM MSFT_PrinterPort"));
                using var ports = searcher.Get();
                foreach (var o in ports) using (o)
                {
                    var name = o["Name"]?.ToString() ?? "";
                    var ip = o["PrinterHostAddress"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(ip))
                        portMap[name] = ip;
                }
            }
            catch { }

            try
            {
                using var searcher = new ManagementObjectSearcher("SELECT Name, HostAddress FROM Win32_TCPIPPrinterPort");
                using var ports = searcher.Get();
                foreach (var o in ports) using (o)
                {
                    var name = o["Name"]?.ToString() ?? "";
                    var ip = o["HostAddress"]?.ToString() ?? "";
                    if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(ip))
                        portMap.TryAdd(name, ip);
                }
            }
            catch { }

            using var ps = new ManagementObjectSearcher("SELECT Name, PortName FROM Win32_Printer");
            using var found = ps.Get();
            foreach (var o in found) using (o)
            {
                var pName = o["Name"]?.ToString() ?? "";
                var pPort = o["PortName"]?.ToString() ?? "";
                // Printers whose port has no host address in the map are skipped, so only printers
                // on network ports are listed.
                if (portMap.TryGetValue(pPort, out var ip))
                    printers.Add(new DetectedPrinter { Name = pName, IpAddress = ip, Source = "Windows Spooler" });
            }
        }
        catch { /* not Windows or WMI unavailable */ }
        // Empty if the final Win32_Printer query fails, since the outer catch swallows the error.
        return printers.OrderBy(p => p.Name).ToList();
    }

    private static string? NormaliseSubnet(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var parts = raw.Trim().TrimEnd('.').Split('.');
        // Accept either "192.168.1" or "192.168.1.0" (last octet dropped if you paste a full address)
        if (parts.Length == 4) parts = parts[..3];
        if (parts.Length != 3) return null;
        return string.Join('.', parts);
    }

    /// <summary>
    /// Returns the first three octets of the first IPv4 address on any interface that is up and is
    /// not loopback or tunnel, whatever its real netmask. It falls back to 192.168.1 when none is
    /// found.
    /// </summary>
    private static string GuessLocalSubnet()
    {
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback ||
                nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var ip = addr.Address.ToString();
                if (ip == "127.0.0.1") continue;
                var parts = ip.Split('.');
                if (parts.Length == 4) return $"{parts[0]}.{parts[1]}.{parts[2]}";
            }
        }
        return "192.168.1"; // sensible fallback
    }
}

/// <summary>
/// One candidate row. Source names where it came from, and AlreadyAdded is set only during the
/// merge in OnGetAsync. Scan results make a JSON round trip through TempData in this shape.
/// </summary>
public class DetectedPrinter
{
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Source { get; set; } = "";
    public bool AlreadyAdded { get; set; }
}
