using Microsoft.Extensions.Logging;

namespace PrintControlService.Scan;

/// <summary>
/// Placeholder for a ScanToCloud pipeline — no OCR or cloud upload here.
/// </summary>
public static class ScanToCloudFoundation
{
    /// <summary>Feature flag; false by default.</summary>
    public static bool Enabled { get; set; }

    /// <summary>
    /// Log a single info line describing what would happen when wired.
    /// Does nothing unless <see cref="Enabled"/> is set.
    /// </summary>
    public static void LogPipelineIntent(
        ILogger logger,
        string? userName = null,
        string? deviceName = null)
    {
        if (!Enabled)
            return;

        // Null names are replaced with placeholder text, so the log line always carries both a
        // device and a user value.
        logger.LogInformation(
            "ScanToCloud foundation (stub): would accept scan from {Device} for {User} — OCR/upload not wired",
            deviceName ?? "(unknown-device)",
            userName ?? "(unknown-user)");
    }
}
