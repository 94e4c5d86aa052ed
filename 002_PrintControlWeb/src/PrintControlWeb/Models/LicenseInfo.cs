namespace PrintControlWeb.Models;

/// <summary>
/// License key status and site policy.
/// </summary>
public class LicenseInfo
{
    public int Id { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public DateTime ActivatedAt { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string? LastSyncError { get; set; }

    // ── site telemetry ──────────
    public string TenantId { get; set; } = string.Empty;
    public int SitePageLimit { get; set; }
    public int SitePagesUsed { get; set; }
    public string SiteName { get; set; } = string.Empty;
    public string CloudEndpoint { get; set; } = string.Empty;
    /// <summary>"tenant" | "perUser" | "hybrid"</summary>
    public string QuotaMode { get; set; } = "perUser";
    /// <summary>
    /// These initializers match the column defaults in WebDbContext, so new objects and inserted
    /// rows start the same.
    /// </summary>
    public bool CloudOnline { get; set; } = false;
    public DateTime? PolicyCachedAt { get; set; }
    public string FindMeMode { get; set; } = "unknown";
    public bool AuthRevoked { get; set; } = false;

    /// <summary>
    /// Per-site agent API token.
    /// </summary>
    public string AgentToken { get; set; } = string.Empty;

    /// <summary>
    /// OfflineMode, FindMeMode and PathLockMode are plain strings, not enums; any value is stored
    /// as given.
    /// </summary>
    public string OfflineMode { get; set; } = "hold";
    /// <summary>
    /// Measured in hours: 72 is three days.
    /// </summary>
    public int MaxOfflineHours { get; set; } = 72;
    public bool SpatEnabled { get; set; } = true;
    public string PathLockMode { get; set; } = "observe";
    public bool SecureSmb { get; set; } = true;
    /// <summary>When true, jobs are blocked until the user confirms physical presence at the printer.</summary>
    public bool RequirePresence { get; set; } = false;
}
