namespace PrintControlService.Printers;

/// <summary>Portfolio tier for how deep LanroLix can integrate with a printer.</summary>
public enum SupportLevel
{
    /// <summary>No integration — monitoring only.</summary>
    None = 0,

    /// <summary>Spooler hold on the print queue.</summary>
    SpoolerOnly = 1,

    /// <summary>Port/IPP detection and reports only.</summary>
    Observe = 2,

    /// <summary>Native device integration.</summary>
    DeviceNative = 3,

    /// <summary>Integration through the device's web UI.</summary>
    WebUiScrape = 4,

    /// <summary>Paid vendor SDK license required.</summary>
    SdkLicense = 5
}
