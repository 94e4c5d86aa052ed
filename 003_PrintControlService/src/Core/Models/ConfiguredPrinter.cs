/*
 * Describes one printer the service knows about, reached by IP address with an SNMP community and
 * optional gateway host and port.
 */
namespace PrintControlService.Core.Models;

public class ConfiguredPrinter
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string SnmpCommunity { get; set; } = "public";
    public bool IsActive { get; set; } = true;
    public DateTime AddedAt { get; set; } = DateTime.UtcNow;
    public string? KyoceraAdmin { get; set; }
    public string? KyoceraPassword { get; set; }
    public string? GatewayHost { get; set; }
    /// <summary>
    /// Nullable, so no port is stored when none is set.
    /// </summary>
    public int? GatewayPort { get; set; }
}
