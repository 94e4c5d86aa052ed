/*
 * Runs the real Worker, QuotaEngine and PrinterMonitorRegistry against a file-based spooler in a
 * per-test temporary directory. Each test prints PCL XL files through FindMeReprinter and waits
 * for the decided PrintJob row. SpoolRun builds the services and switches the process working
 * directory into the temp folder, so the spooler's ./spool lands there; it restores both on
 * dispose. The tests cover charging allowed jobs from the counted spool pages, deleting blocked
 * ones, moving a held job to another queue, and deciding jobs queued while the Worker was stopped.
 * The working directory is process-wide, so changing it affects every thread.
 */
using System.Text;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using PrintControl.Security;
using Microsoft.Extensions.Logging.Abstractions;
using PrintControlService.Core.Interfaces;
using PrintControlService.Core.Models;
using PrintControlService.Kyocera;
using PrintControlService.Offline;
using PrintControlService.Printing;
using PrintControlService.Quota;
using PrintControlService.Spooler;
using PrintControlService.Storage;

namespace PrintControlService.Tests;

/// <summary>
/// Print-job interception and Find-Me release on the stand-in spooler (stubs/winspool.c): its queues are
/// folders under ./spool, so each test works in its own temporary directory.
/// </summary>
public class SpoolerInterceptionTests
{
    [Fact]
    public async Task Worker_CountsJobsFromTheSpoolFile_ResumesAllowedAndDeletesBlocked()
    {
        // The quota row is keyed by Environment.UserName, the account the printed jobs are
        // recorded under.
        await using var run = await SpoolRun.StartAsync(quotaPages: 10);

        // A user prints through winspool: one StartPage/EndPage, so the spooler itself reports 1 page.
        Assert.True(FindMeReprinter.TryReprint("Office", run.WriteData("three.pxl", copies: 1), "three", NullLogger.Instance));
        var allowed = await run.WaitForJobAsync(PrintDecision.Allow);
        // 3 comes from the three BeginPage operators in the spool file, not from the spooler's 1;
        // the job moves to Office/printed and 3 pages are charged.
        Assert.Equal(3, allowed.PageCount);
        Assert.True(File.Exists(run.Spool("Office/printed/00001.job")));
        Assert.Equal(3, (await run.Db.Store.GetUserQuotaAsync(Environment.UserName))!.UsedPages);

        // Three copies of three pages is past the 7 pages left.
        Assert.True(FindMeReprinter.TryReprint("Office", run.WriteData("nine.pxl", copies: 3), "nine", NullLogger.Instance));
        var blocked = await run.WaitForJobAsync(PrintDecision.Block);
        // 3 pages times QTY 3 gives 9, more than the 7 left: the spool file and job are deleted
        // unprinted, and UsedPages stays at 3.
        Assert.Equal(9, blocked.PageCount);
        Assert.False(File.Exists(run.Spool("PRINTERS/00002.SPL")));
        Assert.False(File.Exists(run.Spool("Office/printed/00002.job")));
        Assert.Empty(Directory.GetFiles(run.Spool("Office"), "*.job"));
        Assert.Equal(3, (await run.Db.Store.GetUserQuotaAsync(Environment.UserName))!.UsedPages);
    }

