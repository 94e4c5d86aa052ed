/*
 * Runs the admin console's home page: it shows the newest stored license, the service status row
 * and today's job and page counts, and handles two form posts. Activate pings the cloud with the
 * entered key and token and saves the result as a license row. Verify pings again with the stored
 * credentials. Both posts build their HTTP client in CreateCloudClient and normalize the endpoint
 * in NormalizeEndpoint. Outcomes are stored in TempData before redirecting, and OnGetAsync copies
 * them into ViewData, so messages survive the redirect.
 */
using System.Net.Http.Headers;
using System.Security.Authentication;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using PrintControl.Security;
using PrintControlWeb.Data;
using PrintControlWeb.Models;

namespace PrintControlWeb.Pages;

public class IndexModel(WebDbContext db) : PageModel
{
    private readonly WebDbContext _db = db;

    /// <summary>
    /// Defaults to Arabic but each handler recomputes it from the request before producing any
    /// message text.
    /// </summary>
    public bool IsArabic { get; set; } = true;

    /// <summary>
    /// Bound from the posted form on POST handlers only, since BindProperty does not bind GET
    /// requests by default.
    /// </summary>
    [BindProperty]
    public ActivationInput Input { get; set; } = new();

    /// <summary>
    /// Null until a license row exists; the page view must cope with that.
    /// </summary>
    public LicenseInfo? License { get; set; }
    public ServiceStatus? ServiceStatus { get; set; }

    /// <summary>Total known users on this site.</summary>
    public int TotalUsers { get; set; }

    /// <summary>Jobs submitted today (server clock).</summary>
    public int JobsToday { get; set; }

    /// <summary>Pages printed today (sum of PageCount on today's jobs).</summary>
    public int PagesToday { get; set; }

    public async Task OnGetAsync()
    {
        IsArabic = Ui.IsArabic(Request);
        // Takes the row with the latest ActivatedAt, so the display reflects the most recent
        // activation even if several rows exist.
        License = await _db.Licenses.OrderByDescending(l => l.ActivatedAt).FirstOrDefaultAsync();
        // Looks up the status row by key 1 and gives null when that row is absent.
        ServiceStatus = await _db.ServiceStatuses.FindAsync(1);

        await LoadTodayStatsAsync();

        // Prefills the form's endpoint field so an admin re-activating sees the endpoint already
        // in use.
        Input.CloudEndpoint = ResolveDefaultEndpoint(License?.CloudEndpoint);

        // TempData entries are consumed on read, so a plain refresh after the redirect shows no
        // message.
        ViewData["Error"] = TempData["Error"];
        ViewData["Success"] = TempData["Success"];
    }

