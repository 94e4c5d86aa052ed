/*
 * Runs as a hosted background loop that keeps one spooler monitor per print queue and decides what
 * happens to each job those monitors report. At start it prepares the local database and starts
 * monitors for the configured printers. After that, once a minute, it reconciles the monitors
 * against the database list and the physical Windows queues, then writes a heartbeat with the
 * active count, collected start errors and the time of the last job. Each monitor raises
 * PrintJobDetected, whose handler runs the quota decision and may mint a SPAT ticket. It then
 * tries to deliver the captured spool file through a gateway, or else applies allow, hold or block
 * to the spooler job. _lastJobAt is written by that handler and read by the heartbeat.
 */
using System.Runtime.Versioning;
using System.Diagnostics;
using System.Collections.Generic;
using System.Linq;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;
using PrintControlService.Offline;
using PrintControlService.Printing;
using PrintControlService.Quota;
using PrintControlService.Spooler;

namespace PrintControlService;

public class Worker : BackgroundService
{
    private readonly ILogger<Worker> _logger;
    private readonly QuotaEngine _quotaEngine;
    private readonly ILocalStore _localStore;
    private readonly PrinterMonitorRegistry _registry;
    private readonly SpatAuthority _spat;
    private readonly Microsoft.Extensions.Configuration.IConfiguration _config;
    /// <summary>
    /// Stays null until the first job is saved, and is sent with every heartbeat after that.
    /// </summary>
    private DateTime? _lastJobAt;
    /// <summary>
    /// Keyed by the resolved queue name, case-insensitively. Each entry pairs a monitor with its
    /// own token source, which is linked to the service's stopping token.
    /// </summary>
    private readonly Dictionary<string, (SpoolerMonitor monitor, CancellationTokenSource cts)> _active
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Entries have the form "name: message". Start failures add them, while a successful start or
    /// a stop removes those with a matching prefix; the heartbeat joins them with "; ".
    /// </summary>
    private readonly List<string> _monitorErrors = new();

    public Worker(
        ILogger<Worker> logger,
        QuotaEngine quotaEngine,
        ILocalStore localStore,
        PrinterMonitorRegistry registry,
        SpatAuthority spat,
        Microsoft.Extensions.Configuration.IConfiguration config)
    {
        _logger = logger;
        _quotaEngine = quotaEngine;
        _localStore = localStore;
        _registry = registry;
        _spat = spat;
        _config = config;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Casts to the concrete LocalStore, so an ILocalStore of any other type throws here before
        // any monitor starts.
        await ((Storage.LocalStore)_localStore).EnsureDatabaseCreatedAsync();
        _logger.LogInformation("Local database ready.");

        var printers = await _localStore.GetConfiguredPrintersAsync();
        if (printers.Count == 0)
            _logger.LogWarning("No printers configured in the database. Add printers via the PrintControlWeb panel at http://localhost:5066/Printers.");

        // Printers whose queue cannot be resolved are skipped here; the sync inside the loop
        // retries them every minute.
        foreach (var ep in printers)
            TryStartMonitor(ep.Name, stoppingToken, ep.IpAddress);

        _logger.LogInformation("Print Control Agent running. Monitoring {Count} printer(s).", _active.Count);

        while (!stoppingToken.IsCancellationRequested)
        {
            await SyncMonitorsAsync(stoppingToken);

            _logger.LogInformation("Agent heartbeat — monitoring {Count} printer(s).", _active.Count);

            try
            {
                // Sends null rather than an empty string when there are no errors.
                var errorText = _monitorErrors.Count > 0 ? string.Join("; ", _monitorErrors) : null;
                await _localStore.UpdateHeartbeatAsync(_active.Count, errorText, _lastJobAt);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to write heartbeat to DB.");
            }

            // Cancellation makes this delay throw, which ends ExecuteAsync instead of finishing
            // another pass.
            await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
        }
    }

