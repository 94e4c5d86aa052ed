/*
 * Status record, defaulting to Id 1, holding heartbeat, monitor count, monitor errors and last job
 * time.
 */
namespace PrintControlService.Core.Models;

public class ServiceStatus
{
    public int Id { get; set; } = 1;
    public DateTime LastHeartbeatAt { get; set; }
    public int ActiveMonitors { get; set; }
    public string? MonitorErrors { get; set; }
    public DateTime? LastJobAt { get; set; }
}