    public async Task<IActionResult> OnPostActivateAsync()
    {
        IsArabic = Ui.IsArabic(Request);
        // A blank key stops here, before any network call or database change.
        if (string.IsNullOrWhiteSpace(Input.LicenseKey))
        {
            TempData["Error"] = Ui.T(IsArabic, "مفتاح الترخيص مطلوب.", "License key is required.");
            return RedirectToPage();
        }

        var endpoint = NormalizeEndpoint(Input.CloudEndpoint);
        var key = Input.LicenseKey.Trim();
        // A missing token becomes an empty string, and CreateCloudClient then omits the token
        // header.
        var token = Input.AgentToken?.Trim() ?? "";

        try
        {
            using var http = CreateCloudClient(key, token);

            // The ping path is always appended here, which is why NormalizeEndpoint strips a
            // trailing /api.
            var resp = await http.GetAsync($"{endpoint}/api/sync/ping");
            var raw = await resp.Content.ReadAsStringAsync();
            var body = raw;
            // Only successful bodies are decrypted, with a key derived from the same key and token
            // pair sent as headers; error bodies are shown as received.
            if (resp.IsSuccessStatusCode)
                body = EnvelopeCrypto.UnwrapToJson(EnvelopeCrypto.DeriveKey(key, token), body);

            if (!resp.IsSuccessStatusCode)
            {
                TempData["Error"] = Ui.T(IsArabic,
                    $"السحابة رفضت الترخيص ({(int)resp.StatusCode}): {body}",
                    $"License rejected by cloud ({(int)resp.StatusCode}): {body}");
                return RedirectToPage();
            }

            // Case-insensitive matching lets the cloud send camelCase names; a literal JSON null
            // gives a null ping, hence the null-conditional reads below.
            var ping = JsonSerializer.Deserialize<PingResponse>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            // Runs before the Licenses query so the columns the entity maps exist even in an older
            // database file.
            EnsureLicenseSchema();
            var existing = await _db.Licenses.FirstOrDefaultAsync();
            // An empty token field keeps the token already stored instead of blanking it.
            if (string.IsNullOrEmpty(token) && existing is not null) token = existing.AgentToken; // keep previous
            if (existing is not null)
            {
                existing.LicenseKey = key;
                existing.AgentToken = token;
                existing.SiteName = ping?.Site ?? "";
                existing.TenantId = ping?.TenantId ?? "";
                existing.CloudEndpoint = endpoint;
                existing.ActivatedAt = DateTime.UtcNow;
                existing.IsActive = true;
                existing.LastSyncError = null;
                existing.CloudOnline = true;
                existing.SpatEnabled = true;
                existing.SecureSmb = true;
                // The existing row keeps its own non-blank modes and positive hour limit; only
                // blank values or a limit of zero or less get the defaults.
                if (string.IsNullOrWhiteSpace(existing.PathLockMode))
                    existing.PathLockMode = "observe";
                if (string.IsNullOrWhiteSpace(existing.OfflineMode))
                    existing.OfflineMode = "hold";
                if (existing.MaxOfflineHours <= 0)
                    existing.MaxOfflineHours = 72;
            }
            else
            {
                // A first activation sets every policy field explicitly rather than relying on
                // column defaults.
                _db.Licenses.Add(new LicenseInfo
                {
                    LicenseKey = key,
                    AgentToken = token,
                    SiteName = ping?.Site ?? "",
                    TenantId = ping?.TenantId ?? "",
                    CloudEndpoint = endpoint,
                    ActivatedAt = DateTime.UtcNow,
                    IsActive = true,
                    CloudOnline = true,
                    SpatEnabled = true,
                    RequirePresence = false,
                    SecureSmb = true,
                    PathLockMode = "observe",
                    OfflineMode = "hold",
                    MaxOfflineHours = 72,
                    QuotaMode = "perUser",
                    FindMeMode = "unknown",
                    AuthRevoked = false,
                });
            }
            await _db.SaveChangesAsync();

            // If the ping body lacked tenant or site, the concatenation simply leaves those parts
            // empty.
            TempData["Success"] = Ui.T(IsArabic, "تم التفعيل — " + ping?.Tenant + " / " + ping?.Site,
                "Activated — " + ping?.Tenant + " / " + ping?.Site);
        }
        catch (DbUpdateException dbex)
        {
            // The provider's own error is usually the inner exception, so its message is preferred
            // when present.
            var inner = dbex.InnerException?.Message ?? dbex.Message;
            TempData["Error"] = Ui.T(IsArabic,
                $"السحابة ردّت بنجاح لكن فشل حفظ الترخيص محلياً: {inner}",
                $"Cloud OK but local license save failed: {inner}");
        }
        catch (Exception ex)
        {
            var inner = ex.InnerException?.Message ?? ex.Message;
            TempData["Error"] = Ui.T(IsArabic,
                $"تعذّر الوصول إلى السحابة على {endpoint}: {inner}",
                $"Could not reach cloud at {endpoint}: {inner}");
        }

        return RedirectToPage();
    }

