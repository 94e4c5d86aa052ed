using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using PrintControlService.Core.Models;
using PrintControlService.Storage;

// The policy pack, PathLock state and PRINTCONTROL_DB are process-wide: run the tests one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrintControlService.Tests;

/// <summary>LocalStore over its own temporary DB; tests add their own licence row.</summary>
sealed class TestDb
{
    /// <summary>
    /// A file per instance, so no test sees another test's rows.
    /// </summary>
    public string DbPath { get; } = Path.Combine(Path.GetTempPath(), $"pc-svc-test-{Guid.NewGuid():N}.db");
    public IDbContextFactory<AppDbContext> Factory { get; }
    public LocalStore Store { get; }

    public TestDb()
    {
        // Sets up the native SQLite provider before the first context opens a connection.
        SQLitePCL.Batteries_V2.Init();
        Factory = new PooledDbContextFactory<AppDbContext>(
            new DbContextOptionsBuilder<AppDbContext>().UseSqlite($"Data Source={DbPath}").Options);
        Store = new LocalStore(Factory);
        // The constructor can't await, so it blocks until the schema exists.
        Store.EnsureDatabaseCreatedAsync().GetAwaiter().GetResult();
    }

    public LicenseInfo AddLicense(Action<LicenseInfo>? edit = null)
    {
        var license = new LicenseInfo
        {
            LicenseKey = "TEST-KEY", AgentToken = "agent-token", IsActive = true, CloudOnline = true,
            ActivatedAt = DateTime.UtcNow, LastSyncedAt = DateTime.UtcNow, SpatEnabled = false,
            CloudEndpoint = "http://127.0.0.1:9", // a closed loopback port, never the built-in cloud
        };
        // Runs before the save, so the test's changes are what gets stored.
        edit?.Invoke(license);
        using var db = Factory.CreateDbContext();
        db.Licenses.Add(license);
        db.SaveChanges();
        return license;
    }
}
