/*
 * Sets out a vendor-neutral contract for driving one printer: its identity and capability flags,
 * connecting, probing and status, device account changes and page counters, the policy for jobs
 * with no account, and control of jobs held on the device. Changes return AdapterResult so callers
 * can tell an unsupported operation from a failed one. The records are immutable payloads passed
 * between callers and adapters, and adapters are disposed asynchronously.
 */
using PrintControlService.Core.Models;

namespace PrintControlService.Printers;

public interface IPrinterAdapter : IAsyncDisposable
{
    string VendorId { get; }
    string Manufacturer { get; }
    PrinterCapability Capabilities { get; }
    IReadOnlyList<AdapterProtocol> Protocols { get; }

    Task<bool> ConnectAsync(CancellationToken ct = default);
    Task<PrinterProbeResult> ProbeAsync(CancellationToken ct = default);
    Task<AdapterDeviceStatus?> GetStatusAsync(CancellationToken ct = default);

    Task<AdapterResult> UpsertAccountAsync(DeviceAccountMutation mutation, CancellationToken ct = default);
    Task<AdapterResult> DeleteAccountAsync(string accountId, CancellationToken ct = default);
    Task<IReadOnlyDictionary<string, int>> ReadCountersAsync(IEnumerable<string> accountIds, CancellationToken ct = default);
    Task<AdapterResult> ResetCounterAsync(string accountId, CancellationToken ct = default);

    Task<UnattributedJobPosture?> ReadUnattributedPostureAsync(CancellationToken ct = default);
    Task<AdapterResult> SetUnattributedPolicyAsync(UnattributedJobPolicy policy, CancellationToken ct = default);

    Task<AdapterResult> HoldDeviceJobAsync(string deviceJobId, CancellationToken ct = default);
    Task<AdapterResult> ReleaseDeviceJobAsync(string deviceJobId, CancellationToken ct = default);
    Task<AdapterResult> CancelDeviceJobAsync(string deviceJobId, CancellationToken ct = default);
}

/// <summary>
/// The values are distinct powers of two, so they can be combined; for example, Ipp | Raw9100 is
/// 34.
/// </summary>
[Flags]
public enum AdapterProtocol
{
    None = 0,
    SnmpV2c = 1,
    Ipp = 2,
    Pjl = 4,
    VendorHttp = 8,
    Wsd = 16,
    Raw9100 = 32
}

/// <summary>
/// Combined the same way; Status | Toner | DeviceHold is 19, and a single capability is tested with
/// HasFlag or a bit mask.
/// </summary>
[Flags]
public enum PrinterCapability
{
    None = 0,
    Status = 1,
    Toner = 2,
    JobAccounting = 4,
    PinAtPanel = 8,
    DeviceHold = 16,
    LockUnattributed = 32
}

public enum UnattributedJobPolicy
{
    Reject = 0,
    Permit = 1
}

public sealed record PrinterProbeResult(
    bool Reachable, string Channel, string? Model, string? Serial, string Status, string[] Notes);

public sealed record AdapterDeviceStatus(
    string State, int LifetimePages, IReadOnlyList<TonerInfo> Toners,
    string? Model, string? Serial, string Source, DateTime PolledAt);

public sealed record DeviceAccountMutation(DeviceAccountAction Action, string AccountId, string AccountName, int PageLimit);

public sealed record UnattributedJobPosture(bool JobAccountingEnabled, bool UnattributedJobsRejected);

/// <summary>
/// Failed and NotSupported require a message, while Succeeded makes it optional.
/// </summary>
public sealed record AdapterResult(AdapterOutcome Outcome, string? Message)
{
    /// <summary>
    /// NotSupported and Failed both read as false here, so check Outcome to tell them apart.
    /// </summary>
    public bool Ok => Outcome == AdapterOutcome.Succeeded;
    public static AdapterResult Succeeded(string? message = null) => new(AdapterOutcome.Succeeded, message);
    public static AdapterResult Failed(string message) => new(AdapterOutcome.Failed, message);
    public static AdapterResult NotSupported(string message) => new(AdapterOutcome.NotSupported, message);
}