    /// <summary>
    /// Brings the Licenses table up to the shape the entity expects: create it if missing, add each
    /// later column, then fill NULLs.
    /// </summary>
    private void EnsureLicenseSchema()
    {
        // Every statement runs on its own, and any failure, such as adding a column that already
        // exists, is ignored so the steps after it still run.
        void Try(string sql)
        {
            try { _db.Database.ExecuteSqlRaw(sql); }
            catch { /* column already exists or table is different version */ }
        }

        Try("""
            CREATE TABLE IF NOT EXISTS Licenses (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                LicenseKey TEXT NOT NULL DEFAULT '',
                TenantId TEXT NOT NULL DEFAULT '',
                SiteName TEXT NOT NULL DEFAULT '',
                ActivatedAt TEXT NOT NULL DEFAULT '',
                ExpiresAt TEXT,
                IsActive INTEGER NOT NULL DEFAULT 0,
                LastSyncedAt TEXT,
                LastSyncError TEXT,
                CloudEndpoint TEXT NOT NULL DEFAULT '',
                QuotaMode TEXT NOT NULL DEFAULT 'perUser',
                SitePageLimit INTEGER NOT NULL DEFAULT 0,
                SitePagesUsed INTEGER NOT NULL DEFAULT 0,
                FindMeMode TEXT NOT NULL DEFAULT 'unknown',
                AgentToken TEXT NOT NULL DEFAULT ''
            )
            """);
        Try("ALTER TABLE Licenses ADD COLUMN QuotaMode TEXT NOT NULL DEFAULT 'perUser'");
        Try("ALTER TABLE Licenses ADD COLUMN SitePageLimit INTEGER NOT NULL DEFAULT 0");
        Try("ALTER TABLE Licenses ADD COLUMN SitePagesUsed INTEGER NOT NULL DEFAULT 0");
        Try("ALTER TABLE Licenses ADD COLUMN FindMeMode TEXT NOT NULL DEFAULT 'unknown'");
        Try("ALTER TABLE Licenses ADD COLUMN AgentToken TEXT NOT NULL DEFAULT ''");
        Try("ALTER TABLE Licenses ADD COLUMN OfflineMode TEXT NOT NULL DEFAULT 'hold'");
        Try("ALTER TABLE Licenses ADD COLUMN MaxOfflineHours INTEGER NOT NULL DEFAULT 72");
        Try("ALTER TABLE Licenses ADD COLUMN CloudOnline INTEGER NOT NULL DEFAULT 0");
        Try("ALTER TABLE Licenses ADD COLUMN PolicyCachedAt TEXT");
        Try("ALTER TABLE Licenses ADD COLUMN AuthRevoked INTEGER NOT NULL DEFAULT 0");
        Try("ALTER TABLE Licenses ADD COLUMN LastCloudUtc TEXT");
        // These four columns have no NOT NULL, so the UPDATE statements below fill any NULL they
        // hold with the same defaults.
        Try("ALTER TABLE Licenses ADD COLUMN SpatEnabled INTEGER DEFAULT 1");
        Try("ALTER TABLE Licenses ADD COLUMN RequirePresence INTEGER DEFAULT 0");
        Try("ALTER TABLE Licenses ADD COLUMN PathLockMode TEXT DEFAULT 'observe'");
        Try("ALTER TABLE Licenses ADD COLUMN SecureSmb INTEGER DEFAULT 1");
        Try("UPDATE Licenses SET SpatEnabled = 1 WHERE SpatEnabled IS NULL");
        Try("UPDATE Licenses SET SecureSmb = 1 WHERE SecureSmb IS NULL");
        Try("UPDATE Licenses SET RequirePresence = 0 WHERE RequirePresence IS NULL");
        Try("UPDATE Licenses SET PathLockMode = 'observe' WHERE PathLockMode IS NULL OR PathLockMode = ''");
        Try("UPDATE Licenses SET OfflineMode = 'hold' WHERE OfflineMode IS NULL OR OfflineMode = ''");
    }

    public async Task<IActionResult> OnPostVerifyAsync()
    {
        IsArabic = Ui.IsArabic(Request);
        // Verify loads the first stored row and changes only that row.
        var license = await _db.Licenses.FirstOrDefaultAsync();
        if (license is null)
        {
            TempData["Error"] = Ui.T(IsArabic, "لا يوجد ترخيص محفوظ بعد.", "No license saved yet.");
            return RedirectToPage();
        }

        try
        {
            // The client is built before normalization, so a bad endpoint fails at GetAsync and
            // ends in the catch block.
            using var http = CreateCloudClient(license.LicenseKey, license.AgentToken);
            var endpoint = NormalizeEndpoint(license.CloudEndpoint);

            var resp = await http.GetAsync($"{endpoint}/api/sync/ping");
            var body = await resp.Content.ReadAsStringAsync();
            if (resp.IsSuccessStatusCode)
                body = EnvelopeCrypto.UnwrapToJson(EnvelopeCrypto.DeriveKey(license.LicenseKey, license.AgentToken), body);

            if (resp.IsSuccessStatusCode)
            {
                license.IsActive = true;
                license.LastSyncError = null;
                await _db.SaveChangesAsync();
                TempData["Success"] = Ui.T(IsArabic, "متصل بالسحابة.", "Connected — " + body);
            }
            else
            {
                // A rejection marks the license inactive and records the status code; a network
                // exception leaves the row unchanged because nothing is saved there.
                license.IsActive = false;
                license.LastSyncError = $"Ping failed ({(int)resp.StatusCode})";
                await _db.SaveChangesAsync();
                TempData["Error"] = Ui.T(IsArabic,
                    $"السحابة رفضت المفتاح ({(int)resp.StatusCode}): {body}",
                    $"Cloud rejected the key ({(int)resp.StatusCode}): {body}");
            }
        }
        catch (Exception ex)
        {
            TempData["Error"] = Ui.T(IsArabic, "تعذّر الوصول إلى السحابة: " + ex.Message, "Could not reach cloud: " + ex.Message);
        }

        return RedirectToPage();
    }

