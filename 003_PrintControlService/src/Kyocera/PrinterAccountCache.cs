using System.Collections.Concurrent;

namespace PrintControlService.Kyocera;

/// <summary>
/// Thread-safe cache of the last user-list snapshot. Swapped atomically on push (hot path always reads consistent data).
/// </summary>
public class PrinterAccountCache
{
    /// <summary>
    /// Pages credited locally per account id, kept until a pushed value reaches or passes them.
    /// </summary>
    private readonly ConcurrentDictionary<int, int> _pendingPcPages = new();
    /// <summary>
    /// Volatile so Snapshot readers see the latest swapped reference without taking the lock.
    /// </summary>
    private volatile AccountSnapshot _snapshot = new("perUser", 0, []);
    private readonly object _swap = new();

    /// <summary>Atomically replace snapshot after a push. PC pages that were counted but are still below the pushed value are cleared.</summary>
    public void Update(string quotaMode, int siteLimit, IEnumerable<PrinterAccountInfo> accounts)
    {
        lock (_swap) // AddPcPages cannot slip in between reading and clearing the pending pages
        {
            var list = accounts.Select(a =>
            {
                // Pending 12 with a pushed 10 keeps 12; a pushed 12 or 15 drops the pending entry
                // and takes the pushed value.
                if (_pendingPcPages.TryGetValue(a.Id, out var pend) && pend > a.PcPageCount)
                    return a with { PcPageCount = pend };
                _pendingPcPages.TryRemove(a.Id, out _);
                return a;
            }).ToArray();
            _snapshot = new AccountSnapshot(quotaMode, siteLimit, list);
        }
    }

    /// <summary>After a job releases, immediately credit its pages to that account so the next print sees fresh data.</summary>
    public void AddPcPages(int accountId, int pages)
    {
        lock (_swap)
        {
            // Credits add up across jobs: 3 then 5 leaves 8 pending.
            _pendingPcPages.AddOrUpdate(accountId, pages, (_, old) => old + pages);
            var snap = _snapshot;
            // A new array is built so readers holding the old snapshot never see it change. An id
            // missing from the snapshot only gets a pending entry.
            _snapshot = new AccountSnapshot(snap.QuotaMode, snap.SiteLimit, snap.Accounts
                .Select(a => a.Id == accountId ? a with { PcPageCount = a.PcPageCount + pages } : a).ToArray());
        }
    }

    /// <summary>
    /// Only the pending entry is dropped; the current snapshot keeps its credited count.
    /// </summary>
    public void ClearPcPages(int accountId) => _pendingPcPages.TryRemove(accountId, out _);

    public AccountSnapshot Snapshot => _snapshot;
}

public sealed class AccountSnapshot(string quotaMode, int siteLimit, PrinterAccountInfo[] accounts)
{
    public string QuotaMode { get; } = quotaMode;
    public int SiteLimit { get; } = siteLimit;
    public PrinterAccountInfo[] Accounts { get; } = accounts;

    public PrinterAccountInfo? Find(string printerName, string userName)
    {
        var target = NormalizeName(userName);
        // A blank name matches nothing; otherwise it would match accounts whose names are empty.
        if (target.Length == 0) return null;
        // The first match wins, on either PcName or AccountName.
        return Accounts.FirstOrDefault(a => string.Equals(a.PrinterName, printerName, StringComparison.OrdinalIgnoreCase) &&
            (NormalizeName(a.PcName) == target || NormalizeName(a.AccountName) == target));
    }

    public static string NormalizeName(string? s)
    {
        if (string.IsNullOrWhiteSpace(s)) return "";
        var v = s.Trim();
        var bs = v.LastIndexOfAny(new[] { '\\', '/' });
        // "CORP\Alice " becomes "alice". A trailing separator keeps the whole string, so "CORP\"
        // becomes "corp\".
        if (bs >= 0 && bs < v.Length - 1)
            v = v[(bs + 1)..];
        return v.Trim().ToLowerInvariant();
    }
}

public sealed record PrinterAccountInfo
{
    public int    Id             { get; init; }
    public string PrinterName    { get; init; } = "";
    public string KyoceraId      { get; init; } = "";
    /// <summary>Value sent by the pclmanager app (domain\username).</summary>
    public string AccountName    { get; init; } = "";
    /// <summary>Kyocera account name — normalized form of AccountName.</summary>
    public string PcName         { get; init; } = "";
    /// <summary>Maximum pages. 0 = no per-account limit.</summary>
    public int    PageLimit      { get; init; }
    /// <summary>Pages tracked by PC until device value arrives: current period when coordinates
    /// are in sync; lifetime when using per-job deltas (Kyocera 302592).</summary>
    public int    PageCount      { get; init; }
    /// <summary>Pages accumulated since the last successful Kyocera sync.
    /// Used for immediate pre-release enforcement before the next scheduler poll.
    /// Reset to 0 by FoldFromKyocera after each sync.</summary>
    public int    PcPageCount    { get; init; }
    /// <summary>Raw Kyocera lifetime at the last sync — per-job delta baseline.</summary>
    public int    PeriodBaseline { get; init; }
    /// <summary>True when Kyocera account is blocked (from GetAccessControl status).</summary>
    public bool   IsBlocked      { get; init; }
}
