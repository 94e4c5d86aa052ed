/*
 * Records an action for one spooler job on a named printer, defaulting to "approve", with an
 * optional target printer and an Applied flag.
 */
namespace PrintControlService.Core.Models;

public class LocalJobDecision
{
    public int Id { get; set; }
    public int SpoolerJobId { get; set; }
    public string PrinterName { get; set; } = "";
    public string? TargetPrinter { get; set; }
    public string Action { get; set; } = "approve";
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    public bool Applied { get; set; }
}
