/*
 * Reads identity values from a printer over SNMP v2c in one GET request and copies them into a
 * PrinterIdentityTarget. ApplyAsync queries six OIDs on UDP port 161. It passes the object ID and
 * a combined description text to VendorCatalog.Identify, then fills vendor, manufacturer, model,
 * serial, object ID and capabilities JSON on the target. Any exception is caught inside
 * ApplyAsync, so a call never throws to its caller.
 */
using System.Net;
using System.Text.Json;
using Lextm.SharpSnmpLib;
using Lextm.SharpSnmpLib.Messaging;
using PrintControlService.Vendors;

namespace PrintControlService.Snmp;

/// <summary>
/// Read-only identifikace zarizeni pres SNMP v2c (sysDescr, sysObjectID, serial, printerName).
/// </summary>
public static class SnmpIdentity
{
    internal const string OidSysDescr = "1.3.6.1.2.1.1.1.0";
    internal const string OidSysObjectId = "1.3.6.1.2.1.1.2.0";
    internal const string OidSysName = "1.3.6.1.2.1.1.5.0";
    private const string OidSerial = "1.3.6.1.2.1.43.5.1.1.17.1";
    private const string OidPrinterName = "1.3.6.1.2.1.43.5.1.1.16.1";
    private const string OidHrDeviceDescr = "1.3.6.1.2.1.25.3.2.1.3.1";

    public static async Task ApplyAsync(
        PrinterIdentityTarget target,
        string ipAddress,
        string community,
        int timeoutMs,
        CancellationToken ct)
    {
        try
        {
            var endpoint = new IPEndPoint(IPAddress.Parse(ipAddress), 161);
            // Results are read back by position below, so reordering this list changes which value
            // lands in which field.
            var vars = new List<Variable>
            {
                new(new ObjectIdentifier(OidSysDescr)),
                new(new ObjectIdentifier(OidSysObjectId)),
                new(new ObjectIdentifier(OidSysName)),
                new(new ObjectIdentifier(OidSerial)),
                new(new ObjectIdentifier(OidPrinterName)),
                new(new ObjectIdentifier(OidHrDeviceDescr))
            };

            // Messenger.Get blocks, so it runs on the thread pool; ct can only stop the task
            // before it starts, while timeoutMs bounds the request itself.
            var result = await Task.Run(() =>
                Messenger.Get(VersionCode.V2, endpoint, new OctetString(community), vars, timeoutMs), ct);

            // Fewer than three values means even sysName is missing, and the method returns
            // without touching target.
            if (result is null || result.Count < 3)
                return;

            var sysDescr = ReadString(result[0].Data);
            // sysObjectID normally arrives as an ObjectIdentifier and is rendered in dotted form;
            // other types fall back to ReadString.
            var sysObjectId = result[1].Data is ObjectIdentifier oid ? oid.ToString() : ReadString(result[1].Data);
            var sysName = ReadString(result[2].Data);
            // Optional values beyond the first three default to empty, so a missing serial still
            // overwrites SerialNumber with "".
            var serial = result.Count > 3 ? ReadString(result[3].Data) : "";
            var printerName = result.Count > 4 ? ReadString(result[4].Data) : "";
            var hrDevice = result.Count > 5 ? ReadString(result[5].Data) : "";

            var profile = VendorCatalog.Identify(sysObjectId, $"{sysDescr} {hrDevice} {printerName}");
            target.Vendor = profile.Id;
            target.Manufacturer = profile.Manufacturer;
            // Model precedence is printer name, then the hrDevice description, then the first line
            // of sysDescr; e.g. empty printerName and hrDevice with sysDescr "Model X\r\nFW 1.0"
            // give "Model X".
            target.Model = FirstNonEmpty(printerName, hrDevice, GuessModel(sysDescr));
            target.SerialNumber = serial;
            target.SysObjectId = sysObjectId;
            target.CapabilitiesJson = JsonSerializer.Serialize(profile.Capabilities);

            // DisplayName is filled only while still blank, so a name already set on target is
            // kept.
            if (!string.IsNullOrWhiteSpace(sysName) && string.IsNullOrWhiteSpace(target.DisplayName))
                target.DisplayName = sysName.Trim();
        }
        catch
        {
            // identifikace je best-effort
        }
    }

    /// <summary>
    /// Returns the first line of sysDescr, trimmed and cut to 80 characters; null or whitespace
    /// gives "".
    /// </summary>
    public static string GuessModel(string? sysDescr)
    {
        if (string.IsNullOrWhiteSpace(sysDescr))
            return "";
        var first = sysDescr.Split(new[] { '\n', '\r' })[0].Trim();
        return first.Length <= 80 ? first : first[..80];
    }

    /// <summary>
    /// Returns the first argument that is not null or whitespace, trimmed, or "" when all are
    /// blank.
    /// </summary>
    private static string FirstNonEmpty(params string[] values)
    {
        foreach (var v in values)
        {
            if (!string.IsNullOrWhiteSpace(v))
                return v.Trim();
        }

        return "";
    }

    /// <summary>
    /// Accepts both text and OID values; any other SNMP type, or null, becomes "".
    /// </summary>
    private static string ReadString(ISnmpData? data)
    {
        return data switch
        {
            OctetString os => os.ToString(),
            ObjectIdentifier oi => oi.ToString(),
            _ => ""
        };
    }
}

/// <summary>
/// Mutable receiver for ApplyAsync; defaults are empty strings and an empty JSON array for
/// capabilities, so unresolved fields stay serialisable.
/// </summary>
public sealed class PrinterIdentityTarget
{
    public string DisplayName { get; set; } = "";
    public string Vendor { get; set; } = "";
    public string Manufacturer { get; set; } = "";
    public string Model { get; set; } = "";
    public string SerialNumber { get; set; } = "";
    public string SysObjectId { get; set; } = "";
    public string CapabilitiesJson { get; set; } = "[]";
}
