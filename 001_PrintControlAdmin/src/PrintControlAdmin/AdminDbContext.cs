/*
 * EF Core model for the admin tool's SQLite database of user quotas, print jobs and license rows.
 * Each context targets one file path, and every connection it opens is keyed by
 * SqlCipherInterceptor before use. EnsureSchema creates missing tables, then adds license columns
 * that an older file may lack.
 */
using Microsoft.EntityFrameworkCore;
using PrintControlWeb.Models;
using PrintControl.Security;

namespace PrintControlAdmin;

public class AdminDbContext : DbContext
{
    public DbSet<UserQuota> UserQuotas { get; set; }
    public DbSet<PrintJob> PrintJobs { get; set; }
    public DbSet<LicenseInfo> Licenses { get; set; }
    public string DbPath { get; }

    public AdminDbContext(string dbPath) => DbPath = dbPath;

    /// <summary>
    /// A new interceptor is attached in each configuration, and it keys every connection this
    /// context opens.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options)
        => options.UseSqlite($"Data Source={DbPath}")
                  .AddInterceptors(new SqlCipherInterceptor());

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserQuota>(e =>
        {
            e.HasKey(q => q.Id);
            e.HasIndex(q => q.UserName).IsUnique();
            // RemainingPages gets no column.
            e.Ignore(q => q.RemainingPages);
        });

        modelBuilder.Entity<PrintJob>(e =>
        {
            e.HasKey(j => j.Id);
        });

        modelBuilder.Entity<LicenseInfo>(e =>
        {
            e.ToTable("Licenses");
            e.HasKey(l => l.Id);
            // These defaults are written into the CREATE TABLE that EnsureCreated issues.
            e.Property(l => l.RequirePresence).HasDefaultValue(false);
            e.Property(l => l.AuthRevoked).HasDefaultValue(false);
            e.Property(l => l.CloudOnline).HasDefaultValue(false);
            e.Property(l => l.SpatEnabled).HasDefaultValue(true);
            e.Property(l => l.SecureSmb).HasDefaultValue(true);
        });
    }

    public void EnsureSchema()
    {
        // EnsureCreated does nothing when the database already exists. Columns added to the model
        // later are therefore missing from older files, which the ALTERs below cover.
        Database.EnsureCreated();
        foreach (var ddl in new[]
        {
            "ALTER TABLE Licenses ADD COLUMN QuotaMode TEXT NOT NULL DEFAULT 'perUser'",
            "ALTER TABLE Licenses ADD COLUMN SitePageLimit INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Licenses ADD COLUMN SitePagesUsed INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Licenses ADD COLUMN FindMeMode TEXT NOT NULL DEFAULT 'unknown'",
            "ALTER TABLE Licenses ADD COLUMN AgentToken TEXT NOT NULL DEFAULT ''",
            "ALTER TABLE Licenses ADD COLUMN OfflineMode TEXT NOT NULL DEFAULT 'hold'",
            "ALTER TABLE Licenses ADD COLUMN MaxOfflineHours INTEGER NOT NULL DEFAULT 72",
            "ALTER TABLE Licenses ADD COLUMN CloudOnline INTEGER NOT NULL DEFAULT 0",
            "ALTER TABLE Licenses ADD COLUMN PolicyCachedAt TEXT",
            "ALTER TABLE Licenses ADD COLUMN AuthRevoked INTEGER NOT NULL DEFAULT 0"
        })
        {
            // Each ALTER throws if its column already exists, and the error is ignored, so the
            // list can run on every start. The NOT NULL columns carry defaults so they can be
            // added to tables that already hold rows.
            try { Database.ExecuteSqlRaw(ddl); } catch { }
        }
    }
}
