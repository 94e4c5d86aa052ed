/*
 * Builds the web host, which can run as a Windows service, and prepares its encrypted SQLite
 * database before serving Razor pages. The database path comes from the environment or from
 * configuration, with a machine-wide fallback. SqliteCipher.Initialize runs before the EF context
 * is registered, so a plaintext file is encrypted, or an unreadable one moved aside, before any
 * keyed connection opens. A startup scope then creates the schema and adds missing columns through
 * Exec. Only after that does the pipeline handle the language cookie, static files and pages.
 */
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Hosting.WindowsServices;
using PrintControlWeb;
using PrintControlWeb.Data;
using PrintControl.Security;

internal class Program
{
    private static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddWindowsService(options => options.ServiceName = "PrintControlWeb");

        // Enforce the license on every page (fail-closed). Only the Index / Error /
        // Privacy pages and static assets are reachable without an activated license.
        builder.Services.AddRazorPages(options => options.Conventions.ConfigureFilter(new RequireLicenseFilter())).WithRazorPagesRoot("/src/PrintControlWeb/Pages");

        // Resolve the DB path: env override > the LocalDb connection string when it is
        // an absolute path > a common machine-wide location.
        var dbPath = Environment.GetEnvironmentVariable("PRINTCONTROL_DB");
        // A non-blank PRINTCONTROL_DB value wins outright; the configuration is consulted only
        // when it is missing or blank.
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            var cs = builder.Configuration.GetConnectionString("LocalDb") ?? "";
            // Only the leading prefix is removed: "Data Source=C:\data\pc.db" becomes
            // "C:\data\pc.db", and anything after the path stays in the value.
            if (cs.StartsWith("Data Source=", StringComparison.OrdinalIgnoreCase))
                cs = cs["Data Source=".Length..].Trim();

