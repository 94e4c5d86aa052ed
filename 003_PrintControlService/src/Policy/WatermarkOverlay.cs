/*
 * Fills a watermark template with job fields and records the result on the job, logging the
 * intent; no page content is changed here. Any failure is logged and the job prints without a
 * watermark.
 */
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;

namespace PrintControlService.Policy;

/// <summary>
/// Watermark Overlay — intent + template resolution. Pages are not stamped here; the resolved
/// text is recorded on the job.
/// </summary>
public static class WatermarkOverlay
{
    public const string DefaultTemplate = "{user} {date} {jobId}";

    public static void ApplyIntent(PrintJob job, string? template, ILogger logger)
    {
        try
        {
            // A null template falls back to the default.
            var text = Resolve(template ?? DefaultTemplate, job);
            job.WatermarkEnabled = true;
            job.WatermarkText = text;
            logger.LogInformation(
                "WatermarkOverlay intent (stub): would stamp \"{Text}\" on job {JobId} for {User} → {Printer}",
                text, job.Id, job.UserName, job.PrinterName);
        }
        catch (Exception ex)
        {
            // Exceptions are caught so a watermark failure never stops policy application.
            logger.LogWarning(ex, "WatermarkOverlay stub failed — printing continues without watermark");
        }
    }

    public static string Resolve(string template, PrintJob job)
    {
        // The date is the current UTC day, not local time.
        string date = DateTime.UtcNow.ToString("yyyy-MM-dd");
        // Placeholders are replaced case-insensitively, and unknown placeholders stay as written:
        // "{USER} p{pages}" for user1 with 3 pages gives "user1 p3".
        return (template ?? DefaultTemplate)
            .Replace("{user}", job.UserName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{date}", date, StringComparison.OrdinalIgnoreCase)
            .Replace("{jobId}", job.Id.ToString(), StringComparison.OrdinalIgnoreCase)
            .Replace("{printer}", job.PrinterName ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace("{pages}", job.PageCount.ToString(), StringComparison.OrdinalIgnoreCase);
    }
}
