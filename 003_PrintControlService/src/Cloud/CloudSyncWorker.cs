/*
 * Keeps this print-control agent in step with its cloud endpoint through a hosted loop that runs
 * one sync cycle 5 seconds after start and then every 30 seconds. Each cycle first applies Find-Me
 * decisions queued locally during outages. If a license row with key and endpoint exists, it then
 * pushes unsent job audit records, pulls and HMAC-verifies the signed policy envelope, reports
 * agent version, and pushes printer status and SNMP discoveries. When the license gate passes, it
 * also relays operator decisions and printer configs queued in the cloud. One database context and
 * the tracked license row are shared by every step, and that row collects the sync outcome that is
 * saved on success or failure. Approvals release a held job only once MintReleaseSpatAsync reports
 * success.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;
using PrintControlService.Offline;
using PrintControlService.Policy;
using PrintControlService.License;
using PrintControlService.Printing;
using PrintControlService.Spooler;
using PrintControlService.Snmp;
using PrintControlService.Storage;

namespace PrintControlService.Cloud;

/// <summary>
/// Holds no sync state of its own beyond injected collaborators and the fixed interval, so every
/// cycle re-reads the license, queues and quotas from the database.
/// </summary>
public class CloudSyncWorker : BackgroundService
{
    private readonly ILogger<CloudSyncWorker>          _logger;
    private readonly IDbContextFactory<AppDbContext>   _dbFactory;
    private readonly IHttpClientFactory                _httpFactory;
    private readonly PrinterMonitorRegistry            _registry;
    private readonly SnmpWorker                        _snmpWorker;
    private readonly SpatAuthority                     _spat;
    private readonly IConfiguration                    _config;
    /// <summary>
    /// The delay is awaited after each cycle finishes, so this is the gap between cycles, not a
    /// fixed schedule; a slow 10-second cycle gives a 40-second period.
    /// </summary>
    private readonly TimeSpan                          _interval = TimeSpan.FromSeconds(30);

    public CloudSyncWorker(
        ILogger<CloudSyncWorker>         logger,
        IDbContextFactory<AppDbContext>  dbFactory,
        IHttpClientFactory               httpFactory,
        PrinterMonitorRegistry           registry,
        SnmpWorker                       snmpWorker,
        SpatAuthority                    spat,
        IConfiguration                   config)
    {
        _logger      = logger;
        _dbFactory   = dbFactory;
        _httpFactory = httpFactory;
        _registry    = registry;
        _snmpWorker  = snmpWorker;
        _spat        = spat;
        _config      = config;
    }

    /// <summary>
    /// Cancellation makes Task.Delay throw, which ends the loop; the loop condition only matters if
    /// the token is cancelled while a cycle is running.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger.LogInformation("CloudSyncWorker started. Interval: {Interval}", _interval);

        // Initial delay — let monitors warm up first
        await Task.Delay(TimeSpan.FromSeconds(5), stoppingToken);

        // The first cycle runs right after the warm-up wait rather than waiting a full interval.
        await RunSyncCycleAsync(stoppingToken);

        while (!stoppingToken.IsCancellationRequested)
        {
            await Task.Delay(_interval, stoppingToken);
            await RunSyncCycleAsync(stoppingToken);
        }
    }

    // ── Private DTOs ────────────────────────────────────────────────────────

    private sealed class CloudQuotaEnvelope
    {
        /// <summary>
        /// A null value is stored as "perUser" when applied.
        /// </summary>
        public string? QuotaMode { get; set; }
        /// <summary>
        /// Taken as-is, including zero; only the used count is merged with local usage.
        /// </summary>
        public int SitePageLimit { get; set; }
        public int SitePagesUsed { get; set; }
        public string? FindMeMode { get; set; }
        public string? OfflineMode { get; set; }
        /// <summary>
        /// Only a positive value overwrites the license, so 0 from a cloud that omits the field
        /// keeps the local limit.
        /// </summary>
        public int MaxOfflineHours { get; set; }
        /// <summary>
        /// Unlike the two toggles below, an omitted field turns presence checking off.
        /// </summary>
        public bool RequirePresence { get; set; } = false;

        /// <summary>SPAT — per-job cloud-signed release tokens. Defaults ON so a
        /// cloud response without the field keeps enforcement enabled.</summary>
        public bool SpatEnabled { get; set; } = true;

        /// <summary>SPAT-LPD — secure mediated delivery (SPEC-lpd-secure.md).
        /// Default ON preserves the strictest posture for a cloud response that
        /// omits the field.</summary>
        public bool SecureSmb { get; set; } = true;

        /// <summary>PathLock rollout mode pushed by cloud: "observe" (LOG ONLY),
        /// "recommend" (alert + operator approval via Find-Me), "enforce" (auto-block).
        /// Selector only — the baseline (SPEC-path-allowlist.md) is always operator-local.</summary>
        public string? PathLockMode { get; set; }

        /// <summary>
        /// Null is treated as an empty list; users absent from the list are never deleted locally.
        /// </summary>
        public List<CloudQuotaDto>? Quotas { get; set; }

        /// <summary>
        /// Signed PrintPolicy-v1 pack (SPEC-print-policy.md). The cloud emits a raw
        /// JSON object here; <see cref="PrintPolicyEngine.UpdateFromCloud"/>
        /// accepts either the full pack or a bare rules array and fails closed on
        /// anything unparseable. Older clouds omit the field — keep the last-known
        /// pack in that case (same keep-last-cache rule as the rest of the sync).
        /// </summary>
        public CloudPrintPoliciesDto? PrintPolicies { get; set; }

        /// <summary>
        /// Signed policy section (canonical JCS string) + HMAC. Verified against
        /// licence key + agent token before any apply.
        /// </summary>
        public string? PolicyJson { get; set; }
        /// <summary>
        /// A blank value throws "policy-hmac-missing", which the cycle's catch block treats like a
        /// credential rejection and marks AuthRevoked.
        /// </summary>
        public string? PolicyHmac { get; set; }
        /// <summary>
        /// Read from the outer envelope before the signed section replaces it; an unparseable value
        /// leaves LastCloudUtc unchanged.
        /// </summary>
        public string? IssuedAt { get; set; }
    }

    /// <summary>Rules are kept as raw JSON so the encoding produced by the cloud
    /// (and HMAC-signed from it) is preserved byte-for-byte into the cache.</summary>
    private sealed class CloudPrintPoliciesDto
    {
        /// <summary>
        /// Forwarded unchanged to the policy engine, which receives the version together with the
        /// mode and rules text.
        /// </summary>
        public int Version { get; set; }
        /// <summary>
        /// Logged as "enforce" when null; the null itself is what gets passed to the engine.
        /// </summary>
        public string? Mode { get; set; }
        /// <summary>
        /// Any value that is not a JSON array, including a missing field, is turned into "[]"
        /// before being passed on.
        /// </summary>
        public JsonElement Rules { get; set; }
    }

    /// <summary>
    /// One per-user quota row, matched to local rows by exact UserName.
    /// </summary>
    private sealed class CloudQuotaDto
    {
        public string UserName { get; set; } = "";
        public int AllowedPages { get; set; }
        public int UsedPages { get; set; }
        /// <summary>
        /// Compared for exact equality with the stored PeriodEnd to decide whether the cloud has
        /// started a new quota period.
        /// </summary>
        public DateTime PeriodEnd { get; set; }
        public bool IsBlocked { get; set; }
    }

    // ── Private helpers ──────────────────────────────────────────────────────

    private async Task RunSyncCycleAsync(CancellationToken ct)
    {
        // A single context serves every step of the cycle and is disposed when the cycle returns,
        // including the early return when no license exists.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // Apply any queued local (cloud-outage) decisions regardless of cloud sync.
        try { await ProcessLocalDecisionsAsync(db, ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Local decision failures are logged and never stop the cloud part of the cycle; the
            // filter lets cancellation propagate instead.
            _logger.LogError(ex, "Applying local decisions failed — retried next cycle.");
        }

        // Only the first license row is read; the whole cycle assumes one license per agent.
        var license = await db.Licenses.FirstOrDefaultAsync(ct);
        // Without a key or endpoint no network step runs at all and LastSyncError is not touched.
        if (license is null
            || string.IsNullOrEmpty(license.LicenseKey)
            || string.IsNullOrEmpty(license.CloudEndpoint))
        {
            // Even offline, the SPAT switch follows the stored flag so local approvals in later
            // cycles mint or skip tokens consistently.
            if (license is not null) _spat.SetEnabled(license.SpatEnabled);
            _logger.LogDebug("No license configured — skipping cloud sync.");
            return;
        }

        // Applied before the pull so the stored setting governs until the verified cloud value
        // replaces it.
        _spat.SetEnabled(license.SpatEnabled);
        _logger.LogInformation("Cloud sync → {Endpoint} (site: {Site})",
            license.CloudEndpoint, license.SiteName);

        // The client is built from the license and disposed at the end of the cycle, whichever
        // path exits.
        using var http = PrintControl.Security.CloudHttp.Create(_httpFactory, license);

        // A normalised endpoint differing from the stored one is written back to the tracked
        // license, so either SaveChangesAsync below persists it.
        var endpoint = PrintControl.Security.CloudHttp.NormalizeEndpoint(license.CloudEndpoint);
        if (license.CloudEndpoint != endpoint)
            license.CloudEndpoint = endpoint;

        // Order matters: jobs are pushed before the pull, and the pull can change license fields
        // such as SPAT and offline mode that later steps read. Any throw skips all remaining steps
        // and the success bookkeeping.
        try
        {
            await PushJobEventsAsync(db, license, http, endpoint, ct);
            await PullQuotaRulesAsync(db, license, http, endpoint, ct);
            // Set as soon as the signed pull has verified, before the version, status and decision
            // steps run.
            license.IsActive = true;
            license.AuthRevoked = false;
            // Swallows its own fetch and post errors, so a cloud without the version endpoint
            // never fails the cycle.
            await CheckAgentVersionAsync(license, http, endpoint, ct);
            await PushPrinterStatusesAsync(db, license, http, endpoint, ct);
            await PushDiscoveredPrintersAsync(license, http, endpoint, ct);
            // Relay queued decisions / printer config ONLY when licensed+fresh.
            if (LicenseGate.IsLicensed(license))
            {
                // Both relays are skipped together when the gate fails, leaving their queue
                // entries in the cloud for a later licensed cycle.
                await ProcessPendingDecisionsAsync(db, license, http, endpoint, ct);
                await ProcessPendingPrinterConfigsAsync(db, license, http, endpoint, ct);
            }
            else
                _logger.LogWarning("Unlicensed after sync pull — skipping pending decision/config apply.");

            // Success bookkeeping; both timestamps get the same moment because the policy cache is
            // refreshed only by a cycle that got this far.
            license.LastSyncedAt     = DateTime.UtcNow;
            license.PolicyCachedAt   = DateTime.UtcNow;
            license.LastSyncError    = null;
            license.CloudOnline      = true;
            license.AuthRevoked      = false;
            license.IsActive         = true;
            await db.SaveChangesAsync(ct);
            // Runs only after a successful save, so a failed cycle never triggers a backup.
            SqliteBackup.TryBackup(_logger);
            _logger.LogInformation("Cloud sync complete.");
        }
        catch (Exception ex)
        {
            // Any tracked changes made before the throw, such as the normalised endpoint, are
            // saved along with the error state.
            license.LastSyncError = ex.Message;
            license.CloudOnline = false;
            // HTTP 401 or 403, or a message containing "policy-hmac" (missing or mismatched
            // signature), flags AuthRevoked; timeouts and other errors leave it as it was and
            // offline mode applies.
            if (IsAuthFailure(ex) || ex.Message.Contains("policy-hmac", StringComparison.OrdinalIgnoreCase))
            {
                license.AuthRevoked = true;
                _logger.LogError(ex, "Cloud rejected credentials — fail-closed until a verified sync.");
            }
            else
                _logger.LogError(ex, "Cloud sync failed — enforcing offline policy {Mode}.", license.OfflineMode);
            await db.SaveChangesAsync(ct);
        }
    }

    // ── Audit (jobs → cloud) ─────────────────────────────────────────────────

    private async Task PushJobEventsAsync(
        AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // At most the 200 oldest unsent jobs go per cycle; a backlog of 450 drains over three
        // cycles as 200, 200, then 50.
        var unsent = await db.PrintJobs
            .Where(j => !j.SyncedToCloud)
            .OrderBy(j => j.ReceivedAt)
            .Take(200)
            .ToListAsync(ct);

        if (unsent.Count == 0) return;

        _logger.LogInformation("Pushing {Count} job(s) to cloud.", unsent.Count);

        // Decision is sent as the lower-cased enum name and timestamps as round-trip ISO 8601
        // strings.
        var payload = unsent.Select(j => new
        {
            j.UserName,
            j.PrinterName,
            j.DocumentName,
            j.PageCount,
            j.IsColor,
            j.IsDuplex,
            decision      = j.Decision.ToString().ToLower(),
            spoolerJobId  = j.SpoolerJobId,
            receivedAt    = j.ReceivedAt.ToString("O"),
            policyVersion = j.PolicyPackVersion,
            matchedRules  = j.PolicyMatchedRules,
            // Watermark result, so cloud audit carries what was actually printed.
            watermarkEnabled = j.WatermarkEnabled,
            watermarkText    = j.WatermarkText,
        });

        // If the post throws, no job is marked and the same batch is resent next cycle.
        await PrintControl.Security.CloudHttp.PostJsonAsync(http, license, $"{endpoint}/api/sync/jobs", payload, _json, ct);

        // Marked only after the post returned, so a job is never flagged synced without having
        // been sent.
        foreach (var j in unsent) j.SyncedToCloud = true;
        await db.SaveChangesAsync(ct);
    }

    // ── Quotas (cloud → service) ─────────────────────────────────────────────

    private async Task PullQuotaRulesAsync(
        AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        _logger.LogInformation("Pulling quota rules from cloud.");

        // A null response returns with nothing applied, and the cycle continues as if the pull had
        // succeeded.
        var envelope = await PrintControl.Security.CloudHttp.GetJsonAsync<CloudQuotaEnvelope>(http, license, $"{endpoint}/api/sync/quotas", _json, ct);
        if (envelope is null) return;

        // ── Signed policy verification (fail-closed) ─────────────────────
        if (string.IsNullOrWhiteSpace(envelope.PolicyHmac))
            throw new InvalidOperationException("policy-hmac-missing");
        // Verified with the license key and agent token before any field is applied; a failure
        // throws "policy-hmac-mismatch" and nothing from this response is stored.
        if (string.IsNullOrWhiteSpace(envelope.PolicyJson)
            || !PolicyHmac.Verify(license.LicenseKey, license.AgentToken,
                envelope.PolicyJson, envelope.PolicyHmac))
        {
            throw new InvalidOperationException("policy-hmac-mismatch");
        }
        if (DateTime.TryParse(envelope.IssuedAt, null, System.Globalization.DateTimeStyles.RoundtripKind, out var issued))
            license.LastCloudUtc = issued.ToUniversalTime();
        // Apply only what the signature covers: the verified policy section.
        envelope = JsonSerializer.Deserialize<CloudQuotaEnvelope>(envelope.PolicyJson, _json)
            ?? throw new InvalidOperationException("policy-hmac-mismatch");

        // From here envelope is the re-parsed signed section, so fields present only in the
        // unsigned outer object are ignored.
        license.QuotaMode       = envelope.QuotaMode ?? "perUser";
        // Example for the next line: local used 120, cloud 100 keeps 120; cloud 150 raises it to
        // 150.
        license.SitePageLimit   = envelope.SitePageLimit;
        // Keep server authoritative upward; never regress local part-period usage.
        license.SitePagesUsed   = Math.Max(license.SitePagesUsed, envelope.SitePagesUsed);
        // Blank or missing values keep the current local mode.
        if (!string.IsNullOrWhiteSpace(envelope.FindMeMode))
            license.FindMeMode  = envelope.FindMeMode;
        if (!string.IsNullOrWhiteSpace(envelope.OfflineMode))
            license.OfflineMode = envelope.OfflineMode;
        if (envelope.MaxOfflineHours > 0)
            license.MaxOfflineHours = envelope.MaxOfflineHours;
        // Security toggles from the cloud govern local behaviour immediately.
        license.SpatEnabled     = envelope.SpatEnabled;
        // Switched in the same step so any token minting later in this cycle already follows the
        // cloud setting.
        _spat.SetEnabled(envelope.SpatEnabled);
        license.RequirePresence = envelope.RequirePresence;
        // Both this and SpatEnabled default to true when the cloud omits them.
        license.SecureSmb       = envelope.SecureSmb;
        if (!string.IsNullOrWhiteSpace(envelope.PathLockMode))
        {
            // Trimmed and lower-cased; "Enforce" becomes "enforce", while an unknown value such as
            // "block" falls back to "observe". A blank value leaves the current mode.
            var pathLockMode = envelope.PathLockMode.Trim().ToLowerInvariant();
            license.PathLockMode = pathLockMode is "enforce" or "recommend" or "observe"
                ? pathLockMode : "observe";
        }

        // POLICY-PACK-v1 §5: integrity-check and atomically swap the print-policy
        // pack (version-monotonic). Absent from an older cloud → keep last pack.
        // Parse the rules subtree from the raw JSON element so the producer's
        // exact encoding (what the HMAC covers) is what gets cached and applied.
        if (envelope.PrintPolicies is not null)
        {
            var rulesJson = envelope.PrintPolicies.Rules.ValueKind == JsonValueKind.Array
                ? envelope.PrintPolicies.Rules.GetRawText()
                : "[]";
            // Acceptance and version checks happen in the engine; this method only supplies the
            // inputs and logs the rules text length.
            PrintControlService.Policy.PrintPolicyEngine.UpdateFromCloud(
                envelope.PrintPolicies.Version,
                envelope.PrintPolicies.Mode,
                rulesJson);
            _logger.LogInformation("PrintPolicy pack synced — v{Ver} mode={Mode} rulesBytes={Len}",
                envelope.PrintPolicies.Version, envelope.PrintPolicies.Mode ?? "enforce",
                rulesJson.Length);
        }

        // Upsert per-user quotas
        foreach (var cq in envelope.Quotas ?? new List<CloudQuotaDto>())
        {
            // One query per user, matched by exact user name.
            var existing = await db.UserQuotas.FirstOrDefaultAsync(q => q.UserName == cq.UserName, ct);

            if (existing is null)
            {
                // Users first seen from the cloud are created as known users with the cloud's
                // usage count.
                db.UserQuotas.Add(new UserQuota
                {
                    UserName     = cq.UserName,
                    AllowedPages = cq.AllowedPages,
                    UsedPages    = cq.UsedPages,
                    PeriodEnd    = cq.PeriodEnd,
                    IsKnownUser  = true,
                    IsBlocked    = cq.IsBlocked,
                    LastSyncedAt = DateTime.UtcNow,
                });
            }
            else
            {
                existing.AllowedPages = cq.AllowedPages;
                // Example: stored 30, cloud 25. With the same PeriodEnd usage stays 30; with a
                // different PeriodEnd it becomes 25.
                bool newPeriod = existing.PeriodEnd != cq.PeriodEnd;
                existing.PeriodEnd    = cq.PeriodEnd;
                existing.IsBlocked    = cq.IsBlocked;
                existing.LastSyncedAt = DateTime.UtcNow;
                // Same period: cloud & local increments race in 30 s windows —
                // never regress local usage (bypass-abuse).
                // New period: cloud has definitively rolled over.
                existing.UsedPages    = newPeriod ? cq.UsedPages : Math.Max(existing.UsedPages, cq.UsedPages);
            }
        }

        // Saves the quota rows and the license fields changed above in one call.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation(
            "Quota pull complete — mode: {Mode}, {Count} user rule(s).",
            license.QuotaMode, envelope.Quotas?.Count ?? 0);
    }

    // ── Agent version (cloud → local UI) ─────────────────────────────────────

    private async Task CheckAgentVersionAsync(
        LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // Computed before the network call so the snapshot and status post carry it even if the
        // fetch fails.
        var local = LocalAgentVersion();
        AgentVersionDto? remote = null;
        // A failed fetch is logged at debug only; remote stays null and the cycle goes on.
        try
        {
            remote = await PrintControl.Security.CloudHttp.GetJsonAsync<AgentVersionDto>(http, license, $"{endpoint}/api/sync/agent-version", _json, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "agent-version check skipped.");
        }

        var remoteVer = remote?.Version?.Trim();
        // An update is flagged only when the cloud reported a non-empty version that compares
        // higher than the local one.
        var updateAvailable = !string.IsNullOrEmpty(remoteVer)
            && AgentUpdateState.CompareVersions(local, remoteVer) < 0;

        // Written each cycle, even after a failed fetch, so it replaces the previous result.
        AgentUpdateState.Write(new AgentUpdateState.Snapshot
        {
            LocalVersion     = local,
            RemoteVersion    = remoteVer,
            UpdateAvailable  = updateAvailable,
            DownloadUrl      = remote?.Url,
            Sha256           = remote?.Sha256,
            Notes            = remote?.Notes,
            CheckedAt        = DateTime.UtcNow,
        });

        if (updateAvailable)
        {
            _logger.LogWarning(
                "Agent update available: local {Local} < cloud {Remote}. Download: {Url}",
                local, remoteVer, remote?.Url ?? "(see cloud downloads)");
            // Called on every cycle while an update is available, so a new entry is written about
            // every 30 seconds until the agent is upgraded.
            WriteUpdateEventLog(
                $"PrintControl update available: {local} → {remoteVer}. " +
                "Install from cloud downloads (no silent auto-update).");
        }

        try
        {
            // Post failures are logged at debug only and never fail the cycle.
            await PrintControl.Security.CloudHttp.PostJsonAsync(http, license, $"{endpoint}/api/sync/agent-status", new
            {
                version         = local,
                updateAvailable,
                remoteVersion   = remoteVer,
            }, _json, ct);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "agent-status push skipped.");
        }
    }

    /// <summary>Assembly file/informational version without 4th ".0" build padding.</summary>
    private static string LocalAgentVersion()
    {
        // Uses the assembly version, not the file or informational version attributes.
        var v = Assembly.GetExecutingAssembly().GetName().Version;
        // Fallback when the assembly has no version.
        if (v is null) return "0.0.0";
        // .NET sets Revision=-1 when omitted; format as Major.Minor.Build
        if (v.Revision <= 0 && v.Build >= 0)
            return $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}";
        return v.ToString();
    }

    [SupportedOSPlatform("windows")]
    private void WriteUpdateEventLog(string message)
    {
        try
        {
            const string logName = "Application";
            const string source = "PrintControlService";
            // Registering a source needs administrative rights; that failure, like any other here,
            // is only logged at debug level.
            if (!EventLog.SourceExists(source))
                EventLog.CreateEventSource(source, logName);
            EventLog.WriteEntry(source, message, EventLogEntryType.Warning, eventID: 1100);
        }
        catch (Exception ex)
        {
            // Non-fatal; Windows Event Viewer is auxiliary visibility.
            _logger.LogDebug(ex, "Failed to write update Event Log entry.");
        }
    }

    // ── Printer status push (device → cloud) ────────────────────────────────

    private async Task PushPrinterStatusesAsync(
        AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // Every status row is sent each cycle, changed or not, and nothing is marked afterwards.
        var statuses = await db.PrinterStatuses.ToListAsync(ct);
        if (statuses.Count == 0) return;

        _logger.LogInformation("Pushing {Count} printer status(es) to cloud.", statuses.Count);

        // PolledAt is serialised as a round-trip ISO 8601 string; the JSON columns are sent as the
        // strings stored.
        var payload = statuses.Select(s => new
        {
            s.PrinterName,
            s.IpAddress,
            s.Status,
            s.TotalPageCount,
            s.PagesToday,
            s.TonersJson,
            s.ErrorState,
            polledAt = s.PolledAt.ToString("O"),
            s.Vendor,
            s.Manufacturer,
            s.Model,
            s.SerialNumber,
            s.CapabilitiesJson,
        });

        await PrintControl.Security.CloudHttp.PostJsonAsync(http, license, $"{endpoint}/api/sync/printer-status", payload, _json, ct);
    }

    // ── Pending operator decisions (cloud → device) ─────────────────────────

    private async Task ProcessPendingDecisionsAsync(
        AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // Each entry is acknowledged with a DELETE after handling, except in the two cases that
        // `continue` below.
        var pending = await PrintControl.Security.CloudHttp.GetJsonAsync<List<PendingDecisionDto>>(http, license, $"{endpoint}/api/sync/pending-decisions", _json, ct);
        if (pending is null || pending.Count == 0) return;

        _logger.LogInformation("Processing {Count} pending decision(s) from cloud.", pending.Count);

        // Checked once for the whole batch, so a mid-batch license change does not apply until the
        // next cycle.
        bool licensedNow = LicenseGate.IsLicensed(license);

        foreach (var d in pending)
        {
            // Unlicensed approvals are skipped without acknowledgement, so the cloud keeps them
            // queued, while blocks are still applied.
            if (!licensedNow && d.Action == "approve")
            {
                _logger.LogWarning("Unlicensed — leaving cloud approve #{Id} for job {Job} on '{Printer}' queued (license required).",
                    d.Id, d.SpoolerJobId, d.PrinterName);
                continue;
            }

            bool ok;
            if (d.Action == "approve")
            {
                // The token and gateway endpoint minted here travel with the release; the cloud's
                // TargetPrinterName chooses the destination.
                var (mintOk, token, gwHost, gwPort) = await MintReleaseSpatAsync(
                    db, license, d.PrinterName, d.TargetPrinterName, d.SpoolerJobId, ct);
                if (!mintOk)
                {
                    _logger.LogWarning("SPAT mint failed for approve #{Id} on '{Printer}' — leaving held (fail-closed).",
                        d.Id, d.PrinterName);
                    // Skipping the DELETE below keeps the decision queued in the cloud for the
                    // next cycle.
                    continue;   // retried on the next sync cycle
                }
                // False means no monitor handled the release, which is logged as a missing
                // monitor.
                ok = _registry.ReleaseHeld(d.PrinterName, d.SpoolerJobId, d.TargetPrinterName, _logger,
                    token, gatewayHost: gwHost, gatewayPort: gwPort);
            }
            else
            {
                // Any action other than the exact, case-sensitive "approve" is treated as a block.
                ok = _registry.ApplyDecision(d.PrinterName, d.SpoolerJobId, PrintDecision.Block);
                // The hold record is dropped so a later approval cannot find it.
                HoldStore.Forget(d.PrinterName, d.SpoolerJobId);
            }

            // Unapplied decisions are still acknowledged below, so a missing monitor drops the
            // decision instead of retrying it.
            if (!ok)
                _logger.LogWarning("Pending decision #{Id}: no monitor found for printer '{Printer}' — skipping.",
                    d.Id, d.PrinterName);
            else
                _logger.LogInformation("Applied decision #{Id}: {Action} job {SpoolerJobId} on {Printer}.",
                    d.Id, d.Action, d.SpoolerJobId, d.PrinterName);

            // Acknowledge regardless — avoid an infinite re-queue of
            // unapplyable decisions (retry would just loop otherwise).
            await PrintControl.Security.CloudHttp.DeleteAsync(http, $"{endpoint}/api/sync/pending-decisions/{d.Id}", ct);
        }
    }

    // ── Discovered printer push (local SNMP → cloud) ────────────────────────

    private async Task PushDiscoveredPrintersAsync(
        LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // Sends the SNMP worker's most recent discovery list in full each cycle.
        var printers = _snmpWorker.LastDiscovered;
        if (printers.Count == 0) return;

        _logger.LogInformation("Pushing {Count} discovered printer(s) to cloud.", printers.Count);

        // The SNMP community string is included for each printer.
        var payload = printers.Select(p => new
        {
            p.Name, p.IpAddress, p.Community,
            p.Vendor, p.Manufacturer, p.Model,
        });

        await PrintControl.Security.CloudHttp.PostJsonAsync(http, license, $"{endpoint}/api/sync/discovered-printers", payload, _json, ct);
    }

    // ── Pending printer configs (cloud → service) ────────────────────────────

    private async Task ProcessPendingPrinterConfigsAsync(
        AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        // Entries that are fetched but not processed stay queued in the cloud because only handled
        // entries are acknowledged.
        var configs = await PrintControl.Security.CloudHttp.GetJsonAsync<List<PendingPrinterConfigDto>>(http, license, $"{endpoint}/api/sync/pending-printer-configs", _json, ct);

        if (configs is null || configs.Count == 0) return;

        // Checked again here, so this method keeps configs queued even when called without the
        // caller's gate.
        if (!LicenseGate.IsLicensed(license))
        {
            _logger.LogWarning("Unlicensed — leaving {Count} pending printer config(s) queued (license required).", configs.Count);
            return;
        }

        _logger.LogInformation("Processing {Count} pending printer config(s) from cloud.", configs.Count);

        foreach (var c in configs)
        {
            // The "__REMOVE__" name is a removal command; the printer is matched by IP address and
            // both its config and status rows are deleted.
            if (c.Name == "__REMOVE__")
            {
                // Cloud signals: remove this printer entirely
                var existing = await db.ConfiguredPrinters
                    .FirstOrDefaultAsync(p => p.IpAddress == c.IpAddress, ct);
                if (existing is not null) db.ConfiguredPrinters.Remove(existing);

                var status = await db.PrinterStatuses
                    .FirstOrDefaultAsync(p => p.IpAddress == c.IpAddress, ct);
                if (status is not null) db.PrinterStatuses.Remove(status);

                // Saved before acknowledging, so a lost acknowledgement only repeats a removal
                // that already happened.
                await db.SaveChangesAsync(ct);
                await PrintControl.Security.CloudHttp.DeleteAsync(http, $"{endpoint}/api/sync/pending-printer-configs/{c.Id}", ct);
                _logger.LogInformation("Printer at {IP} removed by admin — stopped monitoring.", c.IpAddress);
                continue;
            }

            // Configs are matched by IP address, so a renamed printer at the same address updates
            // its existing row.
            var cfg = await db.ConfiguredPrinters
                .FirstOrDefaultAsync(p => p.IpAddress == c.IpAddress, ct);

            if (cfg is null)
            {
                db.ConfiguredPrinters.Add(new ConfiguredPrinter
                {
                    Name = c.Name, IpAddress = c.IpAddress,
                    SnmpCommunity = c.Community,
                    KyoceraAdmin = c.KyoceraAdmin, KyoceraPassword = c.KyoceraPassword,
                    IsActive = true, AddedAt = DateTime.UtcNow
                });
                _logger.LogInformation("Printer '{Name}' ({IP}) added from cloud config.", c.Name, c.IpAddress);
            }
            else
            {
                // Name and community always follow the cloud, while credentials change only when
                // sent, so a null keeps the stored values.
                cfg.Name = c.Name; cfg.SnmpCommunity = c.Community; cfg.IsActive = true;
                if (c.KyoceraAdmin is not null) cfg.KyoceraAdmin = c.KyoceraAdmin;
                if (c.KyoceraPassword is not null) cfg.KyoceraPassword = c.KyoceraPassword;
                if (c.KyoceraAdmin is not null)
                    _logger.LogInformation("Printer '{Name}': management credentials updated.", c.Name);
            }

            // Save precedes acknowledgement; if the DELETE throws, the same upsert is reapplied
            // next cycle with the same result.
            await db.SaveChangesAsync(ct);
            // Acknowledge — mark as applied so cloud deletes the queue entry
            await PrintControl.Security.CloudHttp.DeleteAsync(http, $"{endpoint}/api/sync/pending-printer-configs/{c.Id}", ct);
        }
    }

    // ── Local pending decisions (cloud outage → device) ──────────────────────

    private async Task ProcessLocalDecisionsAsync(AppDbContext db, CancellationToken ct)
    {
        // Runs before the license check of the cycle, so outage-time decisions are applied even
        // with no cloud configured.
        List<LocalJobDecision> pending;
        try
        {
            // Oldest first, so a job's decisions are applied in the order they were recorded.
            pending = await db.LocalJobDecisions
                .Where(d => !d.Applied)
                .OrderBy(d => d.CreatedAt)
                .ToListAsync(ct);
        }
        catch { return; }   // table may not exist on very old DBs

        if (pending.Count == 0) return;

        // Unlicensed: apply releases only (release is fail-open), never queued approvals.
        var license = await db.Licenses.FirstOrDefaultAsync(ct);
        // The license may be null; releases that are not approvals still go through when
        // unlicensed, and the skipped approvals remain unapplied for a later licensed cycle.
        if (!LicenseGate.IsLicensed(license))
        {
            foreach (var skip in pending.Where(x => string.Equals(x.Action, "approve", StringComparison.OrdinalIgnoreCase)))
                _logger.LogWarning("Unlicensed — skipping local approve for job {Job} on '{Printer}' (license required).",
                    skip.SpoolerJobId, skip.PrinterName);
            pending = pending
                .Where(x => !string.Equals(x.Action, "approve", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (pending.Count == 0) return;
        }
        else
            _spat.SetEnabled(license?.SpatEnabled ?? false);

        // Runs the same approve or block path as cloud decisions, but marks rows Applied instead
        // of acknowledging them to the cloud.
        foreach (var d in pending)
        {
            bool ok;
            // Unlike cloud decisions, the action is compared ignoring case, so "Approve" also
            // releases.
            if (string.Equals(d.Action, "approve", StringComparison.OrdinalIgnoreCase))
            {
                var (mintOk, token, gwHost, gwPort) = await MintReleaseSpatAsync(
                    db, license, d.PrinterName, d.TargetPrinter, d.SpoolerJobId, ct);
                if (!mintOk)
                {
                    _logger.LogWarning("SPAT mint failed for local approve job {Job} on '{Printer}' — leaving held.",
                        d.SpoolerJobId, d.PrinterName);
                    // Only a mint failure leaves a row unapplied for a retry.
                    continue;   // Applied stays false → retried on next sync tick
                }
                ok = _registry.ReleaseHeld(d.PrinterName, d.SpoolerJobId, d.TargetPrinter, _logger,
                    token, gatewayHost: gwHost, gatewayPort: gwPort);
            }
            else
            {
                // Any non-approve action blocks the job and forgets its hold record.
                ok = _registry.ApplyDecision(d.PrinterName, d.SpoolerJobId, PrintDecision.Block);
                HoldStore.Forget(d.PrinterName, d.SpoolerJobId);
            }

            // Keep dashboard truth aligned after a Find-Me move.
            var job = await db.PrintJobs.FirstOrDefaultAsync(
                j => j.SpoolerJobId == d.SpoolerJobId && j.PrinterName == d.PrinterName, ct);
            // Matched by spooler job ID plus printer name, because spooler IDs are only unique per
            // printer.
            if (job is not null)
                job.Decision = string.Equals(d.Action, "approve", StringComparison.OrdinalIgnoreCase)
                    ? PrintDecision.Allow
                    : PrintDecision.Block;

            // Marked applied even when ok is false, so a decision whose monitor is missing is not
            // retried.
            d.Applied = true;
            _logger.LogInformation("Local Find-Me {Action} job {Job} on {Printer} → {Dest} applied={Ok}.",
                d.Action, d.SpoolerJobId, d.PrinterName, d.TargetPrinter ?? d.PrinterName, ok);
        }
        // One save for the whole batch; if it throws, no row is marked and all are reapplied next
        // cycle.
        await db.SaveChangesAsync(ct);
    }

    // ── SPAT helpers ────────────────────────────────────────────────────────

    /// <summary>
    /// Resolve destination + mint a per-job SPAT release token (Level 3, §5.3)
    /// for a decision about to be applied. Fail-closed on mint error — a
    /// SPAT-enabled fleet must not fall back to unauthenticated delivery
    /// (SPEC §10.2). Tokenless release only when the printer has no registered
    /// public key, or when SPAT is explicitly disabled.
    /// </summary>
    private async Task<(bool Ok, string? Token, string? GatewayHost, int GatewayPort)> MintReleaseSpatAsync(
        AppDbContext db, LicenseInfo? license,
        string printerName, string? targetPrinter, int spoolerJobId,
        CancellationToken ct)
    {
        // The release goes to the trimmed target printer when one is given, otherwise back to the
        // printer the job was held on.
        var dest = string.IsNullOrWhiteSpace(targetPrinter) ? printerName : targetPrinter.Trim();
        // The hold record supplies job identity for the token; it is looked up by job ID and
        // case-insensitive printer name and may be null.
        var held = HoldStore.Load().Find(r =>
            r.SpoolerJobId == spoolerJobId &&
            string.Equals(r.PrinterName, printerName, StringComparison.OrdinalIgnoreCase));

        // The destination config is matched by exact name and may be null; the resolver gets it
        // either way.
        var destPrinter = await db.ConfiguredPrinters.FirstOrDefaultAsync(p => p.Name == dest, ct);
        string? gwHost = null;
        // The default port is kept and the host stays null unless the resolver succeeds.
        int gwPort = GatewayTarget.DefaultPort;
        if (GatewayTarget.TryResolveOrRemap(_config, destPrinter, out var resolvedHost, out var resolvedPort))
        {
            gwHost = resolvedHost;
            gwPort = resolvedPort;
        }

        // The gateway target is resolved before this check, so a tokenless release still receives
        // it.
        if (!_spat.Enabled)
            return (true, null, gwHost, gwPort);   // operator opt-out: tokenless release

        // Without a hold record the token describes a one-page monochrome job by user "unknown"
        // named "Find-Me"; a stored page count of zero or less also becomes 1.
        var identity = new PrintJob
        {
            UserName      = held?.UserName ?? "unknown",
            PrinterName   = dest,
            DocumentName  = held?.DocumentName ?? "Find-Me",
            PageCount     = held is { PageCount: > 0 } ? held.PageCount : 1,
            IsColor       = held?.IsColor ?? false,
            SpoolerJobId  = spoolerJobId,
        };
        // The identity uses the destination printer, so the token is minted for where the job will
        // be released, not where it was held.
        var token = await _spat.TryMintAsync(license, identity, ct);
        // The "spat-disabled" reply means release without a token, not a failure.
        if (token == "spat-disabled")
            return (true, null, gwHost, gwPort);   // no registered key (SPEC §10.2)
        // An empty or null token is the fail-closed result that keeps the job held.
        if (string.IsNullOrEmpty(token))
            return (false, null, gwHost, gwPort);
        return (true, token, gwHost, gwPort);
    }

    // ── HTTP helpers ─────────────────────────────────────────────────────────

    private static bool IsAuthFailure(Exception ex) =>
        ex is HttpRequestException { StatusCode: System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden };

    // ── Private DTOs for pull responses ─────────────────────────────────────

    private static readonly JsonSerializerOptions _json = new()
    {
        PropertyNamingPolicy        = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };

    /// <summary>
    /// Action is compared exactly to "approve" by ProcessPendingDecisionsAsync; anything else
    /// blocks.
    /// </summary>
    private sealed class PendingDecisionDto
    {
        public int    Id             { get; set; }
        public int    SpoolerJobId   { get; set; }
        public string PrinterName    { get; set; } = "";
        public string Action         { get; set; } = "";
        /// <summary>
        /// Null or blank sends the release back to PrinterName.
        /// </summary>
        public string? TargetPrinterName { get; set; }
    }

    /// <summary>
    /// One queued printer change; a Name of "__REMOVE__" turns it into a removal by IP address.
    /// </summary>
    private sealed class PendingPrinterConfigDto
    {
        public int    Id            { get; set; }
        public string Name          { get; set; } = "";
        public string IpAddress     { get; set; } = "";
        /// <summary>
        /// Defaults to "public" when the cloud omits the field, and that value is then written to
        /// the stored config.
        /// </summary>
        public string Community     { get; set; } = "public";
        /// <summary>
        /// Null here and on the password keeps whatever credentials are already stored.
        /// </summary>
        public string? KyoceraAdmin    { get; set; }
        public string? KyoceraPassword { get; set; }
    }

    /// <summary>
    /// URL, hash and notes are copied into the update snapshot as received; nothing here downloads
    /// or checks them.
    /// </summary>
    private sealed class AgentVersionDto
    {
        public string? Version { get; set; }
        public string? Url     { get; set; }
        public string? Sha256  { get; set; }
        public string? Notes   { get; set; }
    }
}
