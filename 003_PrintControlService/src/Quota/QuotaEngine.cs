using PrintControlService.Cloud;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;
using PrintControlService.Kyocera;
using PrintControlService.License;
using PrintControlService.Policy;

namespace PrintControlService.Quota;

// =============================================================================
// Quota Engine
//
// Decides Allow / Block / Hold for every intercepted print job:
//
//   1) Licence, offline and enforce-mode gates
//   2) Kyocera account limits when the device reports an account for the user
//   3) Otherwise the site-wide limit (0 = unlimited) or the per-user quota
//      → Hold / Block / overage policy when the job would exceed the limit
//   4) Usage counters are only incremented on Allow.
// =============================================================================
public class QuotaEngine
{
    private readonly ILocalStore _store;
    private readonly ILogger<QuotaEngine> _logger;
    private readonly QuotaOptions _options;
    private readonly PrinterAccountCache _accountCache;
    private readonly KyoceraDeviceHealth _deviceHealth;

    public QuotaEngine(
        ILocalStore store,
        ILogger<QuotaEngine> logger,
        QuotaOptions options,
        PrinterAccountCache accountCache,
        KyoceraDeviceHealth deviceHealth)
    {
        _store = store;
        _logger = logger;
        _options = options;
        _accountCache = accountCache;
        _deviceHealth = deviceHealth;
    }

