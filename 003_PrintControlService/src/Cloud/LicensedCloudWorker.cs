/*
 * Runs a subclass's cloud work on a fixed timer. After the first delay, each cycle opens a new
 * database context and reads the first licence row. It calls RunAsync with a client and a
 * normalised endpoint only when LicenseGate accepts the licence and the licence has a cloud
 * endpoint. Any exception other than a shutdown cancellation is logged as a warning, and the loop
 * then waits the interval before the next cycle.
 */
using PrintControl.Security;
using PrintControlService.Core.Models;
using PrintControlService.License;
using PrintControlService.Storage;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace PrintControlService.Cloud;

/// <summary>
/// Interval loop of MobileInboxWorker and IppDirectJobWorker: each cycle runs only while
/// licensed with a cloud endpoint; a failed cycle is logged and the loop goes on.
/// </summary>
public abstract class LicensedCloudWorker : BackgroundService
{
    protected readonly ILogger _logger;
    private readonly IDbContextFactory<AppDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly TimeSpan _firstDelay;
    private readonly TimeSpan _interval;
    /// <summary>
    /// Static, so one camelCase serializer setting is shared by every subclass instance.
    /// </summary>
    protected static readonly System.Text.Json.JsonSerializerOptions Json = new()
        { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };

    protected LicensedCloudWorker(ILogger logger, IDbContextFactory<AppDbContext> dbFactory,
        IHttpClientFactory httpFactory, TimeSpan firstDelay, TimeSpan interval)
    {
        _logger = logger;
        _dbFactory = dbFactory;
        _httpFactory = httpFactory;
        _firstDelay = firstDelay;
        _interval = interval;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Both delays take stoppingToken, so a stop during either wait throws
        // OperationCanceledException out of ExecuteAsync instead of waiting out the delay. A zero
        // first delay starts the first cycle at once.
        await Task.Delay(_firstDelay, stoppingToken);
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await CycleAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { _logger.LogWarning(ex, "{Worker} cycle failed.", GetType().Name); }
            await Task.Delay(_interval, stoppingToken);
        }
    }

    private async Task CycleAsync(CancellationToken ct)
    {
        // A new context each cycle, disposed when the cycle ends, so tracked entities never carry
        // over from one cycle to the next.
        await using var db = await _dbFactory.CreateDbContextAsync(ct);
        var license = await db.Licenses.FirstOrDefaultAsync(ct);
        // An unlicensed cycle or one with no endpoint returns quietly, and the interval delay
        // still follows, so the worker keeps checking until a licence with an endpoint appears.
        if (!LicenseGate.IsLicensed(license) || string.IsNullOrEmpty(license!.CloudEndpoint)) return;

        // The client is disposed once RunAsync finishes.
        using var http = CloudHttp.Create(_httpFactory, license);
        await RunAsync(db, license, http, CloudHttp.NormalizeEndpoint(license.CloudEndpoint), ct);
    }

    protected abstract Task RunAsync(AppDbContext db, LicenseInfo license, HttpClient http, string endpoint, CancellationToken ct);
}
