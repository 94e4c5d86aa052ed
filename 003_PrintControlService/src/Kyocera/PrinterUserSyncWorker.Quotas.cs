using PrintControlService.Core.Models;
using PrintControlService.Storage;

namespace PrintControlService.Kyocera;

public partial class PrinterUserSyncWorker
{
    /// <summary>Kyocera accounts envelope (quota mode, site limit, accounts) from the cloud; null when the pull fails.</summary>
    private async Task<QuotasEnvelope?> PullQuotasAsync(
        HttpClient http, string baseUrl, LicenseInfo license, AppDbContext db, CancellationToken ct)
    {
        try
        {
            return await PrintControl.Security.CloudHttp.GetJsonAsync<QuotasEnvelope>(
                http, license,
                baseUrl + "/api/sync/kyocera/accounts",
                _json,
                ct);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to pull Kyocera accounts from cloud.");
            return null;
        }
    }
}
