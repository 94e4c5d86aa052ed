namespace PrintControlWeb.Models;

/// <summary>
/// Service heartbeat — sent by Windows Service.
/// If LastHeartbeatAt is older than 2 minutes — service is considered crashed.
/// </summary>
public class ServiceStatus
{
    public int Id { get; set; }
    public DateTime LastHeartbeatAt { get; set; }
    public int ActiveMonitors { get; set; }
    public string? MonitorErrors { get; set; }    // last error summary
    public DateTime? LastJobAt { get; set; }      // last job processed

    /// <summary>True if heartbeat was received less than 2 minutes ago.</summary>
    public bool IsAlive => (DateTime.UtcNow - LastHeartbeatAt).TotalMinutes < 2;

    /// <summary>True if at least one monitor is active.</summary>
    public bool HasMonitors => ActiveMonitors > 0;
}
