/*
 * Exercises QuotaEngine.EvaluateAsync one decision at a time. Each test seeds its own TestDb with
 * a quota row and a licence row, calls Decide, and checks for Allow, Hold or Block. Between calls
 * it edits the licence in place to walk through the licence gate, offline modes, path-lock
 * enforcement, printer-account limits, site-wide and per-user quotas, and Find-Me. Policy and
 * path-lock state are set through static calls, so the constructor resets them. Each Decide builds
 * a new engine over the same store, cache and health, so pages charged by one decision are what
 * the next one sees.
 */
using Microsoft.Extensions.Logging.Abstractions;
using PrintControlService.Cloud;
using PrintControlService.Core.Models;
using PrintControlService.Kyocera;
using PrintControlService.Policy;
using PrintControlService.Quota;

namespace PrintControlService.Tests;

public class QuotaEngineTests
{
    /// <summary>
    /// xUnit creates a new class instance per test, so each test gets its own database and no rows
    /// carry over.
    /// </summary>
    private readonly TestDb _db = new();
    /// <summary>
    /// The Kyocera account snapshots that every engine built by Decide reads; tests fill it with
    /// Update.
    /// </summary>
    private readonly PrinterAccountCache _accounts = new();
    /// <summary>
    /// Per-printer reachability; Office counts as reachable only after ReportSuccess is called on
    /// this instance.
    /// </summary>
    private readonly KyoceraDeviceHealth _health = new();

    public QuotaEngineTests()
    {
        // Resets the statically held policy (version 0, enforce, no rules) and clears every path
        // lock, because one test leaves Office marked.
        PrintPolicyEngine.UpdateFromCloud(0, "enforce", "[]");
        PathLockState.ReplaceAll([]);
    }

    /// <summary>
    /// The default user is domain-qualified while the quota row is stored under bare alice, so an
    /// Allow shows the engine matches the two.
    /// </summary>
    private Task<PrintDecision> Decide(int pages = 3, string user = @"CORP\alice") =>
        new QuotaEngine(_db.Store, NullLogger<QuotaEngine>.Instance, new QuotaOptions(), _accounts, _health)
            .EvaluateAsync(new PrintJob { UserName = user, PrinterName = "Office", PageCount = pages });

    /// <summary>
    /// Repeated calls replace alice's row, which lets one test step through states; PeriodEnd is
    /// relative to now, so a negative periodDays gives an expired period.
    /// </summary>
    private Task AddQuota(int allowed, int used, bool blocked = false, int periodDays = 30, bool known = true) =>
        _db.Store.UpsertUserQuotaAsync(new UserQuota
        {
            UserName = "alice", AllowedPages = allowed, UsedPages = used, IsBlocked = blocked,
            IsKnownUser = known, PeriodEnd = DateTime.UtcNow.AddDays(periodDays),
        });

    /// <summary>
    /// Single throws unless AddLicense has already created exactly one licence row.
    /// </summary>
    private void SetLicense(Action<LicenseInfo> edit)
    {
        using var db = _db.Factory.CreateDbContext();
        edit(db.Licenses.Single());
        db.SaveChanges();
    }

    [Fact]
    public async Task LicenceGate_BlocksWithoutRow_Revoked_Inactive_AndExpired()
    {
        await AddQuota(100, 0);
        // A quota alone is not enough: with no licence row at all the job is blocked.
        Assert.Equal(PrintDecision.Block, await Decide());

        _db.AddLicense(l => l.AuthRevoked = true);
        Assert.Equal(PrintDecision.Block, await Decide());
        SetLicense(l => { l.AuthRevoked = false; l.IsActive = false; });
        Assert.Equal(PrintDecision.Block, await Decide());
        SetLicense(l => { l.IsActive = true; l.ExpiresAt = DateTime.UtcNow.AddDays(-1); });
        Assert.Equal(PrintDecision.Block, await Decide());
        SetLicense(l => l.ExpiresAt = DateTime.UtcNow.AddDays(1));
        // Only a licence that is not revoked, active and unexpired lets the job through.
        Assert.Equal(PrintDecision.Allow, await Decide());
    }

    [Fact]
    public async Task OfflineModes_HoldAlways_FailClosedBlocksAndFailOpenHoldsOnlyAfterGrace()
    {
        await AddQuota(100, 0);
        _db.AddLicense(l => { l.CloudOnline = false; l.LastSyncError = "down"; l.OfflineMode = "hold"; l.LastSyncedAt = DateTime.UtcNow.AddHours(-1); });
        // Offline with a sync error and one hour since the last sync: hold mode holds.
        Assert.Equal(PrintDecision.Hold, await Decide());

        SetLicense(l => l.OfflineMode = "failclosed");
        // failclosed still allows one hour offline but blocks once 73 hours have passed.
        Assert.Equal(PrintDecision.Allow, await Decide());
        SetLicense(l => l.LastSyncedAt = DateTime.UtcNow.AddHours(-73));
        Assert.Equal(PrintDecision.Block, await Decide());

        SetLicense(l => l.OfflineMode = "failopen");
        // At 73 hours failopen holds instead of blocking; raising MaxOfflineHours to 100 puts 73
        // hours back inside the window, so the job is allowed.
        Assert.Equal(PrintDecision.Hold, await Decide());
        SetLicense(l => l.MaxOfflineHours = 100);
        Assert.Equal(PrintDecision.Allow, await Decide());

        // A blip: last contact minutes ago and no sync error passes even in hold mode.
        SetLicense(l => { l.OfflineMode = "hold"; l.LastSyncError = null; l.LastSyncedAt = DateTime.UtcNow.AddMinutes(-2); });
        Assert.Equal(PrintDecision.Allow, await Decide());
    }