    private async Task LoadTodayStatsAsync()
    {
        // Midnight on the server's local clock, so ReceivedAt is compared as local time.
        var today = DateTime.Today;
        TotalUsers = await _db.UserQuotas.CountAsync();
        JobsToday = await _db.PrintJobs.CountAsync(j => j.ReceivedAt >= today);
        // Casting to int? makes the sum of an empty set null instead of throwing, and ?? turns
        // that into 0 when no jobs arrived today.
        PagesToday = await _db.PrintJobs.Where(j => j.ReceivedAt >= today).SumAsync(j => (int?)j.PageCount) ?? 0;
    }

    /// <summary>HttpClient limited to TLS 1.2/1.3 that carries the license and agent headers.</summary>
    private static HttpClient CreateCloudClient(string licenseKey, string agentToken)
    {
        // A new handler and client are built per call, and the callers' using statements dispose
        // both after one request.
        var handler = new SocketsHttpHandler
        {
            SslOptions = { EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13 },
        };
        // A ping that has not finished within 15 seconds throws and ends in the caller's catch
        // block.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", licenseKey);
        if (!string.IsNullOrWhiteSpace(agentToken))
            http.DefaultRequestHeaders.TryAddWithoutValidation("X-Agent-Token", agentToken);
        // Sent on every request, including those without an agent token.
        http.DefaultRequestHeaders.TryAddWithoutValidation("X-PC-Enc", "v1");
        return http;
    }

    /// <summary>
    /// The activation field MUST be a cloud BASE url (e.g. https://cloud.vendor.example).
    /// We always append /api/sync/ping ourselves — so if the admin accidentally pastes
    /// the Swagger/API url (".../api" or ".../api/"), strip it so it still works.
    /// </summary>
    private static string NormalizeEndpoint(string? raw)
    {
        // A blank value falls back to the built-in default. For example, a value ending in /api/
        // first loses the slash and then the four-character /api suffix, and its http prefix
        // becomes https.
        var s = string.IsNullOrWhiteSpace(raw) ? Ui.CloudDefault : raw.Trim().TrimEnd('/');
        if (s.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
            s = s[..^4].TrimEnd('/');
        // WAN http:// -> https:// (HSTS). localhost stays http.
        if (s.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            && !s.Contains("localhost", StringComparison.OrdinalIgnoreCase)
            && !s.Contains("127.0.0.1"))
            s = "https://" + s["http://".Length..];
        // The localhost and loopback checks search the whole string, so a host merely containing
        // localhost also stays on plain http.
        return s;
    }

    /// <summary>
    /// Uses the stored endpoint; without one, falls back to the machine-wide cloud.url file,
    /// then to the built-in default.
    /// </summary>
    private static string ResolveDefaultEndpoint(string? stored)
    {
        // The stored value is only trimmed and stripped of a trailing slash, not passed through
        // NormalizeEndpoint.
        if (!string.IsNullOrWhiteSpace(stored))
            return stored.Trim().TrimEnd('/');
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "PrintControl", "cloud.url");
            if (System.IO.File.Exists(path))
            {
                var fromFile = System.IO.File.ReadAllText(path).Trim().TrimEnd('/');
                if (!string.IsNullOrWhiteSpace(fromFile))
                    return fromFile;
            }
        }
        catch { }
        return Ui.CloudDefault;
    }

    /// <summary>
    /// Shape of the decrypted ping JSON; fields the cloud leaves out keep their empty defaults.
    /// </summary>
    private sealed class PingResponse
    {
        public bool Ok { get; set; }
        public string Site { get; set; } = "";
        public string Tenant { get; set; } = "";
        public string TenantId { get; set; } = "";
    }
}

public class ActivationInput
{
    public string LicenseKey { get; set; } = "";
    public string AgentToken { get; set; } = "";
    /// <summary>
    /// On GET this default is replaced by ResolveDefaultEndpoint.
    /// </summary>
    public string CloudEndpoint { get; set; } = Ui.CloudDefault;
}
