/*
 * Holds one monitored printer's name, IP address and SNMP community, with an active flag and a UTC
 * time it was added.
 */
namespace PrintControlWeb.Models;

/// <summary>
/// Printer registered for monitoring.
/// </summary>
public class ConfiguredPrinter
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string IpAddress { get; set; } = string.Empty;
    public string SnmpCommunity { get; set; } = "public";
    public bool IsActive { get; set; } = true;
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
}
