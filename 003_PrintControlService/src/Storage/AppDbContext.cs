/*
 * Entity Framework Core context that maps eight entity sets to tables and configures their keys,
 * indexes and database-side defaults. OnModelCreating shapes that model, fixing uniqueness rules
 * for quotas, printers and configured printers, leaving one computed quota value unmapped, and
 * setting insert-time defaults for license settings.
 */
using Microsoft.EntityFrameworkCore;
using PrintControlService.Core.Models;

namespace PrintControlService.Storage;

public class AppDbContext : DbContext
{
    public DbSet<PrintJob> PrintJobs { get; set; }
    public DbSet<UserQuota> UserQuotas { get; set; }
    public DbSet<LicenseInfo> Licenses { get; set; }
    public DbSet<ServiceStatus> ServiceStatuses { get; set; }
    public DbSet<PrinterStatus> PrinterStatuses { get; set; }
    public DbSet<ConfiguredPrinter> ConfiguredPrinters { get; set; }
    public DbSet<CachedAccountSnapshot> CachedAccountSnapshots { get; set; }
    public DbSet<LocalJobDecision> LocalJobDecisions { get; set; }

    /// <summary>
    /// Provider and connection settings come only from the supplied options; the context chooses
    /// none itself.
    /// </summary>
    public AppDbContext(DbContextOptions<AppDbContext> options) : base(options) { }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<PrintJob>(e =>
        {
            e.HasKey(j => j.Id);
            e.HasIndex(j => j.UserName);
            // These indexes are non-unique, so many jobs may share a user name, sync flag or
            // receive time.
            e.HasIndex(j => j.SyncedToCloud);
            e.HasIndex(j => j.ReceivedAt);
        });

        modelBuilder.Entity<UserQuota>(e =>
        {
            e.HasKey(q => q.Id);
            // A second quota row with the same user name fails on save, keeping quotas to one row
            // per user.
            e.HasIndex(q => q.UserName).IsUnique();
        });
        // RemainingPages gets no column, so it is neither stored nor loaded and cannot be
        // translated into a database query.
        modelBuilder.Entity<UserQuota>().Ignore(q => q.RemainingPages);

        modelBuilder.Entity<PrinterStatus>(e =>
        {
            e.HasKey(p => p.Id);
            // Printer status rows are unique by printer name, so a status is updated in place
            // rather than added twice.
            e.HasIndex(p => p.PrinterName).IsUnique();
        });

        modelBuilder.Entity<ConfiguredPrinter>(e =>
        {
            e.HasKey(p => p.Id);
            e.HasIndex(p => p.Name).IsUnique();
        });

        modelBuilder.Entity<CachedAccountSnapshot>(e =>
        {
            // The explicit table name keeps the table fixed even if the DbSet property is renamed.
            e.ToTable("CachedAccountSnapshots");
            e.HasKey(s => s.Id);
        });

        modelBuilder.Entity<LocalJobDecision>(e =>
        {
            e.ToTable("LocalJobDecisions");
            e.HasKey(d => d.Id);
        });

        modelBuilder.Entity<LicenseInfo>(e =>
        {
            e.ToTable("Licenses");
            e.HasKey(l => l.Id);
            // The database applies these defaults only when an insert omits the column; EF Core
            // omits a property holding its CLR default, so a SpatEnabled or SecureSmb left false
            // on a new row is stored as true.
            e.Property(l => l.AgentToken).HasDefaultValue("");
            e.Property(l => l.FindMeMode).HasDefaultValue("unknown");
            e.Property(l => l.QuotaMode).HasDefaultValue("perUser");
            e.Property(l => l.OfflineMode).HasDefaultValue("hold");
            e.Property(l => l.MaxOfflineHours).HasDefaultValue(72);
            e.Property(l => l.CloudOnline).HasDefaultValue(false);
            e.Property(l => l.AuthRevoked).HasDefaultValue(false);
            e.Property(l => l.SpatEnabled).HasDefaultValue(true);
            e.Property(l => l.RequirePresence).HasDefaultValue(false);
            e.Property(l => l.PathLockMode).HasDefaultValue("observe");
            e.Property(l => l.SecureSmb).HasDefaultValue(true);
        });
    }
}
