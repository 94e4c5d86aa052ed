/*
 * Boots the service through its real entry point on a fresh temporary SQLite path and checks what
 * start-up leaves in the database. StartAsync points PRINTCONTROL_DB at the file and runs Main on
 * a pool thread. HostCatcher, a DiagnosticListener observer, grabs the IHost as soon as
 * Microsoft.Extensions.Hosting reports HostBuilt. The host's own services then supply the
 * DbContext factory and store that WaitForAsync and the assertions use. StopAsync asks the host
 * lifetime to stop and waits for Main to return. The second test pre-creates tables with another
 * program's schema to check that start-up adds what the service needs.
 */
using System.Diagnostics;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrintControlService.Core.Models;
using PrintControlService.Storage;

namespace PrintControlService.Tests;

public class StartTests
{
    /// <summary>
    /// Shared arguments: discovery limited to 127.0.0.x with a short timeout, and EF Core logging
    /// silenced.
    /// </summary>
    private static readonly string[] Args =
    {
        "--Discovery:Subnets:0=127.0.0", "--Discovery:TimeoutMs=200",
        "--Logging:LogLevel:Microsoft.EntityFrameworkCore=None",
    };

    [Fact]
    public async Task Start_OnFreshDb_SavesLicenceInactive_WritesHeartbeat_AndWorkersKeepRunning()
    {
        // A unique file per test, so the database path never points at a previous run's file.
        var dbPath = Path.Combine(Path.GetTempPath(), $"pc-svc-start-{Guid.NewGuid():N}.db");
        var (host, main) = await StartAsync(dbPath,
            [.. Args, "--License:Key=START-KEY", "--License:Endpoint=http://127.0.0.1:9"]);
        try
        {
            // The cloud sync runs after 5 s against a closed loopback port and records the failure.
            var license = await WaitForAsync(host, db => db.Licenses.FirstOrDefaultAsync(l => l.LastSyncError != null));
            // The licence key and endpoint come from the command-line arguments; the failed sync
            // leaves the licence inactive and offline.
            Assert.Equal("START-KEY", license.LicenseKey);
            Assert.Equal("http://127.0.0.1:9", license.CloudEndpoint);
            Assert.False(license.IsActive);
            Assert.False(license.CloudOnline);

            var beat = await WaitForAsync(host, db => db.ServiceStatuses.FirstOrDefaultAsync());
            // A heartbeat within the last minute and a host that is not stopping show the workers
            // kept running after the failed sync.
            Assert.True(DateTime.UtcNow - beat.LastHeartbeatAt < TimeSpan.FromMinutes(1));
            Assert.False(host.Services.GetRequiredService<IHostApplicationLifetime>().ApplicationStopping.IsCancellationRequested);
            Assert.False(main.IsCompleted);
        }
        finally { await StopAsync(host, main); }
    }

    [Fact]
    public async Task Start_OnDbCreatedByAnotherProgram_AddsTheServiceTablesAndColumns()
    {
        var dbPath = Path.Combine(Path.GetTempPath(), $"pc-svc-web-first-{Guid.NewGuid():N}.db");
        // The file is prepared with SqliteCipher and this context uses SqlCipherInterceptor, so
        // the tables below are written the way the service opens the file.
        PrintControl.Security.SqliteCipher.Initialize(dbPath);
        using (var web = new AppDbContext(new DbContextOptionsBuilder<AppDbContext>()
                   .UseSqlite($"Data Source={dbPath};Pooling=False").AddInterceptors(new PrintControl.Security.SqlCipherInterceptor()).Options))
        {
            // Tables as the admin's or the web's EnsureCreated makes them from their own models (the admin maps no
            // ConfiguredPrinters), keyed the same way.
            web.Database.ExecuteSqlRaw(@"CREATE TABLE PrintJobs (Id INTEGER NOT NULL PRIMARY KEY AUTOINCREMENT,
                UserName TEXT NOT NULL, PrinterName TEXT NOT NULL, DocumentName TEXT NOT NULL, PageCount INTEGER NOT NULL,
                IsColor INTEGER NOT NULL, IsDuplex INTEGER NOT NULL, SpoolerJobId INTEGER NOT NULL, Decision INTEGER NOT NULL,
                ReceivedAt TEXT NOT NULL, SyncedToCloud INTEGER NOT NULL)");
            // This Licenses table has no OfflineMode column, so reading hold for it later shows
            // start-up added the column with that value.
            web.Database.ExecuteSqlRaw(@"CREATE TABLE Licenses (Id INTEGER PRIMARY KEY AUTOINCREMENT, LicenseKey TEXT NOT NULL DEFAULT '',
                TenantId TEXT NOT NULL DEFAULT '', SiteName TEXT NOT NULL DEFAULT '', ActivatedAt TEXT NOT NULL DEFAULT '', ExpiresAt TEXT,
                IsActive INTEGER NOT NULL DEFAULT 0, LastSyncedAt TEXT, LastSyncError TEXT, CloudEndpoint TEXT NOT NULL DEFAULT '')");
            // One active licence row that the service must keep rather than replace.
            web.Database.ExecuteSqlRaw("INSERT INTO Licenses (LicenseKey, IsActive, ActivatedAt, CloudEndpoint) VALUES ('WEB-KEY', 1, '2026-01-01 00:00:00', 'http://127.0.0.1:9')");
        }

        var (host, main) = await StartAsync(dbPath, Args);
        try
        {
            await WaitForAsync(host, db => db.ServiceStatuses.FirstOrDefaultAsync());
            // The store comes from the host, so it reads the same database file.
            var store = host.Services.GetRequiredService<LocalStore>();

            var license = await store.GetLicenseAsync();
            Assert.Equal("WEB-KEY", license!.LicenseKey);
            Assert.Equal("hold", license.OfflineMode);

            // ConfiguredPrinters, CachedAccountSnapshots and LocalJobDecisions, and columns such
            // as GatewayHost and KyoceraAdmin, were never created by the other program, so using
            // them here checks they now exist.
            await store.UpsertConfiguredPrinterAsync(new ConfiguredPrinter { Name = "Office", IpAddress = "127.0.0.1" });
            await using (var db = await host.Services.GetRequiredService<IDbContextFactory<AppDbContext>>().CreateDbContextAsync())
            {
                var printer = await db.ConfiguredPrinters.SingleAsync();
                printer.GatewayHost = "127.0.0.1";
                printer.KyoceraAdmin = "Admin";
                await db.SaveChangesAsync();
                Assert.Empty(await db.CachedAccountSnapshots.ToListAsync());
                Assert.Empty(await db.LocalJobDecisions.ToListAsync());
            }
            Assert.Equal("127.0.0.1", (await store.GetConfiguredPrintersAsync()).Single().GatewayHost);

            // SourceJobId and PolicyPackVersion were not in the pre-made PrintJobs table; only the
            // first job is then marked synced, so bob's is the single unsynced row.
            var synced = new PrintJob { UserName = "alice", PrinterName = "Office", SourceJobId = 77, PolicyPackVersion = 2 };
            await store.SavePrintJobAsync(synced);
            await store.SavePrintJobAsync(new PrintJob { UserName = "bob", PrinterName = "Office", SourceJobId = synced.Id });
            await store.MarkJobsSyncedAsync(new[] { synced.Id });
            Assert.Equal("bob", Assert.Single(await store.GetUnsyncedJobsAsync()).UserName);

            // Vendor on PrinterStatus round-trips through the store.
            await store.UpsertPrinterStatusAsync(new PrinterStatus { PrinterName = "Office", IpAddress = "127.0.0.1", Vendor = "kyocera" });
            Assert.Equal("kyocera", (await store.GetPrinterStatusesAsync()).Single().Vendor);
        }
        finally { await StopAsync(host, main); }
    }

