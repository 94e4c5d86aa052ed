/*
 * Holds a fixed table of support levels and notes for each vendor, and resolves any vendor id to
 * one row of it. ForVendor normalises the id, maps aliases and falls back to the "generic" row, so
 * callers such as the SNMP/IPP adapter get a row to read support levels and notes from.
 * ManufacturerOf gets a display manufacturer from VendorCatalog rather than from this table.
 */
using PrintControlService.Vendors;

namespace PrintControlService.Printers;

public static class AdapterCapabilityMatrix
{
    /// <summary>
    /// Rows are matched by exact, case-sensitive comparison against a lowercased id, so every
    /// VendorId here must be lowercase to be found. The "generic" row must stay, because ForVendor
    /// falls back to it with First, which throws if it is absent. Arguments are positional in
    /// BrandRow order: walk-up PIN, unattributed lock, status/toner, device hold, then notes.
    /// </summary>
    public static IReadOnlyList<BrandRow> All { get; } = new[]
    {
        new BrandRow("kyocera", "Kyocera", SupportLevel.WebUiScrape, SupportLevel.WebUiScrape, SupportLevel.Observe, SupportLevel.Observe,
            "Scrape=JA admin fallback. Panel bridge=device-apps/kyocera-hypas (Glass Gate + /device/v1). Signed HyPAS pkg needs partner SDK."),
        new BrandRow("hp", "HP", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "PC jobs via spooler. Walk-up PIN needs Workpath / Access Control. Scaffold + Device API UI: EmbeddedApps/HP/. Agent: HpPrinterAdapter (SNMP only; PinAtPanel NotSupported)."),
        new BrandRow("canon", "Canon", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "MEAP required for panel PIN. SNMP/IPP for fleet."),
        new BrandRow("brother", "Brother", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.Observe,
            "No public embedded platform. Spooler + SNMP."),
        new BrandRow("xerox", "Xerox", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "EIP / ConnectKey for device apps."),
        new BrandRow("ricoh", "Ricoh", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "SOP / Smart Operation Panel."),
        new BrandRow("epson", "Epson", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.Observe,
            "SNMP Printer-MIB."),
        new BrandRow("lexmark", "Lexmark", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "eSF embedded."),
        new BrandRow("konicaminolta", "Konica Minolta", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "OpenAPI / IWS."),
        new BrandRow("sharp", "Sharp", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "OSA."),
        new BrandRow("toshiba", "Toshiba", SupportLevel.SdkLicense, SupportLevel.SdkLicense,
            SupportLevel.Observe, SupportLevel.Observe,
            "e-BRIDGE."),
        new BrandRow("oki", "OKI", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.None,
            "SNMP."),
        new BrandRow("dell", "Dell", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.None,
            "Often Lexmark OEM."),
        new BrandRow("samsung", "Samsung", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.None,
            "Legacy / HP-owned."),
        new BrandRow("pantum", "Pantum", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.None,
            "SNMP."),
        new BrandRow("generic", "Network printer", SupportLevel.SpoolerOnly, SupportLevel.SpoolerOnly,
            SupportLevel.Observe, SupportLevel.None,
            "IANA-unknown device. Spooler + Printer-MIB."),
    };

    public static BrandRow ForVendor(string vendorId)
    {
        // Null, empty or whitespace ids select the generic row. Other ids are lowercased with the
        // invariant culture, so "HP" becomes "hp".
        var id = string.IsNullOrWhiteSpace(vendorId) ? "generic" : vendorId.ToLowerInvariant();
        // Two model-family ids are treated as aliases and resolved to another vendor's row.
        if (id is "taskalfa" or "ecosys") id = "kyocera";
        // An unknown id such as "acme" matches no row and returns the generic row instead of null.
        return All.FirstOrDefault(r => r.VendorId == id) ?? All.First(r => r.VendorId == "generic");
    }

    /// <summary>
    /// Uses VendorCatalog.Identify, not this table, and pads the id with a space on each side
    /// before the call.
    /// </summary>
    public static string ManufacturerOf(string vendorId) =>
        VendorCatalog.Identify(null, " " + vendorId + " ").Manufacturer;

    /// <summary>
    /// One immutable matrix row. Its four SupportLevel columns give the vendor's level for walk-up
    /// PIN accounting, locking unattributed jobs, reading status and toner, and holding jobs on the
    /// device.
    /// </summary>
    public sealed record BrandRow(
        string VendorId,
        string Manufacturer,
        SupportLevel WalkUpPin,
        SupportLevel UnattributedLock,
        SupportLevel StatusToner,
        SupportLevel DeviceHold,
        string Notes);
}