    [Fact]
    public async Task ReleaseHeld_ToAnotherQueue_ReprintsTheHeldCopyThere_AndDeletesTheOriginal()
    {
        await using var run = await SpoolRun.StartAsync(quotaPages: null); // no quota row: an unknown user is held
        var data = run.WriteData("held.pxl", copies: 1);
        Assert.True(FindMeReprinter.TryReprint("Office", data, "held", NullLogger.Instance));
        var held = await run.WaitForJobAsync(PrintDecision.Hold);
        // A held job stays in the queue marked status=paused and is recorded in HoldStore under
        // its spooler job id.
        Assert.Contains("status=paused", File.ReadAllText(run.Spool("Office/00001.job")));
        Assert.Contains(HoldStore.Load(), r => r.PrinterName == "Office" && r.SpoolerJobId == held.SpoolerJobId);

        // For this spooler a queue is just a folder, so creating Lobby makes it a target.
        Directory.CreateDirectory(run.Spool("Lobby"));
        var registry = run.Services.GetRequiredService<PrinterMonitorRegistry>();
        Assert.False(registry.ReleaseHeld("Office", 99, "Lobby", NullLogger.Instance)); // no held copy: printed nowhere
        // Releasing to Lobby reprints the held spool bytes as job 2 there, then removes job 1, its
        // spool file and its HoldStore entry.
        Assert.True(registry.ReleaseHeld("Office", held.SpoolerJobId, "Lobby", NullLogger.Instance));

        Assert.Empty(Directory.GetFiles(run.Spool("Office"), "*.job"));
        Assert.False(File.Exists(run.Spool("PRINTERS/00001.SPL")));
        Assert.Equal("00002.job", Path.GetFileName(Assert.Single(Directory.GetFiles(run.Spool("Lobby"), "*.job"))));
        // The reprinted spool file must match the original data byte for byte.
        Assert.Equal(File.ReadAllBytes(data), File.ReadAllBytes(run.Spool("PRINTERS/00002.SPL")));
        Assert.DoesNotContain(HoldStore.Load(), r => r.PrinterName == "Office" && r.SpoolerJobId == held.SpoolerJobId);
    }

    [Fact]
    public async Task Restart_DecidesJobsQueuedWhileDown_AndKeepsHeldJobsHeld()
    {
        await using var run = await SpoolRun.StartAsync(quotaPages: null);
        // The held Office job 1 entry is removed from HoldStore in finally, so it does not carry
        // into later tests even when an assertion fails.
        try
        {
            Assert.True(FindMeReprinter.TryReprint("Office", run.WriteData("held.pxl", copies: 1), "held", NullLogger.Instance));
            await run.WaitForJobAsync(PrintDecision.Hold);

            // While the Worker is stopped, a second job is queued and a quota is added, so the
            // restarted Worker must find job 2 already waiting and decide it with the new quota.
            await run.RestartAsync(() =>
            {
                Assert.True(FindMeReprinter.TryReprint("Office", run.WriteData("early.pxl", copies: 1), "early", NullLogger.Instance));
                return run.Db.Store.UpsertUserQuotaAsync(new UserQuota
                    { UserName = Environment.UserName, AllowedPages = 10, PeriodEnd = DateTime.UtcNow.AddDays(30) });
            });

            // Job 2 is allowed and printed while job 1 stays paused; only two rows in total show
            // job 1 was not decided a second time.
            Assert.Equal(2, (await run.WaitForJobAsync(PrintDecision.Allow)).SpoolerJobId);
            Assert.True(File.Exists(run.Spool("Office/printed/00002.job")));
            Assert.Contains("status=paused", File.ReadAllText(run.Spool("Office/00001.job")));
            await using var db = await run.Db.Factory.CreateDbContextAsync();
            Assert.Equal(2, await db.PrintJobs.CountAsync());
        }
        finally { HoldStore.Forget("Office", 1); }
    }

    /// <summary>The Worker joined to its store, QuotaEngine and registry as Program.cs joins them, on queue Office.</summary>
    private sealed class SpoolRun : IAsyncDisposable
    {
        /// <summary>
        /// A unique folder per run, so parallel or leftover runs never share a spool.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), $"pc-spool-{Guid.NewGuid():N}");
        /// <summary>
        /// Captured at construction, before StartAsync changes the working directory, so
        /// DisposeAsync can restore it.
        /// </summary>
        private readonly string _oldDir = Directory.GetCurrentDirectory();
        public TestDb Db { get; } = new();
        /// <summary>
        /// Set by StartAsync; null until then.
        /// </summary>
        public ServiceProvider Services { get; private set; } = null!;
        /// <summary>
        /// Replaced by RestartAsync with a new Worker from the same provider.
        /// </summary>
        private Worker _worker = null!;