    /// <summary>
    /// Gates run in order, and the first non-Allow result is returned. Every return passes through
    /// FinalizeWithPolicy, so job.Decision is always set.
    /// </summary>
    public async Task<PrintDecision> EvaluateAsync(PrintJob job)
    {
        // ── Kyocera Command Center: look up the cached account for this job ────
        var snap      = _accountCache.Snapshot;
        // The snapshot is read once, so the account lookup and the site-wide sum see the same
        // data.
        var kyoAcc = snap.Find(job.PrinterName, job.UserName);

        // ── Licence gate ────────────────────────────────────────────────────
        //    Unlicensed agents block — nothing is printable until the licence is
        //    activated. Fail CLOSED.
        var license = await _store.GetLicenseAsync();
        var gateBlock = LicenseGate.RequireOrBlock(license);
        if (gateBlock is { } blocked)
        {
            _logger.LogWarning("Unlicensed agent — blocking {User} on {Printer} (activate license at http://localhost:5066).",
                job.UserName, job.PrinterName);
            return FinalizeWithPolicy(job, blocked);
        }

        // ── Offline policy gate ───────────────────────────────────────────
        // After grace, unreachable cloud follows OfflineMode (hold | failclosed | failopen).
        var offlineGate = ApplyOfflineGate(license);
        // A null result means no offline restriction. Any gated result, including Block for a null
        // licence, returns here, so the licence is non-null from this point on.
        if (offlineGate is { } offlineGated && offlineGated != PrintDecision.Allow)
        {
            _logger.LogWarning(
                "Offline policy {Mode}: cloud unreachable (last sync {Last}) — {Decision} for {User} on {Printer}.",
                license?.OfflineMode,
                license?.LastSyncedAt,
                offlineGated,
                job.UserName,
                job.PrinterName);
            return FinalizeWithPolicy(job, offlineGated);
        }

        // ── Enforce mode — anonymous users and open bypass paths ────────────
        //    Open mode (default): pass-through — NOT blocked by path checks.
        //    Enforce mode: anonymous users blocked (secure SMB), and printers reachable
        //    outside the agent queue (9100 / IPP open) are treated as open bypass.
        var inEnforceMode = string.Equals(license?.PathLockMode, "enforce", StringComparison.OrdinalIgnoreCase);
        // Used only for the unreachable-device hold below.
        var enforceLike = KyoceraCgi.IsEnforceLikePolicy(license?.PathLockMode, license?.OfflineMode);
        // A null SecureSmb counts as on. Only an explicit false skips this check.
        if (inEnforceMode && license?.SecureSmb != false && IsAnonymousSmbUser(job.UserName))
        {
            _logger.LogWarning(
                "SecureSmb enforce: blocking anonymous/guest user '{User}' on '{Printer}'.",
                job.UserName, job.PrinterName);
            return FinalizeWithPolicy(job, PrintDecision.Block);
        }

        if (inEnforceMode && PathLockState.IsOpenBypass(job.PrinterName))
        {
            _logger.LogWarning(
                "PathLock enforce: blocking '{User}' on '{Printer}' — printer reachable outside agent queue (9100/IPP open).",
                job.UserName, job.PrinterName);
            return FinalizeWithPolicy(job, PrintDecision.Block);
        }

        // Enforce-like policy + unreachable Kyocera printer: hold (fail closed), no bypass.
        if (enforceLike && kyoAcc is not null &&
            _deviceHealth.IsUnreachable(job.PrinterName, TimeSpan.FromMinutes(5), unknownAsUnreachable: true))
        {
            _logger.LogWarning(
                "Kyocera Command Center unreachable for '{Printer}' under enforce-like policy — holding {User} (fail-closed).",
                job.PrinterName, job.UserName);
            return FinalizeWithPolicy(job, PrintDecision.Hold);
        }

        if (kyoAcc != null)
        {
            var kyoDecision = EvaluateKyocera(job, kyoAcc, snap);
            // Find-Me and policy are applied before counting, so a job later turned into Hold uses
            // no pages.
            kyoDecision = ApplyFindMe(kyoDecision, license);
            kyoDecision = FinalizeWithPolicy(job, kyoDecision);

            if (kyoDecision == PrintDecision.Allow)
            {
                _accountCache.AddPcPages(kyoAcc.Id, job.PageCount);
            }

            _logger.LogInformation(
                "Decision [Kyocera/{Mode}] for {User} on {Printer}: {Decision} | Pages: {Pages}",
                snap.QuotaMode, job.UserName, job.PrinterName, kyoDecision, job.PageCount);

            return kyoDecision;
        }

        // ── Determine if we're in siteWide mode and fetch in-memory quota ────
        var isSiteWide = license?.QuotaMode == "siteWide";
        UserQuota? quota = null;
        if (!isSiteWide)
        {
            quota = await _store.GetUserQuotaAsync(job.UserName);
        }

        // ── Evaluate decision based on data loaded from Cloud ────────────────
        PrintDecision decision;
        if (isSiteWide)
        {
            // The null-forgiving operator relies on the offline gate having returned Block for a
            // null licence.
            decision = EvaluateSiteWide(job, license!);
        }
        else
        {
            decision = EvaluatePerUser(job, quota, license!);
        }

        decision = ApplyFindMe(decision, license);
        decision = FinalizeWithPolicy(job, decision);

        // ── Decide & update local counter (ONLY if Allow) ────────────────────
        if (decision == PrintDecision.Allow)
        {
            if (isSiteWide)
            {
                await _store.IncrementSiteUsageAsync(job.PageCount);
            }
            else if (quota is not null)
            {
                // With no quota row, nothing is counted, even when UnknownUserPolicy allows the
                // job.
                await _store.IncrementUsageAsync(quota.Id, job.PageCount);
            }
        }

        _logger.LogInformation(
            "Decision [{Mode}] for {User}: {Decision} | Pages: {Pages}",
            isSiteWide ? "siteWide" : "perUser", job.UserName, decision, job.PageCount);

        return decision;
    }

    /// <summary>
    /// Side effect: writes the final decision onto the job.
    /// </summary>
    private PrintDecision FinalizeWithPolicy(PrintJob job, PrintDecision decision)
    {
        var requirement = PrintPolicyEngine.Evaluate(job);
        decision = PrintPolicyEngine.Apply(decision, job, requirement, _logger);
        job.Decision = decision;
        return decision;
    }

