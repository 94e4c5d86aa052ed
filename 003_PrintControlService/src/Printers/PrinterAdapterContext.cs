/*
 * Immutable settings for reaching one printer, defaulting to SNMP community public, IPP port 631
 * and a 3000 ms SNMP timeout.
 */
namespace PrintControlService.Printers;

/// <summary>What an adapter needs to reach one printer.</summary>
public sealed class PrinterAdapterContext
{
    public string PrinterName { get; init; } = "";
    public string IpAddress { get; init; } = "";
    public string SnmpCommunity { get; init; } = "public";
    public string? VendorId { get; init; }
    public string? AdminUser { get; init; }
    public string? AdminPassword { get; init; }
    public int IppPort { get; init; } = 631;
    public int SnmpTimeoutMs { get; init; } = 3000;
}
