namespace PrintControlWeb.Models;

/// <summary>
/// Decision for a print job.
/// </summary>
public enum PrintDecision
{
    /// <summary>
    /// EF Core stores this enum as its integer by default, so reordering or inserting members
    /// changes the meaning of existing rows. Allow is 0 and is the value of a new PrintJob.
    /// </summary>
    Allow,
    Block,
    Hold
}

/// <summary>
/// Record of a print job received from Windows Service.
/// </summary>
public class PrintJob
{
    public int Id { get; set; }

    /// <summary>
    /// User login (DOMAIN\User)
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// Printer name
    /// </summary>
    public string PrinterName { get; set; } = string.Empty;

    /// <summary>
    /// Document name
    /// </summary>
    public string DocumentName { get; set; } = string.Empty;

    /// <summary>
    /// Number of pages
    /// </summary>
    public int PageCount { get; set; }

    /// <summary>
    /// Color printing
    /// </summary>
    public bool IsColor { get; set; }

    /// <summary>
    /// Duplex printing
    /// </summary>
    public bool IsDuplex { get; set; }

    /// <summary>
    /// Spooler job ID on workstation
    /// </summary>
    public int SpoolerJobId { get; set; }

    /// <summary>
    /// Processing decision
    /// </summary>
    public PrintDecision Decision { get; set; }

    /// <summary>
    /// Job receipt time
    /// </summary>
    public DateTime ReceivedAt { get; set; }

    /// <summary>
    /// Synced to cloud
    /// </summary>
    public bool SyncedToCloud { get; set; }
}
