/*
 * Maps a printer's SNMP identity to a vendor profile naming the manufacturer and its capability
 * tags. Identify first extracts the enterprise number from the sysObjectID and looks it up in a
 * fixed table. Failing that, it searches the lowercased sysObjectID and sysDescr text for keyword
 * fragments, and failing both it returns the generic profile. Profiles built by the Profile helper
 * always carry the spooler, SNMP and IPP tags, plus job-accounting and bridge tags only when the
 * vendor is marked as supporting job accounting.
 */
namespace PrintControlService.Vendors;

/// <summary>Per-vendor capability bundle, keyed by SNMP sysObjectID prefix.</summary>
public static class VendorCatalog
{
    public const string Spooler = "spooler";
    public const string Snmp = "snmp";
    public const string Ipp = "ipp";
    public const string JobAccounting = "jobAccounting";
    public const string EmbeddedAppBridge = "EmbeddedAppReady=bridge";

    /// <summary>
    /// Table entries are shared instances, so a hit returns the same Capabilities array on every
    /// call, while keyword hits build a new profile each time.
    /// </summary>
    public sealed record VendorProfile(
        string Id,
        string Manufacturer,
        bool SupportsJobAccounting,
        string[] Capabilities);

    /// <summary>
    /// Several enterprise numbers can map to one vendor id; in this table only the Kyocera entry
    /// enables job accounting.
    /// </summary>
    private static readonly Dictionary<uint, VendorProfile> ByEnterprise = new()
    {
        [11]       = Profile("hp", "HP", false),
        [641]      = Profile("lexmark", "Lexmark", false),
        [253]      = Profile("xerox", "Xerox", false),
        [367]      = Profile("ricoh", "Ricoh", false),
        [2385]     = Profile("ricoh", "Ricoh", false),
        [297]      = Profile("sharp", "Sharp", false),
        [1347]     = Profile("kyocera", "Kyocera", true),
        [1248]     = Profile("epson", "Epson", false),
        [1602]     = Profile("canon", "Canon", false),
        [353]      = Profile("canon", "Canon", false),
        [2435]     = Profile("brother", "Brother", false),
        [18334]    = Profile("konicaminolta", "Konica Minolta", false),
        [2590]     = Profile("konicaminolta", "Konica Minolta", false),
        [2001]     = Profile("oki", "OKI", false),
        [674]      = Profile("dell", "Dell", false),
        [236]      = Profile("samsung", "Samsung", false),
        [10449]    = Profile("toshiba", "Toshiba", false),
        [37288]    = Profile("pantum", "Pantum", false),
        [2699]     = Profile("konica", "Konica Minolta", false),
        [10642]    = Profile("develop", "Develop", false),
        [134]      = Profile("ibm", "IBM Infoprint", false),
    };

    /// <summary>
    /// Identify never returns this profile; it lists only the spooler capability.
    /// </summary>
    public static VendorProfile WindowsQueue { get; } = new("windows", "Windows", false, new[] { Spooler });

    /// <summary>
    /// Fallback when neither the enterprise table nor any keyword matches.
    /// </summary>
    public static VendorProfile Unknown { get; } = new("generic", "Network printer", false, new[] { Spooler, Snmp, Ipp });

    /// <summary>
    /// Matched by substring anywhere in the text, not by prefix, and the first hit wins, so entry
    /// order sets precedence; the trailing spaces in "hp " and "oki " require a space after those
    /// letters.
    /// </summary>
    private static readonly (string Prefix, string Id, string Manufacturer, bool JobAccounting)[] Keywords =
    {
        ("kyocera", "kyocera", "Kyocera", true),
        ("taskalfa", "kyocera", "Kyocera", true),
        ("ecosys", "kyocera", "Kyocera", true),
        ("hewlett-packard", "hp", "HP", false),
        ("hewlett packard", "hp", "HP", false),
        ("hp ", "hp", "HP", false),
        ("laserjet", "hp", "HP", false),
        ("officejet", "hp", "HP", false),
        ("canon", "canon", "Canon", false),
        ("imagerunner", "canon", "Canon", false),
        ("brother", "brother", "Brother", false),
        ("xerox", "xerox", "Xerox", false),
        ("versalink", "xerox", "Xerox", false),
        ("workcentre", "xerox", "Xerox", false),
        ("ricoh", "ricoh", "Ricoh", false),
        ("epson", "epson", "Epson", false),
        ("bizhub", "konicaminolta", "Konica Minolta", false),
        ("konica", "konicaminolta", "Konica Minolta", false),
        ("lexmark", "lexmark", "Lexmark", false),
        ("sharp", "sharp", "Sharp", false),
        ("toshiba", "toshiba", "Toshiba", false),
        ("estudio", "toshiba", "Toshiba", false),
        ("oki ", "oki", "OKI", false),
        ("pantum", "pantum", "Pantum", false),
        ("samsung", "samsung", "Samsung", false),
    };

    public static VendorProfile Identify(string? sysObjectId, string? sysDescr)
    {
        var oid = ParseEnterprise(sysObjectId);
        // A table hit returns at once, even if sysDescr names another vendor.
        if (oid is uint enterprise && ByEnterprise.TryGetValue(enterprise, out var byOid))
        {
            return byOid;
        }
        // Example: a null sysObjectID with sysDescr "KYOCERA ECOSYS M2540dn" gives " kyocera
        // ecosys m2540dn", which matches "kyocera" first and yields a job-accounting profile.
        var text = ((sysObjectId ?? "") + " " + (sysDescr ?? "")).ToLowerInvariant();
        foreach (var (prefix, id, manufacturer, jobAccounting) in Keywords)
        {
            if (text.Contains(prefix)) return Profile(id, manufacturer, jobAccounting);
        }
        return Unknown;
    }

    /// <summary>Extracts X from “1.3.6.1.4.1.X.…”; null when not enterprise-space.</summary>
    public static uint? ParseEnterprise(string? sysObjectId)
    {
        if (string.IsNullOrWhiteSpace(sysObjectId)) return null;
        var trimmed = sysObjectId.Trim();
        const string prefix = "1.3.6.1.4.1.";
        // Ordinal comparison keeps the match independent of the current culture.
        if (!trimmed.StartsWith(prefix, StringComparison.Ordinal)) return null;
        var rest = trimmed[prefix.Length..];
        var dot = rest.IndexOf('.');
        var head = dot >= 0 ? rest[..dot] : rest;
        // Example: "1.3.6.1.4.1.2435.2.3" gives rest "2435.2.3", head "2435" and result 2435; an
        // empty or out-of-range head fails TryParse and returns null.
        return uint.TryParse(head, out var value) ? value : null;
    }

    /// <summary>
    /// The job-accounting flag alone decides whether the extra accounting, bridge and panel-unlock
    /// tags are added to the three base tags.
    /// </summary>
    private static VendorProfile Profile(string id, string manufacturer, bool jobAccounting) => new(
        id,
        manufacturer,
        jobAccounting,
        jobAccounting
            ? new[] { Spooler, Snmp, Ipp, JobAccounting, EmbeddedAppBridge, "panelUnlock=/m/u/{printer}" }
            : new[] { Spooler, Snmp, Ipp });
}
