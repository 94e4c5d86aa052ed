using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using PrintControlService.Core.Models;
using PrintControlService.Snmp;

namespace PrintControlService.Tests;

/// <summary>The printer stand-ins (stubs/printer-snmpd.sh, needs root) on 127.0.0.1 (page counter 4321) and 127.0.0.2.</summary>
public sealed class PrinterStandIns : IDisposable
{
    /// <summary>
    /// Agent 1 is given the page counter 4321 that the tests expect; agent 2 gets no counter
    /// argument.
    /// </summary>
    public PrinterStandIns() { Run("start", "1", "4321"); Run("start", "2"); }

    public void Dispose() { Run("stop", "1"); Run("stop", "2"); }

    private static void Run(params string[] args)
    {
        // Walks up from the test output folder to the first folder containing
        // stubs/printer-snmpd.sh; if none exists, Parent ends as null and the loop throws.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "printer-snmpd.sh"))) dir = dir.Parent!;
        using var p = Process.Start("sh", [Path.Combine(dir.FullName, "stubs", "printer-snmpd.sh"), .. args])!;
        p.WaitForExit();
        // A non-zero exit fails the fixture, so no test runs against an agent that did not start.
        if (p.ExitCode != 0) throw new InvalidOperationException($"printer-snmpd.sh {string.Join(' ', args)}: exit {p.ExitCode}");
    }
}

public class SnmpTests : IClassFixture<PrinterStandIns>
{
    [Fact]
    public async Task PollerAndIdentity_ReadStatusCounterTonersAndIdentity_OfflineWhenNothingAnswers()
    {
        // Reads status, page counter and toner list as JSON from agent 1 with community public.
        var status = await SnmpPoller.PollAsync("Office", "127.0.0.1", "public", 2000, default);
        Assert.Equal(("Idle", 4321), (status.Status, status.TotalPageCount));
        var toners = JsonSerializer.Deserialize<List<TonerInfo>>(status.TonersJson)!;
        Assert.Equal(["Black 75", "Cyan 75", "Magenta 50", "Yellow 10"], toners.Select(t => $"{t.Description} {t.Percentage}"));

        // Identity is applied onto a target object rather than returned, and includes a
        // capabilities JSON that names jobAccounting.
        var ident = new PrinterIdentityTarget();
        await SnmpIdentity.ApplyAsync(ident, "127.0.0.1", "public", 2000, default);
        Assert.Equal(("kyocera", "ECOSYS M5526cdw", "VCF1234567", "KYOCERA-TEST-1"),
            (ident.Vendor, ident.Model, ident.SerialNumber, ident.DisplayName));
        Assert.Contains("\"jobAccounting\"", ident.CapabilitiesJson);

        var offline = await SnmpPoller.PollAsync("Gone", "127.0.0.3", "public", 300, default);
        Assert.Equal(("Offline", 0, "[]"), (offline.Status, offline.TotalPageCount, offline.TonersJson));
        var none = new PrinterIdentityTarget();
        await SnmpIdentity.ApplyAsync(none, "127.0.0.3", "public", 300, default);
        Assert.Equal("", none.Vendor);
    }

    [Fact]
    public async Task Worker_StoresPolledStatus_AndDiscoveryOn127_0_0_ListsOnlyPrintersNotConfigured()
    {
        var db = new TestDb();
        await db.Store.UpsertConfiguredPrinterAsync(new ConfiguredPrinter { Name = "Office", IpAddress = "127.0.0.1" });
        // Discovery scans 127.0.0.x with a 200 ms timeout.
        var config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Discovery:Subnets:0"] = "127.0.0", ["Discovery:TimeoutMs"] = "200" }).Build();
        var worker = new SnmpWorker(NullLogger<SnmpWorker>.Instance, config, db.Store);
        ThreadPool.SetMinThreads(48, 48); // the scan blocks 40 pool threads at a time
        await worker.StartAsync(default);
        try
        {
            // Waits up to 30 seconds for a discovery result; StopAsync runs in finally even if the
            // wait runs out, and the assertions below then fail on an empty list.
            var wait = Stopwatch.StartNew();
            while (worker.LastDiscovered.Count == 0 && wait.Elapsed < TimeSpan.FromSeconds(30)) await Task.Delay(100);
        }
        finally { await worker.StopAsync(default); }

        var found = Assert.Single(worker.LastDiscovered);
        Assert.Equal(("127.0.0.2", "KYOCERA-TEST-2", "kyocera"), (found.IpAddress, found.Name, found.Vendor));
        var row = Assert.Single(await db.Store.GetPrinterStatusesAsync());
        Assert.Equal(("Office", "Idle", 4321, "VCF1234567"), (row.PrinterName, row.Status, row.TotalPageCount, row.SerialNumber));
    }
}
