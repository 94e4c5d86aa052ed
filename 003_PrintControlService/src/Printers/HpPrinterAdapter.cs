namespace PrintControlService.Printers;

/// <summary>
/// HP adapter — SNMP status and toner only. Walk-up PIN and job accounting need
/// Workpath / Access Control (AdapterCapabilityMatrix), so they are NotSupported.
/// </summary>
public sealed class HpPrinterAdapter : IPrinterAdapter, IAsyncDisposable
{
    private readonly GenericSnmpIppAdapter _snmp;

    public HpPrinterAdapter(PrinterAdapterContext ctx) => _snmp = new GenericSnmpIppAdapter(ctx);

    public string VendorId => "hp";
    public string Manufacturer => "HP";
    public PrinterCapability Capabilities => PrinterCapability.Status | PrinterCapability.Toner;
    public IReadOnlyList<AdapterProtocol> Protocols { get; } = new[] { AdapterProtocol.SnmpV2c };

    public Task<bool> ConnectAsync(CancellationToken ct = default) => Task.FromResult(true);
    public Task<PrinterProbeResult> ProbeAsync(CancellationToken ct = default) => _snmp.ProbeAsync(ct);
    public Task<AdapterDeviceStatus?> GetStatusAsync(CancellationToken ct = default) => _snmp.GetStatusAsync(ct);

    public Task<AdapterResult> UpsertAccountAsync(DeviceAccountMutation mutation, CancellationToken ct = default) => NotSupported();
    public Task<AdapterResult> DeleteAccountAsync(string accountId, CancellationToken ct = default) => NotSupported();
    public Task<IReadOnlyDictionary<string, int>> ReadCountersAsync(IEnumerable<string> accountIds, CancellationToken ct = default)
        => Task.FromResult<IReadOnlyDictionary<string, int>>(new Dictionary<string, int>());
    public Task<AdapterResult> ResetCounterAsync(string accountId, CancellationToken ct = default) => NotSupported();

    public Task<UnattributedJobPosture?> ReadUnattributedPostureAsync(CancellationToken ct = default)
        => Task.FromResult<UnattributedJobPosture?>(null);
    public Task<AdapterResult> SetUnattributedPolicyAsync(UnattributedJobPolicy policy, CancellationToken ct = default) => NotSupported();

    public Task<AdapterResult> HoldDeviceJobAsync(string deviceJobId, CancellationToken ct = default) => NotSupported();
    public Task<AdapterResult> ReleaseDeviceJobAsync(string deviceJobId, CancellationToken ct = default) => NotSupported();
    public Task<AdapterResult> CancelDeviceJobAsync(string deviceJobId, CancellationToken ct = default) => NotSupported();

    private static Task<AdapterResult> NotSupported() => Task.FromResult(AdapterResult.NotSupported(
        "HP: SNMP status only — PIN at panel and job accounting need Workpath / Access Control (HP SDK licence)."));

    public ValueTask DisposeAsync() => _snmp.DisposeAsync();
}
