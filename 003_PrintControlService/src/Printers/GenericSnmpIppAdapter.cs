/*
 * Serves as the printer adapter for vendors reached only over SNMP and IPP: it reports status and
 * toner, and it holds, releases or cancels device jobs by IPP job id. The constructor fixes the
 * brand from the context's vendor id and creates one IppClient. The probe, status and job methods
 * share that client, and DisposeAsync releases it. Status reads prefer SNMP and fall back to IPP.
 * Account and unattributed-job operations do no I/O and answer from AdapterCapabilityMatrix with
 * NotSupported results, an empty counter map or a null posture.
 */
using PrintControlService.Core.Models;
using PrintControlService.Snmp;
using PrintControlService.Vendors;

namespace PrintControlService.Printers;

/// <summary>
/// Fallback adapter for manufacturers with no embedded SDK in this build.
/// SNMP/IPP cannot attribute or reject walk-up/AirPrint jobs by account; see
/// AdapterCapabilityMatrix.UnattributedLock.
/// </summary>
public sealed class GenericSnmpIppAdapter : IPrinterAdapter, IAsyncDisposable
{
    private readonly PrinterAdapterContext _ctx;
    private readonly IppClient _ipp;
    private readonly BrandInfo _brand;

    public IReadOnlyList<AdapterProtocol> Protocols { get; } =
        new[] { AdapterProtocol.SnmpV2c, AdapterProtocol.Ipp, AdapterProtocol.Pjl, AdapterProtocol.Raw9100 };

    public GenericSnmpIppAdapter(PrinterAdapterContext ctx)
    {
        _ctx = ctx;
        _ipp = new IppClient(ctx.IpAddress, ctx.IppPort);
        // A blank vendor id becomes "generic", which is also the row the capability matrix falls
        // back to. The manufacturer name comes from VendorCatalog.Identify.
        var vendorId = string.IsNullOrWhiteSpace(ctx.VendorId) ? "generic" : ctx.VendorId;
        var p = VendorCatalog.Identify(null, vendorId);
        _brand = new BrandInfo(vendorId, p.Manufacturer);
    }

    public string VendorId => _brand.Id;
    public string Manufacturer => _brand.Name;
    public PrinterCapability Capabilities => PrinterCapability.Status | PrinterCapability.Toner | PrinterCapability.DeviceHold;

    /// <summary>
    /// Reports success without any network traffic. Reachability is only found out by ProbeAsync or
    /// GetStatusAsync.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationToken ct = default) => Task.FromResult(true);

    public async Task<PrinterProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        var notes = new List<string>();
        var matrix = AdapterCapabilityMatrix.ForVendor(_brand.Id);

        // SNMP is polled first. A null result and a status of "Offline" both count as unreachable.
        var snmpStatus = await SnmpPoller.PollAsync(_ctx.PrinterName, _ctx.IpAddress, _ctx.SnmpCommunity, _ctx.SnmpTimeoutMs, ct);
        var snmpReachable = snmpStatus is not null && snmpStatus.Status != "Offline";
        if (snmpReachable) notes.Add("SNMP Printer MIB reachable — toner/status.");

        var target = new PrinterIdentityTarget();
        // target.Model and target.SerialNumber, read after this call, supply the model and serial
        // in the probe result.
        await SnmpIdentity.ApplyAsync(target, _ctx.IpAddress, _ctx.SnmpCommunity, _ctx.SnmpTimeoutMs, ct);

        var ipp = await _ipp.GetAttributesAsync(ct);
        if (ipp is not null) notes.Add($"IPP reachable — state={ipp.State}.");
        else notes.Add("IPP not responding on :631 (AirPrint/Mopria hold unavailable).");

        notes.Add($"Walk-up accounting: {matrix.WalkUpPin}. {matrix.Notes}");
        notes.Add("PC jobs: Windows spooler intercept (all brands).");

