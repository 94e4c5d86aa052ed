/*
 * Holds the site's licence and cloud link state in one record: key, tenant and site, activation
 * and expiry, sync results, the site page limit and its usage, and policy switches whose defaults
 * apply until other values are stored.
 */
namespace PrintControlService.Core.Models;

public class LicenseInfo
{
    public int Id { get; set; }
    public string LicenseKey { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
    public string SiteName { get; set; } = string.Empty;
    public DateTime ActivatedAt { get; set; }
    /// <summary>
    /// A null ExpiresAt means no expiry date is recorded.
    /// </summary>
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive { get; set; }
    public DateTime? LastSyncedAt { get; set; }
    public string? LastSyncError { get; set; }
    public string CloudEndpoint { get; set; } = string.Empty;
    public int SitePageLimit { get; set; }
    public int SitePagesUsed { get; set; }
    public bool CloudOnline { get; set; }
    public DateTime? PolicyCachedAt { get; set; }

    /// <summary>Niveau de mutualisation des quotas côté site.
    /// "perUser" : chaque compte a son quota. "pooled" : tous les
    /// comptes du site partagent un quota unique. Défaut "perUser".</summary>
    public string QuotaMode { get; set; } = "perUser";

    /// <summary>
    /// FindMeMode starts as "unknown" until a stored value replaces it.
    /// </summary>
    public string FindMeMode { get; set; } = "unknown";

    public string AgentToken { get; set; } = string.Empty;

    public bool AuthRevoked { get; set; }

    public DateTime? LastCloudUtc { get; set; }

    public bool RequirePresence { get; set; }

    /// <summary>
    /// OfflineMode defaults to "hold" and MaxOfflineHours to 72; neither value is checked here.
    /// </summary>
    public string OfflineMode { get; set; } = "hold";
    public int MaxOfflineHours { get; set; } = 72;
    public bool SpatEnabled { get; set; } = true;

    public string PathLockMode { get; set; } = "observe";

    public bool SecureSmb { get; set; } = true;
}