    /// <summary>
    /// Returns a non-Allow decision when the licence is missing, unlicensed or revoked,
    /// or when the cloud is unreachable according to the offline mode.
    /// </summary>
    internal static PrintDecision? ApplyOfflineGate(LicenseInfo? license)
    {
        if (license is null)
            return PrintDecision.Block;

        if (!LicenseGate.IsLicensed(license))
            return PrintDecision.Block;

        if (license.AuthRevoked)
            return PrintDecision.Block;

        if (license.CloudOnline)
            return null;

        // The anchor is the latest cloud contact, falling back to the policy cache time and then
        // the last sync.
        var anchor = license.LastCloudUtc ?? license.PolicyCachedAt ?? license.LastSyncedAt;
        var now = TrustedNow(license);

        // Offline but last cloud contact within 10 minutes without sync error (transient WAN blip) — allow.
        var recentToleranceOk = anchor.HasValue &&
            now - anchor.Value < TimeSpan.FromMinutes(10) &&
            string.IsNullOrEmpty(license.LastSyncError);
        if (recentToleranceOk)
            return null;

        // Zero or negative MaxOfflineHours means 72 hours. A missing anchor counts as grace
        // exceeded.
        var maxHours = license.MaxOfflineHours > 0 ? license.MaxOfflineHours : 72;
        var graceExceeded = anchor is null ||
            now - anchor.Value > TimeSpan.FromHours(maxHours);

        // A null mode means "hold". "hold" and unknown modes hold as soon as the 10-minute
        // tolerance has passed; only failclosed and failopen wait out the grace period.
        var mode = (license.OfflineMode ?? "hold").ToLowerInvariant();
        switch (mode)
        {
            case "failclosed":
                // After max offline: block. Before that, no offline restriction.
                return graceExceeded ? PrintDecision.Block : null;
            case "failopen":
                // After max offline: hold for admin.
                return graceExceeded ? PrintDecision.Hold : null;
            default: // hold / unknown
                return PrintDecision.Hold;
        }
    }

    /// <summary>
    /// With FindMeMode "all" in any case, every Allow becomes Hold. Non-Allow decisions are never
    /// changed.
    /// </summary>
    private static PrintDecision ApplyFindMe(PrintDecision decision, LicenseInfo? license)
    {
        if (decision != PrintDecision.Allow)
            return decision;

        if (string.Equals(license?.FindMeMode, "all", StringComparison.OrdinalIgnoreCase))
            return PrintDecision.Hold;

        return decision;
    }

    // ── Kyocera Command Center decision ──────────────────────────────────────
    private PrintDecision EvaluateKyocera(PrintJob job, PrinterAccountInfo account, AccountSnapshot snap)
    {
        if (account.IsBlocked)
        {
            _logger.LogWarning("Kyocera: '{User}' is blocked on '{Printer}'.", job.UserName, job.PrinterName);
            return PrintDecision.Block;
        }

        // Per-account page check.
        if (account.PageLimit > 0)
        {
            // PcPageCount counts pages allowed by this agent; PageCount is the
            // device-side usage from the last sync. Both are checked together.
            var used   = account.PageCount + account.PcPageCount;
            // For example, 80 device pages, 15 agent pages and a 10-page job make 105, which
            // exceeds a limit of 100. Landing exactly on the limit is allowed.
            var needed = used + job.PageCount;
            if (needed > account.PageLimit)
            {
                _logger.LogWarning(
                    "Kyocera per-account overage — '{User}' on '{Printer}': used {Used}/{Limit} (walk-up:{WalkUp} pc:{Pc}), needs {Pages} — policy: {Policy}",
                    job.UserName, job.PrinterName, used, account.PageLimit,
                    account.PageCount, account.PcPageCount, job.PageCount,
                    _options.OveragePolicy);
                return _options.OveragePolicy;
            }
        }

        // Site-wide check: sum all accounts in the table.
        if (snap.QuotaMode == "siteWide" && snap.SiteLimit > 0)
        {
            var siteTotal = snap.Accounts.Sum(a => a.PageCount + a.PcPageCount);
            if (siteTotal + job.PageCount > snap.SiteLimit)
            {
                _logger.LogWarning(
                    "Kyocera siteWide limit hit — total {Total}/{Limit}, needs {Pages} — holding for admin review.",
                    siteTotal, snap.SiteLimit, job.PageCount);
                return PrintDecision.Hold;
            }
        }

        return PrintDecision.Allow;
    }

