namespace PrintControlWeb.Models;

/// <summary>
/// A job-level decision (approve or reject) recorded for a print job.
/// </summary>
public class LocalJobDecision
{
    public int Id { get; set; }

    /// <summary>What the operator chose.</summary>
    public string Action { get; set; } = "approve";

    /// <summary>When the decision was made.</summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Spooler job ID the decision applies to.
    /// </summary>
    public int SpoolerJobId { get; set; }

    /// <summary>
    /// Printer an approved job is released to (Find-Me); null for the original printer.
    /// </summary>
    public string? TargetPrinter { get; set; }

    /// <summary>True if the decision was applied.</summary>
    public bool Applied { get; set; } = false;

    /// <summary>
    /// Name of the affected printer.
    /// </summary>
    public string PrinterName { get; set; } = "";
}
