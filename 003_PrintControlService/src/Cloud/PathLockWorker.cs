/*
 * Checks each active printer that has an IP address for an open TCP port 9100 or 631, posts the
 * results to the cloud sync endpoint, and, when the license mode is enforce, queues reject
 * decisions for held jobs on printers that answer. ExecuteAsync runs CycleAsync on a timer.
 * CycleAsync reads the license and printers from one short-lived context and calls ProbePortAsync
 * twice per printer. For open printers in enforce mode it also calls EnqueueRejectHeldAsync. The
 * decision rows that method adds stay unsaved in the shared context until CycleAsync saves them
 * once, after the loop and before posting.
 */
using System.Net.Sockets;
using PrintControl.Security;
using PrintControlService.Core.Models;
using PrintControlService.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrintControlService.Cloud;

/// <summary>
/// Agent-side PathLock, always server-owned mode.
///
/// Every 15 minutes: report each configured printer's raw-port reachability
/// to /api/sync/path-lock, with local hold-enforcement armed only while the
/// license's pathlock_mode is "enforce". The agent never decides the mode.
///
/// Hold-enforcement (enforce only): when a printer answers on raw 9100/IPP,
/// queue LocalJobDecisions(Reject) for HELD jobs on the agent queue.
/// </summary>
public sealed class PathLockWorker : BackgroundService
{
    private readonly Microsoft.Extensions.Logging.ILogger<PathLockWorker> _logger;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Waited after each cycle ends, so cycles start 15 minutes plus the cycle's own running time
    /// apart.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Static so one options instance is reused for every POST body.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
        { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    public PathLockWorker(Microsoft.Extensions.Logging.ILogger<PathLockWorker> logger,
        IDbContextFactory<AppDbContext> dbFactory, IHttpClientFactory httpFactory)
    {
        _logger = logger;
        _dbFactory = dbFactory;
        _httpFactory = httpFactory;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Puts the first cycle 45 seconds after start; shutdown during this wait ends the method
        // by throwing.
        await Task.Delay(TimeSpan.FromSeconds(45), stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            // Only cancellation caused by shutdown ends the loop; any other failure, such as a
            // database or HTTP error, is logged at debug level and retried after the interval.
            try { await CycleAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogDebug(ex, "PathLockWorker cycle"); }
            await Task.Delay(_interval, stoppingToken);
        }
    }

    private async Task CycleAsync(CancellationToken ct)
    {
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var license = await db.Licenses.FirstOrDefaultAsync(ct);
        // Without a license row or a key, nothing is probed, saved or posted.
        if (license is null || string.IsNullOrEmpty(license.LicenseKey)) return;

        // Missing/unknown mode normalizes to observe (report-only).
        var mode = (license.PathLockMode ?? "observe").Trim().ToLowerInvariant();
        // For example, " Enforce " becomes "enforce", while an unknown value such as "block" falls
        // back to "observe".
        if (mode is not ("enforce" or "recommend" or "observe")) mode = "observe";

        // In observe mode, stay idle until the license has synced at least once.
        if (mode == "observe" && license.LastSyncedAt is null) return;

        // Inactive printers and those with a null or empty IP are never probed or reported.
        var printers = await db.ConfiguredPrinters
            .Where(p => p.IsActive && p.IpAddress != null && p.IpAddress != "")
            .ToListAsync(ct);
        if (printers.Count == 0)
        {
            // With no printers the state is cleared and nothing is posted to the cloud.
            PathLockState.ReplaceAll(Array.Empty<(string, bool)>());
            return;
        }

        var enforce = mode == "enforce";
        var reports = new List<object>();
        var openRows = new List<(string name, bool open)>();
        foreach (var p in printers)
        {
            // The two probes run one after another, each capped at 800 ms, so a printer with both
            // ports filtered costs about 1.6 s and the cycle grows with the printer count.
            var open9100 = await ProbePortAsync(p.IpAddress!, 9100, ct);
            var open631 = await ProbePortAsync(p.IpAddress!, 631, ct);
            var open = open9100 || open631;
            openRows.Add((p.Name, open));
            // A closed printer gets the same note in every mode; an open one gets a note for its
            // mode, e.g. recommend plus open gives "recommend_open_bypass_risk_9100_or_ipp".
            var notes = open
                ? (enforce ? "enforce_open_bypass_risk_9100_or_ipp" :
                   (mode == "recommend" ? "recommend_open_bypass_risk_9100_or_ipp" :
                                          "agent_can_reach_print_ports"))
                : "print_ports_closed_or_filtered";
            if (enforce && open)
            {
                _logger.LogWarning("PathLock enforce: '{Printer}' ({Ip}) answers on raw 9100/IPP — jobs may bypass the agent queue. Blocking new jobs and rejecting held ones.", p.Name, p.IpAddress);
                // Adds rows to db without saving; they are persisted by the SaveChangesAsync after
                // the loop.
                await EnqueueRejectHeldAsync(db, p.Name, ct);
            }
            else if (mode == "recommend" && open)
            {
                _logger.LogInformation("PathLock recommend: '{Printer}' ({Ip}) answers on raw 9100/IPP — report only.", p.Name, p.IpAddress);
            }
            reports.Add(new { printerName = p.Name, assetIp = p.IpAddress, reachable = open, usedByAgent = true, notes });
        }
        // Arm hold-enforcement only in enforce; recommend/observe clear it.
        PathLockState.ReplaceAll(enforce ? openRows : Array.Empty<(string, bool)>());
        // Only enforce adds rows, so only enforce saves; if saving throws, the report is not
        // posted and the cycle is retried after the interval.
        if (enforce) await db.SaveChangesAsync(ct);

        using var http = CloudHttp.Create(_httpFactory, license);
        var endpoint = CloudHttp.NormalizeEndpoint(license.CloudEndpoint);
        await CloudHttp.PostJsonAsync(http, license, endpoint + "/api/sync/path-lock",
            new { reports }, Json, ct);
        _logger.LogInformation("PathLock reported {Count} printer(s) mode={Mode} open={Open}",
            reports.Count, mode, openRows.Count(r => r.open));
    }

    /// <summary>
    /// Loads up to 50 of the newest Hold jobs for the printer and skips any job that already has an
    /// unapplied decision. It adds a reject row for each remaining job and leaves saving to the
    /// caller. Example: held jobs 10, 11 and 12, with a pending decision for 11, queue 10 and 12
    /// and log a count of 2.
    /// </summary>
    private async Task EnqueueRejectHeldAsync(AppDbContext db, string printerName, CancellationToken ct)
    {
        List<PrintJob> held;
        try
        {
            held = await db.PrintJobs
                .Where(j => j.PrinterName == printerName && j.Decision == Core.Models.PrintDecision.Hold)
                .OrderByDescending(j => j.ReceivedAt)
                .Take(50)
                .ToListAsync(ct);
        }
        catch { return; /* exclusive-hold columns/table may be absent on older schemas */ }
        if (held.Count == 0) return;

        HashSet<(string, int)> existing;
        try
        {
            // Only unapplied decisions count as duplicates, so a job still recorded as Hold whose
            // earlier decision was applied gets a new reject row.
            existing = (await db.LocalJobDecisions
                .Where(d => !d.Applied && d.PrinterName == printerName)
                .Select(d => new { d.PrinterName, d.SpoolerJobId })
                .ToListAsync(ct)).Select(d => (d.PrinterName, d.SpoolerJobId)).ToHashSet();
        }
        catch
        {
            // If this lookup fails, every loaded held job is queued without deduplication.
            existing = new HashSet<(string, int)>();
        }

        var queued = 0;
        foreach (var j in held)
        {
            if (existing.Contains((j.PrinterName, j.SpoolerJobId))) continue;
            db.LocalJobDecisions.Add(new LocalJobDecision
            {
                PrinterName = j.PrinterName,
                SpoolerJobId = j.SpoolerJobId,
                Action = "reject",
                TargetPrinter = null,
                CreatedAt = DateTime.UtcNow,
                Applied = false
            });
            queued++;
        }
        if (queued > 0)
            _logger.LogWarning("PathLock enforce: queued {Count} LocalJobDecision reject(s) for held jobs on '{Printer}'.", queued, printerName);
    }

    private static async Task<bool> ProbePortAsync(string host, int port, CancellationToken ct)
    {
        try
        {
            using var client = new TcpClient();
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source ends the connect at 800 ms or at shutdown, whichever comes first.
            linked.CancelAfter(TimeSpan.FromMilliseconds(800));
            await client.ConnectAsync(host, port, linked.Token);
            return client.Connected;
        }
        catch
        {
            // Timeout, refusal, name-resolution failure and shutdown cancellation all read as
            // closed.
            return false;
        }
    }
}
