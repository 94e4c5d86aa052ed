/*
 * Entity row for the last polled state of one printer. It holds the address, status text and page
 * counters, toner and capability lists as JSON text, and identity fields such as vendor, model and
 * serial.
 */
namespace PrintControlService.Core.Models;

public class PrinterStatus
{
    public int Id { get; set; }
    public string PrinterName { get; set; } = "";
    public string IpAddress { get; set; } = "";
    public string Status { get; set; } = "Unknown";
    public int TotalPageCount { get; set; }
    public int PagesToday { get; set; }
    public int BaselinePageCount { get; set; }
    public string BaselineDate { get; set; } = "";
    /// <summary>
    /// Defaults to an empty JSON array, so a new row parses as an empty list.
    /// </summary>
    public string TonersJson { get; set; } = "[]";
    public string? ErrorState { get; set; }
    public DateTime PolledAt { get; set; }
    public string Vendor { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string SysObjectId { get; set; } = "";
    public string CapabilitiesJson { get; set; } = "[]";
}
