/*
 * Covers three small rule sets. VendorCatalog picks a vendor from the SNMP enterprise OID before
 * looking at model keywords. AgentUpdateState compares version strings. GatewayTarget chooses a
 * host and port for a printer from its row and from configuration.
 */
using Microsoft.Extensions.Configuration;
using PrintControlService.Cloud;
using PrintControlService.Core.Models;
using PrintControlService.Printing;
using PrintControlService.Vendors;

namespace PrintControlService.Tests;

public class MiscRulesTests
{
    [Fact]
    public void VendorCatalog_EnterpriseOidFirst_ThenKeywords_ElseGeneric()
    {
        // The enterprise OID decides, even against an "HP LaserJet" model string.
        var kyocera = VendorCatalog.Identify("1.3.6.1.4.1.1347.41", "HP LaserJet");
        Assert.Equal("kyocera", kyocera.Id);
        Assert.Contains(VendorCatalog.JobAccounting, kyocera.Capabilities);
        // An unknown enterprise number falls back to keywords in the model string.
        Assert.Equal("brother", VendorCatalog.Identify("1.3.6.1.4.1.99999.1", "Brother HL-L2350DW").Id);
        Assert.Equal("generic", VendorCatalog.Identify("1.3.6.1.2.1.1", "Some device").Id);
        // An OID with no enterprise branch has no enterprise number and is identified as generic.
        Assert.Null(VendorCatalog.ParseEnterprise("1.3.6.1.2.1.1"));
    }

    [Fact]
    public void CompareVersions_NumericPerPart_PrefixSuffixAndMissingParts()
    {
        // Each part is compared as a number, so 10 > 9, unlike a text comparison.
        Assert.True(AgentUpdateState.CompareVersions("1.2.10", "1.2.9") > 0);
        Assert.True(AgentUpdateState.CompareVersions("1.2", "1.10") < 0);
        // A leading "v" is ignored and a missing part counts as 0.
        Assert.Equal(0, AgentUpdateState.CompareVersions("v1.2", "1.2.0"));
        // The "-beta" suffix is ignored.
        Assert.Equal(0, AgentUpdateState.CompareVersions("1.3.0-beta", "1.3.0"));
        // A null version sorts below any real version.
        Assert.True(AgentUpdateState.CompareVersions(null, "0.0.1") < 0);
    }

    [Fact]
    public void GatewayTarget_PrinterRowFirst_ThenConfig_PrinterIpOnlyWhenAsked()
    {
        static IConfiguration Config(params (string, string)[] pairs) => new ConfigurationBuilder()
            .AddInMemoryCollection(pairs.Select(p => new KeyValuePair<string, string?>(p.Item1, p.Item2))).Build();
        var config = Config(("Gateway:Host", "127.0.0.6"), ("Gateway:Port", "9300"));
        var printer = new ConfiguredPrinter { Name = "Office", IpAddress = "127.0.0.1", GatewayHost = "127.0.0.5" };

        Assert.True(GatewayTarget.TryResolve(config, printer, out var host, out var port));
        // A gateway host on the printer row wins, and its port defaults to 9100 rather than the
        // configured 9300.
        Assert.Equal(("127.0.0.5", 9100), (host, port));

        printer.GatewayHost = null;
        Assert.True(GatewayTarget.TryResolve(config, printer, out host, out port));
        // With no host on the row, both the host and the port come from configuration.
        Assert.Equal(("127.0.0.6", 9300), (host, port));
        printer.GatewayPort = 9400;
        // A port on the printer row overrides the configured port.
        Assert.True(GatewayTarget.TryResolve(config, printer, out _, out port));
        Assert.Equal(9400, port);

        // With no gateway anywhere, resolving fails. With UsePrinterIp set, the printer's own IP
        // is used with its row port of 9400.
        Assert.False(GatewayTarget.TryResolveOrRemap(Config(), printer, out _, out _));
        Assert.True(GatewayTarget.TryResolveOrRemap(Config(("Gateway:UsePrinterIp", "true")), printer, out host, out port));
        Assert.Equal(("127.0.0.1", 9400), (host, port));
    }
}
