/*
 * Each cycle fetches pending IPP-direct job decisions from the cloud and applies each one through
 * a printer adapter. It then reports the outcome with a PATCH to that decision's own URL.
 * LicensedCloudWorker supplies the database context, license, HTTP client, endpoint and Json
 * options to RunAsync; this worker passes it 40-second and 30-second spans.
 */
using PrintControl.Security;
using PrintControlService.Core.Models;
using PrintControlService.Printers;
using PrintControlService.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace PrintControlService.Cloud;

/// <summary>
/// Jobs sent straight to a printer over IPP never pass the spooler: the cloud decides
/// hold / release / cancel for them, this worker applies each decision on the device
/// through the printer adapter and reports the outcome back.
/// </summary>
public sealed class IppDirectJobWorker : LicensedCloudWorker
{
    private readonly PrinterAdapterFactory _adapters;

    public IppDirectJobWorker(ILogger<IppDirectJobWorker> logger,
        IDbContextFactory<AppDbContext> dbFactory, IHttpClientFactory httpFactory, PrinterAdapterFactory adapters)
        : base(logger, dbFactory, httpFactory, TimeSpan.FromSeconds(40), TimeSpan.FromSeconds(30))
        => _adapters = adapters;

    protected override async Task RunAsync(AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct)
    {
        var decisions = await CloudHttp.GetJsonAsync<List<IppDirectDecisionDto>>(http, license, endpoint + "/api/sync/ipp-direct-jobs", Json, ct);
        // A null or empty list ends the cycle without any report.
        if (decisions is null || decisions.Count == 0) return;

        foreach (var d in decisions)
        {
            // Decisions are matched to configured printers by exact name. An unknown name is still
            // reported back, as Failed, rather than skipped.
            var printer = await db.ConfiguredPrinters.FirstOrDefaultAsync(p => p.Name == d.PrinterName, ct);
            AdapterResult result;
            if (printer is null)
                result = AdapterResult.Failed($"Printer '{d.PrinterName}' is not configured on this agent.");
            else
            {
                // The vendor comes from the printer's stored status row and is null when no such
                // row exists.
                var vendor = (await db.PrinterStatuses.FirstOrDefaultAsync(s => s.PrinterName == printer.Name, ct))?.Vendor;
                // One adapter is created and disposed per decision.
                await using var adapter = _adapters.Create(printer, _logger, vendor);
                // Action matching is exact and case-sensitive. Anything other than hold, release
                // or cancel becomes a NotSupported result instead of an exception.
                result = d.Action switch
                {
                    "hold" => await adapter.HoldDeviceJobAsync(d.DeviceJobId, ct),
                    "release" => await adapter.ReleaseDeviceJobAsync(d.DeviceJobId, ct),
                    "cancel" => await adapter.CancelDeviceJobAsync(d.DeviceJobId, ct),
                    _ => AdapterResult.NotSupported($"Unknown IPP job action '{d.Action}'."),
                };
            }

            // Every decision gets a PATCH with outcome, ok and message. Exceptions are not caught
            // here, so one failing call stops the remaining decisions of this cycle.
            await CloudHttp.PatchJsonAsync(http, license, $"{endpoint}/api/sync/ipp-direct-jobs/{d.Id}",
                new { outcome = result.Outcome.ToString(), ok = result.Ok, message = result.Message }, Json, ct);
            _logger.LogInformation("IPP direct job {Job} on '{Printer}': {Action} → {Outcome} {Message}",
                d.DeviceJobId, d.PrinterName, d.Action, result.Outcome, result.Message);
        }
    }

    /// <summary>
    /// Shape of one decision in the sync JSON: Id addresses the PATCH, and DeviceJobId goes to the
    /// adapter as text.
    /// </summary>
    private sealed class IppDirectDecisionDto
    {
        public int Id { get; set; }
        public string PrinterName { get; set; } = "";
        public string DeviceJobId { get; set; } = "";
        public string Action { get; set; } = "";
    }
}
