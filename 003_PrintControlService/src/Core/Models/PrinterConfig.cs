namespace PrintControlService.Core.Models;

public class PrinterConfig
{
    public string Name { get; set; } = "";
    public string? IpAddress { get; set; }
    public string SnmpCommunity { get; set; } = "public";
}
