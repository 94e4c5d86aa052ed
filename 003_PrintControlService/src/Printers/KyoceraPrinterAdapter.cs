/*
 * Connects Kyocera devices to IPrinterAdapter: status, toner, model and serial come from SNMP,
 * while account changes, counters and the unattributed-job lock go through a KyoceraClient signed
 * in with admin credentials. ConnectAsync creates the client on first use, and every account
 * operation reuses it through EnsureClientAsync until DisposeAsync clears it. Device-job hold,
 * release and cancel report not supported.
 */
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;
using PrintControlService.Kyocera;
using PrintControlService.Snmp;
using PrintControlService.Vendors;

namespace PrintControlService.Printers;

/// <summary>
/// Kyocera adapter — Command Center RX (web) for accounting, PIN and lock; SNMP for status and identity.
/// </summary>
public sealed class KyoceraPrinterAdapter : IPrinterAdapter, IAsyncDisposable
{
    private readonly PrinterAdapterContext _ctx;
    private readonly ILogger _logger;
    private KyoceraClient? _client;

    public IReadOnlyList<AdapterProtocol> Protocols { get; } = new[]
    {
        AdapterProtocol.VendorHttp,
        AdapterProtocol.SnmpV2c,
        AdapterProtocol.Pjl,
        AdapterProtocol.Raw9100,
    };

    public KyoceraPrinterAdapter(PrinterAdapterContext ctx, ILogger logger)
    {
        _ctx = ctx;
        _logger = logger;
    }

    public string VendorId => "kyocera";

    public string Manufacturer => "Kyocera";

    public PrinterCapability Capabilities =>
        PrinterCapability.Status
        | PrinterCapability.Toner
        | PrinterCapability.JobAccounting
        | PrinterCapability.PinAtPanel
        | PrinterCapability.LockUnattributed;

    /// <summary>
    /// ProbeAsync serializes these tags into the identity's CapabilitiesJson.
    /// </summary>
    public static readonly string[] CapabilityTags =
    {
        VendorCatalog.Spooler,
        VendorCatalog.Snmp,
        VendorCatalog.Ipp,
        VendorCatalog.JobAccounting,
        VendorCatalog.EmbeddedAppBridge,
        "panelUnlock=/m/u/{printer}",
    };

    public async Task<bool> ConnectAsync(CancellationToken ct = default)
    {
        // Both user and password are required; without them no client is created.
        if (string.IsNullOrEmpty(_ctx.AdminUser) || string.IsNullOrEmpty(_ctx.AdminPassword))
            return false;

        _client ??= new KyoceraClient(_ctx.IpAddress, _ctx.AdminUser!, _ctx.AdminPassword!, _logger);
        return await _client.LoginAsync();
    }

    public async Task<PrinterProbeResult> ProbeAsync(CancellationToken ct = default)
    {
        var notes = new List<string>();
        var status = await SnmpPoller.PollAsync(
            _ctx.PrinterName,
            _ctx.IpAddress,
            _ctx.SnmpCommunity,
            _ctx.SnmpTimeoutMs,
            ct);

        // A null poll or an "Offline" status counts as SNMP unreachable.
        bool snmpOk = status is not null && status.Status != "Offline";
        if (snmpOk)
            notes.Add("SNMP Printer MIB reachable.");

        var identity = new PrinterIdentityTarget();
        // Model and serial in the probe result come from this identity target, not from the status
        // poll.
        await SnmpIdentity.ApplyAsync(identity, _ctx.IpAddress, _ctx.SnmpCommunity, _ctx.SnmpTimeoutMs, ct);
        identity.CapabilitiesJson = System.Text.Json.JsonSerializer.Serialize(CapabilityTags);

        bool loginOk = false;
        // A login is only tried when an admin user is set; a missing password makes ConnectAsync
        // return false and adds the failure note.
        if (!string.IsNullOrEmpty(_ctx.AdminUser))
        {
            loginOk = await ConnectAsync(ct);
            notes.Add(loginOk
                ? "Command Center RX login OK — Job Accounting scrape (fallback until HyPAS)."
                : "Command Center RX login failed — check admin credentials.");
        }
        else
        {
            notes.Add("No Kyocera admin credentials — accounting/PIN/lock unavailable until configured.");
        }

        notes.Add("EmbeddedAppReady=bridge — Glass Gate https://cloud.print-portal.example/m/u/{printer}; see device-apps/kyocera-hypas/");
        notes.Add("panelUnlockUrl=https://cloud.print-portal.example/m/u/" + Uri.EscapeDataString(_ctx.PrinterName));

        // Reachable if either channel works, and vendor-http wins the channel name: SNMP up with a
        // failed login gives "snmp" and the SNMP status, while SNMP down with a good login gives
        // "vendor-http" and "Reachable".
        return new PrinterProbeResult(
            Reachable: snmpOk || loginOk,
            Channel: loginOk ? "vendor-http" : snmpOk ? "snmp" : "none",
            Model: identity.Model,
            Serial: identity.SerialNumber,
            Status: snmpOk ? status!.Status : loginOk ? "Reachable" : "Offline",
            Notes: notes.ToArray());
    }