    // ── SiteWide logic ────────────────────────────────────────────────────────
    private PrintDecision EvaluateSiteWide(PrintJob job, LicenseInfo license)
    {
        var limit = license.SitePageLimit;
        var used  = license.SitePagesUsed;

        _logger.LogInformation(
            "SiteWide check — limit: {Limit}, used: {Used}, job pages: {Pages}",
            limit == 0 ? "∞" : limit.ToString(), used, job.PageCount);

        // A limit of 0 is unlimited. With 995 used of 1000, a 5-page job is allowed and a 6-page
        // job is held.
        if (limit > 0 && used + job.PageCount > limit)
        {
            _logger.LogWarning(
                "Site-wide quota exceeded — used {Used}/{Limit}, job needs {Pages} — holding for admin review.",
                used, limit, job.PageCount);
            return PrintDecision.Hold;
        }

        return PrintDecision.Allow;
    }

    /// <summary>
    /// Blank names are anonymous. A domain or path prefix is stripped, so "DOM\guest" matches
    /// "guest", but "DOM\" with nothing after it is compared whole.
    /// </summary>
    internal static bool IsAnonymousSmbUser(string? userName)
    {
        if (string.IsNullOrWhiteSpace(userName))
            return true;

        var trimmed = userName.Trim();
        var shortName = trimmed;
        var sep = trimmed.LastIndexOfAny(new[] { '\\', '/' });
        if (sep >= 0 && sep < trimmed.Length - 1)
            shortName = trimmed[(sep + 1)..];

        if (shortName.Length == 0)
            return true;

        return shortName.Equals("unknown", StringComparison.OrdinalIgnoreCase)
            || shortName.Equals("guest", StringComparison.OrdinalIgnoreCase)
            || shortName.Equals("anonymous", StringComparison.OrdinalIgnoreCase)
            || shortName.Equals("anonymous logon", StringComparison.OrdinalIgnoreCase)
            || shortName.Equals("iusr", StringComparison.OrdinalIgnoreCase);
    }

    // ── Trusted clock — cloud-anchored, monotonic, offline-safe ─────────────
    internal static DateTime TrustedNow(LicenseInfo? license)
    {
        // Cloud time plus local time elapsed since the sync. If the local clock is moved back,
        // elapsed clamps to zero, so the result never falls before the cloud anchor.
        if (license?.LastCloudUtc is { } anchor && license.LastSyncedAt is { } anchoredAt)
        {
            var elapsed = DateTime.UtcNow - anchoredAt;
            if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
            return anchor + elapsed;
        }
        // Without both anchors, plain local UTC is used.
        return DateTime.UtcNow;
    }

    // ── Per-user logic ────────────────────────────────────────────────────────
    private PrintDecision EvaluatePerUser(PrintJob job, UserQuota? quota, LicenseInfo license)
    {
        // A missing or unknown user follows UnknownUserPolicy, which is Hold by default.
        if (quota is null || !quota.IsKnownUser)
        {
            _logger.LogWarning("Unknown user '{User}' — policy: {Policy}", job.UserName, _options.UnknownUserPolicy);
            return _options.UnknownUserPolicy;
        }

        if (quota.IsBlocked)
        {
            _logger.LogWarning("User '{User}' is blocked by admin.", job.UserName);
            return PrintDecision.Block;
        }

        var now = TrustedNow(license);
        // Equality with PeriodEnd still counts as inside the period.
        if (now > quota.PeriodEnd)
        {
            _logger.LogWarning("User '{User}' quota period expired on {Date}.", job.UserName, quota.PeriodEnd);
            return PrintDecision.Block;
        }

        // Nothing left, or a single job larger than the remaining pool, follows the overage policy.
        if (quota.RemainingPages <= 0 || job.PageCount > quota.RemainingPages)
        {
            _logger.LogWarning(
                "User '{User}' overage — used {Used}/{Allowed}, needs {Pages} — policy: {Policy}",
                job.UserName, quota.UsedPages, quota.AllowedPages, job.PageCount, _options.OveragePolicy);
            return _options.OveragePolicy;
        }

        return PrintDecision.Allow;
    }
}