    /// <summary>
    /// Reconciles _active in three passes: start monitors for database printers, start monitors for
    /// any physical Windows queue, then stop orphans. Any exception is logged and swallowed so the
    /// heartbeat loop keeps running.
    /// </summary>
    private async Task SyncMonitorsAsync(CancellationToken stoppingToken)
    {
        try
        {
            var dbPrinters = await _localStore.GetConfiguredPrintersAsync();
            var dbNames = dbPrinters.Select(p => p.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var winNames = WindowsQueueEnumerator.ListPhysicalQueues().ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Start monitors for DB-listed printers not yet monitored.
            foreach (var ep in dbPrinters.Where(p =>
                         !_active.ContainsKey(p.Name) &&
                         !_active.Keys.Any(k => string.Equals(k, p.Name, StringComparison.OrdinalIgnoreCase))))
            {
                _logger.LogInformation(
                    "New printer detected in DB: '{Printer}' — starting monitor.", ep.Name);
                // The filter compares the configured name, but keys hold resolved names. A printer
                // that resolves to a differently named queue therefore passes the filter every
                // minute, and TryStartMonitor returns early on its resolved key.
                TryStartMonitor(ep.Name, stoppingToken, ep.IpAddress);
            }

            // Every physical Windows queue gets a monitor, even one that is absent from the
            // database.
            foreach (var winName in winNames)
            {
                if (_active.ContainsKey(winName)) continue;
                _logger.LogInformation(
                    "Windows queue '{Printer}' — starting spooler monitor.", winName);
                TryStartMonitor(winName, stoppingToken);
            }

            // Stop monitors for printers no longer in DB nor among Windows queues
            foreach (var name in _active.Keys.Where(k => !dbNames.Contains(k) && !winNames.Contains(k)).ToList())
            {
                var stillPresent = dbPrinters.Any(p =>
                {
                    var r = WindowsQueueResolver.Resolve(p.Name, p.IpAddress);
                    return r != null && string.Equals(r, name, StringComparison.OrdinalIgnoreCase);
                });
                if (!stillPresent)
                {
                    _logger.LogInformation("Printer removed from DB: '{Printer}' — stopping monitor.", name);
                    StopMonitor(name);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to sync printer monitors with DB.");
        }
    }

    [SupportedOSPlatform("windows")]
    private void TryStartMonitor(string printerName, CancellationToken stoppingToken, string? ipAddress = null)
    {
        // Resolve can return null, which is handled just below.
        string resolved = WindowsQueueResolver.Resolve(printerName, ipAddress);
        if (resolved == null)
        {
            // ConfiguredPrinter.Name was saved as an IP; Resolve handles that.
            // If Windows has no queue, skip — holding silently misleads admins.
            if (System.Net.IPAddress.TryParse((printerName ?? "").Trim(), out _) ||
                System.Net.IPAddress.TryParse((ipAddress ?? "").Trim(), out _))
            {
                _logger.LogWarning(
                    "No Windows queue matches printer '{Name}' / IP {Ip}. Install the printer in Windows or set the queue name in cloud.",
                    printerName, ipAddress ?? printerName);
                return;
            }
            resolved = printerName;
        }

        // A queue that is already monitored is left alone without logging.
        if (_active.ContainsKey(resolved) ||
            _active.Keys.Any(k => string.Equals(k, resolved, StringComparison.OrdinalIgnoreCase)))
            return;
        CancellationTokenSource? cts = null;
        SpoolerMonitor? monitor = null;
        try
        {
            // The linked source lets StopMonitor cancel just this monitor, while service shutdown
            // still cancels all of them.
            cts = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
            monitor = new SpoolerMonitor(resolved, _logger);
            // Subscribing before Start means jobs raised once monitoring begins reach the handler.
            monitor.PrintJobDetected += OnPrintJobDetected;
            monitor.Start(cts.Token);
            // The entry is stored and registered only after Start returns. If Start throws, the
            // catch disposes the half-built monitor and token source, and nothing is recorded.
            _active[resolved] = (monitor, cts);
            _registry.Register(resolved, monitor);
            if (!string.Equals(resolved, printerName, StringComparison.OrdinalIgnoreCase))
                _logger.LogInformation(
                    "Monitoring printer: {Printer} (resolved from '{Configured}' / {Ip})",
                    resolved, printerName, ipAddress ?? "—");
            else
                _logger.LogInformation("Monitoring printer: {Printer}", resolved);
            // Clears stale errors under either the configured or the resolved name, since failures
            // are recorded under the configured name.
            _monitorErrors.RemoveAll(e => e.StartsWith(printerName + ":", StringComparison.OrdinalIgnoreCase)
                || e.StartsWith(resolved + ":", StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to start monitor for printer: {Printer}", printerName);
            monitor?.Dispose();
            cts?.Dispose();
            var msg = printerName + ": " + ex.Message;
            // Keeps one error per configured name; a later failure with a different message does
            // not replace the first one.
            if (!_monitorErrors.Any(e => e.StartsWith(printerName + ":", StringComparison.OrdinalIgnoreCase)))
                _monitorErrors.Add(msg);
        }
    }

    /// <summary>
    /// Ignores unknown names. The finally block removes the entry and its errors even if Cancel or
    /// Dispose throws.
    /// </summary>
    private void StopMonitor(string printerName)
    {
        if (!_active.TryGetValue(printerName, out var entry)) return;
        try { entry.cts.Cancel(); entry.monitor.Dispose(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Error stopping monitor for '{Printer}'.", printerName); }
        finally
        {
            entry.cts.Dispose();
            _active.Remove(printerName);
            _monitorErrors.RemoveAll(e => e.StartsWith(printerName + ":", StringComparison.OrdinalIgnoreCase));
        }
    }

    [SupportedOSPlatform("windows")]
    private async void OnPrintJobDetected(object? sender, PrintJobDetectedEventArgs e)
    {
        var job = e.Job;
        var monitor = e.Monitor;

        try
        {
            var decision = await _quotaEngine.EvaluateAsync(job);

            string spatTicket = null;
            // SPAT is only consulted for jobs the quota engine allows; Hold and Block pass
            // straight through.
            if (decision == PrintDecision.Allow)
            {
                var license = await _localStore.GetLicenseAsync();
                // The license flag refreshes the enabled state for each job. With no license, the
                // previous state stays as it was.
                if (license != null) _spat.SetEnabled(license.SpatEnabled);
                if (_spat.Enabled)
                {
                    // SPAT enabled without a license downgrades the job to Hold.
                    if (license == null)
                    {
                        _logger.LogWarning(
                            "SPAT enabled but no license — holding {User} on {Printer}",
                            job.UserName, job.PrinterName);
                        decision = PrintDecision.Hold;
                        job.Decision = PrintDecision.Hold;
                    }
                    else
                    {
                        var spatMint = await _spat.TryMintAsync(license, job);
                        // An empty mint means denial and Hold. The "spat-disabled" result allows
                        // the job but leaves spatTicket null, so the gateway path below is
                        // skipped.
                        if (string.IsNullOrEmpty(spatMint))
                        {
                            _logger.LogWarning(
                                "SPAT denied Allow for {User} on {Printer} — holding",
                                job.UserName, job.PrinterName);
                            decision = PrintDecision.Hold;
                            job.Decision = PrintDecision.Hold;
                        }
                        else if (spatMint != "spat-disabled")
                        {
                            spatTicket = spatMint;
                            job.SpatToken = spatMint;
                            _logger.LogInformation(
                                "SPAT ok jti-prefix={Prefix} for {User} on {Printer}",
                                spatMint.Length > 12 ? spatMint[..12] : spatMint,
                                job.UserName, job.PrinterName);
                        }
                    }
                }
            }

            // SPAT Allow at the gateway port. Never let the job reach the USB
            // queue on the admin's tap if the gateway cannot deliver (fail-closed).
            var needGateway = decision == PrintDecision.Allow
                && !string.IsNullOrWhiteSpace(spatTicket);
            // Gateway delivery is tried only when a ticket exists. On success the job is saved and
            // the handler returns early, because TryGatewayDeliverAsync has already blocked the
            // local spooler copy.
            if (needGateway && await TryGatewayDeliverAsync(job, spatTicket!, monitor))
            {
                await _localStore.SavePrintJobAsync(job);
                _lastJobAt = DateTime.UtcNow;
                return;
            }
            // If delivery failed and a gateway target exists, the job is held. With no target
            // configured, the Allow proceeds to the local queue.
            if (decision == PrintDecision.Allow
                && !string.IsNullOrWhiteSpace(spatTicket)
                && _spat.Enabled
                && await HasGatewayTargetAsync(job.PrinterName))
            {
                _logger.LogWarning(
                    "Gateway SPAT delivery failed for {User} on {Printer} — holding (fail-closed).",
                    job.UserName, job.PrinterName);
                decision = PrintDecision.Hold;
                job.Decision = PrintDecision.Hold;
            }

            monitor.ApplyDecision(job.SpoolerJobId, decision);

            // Held jobs are remembered by HoldStore; any other outcome drops a previous entry for
            // this printer and job id.
            if (decision == PrintDecision.Hold)
                HoldStore.Remember(job);
            else
                HoldStore.Forget(job.PrinterName, job.SpoolerJobId);

            await _localStore.SavePrintJobAsync(job);
            _lastJobAt = DateTime.UtcNow;

            // Only Block and Hold reach the Windows Event Log, with ids 1001 and 1002; allowed
            // jobs are not logged there.
            if (decision == PrintDecision.Block)
                WriteEventLog($"Print job BLOCKED — user: {job.UserName}, doc: {job.DocumentName}, pages: {job.PageCount}",
                    EventLogEntryType.Warning, 1001);
            else if (decision == PrintDecision.Hold)
                WriteEventLog($"Print job HELD for review — user: {job.UserName}, doc: {job.DocumentName}, pages: {job.PageCount}",
                    EventLogEntryType.Information, 1002);
        }
        catch (Exception ex)
        {
            // The job is not saved on this path, only held in the spooler.
            _logger.LogError(ex, "Error processing job {JobId} from {User}.", job.SpoolerJobId, job.UserName);
            monitor.ApplyDecision(job.SpoolerJobId, PrintDecision.Hold);
        }
    }

    /// <summary>
    /// Re-reads the printer list and matches by name case-insensitively. When no printer matches,
    /// ep is null and is passed to TryResolveOrRemap as is.
    /// </summary>
    private async Task<bool> HasGatewayTargetAsync(string printerName)
    {
        var printers = await _localStore.GetConfiguredPrintersAsync();
        var ep = printers.FirstOrDefault(p => string.Equals(p.Name, printerName, StringComparison.OrdinalIgnoreCase));
        return GatewayTarget.TryResolveOrRemap(_config, ep, out _, out _);
    }

    [SupportedOSPlatform("windows")]
    private async Task<bool> TryGatewayDeliverAsync(PrintJob job, string spatTicket, SpoolerMonitor monitor)
    {
        var printers = await _localStore.GetConfiguredPrintersAsync();
        var ep = printers.FirstOrDefault(p =>
            string.Equals(p.Name, job.PrinterName, StringComparison.OrdinalIgnoreCase));
        if (!GatewayTarget.TryResolveOrRemap(_config, ep, out var host, out var port))
            return false;

        // The spool file is copied before the local job is blocked, since the gateway needs the
        // job's bytes.
        var spl = CaptureSpool(job.SpoolerJobId);
        if (spl == null)
        {
            _logger.LogWarning(
                "SPAT gateway: cannot capture SPL for job {Job} on '{Printer}'.",
                job.SpoolerJobId, job.PrinterName);
            return false;
        }
        try
        {
            var bytes = await File.ReadAllBytesAsync(spl);
            var sent = await RawSpatClient.SendAsync(host, port, spatTicket, bytes, _logger);
            if (!sent)
                sent = FindMeReprinter.TryReprint(job.PrinterName, spl, job.DocumentName, _logger, spatTicket);
            if (!sent)
                return false;

            // The record shows Allow while the local copy is blocked, because the gateway carried
            // the print.
            job.Decision = PrintDecision.Allow;
            monitor.ApplyDecision(job.SpoolerJobId, PrintDecision.Block);
            HoldStore.Forget(job.PrinterName, job.SpoolerJobId);
            _logger.LogInformation(
                "SPAT gateway delivered job {Job} for {User} → {Host}:{Port}.",
                job.SpoolerJobId, job.UserName, host, port);
            return true;
        }
        finally
        {
            // The temporary copy is deleted on every path after capture, and delete errors are
            // ignored.
            try { File.Delete(spl); } catch { }
        }
    }

    /// <summary>
    /// Looks for the zero-padded name first, then the plain one; job 42 tries 00042.SPL, then
    /// 42.SPL. The copy goes to the temp folder with a fresh GUID so repeated captures of the same
    /// job do not collide. Any exception returns null.
    /// </summary>
    private static string? CaptureSpool(int jobId)
    {
        try
        {
            var sys = Environment.SystemDirectory;
            var src = Path.Combine(sys, "spool", "PRINTERS", $"{jobId:D5}.SPL");
            if (!File.Exists(src))
                src = Path.Combine(sys, "spool", "PRINTERS", $"{jobId}.SPL");
            if (!File.Exists(src)) return null;

            var dst = Path.Combine(Path.GetTempPath(), $"pc-spat-{jobId}-{Guid.NewGuid():N}.spl");
            File.Copy(src, dst, true);
            return dst;
        }
        catch { return null; }
    }

    [SupportedOSPlatform("windows")]
    private void WriteEventLog(string message, EventLogEntryType type, int eventId)
    {
        try
        {
            // Registers the event source under the Application log on first use. Any failure here,
            // including lacking rights to create the source, is only logged.
            if (!EventLog.SourceExists("PrintControlService"))
                EventLog.CreateEventSource("PrintControlService", "Application");
            EventLog.WriteEntry("PrintControlService", message, type, eventId);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to write Windows Event Log entry.");
        }
    }

    public override void Dispose()
    {
        // ToList copies the keys because StopMonitor removes each entry from _active.
        foreach (var name in _active.Keys.ToList())
            StopMonitor(name);
        base.Dispose();
    }
}
