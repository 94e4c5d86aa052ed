/*
 * Routes decisions and releases to the SpoolerMonitor registered for a printer name. ApplyDecision
 * forwards to that monitor and reports only whether one was found. ReleaseHeld looks up the job's
 * HoldStore record, then tries to resend that record's spool copy, through a gateway with a SPAT
 * token or through FindMeReprinter. Only after a resend succeeds does it delete the original job
 * and forget the record. When no resend applies on the same printer, it resumes the original job
 * instead.
 */
namespace PrintControlService.Spooler;

using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;
using PrintControlService.Printing;

/// <summary>
/// Holds live SpoolerMonitor instances so outside callers can resolve a job
/// without reaching into monitor internals.
/// </summary>
public sealed class PrinterMonitorRegistry
{
    /// <summary>
    /// Keys compare case-insensitively, so "Lobby" and "lobby" resolve to the same monitor.
    /// </summary>
    private readonly Dictionary<string, SpoolerMonitor> _monitors = new(StringComparer.OrdinalIgnoreCase);

    public IEnumerable<string> PrinterNames => _monitors.Keys;

    /// <summary>
    /// Registering a name again replaces the earlier monitor in the map; the old one is not
    /// disposed here.
    /// </summary>
    public void Register(string printerName, SpoolerMonitor monitor)
        => _monitors[printerName] = monitor;

    /// <summary>
    /// True means the call reached a monitor, not that the spooler action worked; the monitor only
    /// logs a failed SetJob.
    /// </summary>
    public bool ApplyDecision(string printerName, int spoolerJobId, PrintDecision decision)
    {
        if (_monitors.TryGetValue(printerName, out var monitor))
        {
            monitor.ApplyDecision(spoolerJobId, decision);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Release a job the spooler is holding.
    /// When <paramref name="targetPrinter"/> differs from the held printer, the held
    /// copy is reprinted on the destination first and the original job is deleted
    /// only once that works.
    /// </summary>
    /// <param name="spatToken">
    /// The SPAT token stamped at submit time (null = unstamped). Falls back to the
    /// token stored in the held-job record.
    /// </param>
    public bool ReleaseHeld(
        string printerName,
        int spoolerJobId,
        string targetPrinter,
        ILogger logger,
        string? spatToken = null,
        string? gatewayHost = null,
        int gatewayPort = GatewayTarget.DefaultPort)
    {
        // A blank target means release on the held printer; otherwise the target is trimmed, so "
        // Lobby " becomes "Lobby".
        var destination = string.IsNullOrWhiteSpace(targetPrinter) ? printerName : targetPrinter.Trim();

        // Pull the held-job record (SPL copy + original SPAT token) up front.
        var records = HoldStore.Load();
        // Non-strict Load gives an empty list on an unreadable index, so held is null and no
        // resend path can run.
        var held = records.Find(r => r.SpoolerJobId == spoolerJobId && string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));
        // An explicit token wins over the stored one; a whitespace-only token counts as none.
        var spat = string.IsNullOrWhiteSpace(spatToken) ? held?.SpatToken : spatToken;

        // Moving to another printer never resumes the original job: either the reprint succeeds
        // and the original is deleted, or the job stays held and false is returned.
        if (!string.Equals(destination, printerName, StringComparison.OrdinalIgnoreCase))
        {
            var splPath = held?.SplPath;
            if (splPath is not null && File.Exists(splPath))
            {
                var delivered = TryDeliverWithSpat(destination, splPath, held!.DocumentName, spat, gatewayHost, gatewayPort, logger);
                if (delivered)
                {
                    // Deleting only after delivery means a failed reprint cannot lose the job.
                    ApplyDecision(printerName, spoolerJobId, PrintDecision.Block);
                    HoldStore.Forget(printerName, spoolerJobId);
                    return true;
                }
                logger.LogWarning("Find-Me reprint to '{Dest}' failed — leaving job held on '{Src}'.", destination, printerName);
                return false;
            }
            logger.LogWarning("Find-Me: no held copy of job {Job} to reprint on '{Dest}' — leaving it held on '{Src}'.", spoolerJobId, destination, printerName);
            return false;
        }
        else
        {
            // Same printer, with both a token and a gateway: a failed send leaves the job held.
            // Without a spool copy, the later branches skip it and the job is simply resumed.
            if (!string.IsNullOrWhiteSpace(spat) && !string.IsNullOrWhiteSpace(gatewayHost))
            {
                var splPath = held?.SplPath;
                if (splPath is not null && File.Exists(splPath))
                {
                    if (TryDeliverWithSpat(destination, splPath, held!.DocumentName, spat, gatewayHost, gatewayPort, logger))
                    {
                        ApplyDecision(printerName, spoolerJobId, PrintDecision.Block);
                        HoldStore.Forget(printerName, spoolerJobId);
                        return true;
                    }

                    logger.LogWarning("Gateway SPAT delivery failed for held job {Job} on '{Printer}' — leaving held.", spoolerJobId, printerName);
                    return false;
                }
            }

            // A token without a gateway reprints locally; if that fails or there is no copy,
            // control falls through to the plain resume.
            if (!string.IsNullOrWhiteSpace(spat))
            {
                var splPath = held?.SplPath;
                if (splPath is not null && File.Exists(splPath) && string.IsNullOrWhiteSpace(gatewayHost))
                {
                    if (FindMeReprinter.TryReprint(destination, splPath, held!.DocumentName, logger, spat))
                    {
                        ApplyDecision(printerName, spoolerJobId, PrintDecision.Block);
                        HoldStore.Forget(printerName, spoolerJobId);
                        return true;
                    }
                }
            }
        }

        // The record is dropped only when a monitor was found; for an unregistered printer, false
        // is returned and the record is kept.
        var freed = ApplyDecision(printerName, spoolerJobId, PrintDecision.Allow);
        if (freed) HoldStore.Forget(printerName, spoolerJobId);
        return freed;
    }

    /// <summary>
    /// The gateway path needs both host and token; it reads the whole file into memory and blocks
    /// on the async send. Otherwise FindMeReprinter gets the token, which may be null.
    /// </summary>
    private static bool TryDeliverWithSpat(
        string destPrinter,
        string splPath,
        string documentName,
        string? spatToken,
        string? gatewayHost,
        int gatewayPort,
        ILogger logger)
    {
        if (!string.IsNullOrWhiteSpace(gatewayHost) && !string.IsNullOrWhiteSpace(spatToken))
        {
            var bytes = System.IO.File.ReadAllBytes(splPath);
            return RawSpatClient.SendAsync(gatewayHost, gatewayPort, spatToken, bytes, logger).GetAwaiter().GetResult();
        }

        return FindMeReprinter.TryReprint(destPrinter, splPath, documentName, logger, spatToken);
    }
}
