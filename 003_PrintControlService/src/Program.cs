/*
 * Builds and runs the Windows service host. It first resolves the database path and arms the
 * cipher key, then registers storage, quota, printer, SNMP, cloud and background worker services.
 * Before the host starts, it creates or upgrades the schema inside a scope. Each ALTER or CREATE
 * is tried on its own and its failure is swallowed, so a rerun against an already-upgraded
 * database changes nothing. A license key from configuration is then persisted, and Run blocks
 * until the service stops.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrintControl.Security;

internal class Program
{
    static async Task Main(string[] args)
    {
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(args);

        // A non-blank PRINTCONTROL_DB sets the path; empty or whitespace falls back to
        // printcontrol.db in the same folder that holds MachineKey's db.key.
        var dbPath = Environment.GetEnvironmentVariable("PRINTCONTROL_DB") ?? "";
        if (string.IsNullOrWhiteSpace(dbPath))
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "PrintControl");
            Directory.CreateDirectory(dir);
            dbPath = Path.Combine(dir, "printcontrol.db");
        }
        // Arm the database key before any table is created or any connection is opened.
        PrintControl.Security.SqliteCipher.Initialize(dbPath);

        // Every connection opened by these contexts goes through the interceptor, so the key is
        // applied before EF issues any SQL.
        builder.Services.AddDbContextFactory<PrintControlService.Storage.AppDbContext>(options =>
            options.UseSqlite($"Data Source={dbPath}")
                   .AddInterceptors(new PrintControl.Security.SqlCipherInterceptor()));
        builder.Services.AddSingleton<PrintControlService.Storage.LocalStore>();
        // ILocalStore resolves to the same LocalStore singleton, so both types share one instance
        // and its state.
        builder.Services.AddSingleton<PrintControlService.Core.Interfaces.ILocalStore>(sp => sp.GetRequiredService<PrintControlService.Storage.LocalStore>());

        // Quota limits — defaults unless overridden via the Quota configuration section.
        var quotaOptions = builder.Configuration.GetSection("Quota")
            .Get<PrintControlService.Quota.QuotaOptions>()
            ?? new PrintControlService.Quota.QuotaOptions();
        // The options are bound once at startup and registered as that instance, so later
        // configuration changes are not picked up.
        builder.Services.AddSingleton(quotaOptions);

        builder.Services.AddSingleton<PrintControlService.Kyocera.PrinterAccountCache>();
        builder.Services.AddSingleton<PrintControlService.Kyocera.KyoceraDeviceHealth>();
        builder.Services.AddSingleton<PrintControlService.Printers.PrinterAdapterFactory>();
        builder.Services.AddSingleton<PrintControlService.Quota.QuotaEngine>();
        builder.Services.AddSingleton<PrintControlService.Spooler.PrinterMonitorRegistry>();
        builder.Services.AddSingleton<PrintControlService.Offline.SpatAuthority>();
        // On-LAN health monitoring (offline printers, low supplies).
        builder.Services.AddSingleton<PrintControlService.Snmp.SnmpWorker>();
        // The hosted service resolves the same SnmpWorker singleton, so services that inject
        // SnmpWorker talk to the running worker.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<PrintControlService.Snmp.SnmpWorker>());
        // Registers the named cloud HttpClient, which CloudHttp.Create later takes from the
        // factory.
        builder.Services.AddCloudClient();

        builder.Services.AddHostedService<PrintControlService.Worker>();
        builder.Services.AddHostedService<PrintControlService.Cloud.CloudSyncWorker>();
        builder.Services.AddHostedService<PrintControlService.Kyocera.PrinterUserSyncWorker>();
        builder.Services.AddHostedService<PrintControlService.Cloud.MobileInboxWorker>();
        builder.Services.AddHostedService<PrintControlService.Cloud.IppDirectJobWorker>();
        builder.Services.AddHostedService<PrintControlService.Cloud.PathLockWorker>();

        // Run as / install as a Windows Service.
        builder.Services.AddWindowsService(options => options.ServiceName = "PrintControlService");

        // All registrations must be made before Build, since the service collection is fixed after
        // this.
        var host = builder.Build();

        using (var scope = host.Services.CreateScope())
        {
            // The schema work below runs before host.Run, so no hosted worker touches the database
            // until it is done.
            var db = scope.ServiceProvider.GetRequiredService<PrintControlService.Storage.AppDbContext>();
            // EnsureCreated builds tables only for a database that does not exist yet; an existing
            // file is left as is, which is why the ALTER statements below are needed.
            try { await db.Database.EnsureCreatedAsync(); }
            catch (Exception e)
            {
                // Initialization failed: re-arm the key context and try once more.
                Console.Error.WriteLine($"DB init failed ({e.GetType().Name}): {e.Message}. Re-initializing…");
                // A second failure is not caught, so it ends startup.
                PrintControl.Security.SqliteCipher.Initialize(dbPath);
                await db.Database.EnsureCreatedAsync();
            }

            // Tables and columns LocalStore owns, so the lists below find them whichever program created the DB.
            await scope.ServiceProvider.GetRequiredService<PrintControlService.Storage.LocalStore>().EnsureDatabaseCreatedAsync();

            // Write-ahead logging and a busy timeout reduce SQLITE_BUSY failures
            // under concurrent access.
            try { await db.Database.ExecuteSqlRawAsync("PRAGMA journal_mode=WAL;"); }
            catch { /* best-effort; WAL is an optimization */ }
            // Lock waits last up to 5000 milliseconds before SQLite reports busy.
            try { await db.Database.ExecuteSqlRawAsync("PRAGMA busy_timeout=5000;"); }
            catch { }
            // Foreign-key enforcement is off by default in SQLite.
            try { await db.Database.ExecuteSqlRawAsync("PRAGMA foreign_keys=ON;"); }
            catch { }

            // Kyocera device login — add the admin credential columns to
            // pre-existing databases (a duplicate-column error is ignored).
            try
            {
                // This runs on every start; on an upgraded database the duplicate-column error is
                // caught and ignored.
                await db.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE ConfiguredPrinters ADD COLUMN KyoceraAdmin TEXT");
            }
            catch { /* column already exists */ }
            try
            {
                await db.Database.ExecuteSqlRawAsync(
                    "ALTER TABLE ConfiguredPrinters ADD COLUMN KyoceraPassword TEXT");
            }
            catch { /* column already exists */ }

            // Protocol-based printer detection columns.
            foreach (var stmt in new[]
            {
                "ALTER TABLE PrinterStatuses ADD COLUMN Vendor TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE PrinterStatuses ADD COLUMN Manufacturer TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE PrinterStatuses ADD COLUMN Model TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE PrinterStatuses ADD COLUMN SerialNumber TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE PrinterStatuses ADD COLUMN SysObjectId TEXT NOT NULL DEFAULT ''",
                "ALTER TABLE PrinterStatuses ADD COLUMN CapabilitiesJson TEXT NOT NULL DEFAULT '[]'",
            })
            {
                // Each statement runs separately, so a column that already exists does not stop
                // the remaining columns from being added.
                try { await db.Database.ExecuteSqlRawAsync(stmt); }
                catch { /* column already exists */ }
            }

            // License offline mode, policy cache, gateway and job policy columns
            // for databases created by older builds (each column-already-exists
            // exception is swallowed).
            foreach (var stmt in new[]
            {
                "ALTER TABLE Licenses ADD COLUMN AuthRevoked INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Licenses ADD COLUMN CloudOnline INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Licenses ADD COLUMN PolicyCachedAt TEXT",
                "ALTER TABLE Licenses ADD COLUMN OfflineMode TEXT NOT NULL DEFAULT 'hold'",
                "ALTER TABLE Licenses ADD COLUMN MaxOfflineHours INTEGER NOT NULL DEFAULT 72",
                "ALTER TABLE Licenses ADD COLUMN LastCloudUtc TEXT",
                "ALTER TABLE Licenses ADD COLUMN SpatEnabled INTEGER NOT NULL DEFAULT 1",
                "ALTER TABLE Licenses ADD COLUMN RequirePresence INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE Licenses ADD COLUMN PathLockMode TEXT NOT NULL DEFAULT 'observe'",
                "ALTER TABLE Licenses ADD COLUMN SecureSmb INTEGER NOT NULL DEFAULT 1",
                "ALTER TABLE ConfiguredPrinters ADD COLUMN GatewayHost TEXT",
                "ALTER TABLE ConfiguredPrinters ADD COLUMN GatewayPort INTEGER",
                "ALTER TABLE PrintJobs ADD COLUMN PolicyPackVersion INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE PrintJobs ADD COLUMN PolicyMatchedRules TEXT",
                "ALTER TABLE PrintJobs ADD COLUMN WatermarkEnabled INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE PrintJobs ADD COLUMN WatermarkText TEXT",
                "ALTER TABLE PrintJobs ADD COLUMN SourceJobId INTEGER NOT NULL DEFAULT 0",
                "ALTER TABLE PrintJobs ADD COLUMN SyncedAt TEXT",
            })
            {
                // NOT NULL columns carry defaults so rows that already exist get values. For
                // example, an old license row gets OfflineMode 'hold' and MaxOfflineHours 72.
                try { await db.Database.ExecuteSqlRawAsync(stmt); }
                catch { /* column already exists */ }
            }

            // Last-good account snapshot.
            try
            {
                // IF NOT EXISTS lets this run on every start, and the catch covers any other error
                // from the statement.
                await db.Database.ExecuteSqlRawAsync(@"
            CREATE TABLE IF NOT EXISTS CachedAccountSnapshots (
                Id INTEGER PRIMARY KEY,
                QuotaMode TEXT NOT NULL DEFAULT 'perUser',
                SiteLimit INTEGER NOT NULL DEFAULT 0,
                AccountsJson TEXT NOT NULL DEFAULT '[]',
                SavedAt TEXT NOT NULL DEFAULT ''
            )");
            }
            catch { /* table created by EnsureCreated on fresh DBs */ }

            // Local approval queue.
            try
            {
                // AUTOINCREMENT keeps an Id from being reused after its row is deleted.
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
            }
            catch { /* table created by EnsureCreated on fresh DBs */ }

            // Persist license key from appsettings/env if provided.
            var licKey = builder.Configuration["License:Key"];
            // The endpoint is optional; when it is missing, an empty string is saved with the key.
            var licEndpoint = builder.Configuration["License:Endpoint"];
            // The license is only written when a key is configured, so a blank setting leaves any
            // stored license alone.
            if (!string.IsNullOrWhiteSpace(licKey))
            {
                var store = scope.ServiceProvider.GetRequiredService<PrintControlService.Storage.LocalStore>();
                await store.SaveLicenseAsync(licKey, licEndpoint ?? "");
            }
        }

        // Run blocks until the host shuts down, which starts the hosted services and the Windows
        // service lifetime.
        host.Run();
    }
}
