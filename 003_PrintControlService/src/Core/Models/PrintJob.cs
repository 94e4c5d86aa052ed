/*
 * Records one print job: user, printer, document, pages, colour and duplex, the decision taken,
 * cloud sync state and the policy pack behind it.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace PrintControlService.Core.Models;

public class PrintJob
{
    public int Id { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string PrinterName { get; set; } = string.Empty;
    public string DocumentName { get; set; } = string.Empty;
    public int PageCount { get; set; }
    public bool IsColor { get; set; }
    public bool IsDuplex { get; set; }
    public DateTime ReceivedAt { get; set; } = DateTime.UtcNow;
    public int SpoolerJobId { get; set; }
    public PrintDecision Decision { get; set; }
    public bool SyncedToCloud { get; set; }
    public int SourceJobId { get; set; }
    public DateTime? SyncedAt { get; set; }
    public int PolicyPackVersion { get; set; }
    public string? PolicyMatchedRules { get; set; }
    public bool WatermarkEnabled { get; set; }
    public string? WatermarkText { get; set; }
    /// <summary>
    /// NotMapped keeps SpatToken out of the database mapping, so it lives only on the in-memory
    /// object.
    /// </summary>
    [NotMapped] public string? SpatToken { get; set; }
}
