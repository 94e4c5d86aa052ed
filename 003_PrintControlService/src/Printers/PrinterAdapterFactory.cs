/*
 * Picks a printer adapter for one printer: Kyocera when the vendor hint or admin credentials point
 * to it and both credentials are present, HP for HP-style hints, and the generic SNMP/IPP adapter
 * otherwise. The second overload builds the context from a configured printer.
 */
using Microsoft.Extensions.Logging;
using PrintControlService.Core.Models;

namespace PrintControlService.Printers;

/// <summary>Resolves vendor adapter from the vendor hint and configured admin credentials.</summary>
public sealed class PrinterAdapterFactory
{
    public IPrinterAdapter Create(PrinterAdapterContext ctx, ILogger logger)
    {
        var vendor = (ctx.VendorId ?? "").ToLowerInvariant();

        // An empty vendor hint with an admin user set counts as Kyocera.
        bool kyocera = vendor is "kyocera" or "taskalfa" or "ecosys"
            || !string.IsNullOrEmpty(ctx.AdminUser) && vendor.Length == 0 && LooksLikeKyoceraCredentials(ctx);

        // A Kyocera hint without both credentials falls through to the HP check and then to the
        // generic adapter.
        if (kyocera && !string.IsNullOrEmpty(ctx.AdminUser) && !string.IsNullOrEmpty(ctx.AdminPassword))
            return new KyoceraPrinterAdapter(ctx, logger);

        if (vendor is "hp" or "hewlett-packard" or "laserjet" or "officejet")
            return new HpPrinterAdapter(ctx);

        return new GenericSnmpIppAdapter(ctx);
    }

    /// <summary>
    /// A blank SNMP community becomes "public", and the printer's Kyocera admin fields supply the
    /// credentials.
    /// </summary>
    public IPrinterAdapter Create(ConfiguredPrinter printer, ILogger logger, string? vendorId = null)
        => Create(new PrinterAdapterContext
        {
            PrinterName = printer.Name,
            IpAddress = printer.IpAddress,
            SnmpCommunity = string.IsNullOrWhiteSpace(printer.SnmpCommunity) ? "public" : printer.SnmpCommunity,
            VendorId = vendorId,
            AdminUser = printer.KyoceraAdmin,
            AdminPassword = printer.KyoceraPassword,
        }, logger);

    private static bool LooksLikeKyoceraCredentials(PrinterAdapterContext ctx)
        => !string.IsNullOrEmpty(ctx.AdminUser); // admin credentials without a vendor hint default to Kyocera
}