    /// <summary>Runs the service's own Main (Program.cs) and catches the host it builds.</summary>
    private static async Task<(IHost, Task)> StartAsync(string dbPath, string[] args)
    {
        // The service takes its database path from this environment variable, which applies to the
        // whole test process.
        Environment.SetEnvironmentVariable("PRINTCONTROL_DB", dbPath);
        // The catcher subscribes before Main runs, so the HostBuilt event cannot be missed;
        // disposing it once the host is known ends the subscriptions.
        using var catcher = new HostCatcher();
        var entry = typeof(Worker).Assembly.EntryPoint!;
        var main = Task.Run(() => entry.Invoke(null, new object[] { args })); // the synthesized void <Main> blocks in host.Run()
        // Fails after 30 seconds if no host is ever built.
        var host = await catcher.Host.Task.WaitAsync(TimeSpan.FromSeconds(30));
        return (host, main);
    }

    private static async Task StopAsync(IHost host, Task main)
    {
        // StopApplication makes host.Run return, which lets Main complete.
        host.Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await main.WaitAsync(TimeSpan.FromSeconds(30));
    }

    private static async Task<T> WaitForAsync<T>(IHost host, Func<AppDbContext, Task<T?>> query) where T : class
    {
        var factory = host.Services.GetRequiredService<IDbContextFactory<AppDbContext>>();
        // Up to 300 tries 100 ms apart, about 30 seconds; a SqliteException only means the service
        // has not created the tables yet, so the loop tries again.
        for (var i = 0; i < 300; i++)
        {
            try
            {
                await using var db = await factory.CreateDbContextAsync();
                if (await query(db) is { } found) return found;
            }
            catch (Microsoft.Data.Sqlite.SqliteException) { /* tables not there yet */ }
            await Task.Delay(100);
        }
        throw new TimeoutException("The service did not write the expected row.");
    }

    /// <summary>
    /// Observes twice: the stream of every DiagnosticListener created, and the events of the
    /// hosting listener once it appears.
    /// </summary>
    private sealed class HostCatcher : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object?>>, IDisposable
    {
        private readonly List<IDisposable> _subscriptions = new();
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test from resuming on the listener's
        /// thread inside OnNext.
        /// </summary>
        public TaskCompletionSource<IHost> Host { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public HostCatcher() => _subscriptions.Add(DiagnosticListener.AllListeners.Subscribe(this));

        public void OnNext(DiagnosticListener listener)
        {
            // The lock guards the list because listeners can be announced on other threads while
            // Dispose walks it.
            if (listener.Name == "Microsoft.Extensions.Hosting")
                lock (_subscriptions) _subscriptions.Add(listener.Subscribe(this));
        }

        public void OnNext(KeyValuePair<string, object?> e)
        {
            // TrySetResult ignores any later HostBuilt event.
            if (e.Key == "HostBuilt" && e.Value is IHost host) Host.TrySetResult(host);
        }

        public void OnCompleted() { }
        public void OnError(Exception error) { }
        public void Dispose() { lock (_subscriptions) _subscriptions.ForEach(s => s.Dispose()); }
    }
}
