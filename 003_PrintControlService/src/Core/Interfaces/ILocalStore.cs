/*
 * Persistence contract for the local agent state: the license, per-user quotas and site usage
 * counters, and print jobs with a way to fetch unsynced ones and mark them synced. It also covers
 * heartbeat data, printer statuses, and adding, updating or removing configured printers by name.
 */
using PrintControlService.Core.Models;

namespace PrintControlService.Core.Interfaces;

public interface ILocalStore
{
    Task<LicenseInfo?> GetLicenseAsync();
    Task<UserQuota?> GetUserQuotaAsync(string userName);
    Task IncrementUsageAsync(int quotaId, int pages);
    Task IncrementSiteUsageAsync(int pages);
    Task SavePrintJobAsync(PrintJob job);
    Task<List<PrintJob>> GetUnsyncedJobsAsync();
    Task MarkJobsSyncedAsync(IEnumerable<int> jobIds);
    Task UpsertUserQuotaAsync(UserQuota quota);
    Task UpdateHeartbeatAsync(int activeMonitors, string? monitorErrors, DateTime? lastJobAt);
    Task UpsertPrinterStatusAsync(PrinterStatus status);
    Task<List<PrinterStatus>> GetPrinterStatusesAsync();
    Task<List<ConfiguredPrinter>> GetConfiguredPrintersAsync();
    Task UpsertConfiguredPrinterAsync(ConfiguredPrinter printer);
    Task RemoveConfiguredPrinterAsync(string name);
}
