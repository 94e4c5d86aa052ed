/*
 * Runs a background loop that keeps Kyocera printer accounts in step between a cloud service and
 * the devices, starting 20 seconds after launch and pausing 30 seconds after each cycle. Each
 * cycle reads the license, restores the in-memory account cache from the local database if it is
 * empty, pulls quotas into that cache and saves it back, then applies queued account changes to
 * devices through printer adapters. It finishes by reading posture and per-account counters from
 * each active printer and posting them to the cloud. Device writes and counter pushes happen only
 * after a quota pull succeeds. A queued change is acknowledged only when it was applied or can no
 * longer be applied.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;
using PrintControlService.Printers;
using PrintControlService.Printing;
using PrintControlService.Storage;
using System.Text.Json;

namespace PrintControlService.Kyocera;

public partial class PrinterUserSyncWorker : BackgroundService
{
    private readonly ILogger<PrinterUserSyncWorker> _logger;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    /// <summary>
    /// Shared in-memory account cache: filled from cloud quotas or from the saved database
    /// snapshot, and its Snapshot is what gets persisted.
    /// </summary>
    private readonly PrinterAccountCache _cache;
    private readonly PrinterAdapterFactory _adapters;
    /// <summary>
    /// Receives a success or failure report, by printer name, on every adapter connection attempt
    /// in both the change and counter paths.
    /// </summary>
    private readonly KyoceraDeviceHealth _deviceHealth;
    /// <summary>
    /// The wait runs after a cycle finishes, so a slow cycle pushes the next start back rather than
    /// overlapping it.
    /// </summary>
    private readonly TimeSpan _interval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The same camel-case options serialize cloud payloads and the local snapshot, so snapshot
    /// JSON must be read back with these options to round-trip.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    public PrinterUserSyncWorker(
        ILogger<PrinterUserSyncWorker> logger,
        IDbContextFactory<AppDbContext> dbFactory,
        IHttpClientFactory httpFactory,
        PrinterAccountCache cache,
        PrinterAdapterFactory adapters,
        KyoceraDeviceHealth deviceHealth)
    {
        _logger     = logger;
        _dbFactory  = dbFactory;
        _httpFactory = httpFactory;
        _cache      = cache;
        _adapters   = adapters;
        _deviceHealth = deviceHealth;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _logger.LogInformation("PrinterUserSyncWorker started.");
        // A cancellation during either delay throws OperationCanceledException straight out of
        // ExecuteAsync, which is how the loop ends when stopped while idle.
        await Task.Delay(TimeSpan.FromSeconds(20), ct);

        while (!ct.IsCancellationRequested)
        {
            // The when filter means an OperationCanceledException not caused by shutdown, such as
            // an HTTP timeout, falls through to the generic catch and is logged like any other
            // cycle error.
            try   { await SyncCycleAsync(ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogError(ex, "PrinterUserSyncWorker cycle error."); }

            await Task.Delay(_interval, ct);
        }
    }

    // ── Main cycle ────────────────────────────────────────────────────────────

    private async Task SyncCycleAsync(CancellationToken ct)
    {
        // One context per cycle, disposed at its end; the cache load and the snapshot save both
        // use it.
        using var db = await _dbFactory.CreateDbContextAsync(ct);
        // Without a license row, key or endpoint the whole cycle is skipped, including the cache
        // restore.
        var license  = await db.Licenses.FirstOrDefaultAsync(ct);
        if (license is null || string.IsNullOrEmpty(license.LicenseKey) ||
            string.IsNullOrEmpty(license.CloudEndpoint)) return;

        // Restoring before any cloud call gives the cache last-known accounts even when the quota
        // pull below fails.
        await LoadCacheFromDbAsync(db, ct);

        // Only active printers with both an admin name and password stored are ever polled or
        // written to.
        var printers = await db.ConfiguredPrinters
            .Where(p => p.IsActive && p.KyoceraAdmin != null && p.KyoceraPassword != null)
            .ToListAsync(ct);

        // With no usable printers the cycle ends before the quota pull, so the cache is not
        // refreshed from the cloud.
        if (printers.Count == 0) return;

        using var http    = PrintControl.Security.CloudHttp.Create(_httpFactory, license);
        var baseUrl = PrintControl.Security.CloudHttp.NormalizeEndpoint(license.CloudEndpoint!);

        // ── 1. Pull quotas → update cache ─────────────────────────────────
        var quotaEnvelope = await PullQuotasAsync(http, baseUrl, license, db, ct);
        if (quotaEnvelope is null)
        {
            // No cloud or no fresh snapshot: keep enforcing last-known cache (loaded
            // from SQLite) and DEFER device writes until quotas are fresh again — never
            // push guessed limits, never drop pending deletes.
            _logger.LogWarning("Kyocera quota pull failed — enforcing last cached accounts. Device writes skipped.");
            // Returning here also skips the snapshot save, the pending-change pull and the counter
            // push for this cycle.
            return;
        }

        // A missing account list becomes an empty one, which is passed to the cache and then saved
        // as an empty array.
        var accounts = quotaEnvelope.Accounts ?? new();
        // A missing quota mode falls back to "perUser"; each DTO is copied field by field into the
        // cache's own type.
        _cache.Update(quotaEnvelope.QuotaMode ?? "perUser", quotaEnvelope.SitePageLimit,
            accounts.Select(a => new PrinterAccountInfo
            {
                Id = a.Id, PrinterName = a.PrinterName, KyoceraId = a.KyoceraId,
                AccountName = a.AccountName, PcName = a.PcName,
                PageLimit = a.PageLimit, PageCount = a.PageCount, PcPageCount = a.PcPageCount,
                PeriodBaseline = a.PeriodBaseline, IsBlocked = a.IsBlocked
            }));
        // Saved right after the update so a restarted service can restore the same accounts before
        // the cloud answers.
        await SaveCacheToDbAsync(db, ct);

        // ── 2. Pull pending account changes ───────────────────────────────
        var pending = await PullPendingChangesAsync(http, baseUrl, license, ct);
        // A failed pull (null) and an empty list both skip this step, because null?.Count > 0 is
        // false.
        if (pending?.Count > 0)
        {
            // Unlicensed = no new device changes (pending stays in queue; keep pulling quotas).
            if (!License.LicenseGate.IsLicensed(license))
                _logger.LogWarning("Unlicensed — skipping {Count} Kyocera pending change(s) (pull kept for recovery).", pending.Count);
            else
                await ApplyPendingChangesAsync(http, baseUrl, printers, accounts, pending, license, ct);
        }

        // ── 3. Poll counters and push ─────────────────────────────────────
        await PollAndPushCountersAsync(http, baseUrl, printers, accounts, license, ct);
    }

    /// <summary>
    /// Any failure is logged and turned into null, so a network error never aborts the cycle.
    /// </summary>
    private async Task<List<PendingChangeDto>?> PullPendingChangesAsync(
        HttpClient http, string baseUrl, LicenseInfo license, CancellationToken ct)
    {
        try
        {
            return await PrintControl.Security.CloudHttp.GetJsonAsync<List<PendingChangeDto>>(
                http, license,
                baseUrl + "/api/sync/kyocera/pending-changes",
                _json,
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to pull pending account changes from cloud.");
            return null;
        }
    }

    private async Task ApplyPendingChangesAsync(
        HttpClient http, string baseUrl,
        List<ConfiguredPrinter> printers,
        List<AccountDto> accounts,
        List<PendingChangeDto> pending,
        LicenseInfo license,
        CancellationToken ct)
    {
        // Changes are handled in the order received and each independently; one failure does not
        // stop the rest.
        foreach (var change in pending)
        {
            // Changes left when cancellation arrives are never acknowledged, so they stay queued
            // for the next run.
            if (ct.IsCancellationRequested) break;

            // lockMobile/unlockMobile/testPrint are site-scoped (no parent account);
            // all other actions require a parent account.
            bool isSiteAction = change.Action.Equals("lockMobile", StringComparison.OrdinalIgnoreCase) ||
                                change.Action.Equals("unlockMobile", StringComparison.OrdinalIgnoreCase) ||
                                change.Action.Equals("testPrint", StringComparison.OrdinalIgnoreCase);
            // A non-site change without a parent account can never be applied, so it is
            // acknowledged to drain it from the queue.
            if (!change.PrinterAccountId.HasValue && !isSiteAction)
            {
                _logger.LogWarning("Pending change #{Id} ({Action}): parent account deleted — skipping and acknowledging.",
                    change.Id, change.Action);
                await AcknowledgeChangeAsync(http, baseUrl, change.Id, ct);
                continue;
            }

            // A missing or malformed payload yields an empty dictionary, so printerName becomes ""
            // and the lookup below fails, leaving the change queued.
            var payload = ParsePayload(change.Payload);
            // The cloud enriched the payload with the account's actual printer name.
            var printerName = payload.GetValueOrDefault("printerName") ?? "";

            // Case-insensitive match against the filtered list only; a printer that is inactive or
            // lacks stored credentials counts as not found.
            var kyoPrinter = printers.FirstOrDefault(p => p.Name.Equals(printerName, StringComparison.OrdinalIgnoreCase));
            if (kyoPrinter is null)
            {
                _logger.LogWarning("Pending change #{Id} ({Action}): printer '{P}' not found in local credentials — leaving in queue.",
                    change.Id, change.Action, printerName);
                continue;
            }

            // Fail-closed (enforce / offline-block mode): a change may be acknowledged
            // ONLY after every device write it needs verifies. A false return means the
            // device does not show the required state — which in these modes also means
            // jobs would be allowed that MUST be blocked — so the change stays queued and
            // is retried next cycle. Better a permanently-blocked queue than a silent
            // enforcement failure.
            bool enforceLike = KyoceraCgi.IsEnforceLikePolicy(license.PathLockMode, license.OfflineMode);
            var applied = await ApplySingleChangeAsync(http, baseUrl, kyoPrinter, accounts, change, payload, license, enforceLike, ct);
            // In balanced mode a false result also leaves the change unacknowledged; only the
            // warning below differs.
            if (applied)
            {
                await AcknowledgeChangeAsync(http, baseUrl, change.Id, ct);
            }
            else if (enforceLike && IsDeviceMutatingAction(change.Action))
            {
                _logger.LogWarning("Pending change #{Id} ({Action}) on '{P}' not applied — enforce-like policy keeps it queued (fail-closed).",
                    change.Id, change.Action, kyoPrinter.Name);
            }
        }
    }

    /// <summary>Changes that demand a host-verified device mutation under enforcement.</summary>
    private static bool IsDeviceMutatingAction(string action) => action is
        "create" or "enable" or "delete" or "setLimit" or "disable" or "lockMobile" or "unlockMobile";

    /// <summary>
    /// Returns true only when the action's device write, test page or reset step reports success.
    /// The revoke gate runs first, then test print, and only then is an adapter connection opened.
    /// </summary>
    private async Task<bool> ApplySingleChangeAsync(
        HttpClient http, string baseUrl,
        ConfiguredPrinter printer,
        List<AccountDto> accounts,
        PendingChangeDto change,
        Dictionary<string, string> payload,
        LicenseInfo license,
        bool enforceLike,
        CancellationToken ct)
    {
        // Missing ids and names become empty strings and are passed to the device as they are.
        var kyoId   = payload.GetValueOrDefault("kyoceraId") ?? "";
        var accName = payload.GetValueOrDefault("accountName") ?? "";

        _logger.LogInformation("Applying change #{Id}: {Action} on {Printer}, account '{Acc}'.",
            change.Id, change.Action, printer.Name, accName);

        // Fail-closed revoke gate: NEVER reopen Job Accounting from a stale queued
        // "unlock" while the cloud is offline or the license is revoked — that
        // combination (no live revoke signal) is indistinguishable from a deliberate
        // revoke, so the unlock must wait until the cloud confirms.
        if (change.Action.Equals("unlockMobile", StringComparison.OrdinalIgnoreCase)
            && (license.AuthRevoked || !license.CloudOnline))
        {
            _logger.LogWarning("Refusing unlockMobile while cloud is offline/revoked — Job Accounting stays locked.");
            // False keeps the unlock queued until the cloud is online and the license is not
            // revoked.
            return false;
        }

        // Test print: send a small job directly to the device's raw print port.
        if (change.Action.Equals("testPrint", StringComparison.OrdinalIgnoreCase))
            return await RawPrintClient.SendTestPageAsync(printer.IpAddress, printer.Name, _logger, ct);

        // All device writes go through the shared printer adapter. Every change is
        // acknowledged only when its own device write verifies; a false return keeps
        // the change queued and retried next cycle.
        await using var adapter = _adapters.Create(printer, _logger, "kyocera");

        // A failed login is reported to device health as "command_center_login_failed" and the
        // change stays queued.
        if (!await adapter.ConnectAsync(ct))
        {
            _deviceHealth.ReportFailure(printer.Name, "command_center_login_failed");
            _logger.LogWarning("Command Center unreachable for '{P}' — change #{Id} ({Action}) not applied (fail-closed).",
                printer.Name, change.Id, change.Action);
            return false;
        }
        _deviceHealth.ReportSuccess(printer.Name);

        // "create" reads its limit from pageLimit while "enable" reads kyoceraLimit; an absent or
        // non-numeric value becomes 0, so {"pageLimit":"250"} creates with 250 and {} creates with
        // 0.
        return change.Action switch
        {
            "create" => (await adapter.UpsertAccountAsync(new DeviceAccountMutation(
                DeviceAccountAction.Create, kyoId, accName,
                int.TryParse(payload.GetValueOrDefault("pageLimit"), out var pageLimit) ? pageLimit : 0), ct)).Ok,

            "setLimit" => await ApplySetLimitAsync(adapter, accounts, printer.Name, kyoId, accName, payload, ct),

            "disable" => (await adapter.UpsertAccountAsync(new DeviceAccountMutation(
                DeviceAccountAction.Disable, kyoId, accName, 0), ct)).Ok,

            "enable" => (await adapter.UpsertAccountAsync(new DeviceAccountMutation(
                DeviceAccountAction.Enable, kyoId, accName,
                int.TryParse(payload.GetValueOrDefault("kyoceraLimit"), out var kyoceraLimit) ? kyoceraLimit : 0), ct)).Ok,

            "delete" => (await adapter.DeleteAccountAsync(kyoId, ct)).Ok,

            "resetPeriod" => await ApplyResetPeriodAsync(adapter, http, license, baseUrl,
                accounts, printer.Name, kyoId, accName, ct),

            "lockMobile" => (await adapter.SetUnattributedPolicyAsync(UnattributedJobPolicy.Reject, ct)).Ok,

            "unlockMobile" => (await adapter.SetUnattributedPolicyAsync(UnattributedJobPolicy.Permit, ct)).Ok,

            _ => LogUnknownAndReportApplied(change.Action, enforceLike)
        };
    }

    /// <summary>
    /// Fail-closed cleanup for an UNRECOGNIZED action: it can never be applied, so under
    /// enforce/offline-block mode it stays queued (retry after upgrade / investigation);
    /// under balanced it is acknowledged so the queue cannot wedge forever.
    /// </summary>
    private bool LogUnknownAndReportApplied(string action, bool enforceLike)
    {
        _logger.LogWarning("Unknown pending change action '{Action}' — skipping.", action);
        // True under balanced policy makes the caller acknowledge the unknown action; false under
        // enforce-like policy keeps it queued.
        return !enforceLike;
    }

    /// <summary>
    /// setLimit: the new device limit is the account's period baseline plus the requested
    /// limit; "applied" is true only when the device write verifies.
    /// </summary>
    private async Task<bool> ApplySetLimitAsync(
        IPrinterAdapter adapter, List<AccountDto> accounts, string printerName,
        string kyoId, string accName, Dictionary<string, string> payload, CancellationToken ct)
    {
        // Example: baseline 1200 and requested 300 give a device limit of 1500; a requested 0, or
        // no matching account, sends the requested value unchanged.
        int requestedLimit = int.TryParse(payload.GetValueOrDefault("pageLimit"), out var pl) ? pl : 0;
        // Matches on Kyocera id and an ordinal, case-sensitive printer name.
        var matched = accounts.FirstOrDefault(a => a.KyoceraId == kyoId && a.PrinterName == printerName);
        int newKyoceraLimit = matched is not null && requestedLimit > 0
            ? matched.PeriodBaseline + requestedLimit
            : requestedLimit;
        return (await adapter.UpsertAccountAsync(new DeviceAccountMutation(
            DeviceAccountAction.SetLimit, kyoId, accName, newKyoceraLimit), ct)).Ok;
    }

    /// <summary>
    /// resetPeriod: read the account's current raw counter, send it to the cloud as the
    /// new baseline and clear the cached PC page count.
    /// </summary>
    private async Task<bool> ApplyResetPeriodAsync(
        IPrinterAdapter adapter, HttpClient http, LicenseInfo license, string baseUrl,
        List<AccountDto> accounts, string printerName, string kyoId, string accName,
        CancellationToken ct)
    {
        var counters = await adapter.ReadCountersAsync(new[] { kyoId }, ct);
        // An account the device returns no counter for is sent as a baseline of 0.
        int rawCounter = counters.TryGetValue(kyoId, out var raw) ? raw : 0;

        // An exception thrown while reading or posting leaves this method, ending the cycle with
        // the change unacknowledged.
        await PostJsonAsync(http, license, baseUrl + "/api/sync/kyocera/sync-counters",
            new
            {
                printerName,
                counters = new[] { new { kyoceraId = kyoId, rawCounter, isReset = true } }
            }, ct);

        // The cached PC page count is cleared by the cloud account id, not the Kyocera id.
        var matched = accounts.FirstOrDefault(a => a.KyoceraId == kyoId && a.PrinterName == printerName);
        if (matched is not null)
            _cache.ClearPcPages(matched.Id);

        _logger.LogInformation("Reset period for '{Acc}' on {Printer}: rawCounter={Raw} sent as baseline.",
            accName, printerName, rawCounter);
        return true;
    }

    private async Task AcknowledgeChangeAsync(HttpClient http, string baseUrl, int changeId, CancellationToken ct)
    {
        // A failed acknowledgement is only logged; the change stays in the cloud queue and may be
        // pulled and applied again next cycle.
        try { using var resp = await http.DeleteAsync($"{baseUrl}/api/sync/kyocera/pending-changes/{changeId}", ct); resp.EnsureSuccessStatusCode(); }
        catch (Exception ex) { _logger.LogWarning(ex, "Failed to acknowledge pending change #{Id}.", changeId); }
    }

    private async Task PollAndPushCountersAsync(
        HttpClient http, string baseUrl,
        List<ConfiguredPrinter> printers,
        List<AccountDto> accounts,
        LicenseInfo license,
        CancellationToken ct)
    {
        // Accounts are grouped by printer name ignoring case, matching how printers are looked up
        // elsewhere in the cycle.
        var byPrinter = accounts.GroupBy(a => a.PrinterName, StringComparer.OrdinalIgnoreCase)
                                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);

        foreach (var printer in printers)
        {
            if (ct.IsCancellationRequested) break;

            byPrinter.TryGetValue(printer.Name, out var printerAccounts);
            // Printers without accounts are still connected so their posture is reported.
            bool hasAccounts = printerAccounts?.Count > 0;

            try
            {
                // One adapter per printer per cycle, disposed at the end of each iteration,
                // including on continue.
                await using var adapter = _adapters.Create(printer, _logger, "kyocera");

                if (!await adapter.ConnectAsync(ct))
                {
                    _deviceHealth.ReportFailure(printer.Name, "command_center_login_failed");
                    continue;
                }
                _deviceHealth.ReportSuccess(printer.Name);

                // Posture always syncs (independent of whether accounts are configured) so
                // the cloud reflects what the device actually enforces.
                var posture = await adapter.ReadUnattributedPostureAsync(ct);
                // A null posture posts nothing for this printer.
                if (posture is not null)
                {
                    await PostJsonAsync(http, license, baseUrl + "/api/sync/kyocera/printer-posture",
                        new { printerName = printer.Name,
                              jobAccountingEnabled = posture.JobAccountingEnabled,
                              unattributedJobsRejected = posture.UnattributedJobsRejected }, ct);
                }

                // Counters are skipped when nothing is configured.
                if (!hasAccounts) continue;

                // Only the ids present in the returned dictionary are pushed, so an account the
                // device does not report is simply absent from the payload.
                var counters = await adapter.ReadCountersAsync(
                    printerAccounts!.Select(a => a.KyoceraId), ct);

                var payload = new
                {
                    printerName = printer.Name,
                    counters = counters.Select(kvp =>
                        new { kyoceraId = kvp.Key, rawCounter = kvp.Value, isReset = false })
                };

                await PostJsonAsync(http, license, baseUrl + "/api/sync/kyocera/sync-counters", payload, ct);
                foreach (var kvp in counters)
                    _logger.LogInformation("Counter push: printer='{P}' account={Id} rawCounter={V}",
                        printer.Name, kvp.Key, kvp.Value);
            }
            catch (Exception ex)
            {
                // The exception type name is the health reason; catching per printer keeps the
                // remaining printers polled.
                _deviceHealth.ReportFailure(printer.Name, ex.GetType().Name);
                _logger.LogWarning(ex, "Counter poll failed for printer '{P}'.", printer.Name);
            }
        }
    }

    private async Task LoadCacheFromDbAsync(AppDbContext db, CancellationToken ct)
    {
        // Restores only when the in-memory cache holds no accounts, so after a fresh cloud pull
        // the cloud data is never overwritten by the older snapshot.
        if (_cache.Snapshot.Accounts.Length > 0) return;
        var saved = await db.CachedAccountSnapshots.AsNoTracking().FirstOrDefaultAsync(ct);
        if (saved is null || string.IsNullOrWhiteSpace(saved.AccountsJson)) return;
        try
        {
            // A JSON null deserializes to an empty array rather than failing.
            var accounts = JsonSerializer.Deserialize<PrinterAccountInfo[]>(saved.AccountsJson, _json) ?? [];
            _cache.Update(saved.QuotaMode, saved.SiteLimit, accounts);
            _logger.LogInformation("Loaded {Count} cached Kyocera account(s) from local SQLite.", accounts.Length);
        }
        catch (Exception ex)
        {
            // An unreadable snapshot leaves the cache unchanged until the next successful quota
            // pull.
            _logger.LogWarning(ex, "Cached Kyocera snapshot unreadable — waiting for cloud.");
        }
    }

    private async Task SaveCacheToDbAsync(AppDbContext db, CancellationToken ct)
    {
        var snap = _cache.Snapshot;
        var json = JsonSerializer.Serialize(snap.Accounts, _json);
        // The table holds at most the one row this method writes: created with Id 1 on first save
        // and updated in place afterwards.
        var saved = await db.CachedAccountSnapshots.FirstOrDefaultAsync(ct);
        if (saved is null)
        {
            db.CachedAccountSnapshots.Add(new CachedAccountSnapshot
            {
                Id = 1,
                QuotaMode = snap.QuotaMode,
                SiteLimit = snap.SiteLimit,
                AccountsJson = json,
                SavedAt = DateTime.UtcNow
            });
        }
        else
        {
            saved.QuotaMode = snap.QuotaMode;
            saved.SiteLimit = snap.SiteLimit;
            saved.AccountsJson = json;
            saved.SavedAt = DateTime.UtcNow;
        }
        await db.SaveChangesAsync(ct);
    }

    private static Dictionary<string, string> ParsePayload(string? json)
    {
        // ParsePayload flattens the top-level JSON object into strings; a null or empty payload
        // gives an empty dictionary.
        if (string.IsNullOrEmpty(json)) return new();
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Non-string values keep their raw JSON text, so {"pageLimit":300} becomes "300",
            // which int.TryParse accepts. A non-object root or a duplicate property name throws
            // and falls to the catch below.
            return doc.RootElement.EnumerateObject()
                .ToDictionary(p => p.Name,
                    p => p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString() ?? ""
                        : p.Value.ToString());
        }
        catch { return new(); }
    }

    // ── Shared DTOs ───────────────────────────────────────────────────────────

    private sealed class QuotasEnvelope
    {
        public string? QuotaMode { get; set; }
        public int SitePageLimit { get; set; }
        /// <summary>
        /// Null when the cloud omits the list; the cycle treats that as no accounts.
        /// </summary>
        public List<AccountDto>? Accounts { get; set; }
    }

    private sealed class AccountDto
    {
        public int Id { get; set; }
        public string PrinterName { get; set; } = "";
        public string KyoceraId { get; set; } = "";
        public string AccountName { get; set; } = "";
        public string? PcName { get; set; }
        public int PageLimit { get; set; }
        public int PageCount { get; set; }
        public int PcPageCount { get; set; }
        /// <summary>
        /// Raw device counter at the start of the current period; setLimit adds the requested limit
        /// to it.
        /// </summary>
        public int PeriodBaseline { get; set; }
        public bool IsBlocked { get; set; }
    }

    private sealed class PendingChangeDto
    {
        public int Id { get; set; }
        public string Action { get; set; } = "";
        /// <summary>
        /// Null for site-scoped actions, and for other actions marks a change whose parent account
        /// is gone.
        /// </summary>
        public int? PrinterAccountId { get; set; }
        public string? Payload { get; set; }
    }

    /// <summary>
    /// Routes every post through the shared cloud helper with the worker's camel-case options.
    /// </summary>
    private static Task PostJsonAsync(HttpClient http, LicenseInfo license,
        string url, object payload, CancellationToken ct)
        => PrintControl.Security.CloudHttp.PostJsonAsync(http, license, url, payload, _json, ct);
}
