using System.Text.Json;
using Microsoft.Extensions.Configuration;
using PrintControlService.Core.Models;

namespace PrintControlService.Printing;

/// <summary>
/// Where to push RAW print data after the agent holds it.
/// </summary>
/// <remarks>
/// Default: <b>gateway only</b> — never forward to the queue's native backend IP/port.
/// </remarks>
public static class GatewayTarget
{
    /// <summary>
    /// Used whenever no valid port in the range 1..65535 is configured.
    /// </summary>
    public const int DefaultPort = 9100;

    /// <summary>
    /// Path 1 (default): explicit gateway host and optional per-printer port.
    /// </summary>
    public static bool TryResolve(IConfiguration? config, ConfiguredPrinter? printer, out string host, out int port)
    {
        host = "";
        port = DefaultPort;

        if (!string.IsNullOrWhiteSpace(printer?.GatewayHost))
        {
            host = printer.GatewayHost.Trim();
            // A per-printer host with an out-of-range port, such as 0 or 70000, gets 9100, not
            // Gateway:Port.
            port = printer.GatewayPort is > 0 and <= 65535 ? printer.GatewayPort.Value : DefaultPort;
            return true;
        }

        var cfgHost = config?["Gateway:Host"]?.Trim();
        if (string.IsNullOrWhiteSpace(cfgHost))
            cfgHost = Environment.GetEnvironmentVariable("PRINTCONTROL_GATEWAY_HOST")?.Trim();

        if (string.IsNullOrWhiteSpace(cfgHost))
            return false;

        host = cfgHost;
        // A host from config or the environment takes its port from ReadPort's fallback chain.
        port = ReadPort(config, printer);
        return true;
    }

    /// <summary>
    /// Path 2 (opt-in): if no gateway host is set and <c>Gateway:UsePrinterIp=true</c>, use the device IP
    /// with the configured gateway intake port. Intended for flat LANs without a separate appliance.
    /// </summary>
    public static bool TryResolveOrRemap(IConfiguration? config, ConfiguredPrinter? printer, out string host, out int port)
    {
        if (TryResolve(config, printer, out host, out port))
            return true;

        // Config accepts "true" in any case, but the environment variable accepts only "1".
        var usePrinterIp =
            string.Equals(config?["Gateway:UsePrinterIp"], "true", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(Environment.GetEnvironmentVariable("PRINTCONTROL_GATEWAY_USE_PRINTER_IP"), "1", StringComparison.OrdinalIgnoreCase);

        if (!usePrinterIp || string.IsNullOrWhiteSpace(printer?.IpAddress))
            return false;

        host = printer.IpAddress.Trim();
        port = printer.GatewayPort is > 0 and <= 65535 ? printer.GatewayPort.Value : ReadPort(config, printer);
        return true;
    }

    /// <summary>Gateway intake port — dashboard row first, then legacy appsettings / env.</summary>
    private static int ReadPort(IConfiguration? config, ConfiguredPrinter? printer)
    {
        // Unparsable or out-of-range values are skipped and the next source is tried. They are not
        // rejected.
        if (printer?.GatewayPort is > 0 and <= 65535)
            return printer.GatewayPort.Value;

        if (int.TryParse(config?["Gateway:Port"], out var fromConfig) && fromConfig is > 0 and <= 65535)
            return fromConfig;

        if (int.TryParse(Environment.GetEnvironmentVariable("PRINTCONTROL_GATEWAY_PORT"), out var fromEnv) && fromEnv is > 0 and <= 65535)
            return fromEnv;

        return DefaultPort;
    }
}