        // Channel prefers SNMP, then IPP, else "none". For example, SNMP offline with IPP
        // answering gives Reachable true, channel "ipp" and the IPP state as Status.
        var channel = snmpReachable ? "snmp" : ipp is not null ? "ipp" : "none";
        return new PrinterProbeResult(
            Reachable: snmpReachable || ipp is not null,
            Channel:   channel,
            Model:     Coalesce(target.Model, ipp?.Model),
            Serial:    target.SerialNumber,
            Status:    snmpReachable ? snmpStatus!.Status : (ipp?.State ?? "Offline"),
            Notes:     [.. notes]);
    }

    public async Task<AdapterDeviceStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        var snmpStatus = await SnmpPoller.PollAsync(_ctx.PrinterName, _ctx.IpAddress, _ctx.SnmpCommunity, _ctx.SnmpTimeoutMs, ct);
        // Uses the same reachability test as ProbeAsync. Only an SNMP answer carries a page count
        // and toner levels.
        if (snmpStatus is not null && snmpStatus.Status != "Offline")
        {
            List<TonerInfo> toners;
            // Toner data arrives as JSON. A null result or any parse failure yields an empty list,
            // so a bad payload does not fail the status read.
            try { toners = System.Text.Json.JsonSerializer.Deserialize<List<TonerInfo>>(snmpStatus.TonersJson) ?? new List<TonerInfo>(); }
            catch { toners = new(); }
            return new AdapterDeviceStatus(snmpStatus.Status, snmpStatus.TotalPageCount, toners,
                snmpStatus.Model, snmpStatus.SerialNumber, "snmp", snmpStatus.PolledAt);
        }

        var ipp = await _ipp.GetAttributesAsync(ct);
        // When IPP is also silent, null means SNMP returned nothing at all. An SNMP "Offline"
        // answer instead becomes an Offline status on the snmp channel, with zero pages and no
        // toners.
        if (ipp is null)
            return snmpStatus is null ? null :
                new AdapterDeviceStatus("Offline", 0, Array.Empty<TonerInfo>(), null, null, "snmp", DateTime.UtcNow);

        // The IPP fallback has no page count or toner data, so it reports 0 and an empty list and
        // stamps the current UTC time.
        return new AdapterDeviceStatus(ipp.State, 0, Array.Empty<TonerInfo>(), ipp.Model, null, "ipp", DateTime.UtcNow);
    }

    // --- Accounting / attribution: generic vendors have NO account storage and
    // NO unattributed-job verb, so account methods return AdapterResult.NotSupported
    // with a reason, and reads return an empty map.

    public Task<AdapterResult> UpsertAccountAsync(DeviceAccountMutation mutation, CancellationToken ct = default)
        => Task.FromResult(NotAccounting());

    public Task<AdapterResult> DeleteAccountAsync(string accountId, CancellationToken ct = default)
        => Task.FromResult(NotAccounting());

    /// <summary>
    /// No requested id gets an entry, not even zero, so a missing key means no counter was read.
    /// </summary>
    public Task<IReadOnlyDictionary<string, int>> ReadCountersAsync(IEnumerable<string> accountIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, int>>(new Dictionary<string, int>());

    public Task<AdapterResult> ResetCounterAsync(string accountId, CancellationToken ct = default)
        => Task.FromResult(NotAccounting());

    /// <summary>
    /// Returns null without querying the device.
    /// </summary>
    public Task<UnattributedJobPosture?> ReadUnattributedPostureAsync(CancellationToken ct = default)
        => Task.FromResult<UnattributedJobPosture?>(null);

    /// <summary>
    /// The reason text includes the vendor's UnattributedLock level, looked up through ForVendor,
    /// so an unknown id reads the generic row.
    /// </summary>
    public Task<AdapterResult> SetUnattributedPolicyAsync(UnattributedJobPolicy policy, CancellationToken ct = default)
        => Task.FromResult(AdapterResult.NotSupported(
            $"{Manufacturer}: lock-unattributed is {AdapterCapabilityMatrix.ForVendor(VendorId).UnattributedLock}. " +
            "SNMP/IPP cannot reject walk-up or AirPrint jobs by account. Kyocera does this via Command Center RX; " +
            "Ricoh User Code / KM Account Track / Canon Dept ID / Xerox XSA need a web-UI adapter (not an SDK)."));

    /// <summary>
    /// Hold, release and cancel take the printer's IPP job id. JobOpAsync turns the outcome into an
    /// AdapterResult.
    /// </summary>
    public async Task<AdapterResult> HoldDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => await JobOpAsync("hold", () => _ipp.HoldJobAsync(deviceJobId, ct));

    public async Task<AdapterResult> ReleaseDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => await JobOpAsync("release", () => _ipp.ReleaseJobAsync(deviceJobId, ct));

    public async Task<AdapterResult> CancelDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => await JobOpAsync("cancel", () => _ipp.CancelJobAsync(deviceJobId, ct));

    /// <summary>
    /// Any exception thrown by the IPP call is caught and returned as a Failed result carrying its
    /// message, so the job methods report errors instead of throwing. A false return also becomes
    /// Failed, with a hint that Windows-spooler jobs have no IPP job id.
    /// </summary>
    private async Task<AdapterResult> JobOpAsync(string op, Func<Task<bool>> run)
    {
        try
        {
            var ok = await run();
            return ok
                ? AdapterResult.Succeeded($"IPP {op} accepted.")
                : AdapterResult.Failed($"IPP {op} rejected or printer has no such job-id. " +
                                       "Windows-spooler jobs are not IPP jobs.");
        }
        catch (Exception ex) { return AdapterResult.Failed($"IPP {op}: {ex.Message}"); }
    }

    /// <summary>
    /// Builds the shared reason for the account methods from the matrix row's WalkUpPin level and
    /// notes.
    /// </summary>
    private AdapterResult NotAccounting()
    {
        var matrix = AdapterCapabilityMatrix.ForVendor(VendorId);
        return AdapterResult.NotSupported(
            $"{Manufacturer} job accounting without SDK: {matrix.WalkUpPin}. {matrix.Notes}");
    }

    /// <summary>
    /// Returns a when it has non-blank text, else b, else an empty string. For example, ("", "M2")
    /// gives "M2" and (null, null) gives "".
    /// </summary>
    private static string Coalesce(string? a, string? b) =>
        string.IsNullOrWhiteSpace(a) ? b ?? "" : a;

    /// <summary>
    /// Disposes the IppClient shared by the probe, status and job methods.
    /// </summary>
    public ValueTask DisposeAsync() => _ipp.DisposeAsync();

    /// <summary>
    /// Holds the vendor id and manufacturer name fixed at construction.
    /// </summary>
    private readonly record struct BrandInfo(string Id, string Name);
}
