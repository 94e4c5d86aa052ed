namespace PrintControlWeb.Models;

/// <summary>
/// A job-level decision (approve, deny or release) recorded for a print job.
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
    /// Target printer of the original job.
    /// </summary>
    public string? TargetPrinter { get; set; }

    /// <summary>True if the decision was applied.</summary>
    public bool Applied { get; set; } = false;

    /// <summary>
    /// Name of the affected printer.
    /// </summary>
    public string PrinterName { get; set; } = "";
}