    public async Task<AdapterDeviceStatus?> GetStatusAsync(CancellationToken ct = default)
    {
        var status = await SnmpPoller.PollAsync(
            _ctx.PrinterName,
            _ctx.IpAddress,
            _ctx.SnmpCommunity,
            _ctx.SnmpTimeoutMs,
            ct);
        // Only a null poll returns null; an Offline status is still returned.
        if (status is null) return null;

        List<TonerInfo> toners;
        try
        {
            // Null or unparseable toner JSON gives an empty list instead of failing the call.
            toners = System.Text.Json.JsonSerializer.Deserialize<List<TonerInfo>>(status.TonersJson) ?? new List<TonerInfo>();
        }
        catch
        {
            toners = new List<TonerInfo>();
        }

        return new AdapterDeviceStatus(
            State: status.Status,
            LifetimePages: status.TotalPageCount,
            Toners: toners,
            Model: status.Model,
            Serial: status.SerialNumber,
            Source: "snmp",
            PolledAt: status.PolledAt);
    }

    public async Task<AdapterResult> UpsertAccountAsync(
        DeviceAccountMutation mutation,
        CancellationToken ct = default)
    {
        var client = await EnsureClientAsync();
        if (client is null)
            return AdapterResult.Failed("Kyocera admin credentials missing or login failed.");

        // When Create returns false the limit update is tried instead, and success of either
        // counts.
        bool ok = mutation.Action switch
        {
            DeviceAccountAction.Create => await client.CreateAccountAsync(mutation.AccountId, mutation.AccountName, mutation.PageLimit)
                || await client.UpdateAccountLimitAsync(mutation.AccountId, mutation.AccountName, mutation.PageLimit),
            DeviceAccountAction.SetLimit => await client.UpdateAccountLimitAsync(
                mutation.AccountId, mutation.AccountName, mutation.PageLimit),
            DeviceAccountAction.Disable => await client.DisableAccountAsync(mutation.AccountId, mutation.AccountName),
            DeviceAccountAction.Enable => await client.EnableAccountAsync(
                mutation.AccountId, mutation.AccountName, mutation.PageLimit),
            DeviceAccountAction.Delete => await client.DeleteAccountAsync(mutation.AccountId),
            _ => false,
        };

        return ok
            ? AdapterResult.Succeeded()
            : AdapterResult.Failed($"Kyocera {mutation.Action} failed for '{mutation.AccountName}'.");
    }

    /// <summary>
    /// Only the account id is used by the Delete branch, so the name and limit are placeholders.
    /// </summary>
    public async Task<AdapterResult> DeleteAccountAsync(string accountId, CancellationToken ct = default)
        => await UpsertAccountAsync(new DeviceAccountMutation(
            DeviceAccountAction.Delete, accountId, "", 0), ct);

    public async Task<IReadOnlyDictionary<string, int>> ReadCountersAsync(
        IEnumerable<string> accountIds,
        CancellationToken ct = default)
    {
        var client = await EnsureClientAsync();
        // With no client the caller gets an empty dictionary rather than an error.
        return client is null
            ? new Dictionary<string, int>()
            : await client.ReadCountersAsync(accountIds);
    }

    public async Task<AdapterResult> ResetCounterAsync(string accountId, CancellationToken ct = default)
    {
        var client = await EnsureClientAsync();
        if (client is null)
            return AdapterResult.Failed("Kyocera login failed.");

        bool ok = await client.ResetCounterAsync(accountId);
        return ok
            ? AdapterResult.Succeeded()
            : AdapterResult.Failed("Reset counter failed for " + accountId + ".");
    }

    public async Task<UnattributedJobPosture?> ReadUnattributedPostureAsync(CancellationToken ct = default)
    {
        var client = await EnsureClientAsync();
        if (client is null)
            return null;

        var posture = await client.ReadMobilePostureAsync();
        return posture is null
            ? null
            : new UnattributedJobPosture(posture.JobAccounting, posture.RequireAccount);
    }

    public async Task<AdapterResult> SetUnattributedPolicyAsync(
        UnattributedJobPolicy policy,
        CancellationToken ct = default)
    {
        var client = await EnsureClientAsync();
        if (client is null)
            return AdapterResult.Failed("Kyocera login failed.");

        // Reject locks the device; every other policy unlocks it.
        bool ok = policy == UnattributedJobPolicy.Reject
            ? await client.LockMobileAsync()
            : await client.UnlockMobileAsync();

        return ok
            ? AdapterResult.Succeeded()
            : AdapterResult.Failed("Unknown ID Job update failed.");
    }

    /// <summary>
    /// Release and Cancel return this same not-supported result.
    /// </summary>
    public Task<AdapterResult> HoldDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => Task.FromResult(AdapterResult.NotSupported(
            "Kyocera Find-Me hold is the Windows spooler, not Command Center RX. " +
            "Use SpoolerMonitor / IPP on GenericSnmpIppAdapter for device jobs."));

    public Task<AdapterResult> ReleaseDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => HoldDeviceJobAsync(deviceJobId, ct);

    public Task<AdapterResult> CancelDeviceJobAsync(string deviceJobId, CancellationToken ct = default)
        => HoldDeviceJobAsync(deviceJobId, ct);

    private async Task<KyoceraClient?> EnsureClientAsync()
    {
        if (_client is not null) return _client;
        // Only the first call connects; once a client exists it is returned without signing in
        // again.
        return await ConnectAsync() ? _client : null;
    }

    public ValueTask DisposeAsync()
    {
        // Clearing the field means a later operation would build a new client through
        // ConnectAsync.
        _client?.Dispose();
        _client = null;
        return ValueTask.CompletedTask;
    }
}
