/*
 * Runs as a hosted background service that polls every configured printer over SNMP on a fixed
 * interval and saves each status to the local store, adding vendor, model, serial and capability
 * data when the identity sweep returns a vendor. It also searches three-octet subnet prefixes for
 * SNMP devices and publishes those not yet configured in LastDiscovered. ExecuteAsync drives both
 * tasks: PollAllAsync reads the store, calls SnmpPoller and SnmpIdentity, then upserts.
 * RunDiscoveryAsync takes subnets from configuration or from DetectLocalSubnets and calls
 * ScanSubnetAsync for each one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;

namespace PrintControlService.Snmp;

public class SnmpWorker : BackgroundService
{
    private readonly ILogger<SnmpWorker> _logger;
    private readonly IConfiguration _config;
    private readonly ILocalStore _store;

    /// <summary>Printers found by the last completed discovery run that are not yet configured.</summary>
    public IReadOnlyList<DiscoveredPrinterInfo> LastDiscovered { get; private set; } = Array.Empty<DiscoveredPrinterInfo>();

    public SnmpWorker(ILogger<SnmpWorker> logger, IConfiguration config, ILocalStore store)
    {
        _logger = logger;
        _config = config;
        _store = store;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Settings are read once when ExecuteAsync starts, so later configuration changes have no
        // effect until it runs again. The defaults are a 5-minute poll with a 3000 ms timeout, and
        // discovery on every 30 minutes with an 800 ms timeout and community "public".
        var pollInterval   = TimeSpan.FromMinutes(_config.GetValue<int>("Snmp:PollIntervalMinutes", 5));
        int pollTimeoutMs  = _config.GetValue<int>("Snmp:TimeoutMs", 3000);

        bool discoveryEnabled   = _config.GetValue<bool>("Discovery:Enabled", true);
        var  discoveryInterval  = TimeSpan.FromMinutes(_config.GetValue<int>("Discovery:IntervalMinutes", 30));
        int  discoveryTimeout   = _config.GetValue<int>("Discovery:TimeoutMs", 800);
        string discoveryCommunity = _config.GetValue<string>("Discovery:Community") ?? "public";

        // First run: poll known printers and discover immediately instead of
        // waiting for the first interval to elapse.
        await PollAllAsync(pollTimeoutMs, stoppingToken);
        if (discoveryEnabled)
            await RunDiscoveryAsync(discoveryCommunity, discoveryTimeout, stoppingToken);

        // This is set even when discovery is disabled. It is harmless then, because every later
        // check also tests discoveryEnabled.
        var lastDiscovery = DateTime.UtcNow;

        while (!stoppingToken.IsCancellationRequested)
        {
            // When the service stops, the delay throws OperationCanceledException and the loop
            // ends that way, not through the while condition.
            await Task.Delay(pollInterval, stoppingToken);
            await PollAllAsync(pollTimeoutMs, stoppingToken);

            // Discovery is only checked after a poll, so its real period rounds up to a whole
            // number of poll intervals. For example, 30 minutes with a 5-minute poll runs on every
            // 6th poll, but with a 7-minute poll it runs every 35 minutes.
            if (discoveryEnabled && DateTime.UtcNow - lastDiscovery >= discoveryInterval)
            {
                await RunDiscoveryAsync(discoveryCommunity, discoveryTimeout, stoppingToken);
                lastDiscovery = DateTime.UtcNow;
            }
        }
    }

    private async Task PollAllAsync(int timeoutMs, CancellationToken ct)
    {
        // Printers without an IP address are skipped because there is nothing to query.
        var printers = (await _store.GetConfiguredPrintersAsync())
            .Where(p => !string.IsNullOrEmpty(p.IpAddress))
            .ToList();

        if (printers.Count == 0) return;

        foreach (var p in printers)
        {
            // Cancellation is checked per printer, so printers after the break are not polled in
            // this round.
            if (ct.IsCancellationRequested) break;
            try
            {
                var status = await SnmpPoller.PollAsync(p.Name, p.IpAddress, p.SnmpCommunity, timeoutMs, ct);

                // A null status means nothing is stored, but the printer is still logged with
                // status "null".
                if (status != null)
                {
                    // Run full identity sweep — manufacturer, model, serial, capabilities JSON.
                    var ident = new PrinterIdentityTarget();
                    await SnmpIdentity.ApplyAsync(ident, p.IpAddress, p.SnmpCommunity, timeoutMs, ct);

                    // Identity fields overwrite the status only when a vendor was found. Otherwise
                    // the status keeps whatever SnmpPoller filled in.
                    if (!string.IsNullOrEmpty(ident.Vendor))
                    {
                        status.Vendor            = ident.Vendor;
                        status.Manufacturer      = ident.Manufacturer;
                        status.Model             = ident.Model;
                        status.SerialNumber      = ident.SerialNumber;
                        status.SysObjectId       = ident.SysObjectId;
                        status.CapabilitiesJson  = ident.CapabilitiesJson;
                    }

                    await _store.UpsertPrinterStatusAsync(status);
                }

                _logger.LogInformation(
                    "SnmpWorker: {Printer} → {Status}, pages={Pages}",
                    p.Name, status?.Status ?? "null", status?.TotalPageCount ?? 0);
            }
            catch (Exception ex)
            {
                // A failing printer is logged and skipped, so one bad device does not stop the
                // rest of the round.
                _logger.LogWarning(ex, "SnmpWorker: failed to poll {Printer}", p.Name);
            }
        }
    }

    private async Task RunDiscoveryAsync(string community, int timeoutMs, CancellationToken ct)
    {
        // Configured subnets take priority over auto-detection. Entries are three-octet prefixes
        // such as "192.168.1", since hosts .1 to .254 are appended to them.
        var configuredSubnets = _config.GetSection("Discovery:Subnets").Get<List<string>>() ?? [];
        var subnets = configuredSubnets.Count > 0
            ? configuredSubnets
            : DetectLocalSubnets();

        if (subnets.Count == 0)
        {
            _logger.LogWarning("SnmpWorker: no subnets to scan.");
            return;
        }

        _logger.LogInformation("SnmpWorker: scanning {Count} subnet(s) for printers: {Subnets}",
            subnets.Count, string.Join(", ", subnets.Select(s => s + ".x")));

        var found = new List<DiscoveredPrinterInfo>();
        foreach (var subnet in subnets)
        {
            if (ct.IsCancellationRequested) break;
            found.AddRange(await ScanSubnetAsync(subnet, community, timeoutMs, ct));
        }

        // Expose only printers that are not configured yet.
        var configured = await _store.GetConfiguredPrintersAsync();
        // IPs are compared case-insensitively as strings, so an address written differently, for
        // example with leading zeros, would not match.
        var configuredIps = configured.Select(p => p.IpAddress).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // The whole list is replaced in one assignment, so readers see either the old result or
        // the new one. If cancellation cut the subnet loop short, it holds only the subnets that
        // were scanned. DistinctBy keeps the first entry for each IP.
        LastDiscovered = found
            .Where(p => !configuredIps.Contains(p.IpAddress)) // only new ones — no duplicate entry
            .DistinctBy(p => p.IpAddress)
            .ToList()
            .AsReadOnly();

        _logger.LogInformation(
            "SnmpWorker: discovery found {Total} printer(s), {New} not yet configured.",
            found.Count, LastDiscovered.Count);
    }

    private static async Task<List<DiscoveredPrinterInfo>> ScanSubnetAsync(
        string subnet, string community, int timeoutMs, CancellationToken ct)
    {
        // Probes are limited to 40 at a time across the 254 host addresses of the subnet.
        var semaphore = new SemaphoreSlim(40);
        var tasks = Enumerable.Range(1, 254).Select(async i =>
        {
            var ip = $"{subnet}.{i}";
            // The wait comes before the try, so a cancelled wait never releases a slot it did not
            // take. That cancellation makes Task.WhenAll throw.
            await semaphore.WaitAsync(ct);
            try
            {
                var endpoint = new IPEndPoint(IPAddress.Parse(ip), 161);
                var vars = new List<Variable>
                {
                    new(new ObjectIdentifier(SnmpIdentity.OidSysName)),
                    new(new ObjectIdentifier("1.3.6.1.2.1.25.3.2.1.5.1")), // hrDeviceStatus
                    new(new ObjectIdentifier(SnmpIdentity.OidSysObjectId)),
                    new(new ObjectIdentifier(SnmpIdentity.OidSysDescr)),
                };

                // Messenger.Get is synchronous, so it runs on the thread pool. The token only
                // stops a call that has not started yet; timeoutMs limits one that is already
                // running.
                var result = await Task.Run(() =>
                    Messenger.Get(VersionCode.V1, endpoint, new OctetString(community), vars, timeoutMs), ct);

                // A host counts as a printer only if it answers and hrDeviceStatus (index 1) is
                // numeric. Timeouts and other errors go to the catch and also return null.
                if (result is null || result.Count < 2) return null;
                if (result[1].Data is not (Integer32 or Gauge32 or Counter32)) return null;

                // A missing or blank sysName falls back to the IP address, so every entry has a
                // name.
                var name   = result[0].Data is OctetString n ? n.ToString().Trim() : "";
                if (string.IsNullOrEmpty(name)) name = ip;

                // The sysObjectID is accepted as either an OID or an octet string, and anything
                // else becomes empty.
                var sysObjectId = result.Count > 2
                    ? result[2].Data is ObjectIdentifier oid ? oid.ToString() : result[2].Data is OctetString so ? so.ToString() : ""
                    : "";
                var sysDescr = result.Count > 3
                    ? result[3].Data is OctetString sd ? sd.ToString() : ""
                    : "";

                var profile = PrintControlService.Vendors.VendorCatalog.Identify(sysObjectId, sysDescr);
                var model   = SnmpIdentity.GuessModel(sysDescr);

                return new DiscoveredPrinterInfo
                {
                    Name         = name,
                    IpAddress    = ip,
                    Community    = community,
                    Vendor       = profile.Id,
                    Manufacturer = profile.Manufacturer,
                    Model        = model,
                };
            }
            catch { return null; }
            finally { semaphore.Release(); }
        });

        var results = await Task.WhenAll(tasks);
        return results.OfType<DiscoveredPrinterInfo>().OrderBy(p => p.IpAddress).ToList();
    }


    private static List<string> DetectLocalSubnets()
    {
        var subnets = new List<string>();
        foreach (var iface in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (iface.OperationalStatus != OperationalStatus.Up) continue;
            if (iface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            if (iface.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
            foreach (var addr in iface.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                var ip = addr.Address.ToString();
                // Loopback and link-local (169.254.x.x) addresses are excluded because printers
                // are not reached through them.
                if (ip.StartsWith("127.") || ip.StartsWith("169.254.")) continue;
                var parts = ip.Split('.');
                if (parts.Length == 4) subnets.Add($"{parts[0]}.{parts[1]}.{parts[2]}");
            }
        }
        // Distinct removes repeats when several interfaces or addresses share the same prefix.
        return subnets.Distinct().ToList();
    }
}

/// <summary>Printer found on the network by the discovery scan.</summary>
public sealed class DiscoveredPrinterInfo
{
    public string Name         { get; set; } = "";
    public string IpAddress    { get; set; } = "";
    /// <summary>
    /// ScanSubnetAsync always sets this to the community that answered, so the default applies only
    /// to instances built elsewhere.
    /// </summary>
    public string Community    { get; set; } = "public";
    public string Vendor       { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model        { get; set; } = "";
}