            // The configured value is rejected when it is blank, contains "..", names
            // PrintControlService or is relative. For example, "Data Source=app.db" leaves
            // "app.db", which is not rooted, so the fallback path is used.
            if (string.IsNullOrWhiteSpace(cs) || cs.Contains("..", StringComparison.Ordinal)
                || cs.Contains("PrintControlService", StringComparison.OrdinalIgnoreCase)
                || !Path.IsPathRooted(cs))
            {
                var dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl");
                Directory.CreateDirectory(dataDir);
                // This is the same CommonApplicationData\PrintControl folder where MachineKey
                // stores db.key.
                dbPath = Path.Combine(dataDir, "printcontrol.db");
            }
            else
            {
                dbPath = cs;
            }
        }

        // Set up the machine DB key BEFORE the first (possibly encrypting) connection.
        SqliteCipher.Initialize(dbPath);
        // Every connection the context opens is keyed by SqlCipherInterceptor; if the key cannot
        // be applied, opening throws instead of continuing unkeyed.
        builder.Services.AddDbContext<WebDbContext>(options =>
        {
            options.UseSqlite($"Data Source={dbPath}")
                   .AddInterceptors(new SqlCipherInterceptor());
        });


        var app = builder.Build();

        using (var scope = app.Services.CreateScope())
        {
            var db = scope.ServiceProvider.GetRequiredService<WebDbContext>();
            try
            {
                // EnsureCreated builds the model's tables only when the database does not exist
                // yet; it never alters an existing one.
                db.Database.EnsureCreated();
            }
            catch (Exception ex)
            {
                // Unreadable/corrupt DB → re-run the cipher setup (which may quarantine it)
                // and recreate so the service still starts with a working database.
                Console.Error.WriteLine($"DB init failed ({ex.GetType().Name}): {ex.Message}. Re-initializing…");
                // If both the keyed and plain probes report a bad key, this second pass
                // quarantines the file, so the retry below creates a fresh database. A second
                // failure is not caught and stops startup.
                SqliteCipher.Initialize(dbPath);
                db.Database.EnsureCreated();
            }
            // The CREATE statement covers a database created before the Licenses table existed; on
            // an existing table it does nothing, which is why the columns are added below.
            db.Database.ExecuteSqlRaw(@"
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
            SitePagesUsed INTEGER NOT NULL DEFAULT 0,
            FindMeMode    TEXT NOT NULL DEFAULT 'unknown',
            AgentToken    TEXT NOT NULL DEFAULT ''
        )");
            // Add license-enforcement columns to an existing table (EnsureCreated never
            // alters). Harmless if they already exist.
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN QuotaMode     TEXT    NOT NULL DEFAULT 'perUser'");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN SitePageLimit INTEGER NOT NULL DEFAULT 0");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN SitePagesUsed INTEGER NOT NULL DEFAULT 0");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN FindMeMode    TEXT    NOT NULL DEFAULT 'unknown'");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN AgentToken    TEXT    NOT NULL DEFAULT ''");
            // OfflineMode and the columns after it are absent from the CREATE statement, so even a
            // freshly created table gets them only through these ALTERs.
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN OfflineMode      TEXT    NOT NULL DEFAULT 'hold'");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN MaxOfflineHours  INTEGER NOT NULL DEFAULT 72");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN CloudOnline      INTEGER NOT NULL DEFAULT 0");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN PolicyCachedAt   TEXT");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN AuthRevoked      INTEGER NOT NULL DEFAULT 0");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN LastCloudUtc     TEXT");
            // SpatEnabled, RequirePresence, PathLockMode and SecureSmb allow NULL, so the updates
            // below reset NULL values, and empty text for PathLockMode and OfflineMode, to the
            // same defaults.
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN SpatEnabled      INTEGER DEFAULT 1");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN RequirePresence  INTEGER DEFAULT 0");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN PathLockMode     TEXT    DEFAULT 'observe'");
            Exec(db.Database, "ALTER TABLE Licenses ADD COLUMN SecureSmb        INTEGER DEFAULT 1");
            Exec(db.Database, "UPDATE Licenses SET SpatEnabled = 1 WHERE SpatEnabled IS NULL");
            Exec(db.Database, "UPDATE Licenses SET SecureSmb = 1 WHERE SecureSmb IS NULL");
            Exec(db.Database, "UPDATE Licenses SET RequirePresence = 0 WHERE RequirePresence IS NULL");
            Exec(db.Database, "UPDATE Licenses SET PathLockMode = 'observe' WHERE PathLockMode IS NULL OR PathLockMode = ''");
            Exec(db.Database, "UPDATE Licenses SET OfflineMode = 'hold' WHERE OfflineMode IS NULL OR OfflineMode = ''");

            // Id has no AUTOINCREMENT here, so any row id is assigned by the writer or by SQLite's
            // rowid.
            db.Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS ServiceStatuses (
            Id              INTEGER PRIMARY KEY,
            LastHeartbeatAt TEXT NOT NULL DEFAULT '',
            ActiveMonitors  INTEGER NOT NULL DEFAULT 0,
            MonitorErrors   TEXT,
            LastJobAt       TEXT
        )");

            db.Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS LocalJobDecisions (
            Id INTEGER PRIMARY KEY AUTOINCREMENT,
            PrinterName TEXT NOT NULL DEFAULT '',
            SpoolerJobId INTEGER NOT NULL DEFAULT 0,
            Action TEXT NOT NULL DEFAULT 'approve',
            TargetPrinter TEXT,
            CreatedAt TEXT NOT NULL DEFAULT '',
            Applied INTEGER NOT NULL DEFAULT 0
        )");

            db.Database.ExecuteSqlRaw(@"
        CREATE TABLE IF NOT EXISTS ConfiguredPrinters (
            Id            INTEGER PRIMARY KEY AUTOINCREMENT,
            Name          TEXT NOT NULL UNIQUE,
            IpAddress     TEXT NOT NULL DEFAULT '',
            SnmpCommunity TEXT NOT NULL DEFAULT 'public',
            IsActive      INTEGER NOT NULL DEFAULT 1,
            AddedAt       TEXT NOT NULL DEFAULT ''
        )");
        }

        // In Development the default error page stays, so exceptions show details instead of
        // /Error.
        if (!app.Environment.IsDevelopment())
        {
            app.UseExceptionHandler("/Error");
        }

        // A ?lang=ar|en query value is persisted in the pc_lang cookie so later pages
        // render in the chosen language.
        app.Use(async (ctx, next) =>
        {
            // Only "ar" and "en" are stored; any other value is ignored and an existing cookie is
            // left unchanged. The cookie lasts one year.
            var lang = ctx.Request.Query["lang"].ToString();
            if (lang is "ar" or "en")
                ctx.Response.Cookies.Append(Ui.CookieName, lang, new CookieOptions { Expires = DateTimeOffset.UtcNow.AddYears(1), Path = "/", IsEssential = true });
            await next();
        });

        // Static files are served before routing, so asset requests end here and never reach page
        // filters.
        app.UseStaticFiles();

        app.UseRouting();
        app.MapRazorPages();

        app.Run();
    }

    // Idempotent ALTER-TABLE used to add columns to an existing DB (EnsureCreated never alters).
    // Swallows "duplicate column" errors on machines where the column already exists.
    internal static void Exec(Microsoft.EntityFrameworkCore.Infrastructure.DatabaseFacade db, string sql)
    {
        // Any exception is discarded, so a failing statement leaves the schema as it was and
        // startup continues.
        try { db.ExecuteSqlRaw(sql); } catch { }
    }
}
