/*
 * HP printer adapter that offers status only. GetStatusAsync polls the device over SNMP and turns
 * the poll into an AdapterDeviceStatus, and ProbeAsync is built on it. All account, counter-reset,
 * policy and job calls return NotSupported with one shared message. Counter reads return an empty
 * dictionary and the posture read returns null. No connection is held, so connecting and disposing
 * do nothing.
 */
using PrintControlService.Core.Models;
using PrintControlService.Snmp;

namespace PrintControlService.Printers;

/// <summary>
/// HP adapter — SNMP status and toner only. Walk-up PIN and job accounting need
/// Workpath / Access Control (AdapterCapabilityMatrix), so they are NotSupported.
/// </summary>
public sealed class HpPrinterAdapter : IPrinterAdapter, IAsyncDisposable
{
    private readonly PrinterAdapterContext _ctx;

    public HpPrinterAdapter(PrinterAdapterContext ctx) => _ctx = ctx;

    public string VendorId => "hp";
    public string Manufacturer => "HP";
    public PrinterCapability Capabilities => PrinterCapability.Status | PrinterCapability.Toner;
    public IReadOnlyList<AdapterProtocol> Protocols { get; } = new[] { AdapterProtocol.SnmpV2c };

    /// <summary>
    /// Reports success without touching the network; reachability is known only after a probe.
    /// </summary>
    public Task<bool> ConnectAsync(CancellationToken ct = default) => Task.FromResult(true);
    public async Task<PrinterProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        var status = await GetStatusAsync(ct);
        // Reachable means the poll answered and its state is not Offline. Otherwise the probe
        // reports protocol none, and reports state Offline when the poll gave nothing.
        var reachable = status is not null && status.State != "Offline";
        return new PrinterProbeResult(reachable, reachable ? "snmp" : "none", status?.Model, status?.Serial,
            status?.State ?? "Offline", [AdapterCapabilityMatrix.ForVendor(VendorId).Notes]);
    }

    public async Task<AdapterDeviceStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        var s = await SnmpPoller.PollAsync(_ctx.PrinterName, _ctx.IpAddress, _ctx.SnmpCommunity, _ctx.SnmpTimeoutMs, ct);
        if (s is null) return null;
        // The poll's toner list is JSON text. A JSON null becomes an empty list, while malformed
        // text throws from Deserialize.
        var toners = System.Text.Json.JsonSerializer.Deserialize<List<TonerInfo>>(s.TonersJson) ?? new List<TonerInfo>();
        return new AdapterDeviceStatus(s.Status, s.TotalPageCount, toners, s.Model, s.SerialNumber, "snmp", s.PolledAt);
    }

    public Task<AdapterResult> UpsertAccountAsync(DeviceAccountMutation mutation, CancellationToken ct = default) => NotSupported();
    public Task<AdapterResult> DeleteAccountAsync(string accountId, CancellationToken ct = default) => NotSupported();
    /// <summary>
    /// Returns an empty result instead of NotSupported, so callers simply get no counter for any
    /// account.
    /// </summary>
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

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
