namespace PrintControlWeb.Models;

/// <summary>
/// User page quota — counter stored in SQLite.
/// </summary>
public class UserQuota
{
    public int Id { get; set; }

    /// <summary>
    /// User login (DOMAIN\User or user@domain)
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Whether the user is known.
    /// </summary>
    public bool IsKnownUser { get; set; } = true;

    /// <summary>
    /// Maximum allowed pages
    /// </summary>
    public int AllowedPages { get; set; }

    /// <summary>
    /// Pages already used
    /// </summary>
    public int UsedPages { get; set; }

    /// <summary>
    /// Remaining pages (computed)
    /// </summary>
    public int RemainingPages => AllowedPages - UsedPages;

    /// <summary>
    /// End of current period
    /// </summary>
    public DateTime PeriodEnd { get; set; }

    /// <summary>
    /// Last synchronization time
    /// </summary>
    public DateTime LastSyncedAt { get; set; }

    /// <summary>
    /// Quota used up — printing blocked
    /// </summary>
    public bool IsBlocked { get; set; }

    /// <summary>
    /// Usage percentage (capped at 100)
    /// </summary>
    public double UsagePercent => AllowedPages != 0
        ? Math.Min(100, Math.Round((double)UsedPages / AllowedPages * 100, 1))
        : 100;
}
