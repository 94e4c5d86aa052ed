/*
 * Per-user page quota with block and known-user flags.
 */
namespace PrintControlService.Core.Models;

public class UserQuota
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public int AllowedPages { get; set; }
    public int UsedPages { get; set; }
    /// <summary>
    /// Derived on each read: 500 allowed minus 120 used gives 380, and it goes negative once usage
    /// exceeds the allowance.
    /// </summary>
    public int RemainingPages => AllowedPages - UsedPages;
    public DateTime PeriodEnd { get; set; }
    public DateTime LastSyncedAt { get; set; }
    public bool IsBlocked { get; set; }
    public bool IsKnownUser { get; set; } = true;
}