        public static async Task<SpoolRun> StartAsync(int? quotaPages)
        {
            var run = new SpoolRun();
            // spool/Office is created before the Worker starts, so the Office queue exists when
            // its monitor is set up.
            Directory.CreateDirectory(run.Spool("Office"));
            Directory.SetCurrentDirectory(run._dir);
            run.Db.AddLicense();
            await run.Db.Store.UpsertConfiguredPrinterAsync(new ConfiguredPrinter { Name = "Office", IpAddress = "127.0.0.1" });
            // A null quotaPages leaves the user with no quota row, so jobs are held as unknown.
            if (quotaPages is { } pages)
                await run.Db.Store.UpsertUserQuotaAsync(new UserQuota
                    { UserName = Environment.UserName, AllowedPages = pages, PeriodEnd = DateTime.UtcNow.AddDays(30) });

            // The same store instance is registered both under its own type and as ILocalStore, so
            // every service resolves one store over the test database.
            var services = new ServiceCollection().AddLogging()
                .AddSingleton<IConfiguration>(new ConfigurationBuilder().Build())
                .AddSingleton(run.Db.Store).AddSingleton<ILocalStore>(run.Db.Store)
                .AddSingleton(new QuotaOptions())
                .AddSingleton<PrinterAccountCache>().AddSingleton<KyoceraDeviceHealth>()
                .AddSingleton<QuotaEngine>().AddSingleton<PrinterMonitorRegistry>().AddSingleton<SpatAuthority>()
                .AddSingleton<Worker>();
            services.AddCloudClient();
            run.Services = services.BuildServiceProvider();
            run._worker = run.Services.GetRequiredService<Worker>();
            await run._worker.StartAsync(CancellationToken.None);
            // Returns only once a status row reports one active monitor, so no test prints before
            // Office is watched.
            await run.WaitForAsync(db => db.ServiceStatuses.FirstOrDefaultAsync(s => s.ActiveMonitors == 1));
            return run;
        }

        public string Spool(string path) => Path.Combine(_dir, "spool", path);

        /// <summary>Stops the service, runs <paramref name="whileDown"/>, and starts a new Worker on the same spooler and DB.</summary>
        public async Task RestartAsync(Func<Task> whileDown)
        {
            // The old Worker is stopped and disposed first, so its monitors are gone before
            // whileDown queues jobs.
            await _worker.StopAsync(CancellationToken.None);
            _worker.Dispose();
            await whileDown();
            // Built from the same provider, so the new Worker receives the same singleton store,
            // engine and registry.
            _worker = ActivatorUtilities.CreateInstance<Worker>(Services);
            await _worker.StartAsync(CancellationToken.None);
        }

        /// <summary>A PCL XL stream of three BeginPage operators, printed <paramref name="copies"/> times (PJL QTY).</summary>
        public string WriteData(string name, int copies)
        {
            byte[] page = [0xC0, 0x00, 0xF8, 0x28, 0x43, 0x44]; // ubyte Orientation, BeginPage, EndPage
            var path = Path.Combine(_dir, name);
            // The preamble matches the one SpoolPageCounter reads, and copies goes in as PJL QTY,
            // so the counted pages come to three times copies.
            File.WriteAllBytes(path, [.. Encoding.ASCII.GetBytes(
                $"\u001b%-12345X@PJL SET QTY={copies}\r\n@PJL ENTER LANGUAGE=PCLXL\r\n) HP-PCL XL;2;0\r\n"),
                0x41, .. page, .. page, .. page, 0x42]);
            return path;
        }

        public Task<PrintJob> WaitForJobAsync(PrintDecision decision) =>
            WaitForAsync(db => db.PrintJobs.FirstOrDefaultAsync(j => j.Decision == decision));

        /// <summary>
        /// Checks with a fresh context every 100 ms for up to 150 tries, about 15 seconds, so rows
        /// written by the service since the last try are seen.
        /// </summary>
        private async Task<T> WaitForAsync<T>(Func<AppDbContext, Task<T?>> query) where T : class
        {
            for (var i = 0; i < 150; i++)
            {
                await using (var db = await Db.Factory.CreateDbContextAsync())
                    if (await query(db) is { } found) return found;
                await Task.Delay(100);
            }
            throw new TimeoutException("The service did not write the expected row.");
        }

        public async ValueTask DisposeAsync()
        {
            // The Worker stops before the services are disposed, and the working directory is
            // restored before the temp folder is deleted.
            await _worker.StopAsync(CancellationToken.None);
            _worker.Dispose(); // stops the monitors
            await Services.DisposeAsync();
            Directory.SetCurrentDirectory(_oldDir);
            Directory.Delete(_dir, true);
        }
    }
}
