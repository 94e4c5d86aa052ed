/*
 * Keeps, per printer name, the latest reachability report: success or failure, its UTC time and an
 * optional reason. Each report replaces the previous entry outright. Readers either copy out that
 * entry or ask whether the printer counts as unreachable, which happens when the last report
 * failed or is older than a window the caller chooses.
 */
using System.Collections.Concurrent;

namespace PrintControlService.Kyocera;

/// <summary>
/// Live Kyocera Command Center reachability per shared printer. Updated by polling, enforcement,
/// and the User Tool. Drives the client status indicator and the stuck-job release path.
/// </summary>
public sealed class KyoceraDeviceHealth
{
    /// <summary>
    /// Keys ignore case, so names differing only in letter case share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Entry> _byPrinter =
        new(StringComparer.OrdinalIgnoreCase);

    public void ReportSuccess(string printerName)
    {
        // Blank or whitespace names are dropped without recording anything.
        if (string.IsNullOrWhiteSpace(printerName)) return;
        _byPrinter[printerName] = new Entry(true, DateTime.UtcNow, null);
    }

    public void ReportFailure(string printerName, string? reason = null)
    {
        if (string.IsNullOrWhiteSpace(printerName)) return;
        _byPrinter[printerName] = new Entry(false, DateTime.UtcNow, reason);
    }

    public bool TryGet(string printerName, out bool reachable, out DateTime atUtc, out string? reason)
    {
        reachable = false;
        atUtc = default;
        reason = null;
        if (!_byPrinter.TryGetValue(printerName, out var entry)) return false;
        reachable = entry.Ok;
        atUtc = entry.AtUtc;
        reason = entry.Reason;
        return true;
    }

    public bool IsUnreachable(string printerName, TimeSpan staleAfter, bool unknownAsUnreachable = true)
    {
        if (!_byPrinter.TryGetValue(printerName, out var entry))
            return unknownAsUnreachable;
        // A success counts as unreachable once it ages past the window, e.g. success six minutes
        // ago with a five-minute window returns true.
        return !entry.Ok || (DateTime.UtcNow - entry.AtUtc) > staleAfter;
    }

    private sealed record Entry(bool Ok, DateTime AtUtc, string? Reason);
}
