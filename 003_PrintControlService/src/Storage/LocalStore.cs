using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;

namespace PrintControlService.Storage;

/// <summary>
/// Implementación de ILocalStore usando EF Core + SQLite.
/// Usa IDbContextFactory para crear una instancia fresca por operación,
/// evitando condiciones de carrera al usar el mismo contexto en múltiples hilos.
/// </summary>
public class LocalStore : ILocalStore
{
    private readonly IDbContextFactory<AppDbContext> _dbFactory;

    public LocalStore(IDbContextFactory<AppDbContext> dbFactory)
    {
        _dbFactory = dbFactory;
    }

    public async Task<LicenseInfo?> GetLicenseAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // There is at most one license row in use. FirstOrDefault returns null before activation.
        return await db.Licenses.FirstOrDefaultAsync();
    }

    /// <summary>
    /// Persiste la licencia activada. Crea el registro si no existe, o lo actualiza.
    /// cloudEndpoint puede llegar vacío si la respuesta del servidor no lo incluye;
    /// en ese caso se preserva el valor ya existente en la BD.
    /// </summary>
    public async Task SaveLicenseAsync(string licenseKey, string cloudEndpoint)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.Licenses.FirstOrDefaultAsync();

        if (existing == null)
        {
            // A new license row always starts inactive. When cloudEndpoint is blank, it is stored
            // as given on creation; the keep-old-value rule only applies to updates.
            db.Licenses.Add(new LicenseInfo
            {
                LicenseKey    = licenseKey,
                CloudEndpoint = cloudEndpoint,
                IsActive      = false,   // se activa cuando el EXE reporta activación exitosa
                AuthRevoked   = false,
                ActivatedAt   = DateTime.UtcNow
            });
        }
        else
        {
            // The key is always replaced. The endpoint and IsActive keep their stored values
            // unless the rules below change them.
            existing.LicenseKey = licenseKey;
            // Solo actualizar el endpoint si viene informado
            if (!string.IsNullOrWhiteSpace(cloudEndpoint))
                existing.CloudEndpoint = cloudEndpoint;
            // No resetear IsActive si ya estaba activa — el poller lo gestiona
            if (!existing.IsActive)
                existing.IsActive = false;
        }

        await db.SaveChangesAsync();
    }

    public async Task<UserQuota?> GetUserQuotaAsync(string userName)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Extraer solo el nombre corto para comparación (ej: "DOMINIO\usuario" → "usuario")
        string shortName = userName.Contains('\\')
            ? userName[(userName.LastIndexOf('\\') + 1)..]
            : userName;

        // Filtramos en memoria porque SQLite + EF no soporta StringComparison.OrdinalIgnoreCase en queries.
        var quotas = await db.UserQuotas.ToListAsync();
        // The first row in table order that matches either the full or the short name wins; a
        // full-name match is not preferred over it. A name ending in a backslash gives an empty
        // short name. The whole UserQuotas table is loaded on every call.
        return quotas.FirstOrDefault(q =>
            string.Equals(q.UserName, userName, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(q.UserName, shortName, StringComparison.OrdinalIgnoreCase));
    }

    public async Task IncrementUsageAsync(int quotaId, int pages)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // An unknown quotaId is a no-op. pages is not checked, so a negative value lowers
        // UsedPages.
        var quota = await db.UserQuotas.FindAsync(quotaId);
        if (quota != null)
        {
            quota.UsedPages += pages;
            await db.SaveChangesAsync();
        }
    }

    /// <summary>
    /// Increments the site-wide page counter on the local Licenses row after
    /// cloud confirms consumption in site mode.
    /// </summary>
    public async Task IncrementSiteUsageAsync(int pages)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var license = await db.Licenses.FirstOrDefaultAsync();
        // When no license row exists, the pages are dropped without error.
        if (license != null)
        {
            license.SitePagesUsed += pages;
            await db.SaveChangesAsync();
        }
    }

    public async Task SavePrintJobAsync(PrintJob job)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        db.PrintJobs.Add(job);
        await db.SaveChangesAsync();
    }

    public async Task<List<PrintJob>> GetUnsyncedJobsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Returns the oldest unsynced jobs first, at most 100 per call. Callers loop until the
        // list comes back empty.
        return await db.PrintJobs
            .Where(j => !j.SyncedToCloud)
            .OrderBy(j => j.ReceivedAt)
            .Take(100)
            .ToListAsync();
    }

    public async Task MarkJobsSyncedAsync(IEnumerable<int> jobIds)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var ids = jobIds.ToList();
        // An empty list returns before any query or save.
        if (ids.Count == 0) return;

        // Prefer Id (DB identity). Fall back to SourceJobId for jobs whose Id
        // is still 0 (e.g., legacy entries or reconciler artifacts).
        var jobs = await db.PrintJobs
            .Where(j => ids.Contains(j.Id) || (j.Id == 0 && ids.Contains(j.SourceJobId)))
            .ToListAsync();

        foreach (var job in jobs)
        {
            job.SyncedToCloud = true;
            // UtcNow is read once per job, so jobs in one batch can get slightly different
            // SyncedAt values.
            job.SyncedAt      = DateTime.UtcNow;
        }

        await db.SaveChangesAsync();
    }

    public async Task UpsertUserQuotaAsync(UserQuota quota)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // This comparison is translated to SQL and uses the column's collation. It does not use
        // the OrdinalIgnoreCase matching of GetUserQuotaAsync, so a name differing only in case
        // can add a second row.
        var existing = await db.UserQuotas
            .FirstOrDefaultAsync(q => q.UserName == quota.UserName);

        if (existing == null)
        {
            db.UserQuotas.Add(quota);
        }
        else
        {
            // Only these fields are copied. The Id and the UserName of the stored row are kept.
            existing.AllowedPages  = quota.AllowedPages;
            existing.UsedPages     = quota.UsedPages;
            existing.PeriodEnd     = quota.PeriodEnd;
            existing.LastSyncedAt  = quota.LastSyncedAt;
            existing.IsKnownUser   = quota.IsKnownUser;
            existing.IsBlocked     = quota.IsBlocked;
        }

        await db.SaveChangesAsync();
    }

    public async Task UpsertPrinterStatusAsync(PrinterStatus status)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.PrinterStatuses
            .FirstOrDefaultAsync(p => p.PrinterName == status.PrinterName);

        // Date used to detect the start of a new day (local time).
        var todayDate = DateTime.Today.ToString("yyyy-MM-dd");

        if (existing == null)
        {
            // First poll: anchor baseline at the current counter so today's
            // count starts at 0 for every printer without waiting for first job.
            status.BaselineDate      = todayDate;
            // On the first poll, BaselinePageCount is set equal to TotalPageCount, so PagesToday
            // starts at 0 however high the counter already is.
            status.BaselinePageCount = status.TotalPageCount;
            status.PagesToday        = 0;
            db.PrinterStatuses.Add(status);
        }
        else
        {
            // Roll over the daily baseline when the local calendar date changes.
            if (existing.BaselineDate != todayDate)
            {
                // The baseline moves to the counter read in this poll. Pages printed between the
                // last poll of the previous day and this poll are added to neither day.
                existing.BaselineDate      = todayDate;
                existing.BaselinePageCount = status.TotalPageCount;
                existing.PagesToday        = 0;
            }
            else
            {
                // Accumulate positive delta since last poll.
                // Negative deltas (counter reset by admin/cleaning) are ignored
                // so we never go negative.
                var delta = status.TotalPageCount - existing.TotalPageCount;
                // A stored counter of 0 means there is no earlier reading, so the first real value
                // is not counted as pages. For example, 0 → 15000 adds nothing, while 1200 → 1250
                // adds 50. After a reset such as 1250 → 10, nothing is added, but TotalPageCount
                // is still stored as 10, so later polls count from the new value.
                if (delta > 0 && existing.TotalPageCount > 0)
                    existing.PagesToday += delta;
            }

            existing.IpAddress      = status.IpAddress;
            existing.Status         = status.Status;
            existing.TotalPageCount = status.TotalPageCount;
            existing.TonersJson     = status.TonersJson;
            existing.ErrorState     = status.ErrorState;
            existing.PolledAt       = status.PolledAt;
            // Capabilities — only overwrite when the probe returned data.
            // Older caps stay if the latest probe failed (printer hand-off
            // mid-update etc.).
            if (!string.IsNullOrWhiteSpace(status.Vendor))
            {
                // Vendor is the only field checked. Once it is non-blank, the other capability
                // fields are overwritten together, even when they are blank.
                existing.Vendor           = status.Vendor;
                existing.Manufacturer     = status.Manufacturer;
                existing.Model            = status.Model;
                existing.SerialNumber     = status.SerialNumber;
                existing.SysObjectId      = status.SysObjectId;
                existing.CapabilitiesJson = status.CapabilitiesJson;
            }
        }

        await db.SaveChangesAsync();
    }

    public async Task<List<PrinterStatus>> GetPrinterStatusesAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.PrinterStatuses.ToListAsync();
    }

    public async Task<List<ConfiguredPrinter>> GetConfiguredPrintersAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Inactive printers stay stored but are left out of this list.
        return await db.ConfiguredPrinters.Where(p => p.IsActive).ToListAsync();
    }

    public async Task UpsertConfiguredPrinterAsync(ConfiguredPrinter printer)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var existing = await db.ConfiguredPrinters
            .FirstOrDefaultAsync(p => p.Name == printer.Name);

        if (existing == null)
            db.ConfiguredPrinters.Add(printer);
        else
        {
            // AddedAt is only set when the row is created and is never touched on update.
            existing.IpAddress     = printer.IpAddress;
            existing.SnmpCommunity = printer.SnmpCommunity;
            existing.IsActive      = printer.IsActive;
        }

        await db.SaveChangesAsync();
    }

    public async Task RemoveConfiguredPrinterAsync(string name)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // ExecuteDeleteAsync runs the DELETE directly without tracking, so no SaveChanges is
        // needed. A name with no row deletes nothing.
        await db.ConfiguredPrinters.Where(p => p.Name == name).ExecuteDeleteAsync();
    }

    public async Task UpdateHeartbeatAsync(int activeMonitors, string? monitorErrors, DateTime? lastJobAt)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // The service status is a single row with Id 1. The first heartbeat creates it and later
        // heartbeats overwrite it.
        var status = await db.ServiceStatuses.FindAsync(1);

        if (status == null)
        {
            db.ServiceStatuses.Add(new ServiceStatus
            {
                Id               = 1,
                LastHeartbeatAt  = DateTime.UtcNow,
                ActiveMonitors   = activeMonitors,
                MonitorErrors    = monitorErrors,
                LastJobAt        = lastJobAt
            });
        }
        else
        {
            status.LastHeartbeatAt = DateTime.UtcNow;
            status.ActiveMonitors  = activeMonitors;
            status.MonitorErrors   = monitorErrors;
            status.LastJobAt       = lastJobAt;
        }

        await db.SaveChangesAsync();
    }

    /// <summary>
    /// Verifica que la BD existe y está accesible al arrancar.
    /// Si alguna migración falla (p.ej. columna ya existe en BD antigua),
    /// intenta añadir las columnas nuevas directamente sin romper el flujo.
    /// </summary>
    public async Task EnsureDatabaseCreatedAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        // EnsureCreatedAsync does nothing on a database that already has tables. The CREATE TABLE
        // IF NOT EXISTS and ALTER steps below are what bring older files up to the current schema.
        await db.Database.EnsureCreatedAsync();

        // Las tablas base ya están en el snapshot de migración ("BaseTables"), pero IsBlocked
        // se añadió en "AddIsBlockedToUserQuota" y puede no aplicarse en BDs que ya tienen
        // la migración inicial registrada de versiones anteriores. Reparamos aquí en caso extremo.
        await TryAlter(db, "ALTER TABLE UserQuotas ADD COLUMN IsBlocked INTEGER NOT NULL DEFAULT 0");

        // Tabla Licenses — añadida en versión 1.1.1
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS Licenses (
                Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                LicenseKey    TEXT NOT NULL DEFAULT '',
                TenantId      TEXT NOT NULL DEFAULT '',
                SiteName      TEXT NOT NULL DEFAULT '',
                ActivatedAt   TEXT NOT NULL DEFAULT '',
                ExpiresAt     TEXT,
                IsActive      INTEGER NOT NULL DEFAULT 0,
                LastSyncedAt  TEXT,
                LastSyncError TEXT,
                CloudEndpoint TEXT NOT NULL DEFAULT '',
                QuotaMode     TEXT NOT NULL DEFAULT 'perUser',
                SitePageLimit INTEGER NOT NULL DEFAULT 0,
                SitePagesUsed INTEGER NOT NULL DEFAULT 0
            )");

        // Bases de datos antiguas: añadir columnas de site license si faltan
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN QuotaMode     TEXT    NOT NULL DEFAULT 'perUser'");
        // SQLite rejects ADD COLUMN ... NOT NULL without a non-NULL default, so every NOT NULL
        // column added here carries a DEFAULT. Existing rows take that value.
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN SitePageLimit INTEGER NOT NULL DEFAULT 0");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN SitePagesUsed INTEGER NOT NULL DEFAULT 0");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN FindMeMode    TEXT    NOT NULL DEFAULT 'unknown'");
        // v1.3.15 — token de agente devuelto por /api/agent/activate
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN AgentToken    TEXT    NOT NULL DEFAULT ''");

        // v1.3.15 — offline grace policy + cloud revocation flag
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN OfflineMode      TEXT    NOT NULL DEFAULT 'hold'");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN MaxOfflineHours  INTEGER NOT NULL DEFAULT 72");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN CloudOnline      INTEGER NOT NULL DEFAULT 0");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN PolicyCachedAt   TEXT");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN AuthRevoked      INTEGER NOT NULL DEFAULT 0");
        // v1.3.16 — sticky last-known cloud reachability
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN LastCloudUtc     TEXT");
        // v1.3.16 — feature toggles fetched from cloud (per-licence).
        // SpatEnabled and SecureSmb default to TRUE so an existing v1.3.15
        // deployment doesn't silently lose those features after upgrade.
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN SpatEnabled INTEGER DEFAULT 1");
        // These toggle columns are added without NOT NULL, so they can hold NULL.
        // HealLicenseBoolDefaultsAsync backfills them.
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN RequirePresence INTEGER DEFAULT 0");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN PathLockMode TEXT DEFAULT 'observe'");
        await TryAlter(db, "ALTER TABLE Licenses ADD COLUMN SecureSmb INTEGER DEFAULT 1");

        // v1.3.16 — Gateway mode columns on ConfiguredPrinters.
        await TryAlter(db, "ALTER TABLE ConfiguredPrinters ADD COLUMN GatewayHost TEXT");
        await TryAlter(db, "ALTER TABLE ConfiguredPrinters ADD COLUMN GatewayPort INTEGER");

        // Heal any rows where a previous EnsureCreated-generated DDL imposed
        // NOT NULL DEFAULT FALSE and may have rejected/aborted cloud writes.
        // Backfills NULLs in the boolean toggles with their defaults so every
        // row has a valid non-NULL value.
        await HealLicenseBoolDefaultsAsync(db);

        // v1.3.20 — CachedAccountSnapshots: persists the LAST successful
        // /sync accounts response (with quotaMode + siteLimit metadata) so the
        // agent can display admin-set quotas on the Account Center from this
        // PC's local cache even when offline or before a user has printed.
        // Single row per agent, keyed by Id=1.
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS CachedAccountSnapshots (
                Id INTEGER PRIMARY KEY,
                QuotaMode TEXT NOT NULL DEFAULT 'perUser',
                SiteLimit INTEGER NOT NULL DEFAULT 0,
                AccountsJson TEXT NOT NULL DEFAULT '[]',
                SavedAt TEXT NOT NULL DEFAULT ''
            )");

        // v1.3.21 — LocalJobDecisions (durable queue for the 404-fallback
        // path). When the cloud syncs, these are drained via /complete-transfer.
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS LocalJobDecisions (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                PrinterName TEXT NOT NULL DEFAULT '',
                SpoolerJobId INTEGER NOT NULL DEFAULT 0,
                Action TEXT NOT NULL DEFAULT 'approve',
                TargetPrinter TEXT,
                CreatedAt TEXT NOT NULL DEFAULT '',
                Applied INTEGER NOT NULL DEFAULT 0
            )");

        // Tabla ServiceStatus — estado del servicio y heartbeat
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS ServiceStatuses (
                Id              INTEGER PRIMARY KEY,
                LastHeartbeatAt TEXT NOT NULL DEFAULT '',
                ActiveMonitors  INTEGER NOT NULL DEFAULT 0,
                MonitorErrors   TEXT,
                LastJobAt       TEXT
            )");

        // Tabla PrinterStatuses — estado de impresoras polleadas por SNMP
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS PrinterStatuses (
                Id               INTEGER PRIMARY KEY AUTOINCREMENT,
                PrinterName      TEXT NOT NULL UNIQUE,
                IpAddress        TEXT NOT NULL DEFAULT '',
                Status           TEXT NOT NULL DEFAULT 'Unknown',
                TotalPageCount   INTEGER NOT NULL DEFAULT 0,
                PagesToday       INTEGER NOT NULL DEFAULT 0,
                BaselinePageCount INTEGER NOT NULL DEFAULT 0,
                BaselineDate     TEXT NOT NULL DEFAULT '',
                TonersJson       TEXT NOT NULL DEFAULT '[]',
                ErrorState       TEXT,
                PolledAt         TEXT NOT NULL DEFAULT ''
            )");

        // Columnas añadidas en v1.1.9 — daily page counter
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN PagesToday        INTEGER NOT NULL DEFAULT 0");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN BaselinePageCount INTEGER NOT NULL DEFAULT 0");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN BaselineDate      TEXT    NOT NULL DEFAULT ''");

        // Columnas añadidas en v1.3.15 — Printer Capabilities Profile
        // Filled by SnmpIdentity from sysObjectID / prtGeneralSerialNumber /
        // hrDevice*. The agent uses them client-side for upload-strategy
        // diagnostics and the cloud stores them for fleet reporting.
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN Vendor            TEXT    NOT NULL DEFAULT ''");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN Manufacturer      TEXT    NOT NULL DEFAULT ''");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN Model             TEXT    NOT NULL DEFAULT ''");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN SerialNumber      TEXT    NOT NULL DEFAULT ''");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN SysObjectId       TEXT    NOT NULL DEFAULT ''");
        await TryAlter(db, "ALTER TABLE PrinterStatuses ADD COLUMN CapabilitiesJson  TEXT    NOT NULL DEFAULT '[]'");

        // Tabla ConfiguredPrinters — impresoras añadidas manualmente
        await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS ConfiguredPrinters (
                Id            INTEGER PRIMARY KEY AUTOINCREMENT,
                Name          TEXT NOT NULL UNIQUE,
                IpAddress     TEXT NOT NULL DEFAULT '',
                SnmpCommunity TEXT NOT NULL DEFAULT 'public',
                IsActive      INTEGER NOT NULL DEFAULT 1,
                AddedAt       TEXT NOT NULL DEFAULT ''
            )");
    }

    // ALTER TABLE silenciosos: si la columna ya existe, SQLite lanza error → lo ignoramos
    private static async Task TryAlter(AppDbContext db, string alterSql)
    {
        // Every exception is swallowed, not only "duplicate column". Any failed statement leaves
        // the schema unchanged and startup continues.
        try { await db.Database.ExecuteSqlRawAsync(alterSql); }
        catch { /* columna ya existe en versiones anteriores */ }
    }

    /// <summary>
    /// Heal el esquema Licenses:
    /// 1) Backfill de cualquier fila que pueda tener NULL byte-level en
    ///    SpatEnabled/SecureSmb (a 1) y RequirePresence (a 0).
    /// 2) Si el DDL tiene NOT NULL sin DEFAULT utilizable (creado por last-resort del
    ///    EnsureCreated), reconstruir la tabla con los DEFAULT nativos.
    /// </summary>
    private static async Task HealLicenseBoolDefaultsAsync(AppDbContext db)
    {
        try
        {
            // These UPDATEs refer to columns added by the TryAlter calls above, so this must run
            // after them. If a column is still missing, the UPDATE throws and the catch below ends
            // the heal.
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE Licenses SET SpatEnabled = 1 WHERE SpatEnabled IS NULL");
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE Licenses SET SecureSmb = 1 WHERE SecureSmb IS NULL");
            await db.Database.ExecuteSqlRawAsync(
                "UPDATE Licenses SET RequirePresence = 0 WHERE RequirePresence IS NULL");

            var conn = db.Database.GetDbConnection();
            if (conn.State != System.Data.ConnectionState.Open) await conn.OpenAsync();

            bool needsRebuild = false;
            await using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "PRAGMA table_info(Licenses)";
                await using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    string col = reader["name"]?.ToString() ?? "";
                    if (col == "SpatEnabled" || col == "SecureSmb" || col == "RequirePresence")
                    {
                        bool notNull = Convert.ToInt32(reader["notnull"]) == 1;
                        // A column with no default reports dflt_value as DBNull, and its
                        // ToString() is empty. So "NOT NULL with no default" shows up here as
                        // notnull = 1 and a blank def.
                        string? def   = reader["dflt_value"]?.ToString();
                        if (notNull && string.IsNullOrWhiteSpace(def))
                        {
                            needsRebuild = true; break;
                        }
                    }
                }
            }
            if (!needsRebuild) return;

            // Opening the connection by hand keeps it open between calls, so BEGIN IMMEDIATE, the
            // copy, the swap and COMMIT all run on one connection. BEGIN IMMEDIATE takes the write
            // lock before the first statement, so no other writer can change Licenses during the
            // rebuild.
            await db.Database.ExecuteSqlRawAsync("BEGIN IMMEDIATE");
            // SQLite cannot change a column's constraints in place, so the table is rebuilt.
            // Licenses_heal keeps Licenses' column order but leaves the toggles nullable with real
            // DEFAULTs.
            await db.Database.ExecuteSqlRawAsync(@"
CREATE TABLE Licenses_heal (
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
  AgentToken TEXT NOT NULL DEFAULT '',
  OfflineMode TEXT DEFAULT 'hold',
  MaxOfflineHours INTEGER DEFAULT 72,
  CloudOnline INTEGER DEFAULT 0,
  PolicyCachedAt TEXT,
  AuthRevoked INTEGER DEFAULT 0,
  LastCloudUtc TEXT,
  SpatEnabled INTEGER DEFAULT 1,
  RequirePresence INTEGER DEFAULT 0,
  PathLockMode TEXT DEFAULT 'observe',
  SecureSmb INTEGER DEFAULT 1
)");
            // Id is copied as-is so existing rows keep their identity. COALESCE fills the defaults
            // for NULLs. PathLockMode also treats an empty string as missing: '' becomes
            // 'observe'.
            await db.Database.ExecuteSqlRawAsync(@"
INSERT INTO Licenses_heal (
  Id, LicenseKey, TenantId, SiteName, ActivatedAt, ExpiresAt, IsActive, LastSyncedAt, LastSyncError, CloudEndpoint,
  QuotaMode, SitePageLimit, SitePagesUsed, FindMeMode, AgentToken, OfflineMode, MaxOfflineHours, CloudOnline,
  PolicyCachedAt, AuthRevoked, LastCloudUtc, SpatEnabled, RequirePresence, PathLockMode, SecureSmb)
SELECT
  Id, LicenseKey, TenantId, SiteName, ActivatedAt, ExpiresAt, IsActive, LastSyncedAt, LastSyncError, CloudEndpoint,
  COALESCE(QuotaMode,'perUser'), COALESCE(SitePageLimit,0), COALESCE(SitePagesUsed,0),
  COALESCE(FindMeMode,'unknown'), COALESCE(AgentToken,''),
  COALESCE(OfflineMode,'hold'), COALESCE(MaxOfflineHours,72), COALESCE(CloudOnline,0),
  PolicyCachedAt, COALESCE(AuthRevoked,0), LastCloudUtc,
  COALESCE(SpatEnabled,1), COALESCE(RequirePresence,0),
  COALESCE(NULLIF(PathLockMode,''),'observe'), COALESCE(SecureSmb,1)
FROM Licenses");
            await db.Database.ExecuteSqlRawAsync("DROP TABLE Licenses");
            await db.Database.ExecuteSqlRawAsync("ALTER TABLE Licenses_heal RENAME TO Licenses");
            await db.Database.ExecuteSqlRawAsync("COMMIT");
        }
        catch
        {
            // ROLLBACK is in its own try because it throws when no transaction is open, for
            // example when one of the UPDATEs fails before BEGIN. Any failure here leaves the
            // schema as it was and lets startup go on.
            try { await db.Database.ExecuteSqlRawAsync("ROLLBACK"); } catch { }
        }
    }
}
