/*
 * Maps six entity types to tables through Entity Framework Core; OnModelCreating sets keys, unique
 * and lookup indexes, unmapped computed properties and column defaults, while the provider and
 * connection come in through the constructor's options.
 */
using Microsoft.EntityFrameworkCore;
using PrintControlWeb.Models;

namespace PrintControlWeb.Data;

/// <summary>
/// SQLite database context for Web Admin Panel.
/// </summary>
public class WebDbContext : DbContext
{
    public WebDbContext(DbContextOptions<WebDbContext> options) : base(options) { }

    /// <summary>
    /// The null-forgiving initializers only quiet nullable warnings, since the DbContext base class
    /// fills these sets when the context is built.
    /// </summary>
    public DbSet<UserQuota> UserQuotas { get; set; } = null!;
    public DbSet<PrintJob> PrintJobs { get; set; } = null!;
    public DbSet<LicenseInfo> Licenses { get; set; } = null!;
    public DbSet<ServiceStatus> ServiceStatuses { get; set; } = null!;
    public DbSet<ConfiguredPrinter> ConfiguredPrinters { get; set; } = null!;
    public DbSet<LocalJobDecision> LocalJobDecisions { get; set; } = null!;

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<UserQuota>(e =>
        {
            e.HasKey(q => q.Id);
            // With this unique index, a second row with the same UserName fails on save, so an
            // existing quota must be updated rather than added again.
            e.HasIndex(q => q.UserName).IsUnique();
            // These getters are computed from AllowedPages and UsedPages on each read, so they get
            // no column.
            e.Ignore(q => q.RemainingPages);
            e.Ignore(q => q.UsagePercent);
        });

        modelBuilder.Entity<PrintJob>(e =>
        {
            e.HasKey(j => j.Id);
            // These non-unique indexes serve lookups and ordering of jobs by time or by user.
            e.HasIndex(j => j.ReceivedAt);
            e.HasIndex(j => j.UserName);
        });

        modelBuilder.Entity<ConfiguredPrinter>(e =>
        {
            e.HasKey(p => p.Id);
            e.HasIndex(p => p.Name).IsUnique();
        });

        modelBuilder.Entity<LicenseInfo>(e =>
        {
            e.ToTable("Licenses");
            e.HasKey(l => l.Id);
            // Database-side defaults that match the C# initializers in LicenseInfo.
            e.Property(l => l.AgentToken).HasDefaultValue("");
            e.Property(l => l.FindMeMode).HasDefaultValue("unknown");
            e.Property(l => l.SpatEnabled).HasDefaultValue(true);
            e.Property(l => l.SecureSmb).HasDefaultValue(true);
            e.Property(l => l.RequirePresence).HasDefaultValue(false);
            e.Property(l => l.AuthRevoked).HasDefaultValue(false);
            e.Property(l => l.CloudOnline).HasDefaultValue(false);
            e.Property(l => l.OfflineMode).HasDefaultValue("hold");
            e.Property(l => l.PathLockMode).HasDefaultValue("observe");
            e.Property(l => l.MaxOfflineHours).HasDefaultValue(72);
        });

        modelBuilder.Entity<LocalJobDecision>(e =>
        {
            e.ToTable("LocalJobDecisions");
            e.HasKey(d => d.Id);
        });
    }
}