    [Fact]
    public async Task EnforceMode_BlocksAnonymousUsersAndOpenBypassPrinters()
    {
        await AddQuota(100, 0);
        _db.AddLicense(l => l.PathLockMode = "enforce");
        // Under enforce, the Guest account is refused while alice on the same printer is allowed.
        Assert.Equal(PrintDecision.Block, await Decide(user: @"CORP\Guest"));
        Assert.Equal(PrintDecision.Allow, await Decide());

        PathLockState.ReplaceAll([("Office", true)]);
        // With Office marked true in the path-lock state, even alice is blocked under enforce;
        // observe mode lets the job pass.
        Assert.Equal(PrintDecision.Block, await Decide());
        SetLicense(l => l.PathLockMode = "observe");
        Assert.Equal(PrintDecision.Allow, await Decide());
    }

    [Fact]
    public async Task KyoceraAccount_LimitCountsPcPages_SiteLimitHolds_UnreachableHoldsUnderEnforce()
    {
        _db.AddLicense();
        // Alice's Office account has used 4 of 10 pages, so 6 remain.
        var alice = new PrinterAccountInfo { Id = 1, PrinterName = "Office", AccountName = @"CORP\alice", PageLimit = 10, PageCount = 4 };
        // A blocked copy of the account on Lobby is listed first, so the engine has to match the
        // job's printer and not just the user.
        _accounts.Update("perUser", 0, [alice with { Id = 9, PrinterName = "Lobby", IsBlocked = true }, alice]);
        // 7 pages against 6 left: blocked.
        Assert.Equal(PrintDecision.Block, await Decide(pages: 7));
        Assert.Equal(PrintDecision.Allow, await Decide(pages: 3)); // alice's account on Office, not the one on Lobby
        // 4 used plus the 3 just allowed plus 4 more gives 11, over the limit of 10.
        Assert.Equal(PrintDecision.Block, await Decide(pages: 4)); // the 3 pages just let through count at once

        // The 3 pages this PC let through count once the next snapshot arrives: 4 + 3 + 6 of 14.
        _accounts.Update("siteWide", 14, [alice with { PageLimit = 0 }, alice with { Id = 2, AccountName = "bob", PageCount = 6 }]);
        // 13 of 14 already counted, so 2 more would make 15 and is held, while 1 more reaches 14
        // exactly and is allowed; alice's own PageLimit is 0 here.
        Assert.Equal(PrintDecision.Hold, await Decide(pages: 2));
        Assert.Equal(PrintDecision.Allow, await Decide(pages: 1));

        // Back to perUser with no limit on the account; under enforce the engine then needs Office
        // to be known reachable.
        _accounts.Update("perUser", 0, [alice with { Id = 3, PageLimit = 0 }]);
        SetLicense(l => l.PathLockMode = "enforce");
        Assert.Equal(PrintDecision.Hold, await Decide()); // no Command Center report yet
        // A single successful report for Office is enough to allow the job.
        _health.ReportSuccess("Office");
        Assert.Equal(PrintDecision.Allow, await Decide());
    }

    [Fact]
    public async Task SiteWide_HoldsPastTheLimit_AndCountsAllowedPages()
    {
        // The site-wide counter lives on the licence row: 6 of 10 used.
        _db.AddLicense(l => { l.QuotaMode = "siteWide"; l.SitePageLimit = 10; l.SitePagesUsed = 6; });
        Assert.Equal(PrintDecision.Allow, await Decide(pages: 3));
        // The allowed job is written back to the licence (6 + 3 = 9), so 2 more would reach 11 and
        // is held rather than blocked.
        Assert.Equal(9, (await _db.Store.GetLicenseAsync())!.SitePagesUsed);
        Assert.Equal(PrintDecision.Hold, await Decide(pages: 2));
    }

    [Fact]
    public async Task PerUser_UnknownHeld_BlockedExpiredAndOverageBlocked_AllowedCounted()
    {
        _db.AddLicense();
        // With no quota row at all, or a row not marked known, alice is held rather than blocked.
        Assert.Equal(PrintDecision.Hold, await Decide());
        await AddQuota(10, 0, known: false);
        Assert.Equal(PrintDecision.Hold, await Decide());
        await AddQuota(10, 0, blocked: true);
        Assert.Equal(PrintDecision.Block, await Decide());
        await AddQuota(10, 0, periodDays: -1);
        Assert.Equal(PrintDecision.Block, await Decide());

        await AddQuota(10, 6);
        // 6 of 10 used: 5 more makes 11 and is blocked; 4 fits exactly and raises UsedPages to 10.
        Assert.Equal(PrintDecision.Block, await Decide(pages: 5));
        Assert.Equal(PrintDecision.Allow, await Decide(pages: 4));
        Assert.Equal(10, (await _db.Store.GetUserQuotaAsync("alice"))!.UsedPages);
    }

    [Fact]
    public async Task FindMeAll_HoldsWhatWouldBeAllowed()
    {
        await AddQuota(10, 0);
        // Find-Me mode all turns what would be an Allow into a Hold, and nothing is charged, so
        // UsedPages stays 0.
        _db.AddLicense(l => l.FindMeMode = "all");
        Assert.Equal(PrintDecision.Hold, await Decide());
        Assert.Equal(0, (await _db.Store.GetUserQuotaAsync("alice"))!.UsedPages);
    }
}
