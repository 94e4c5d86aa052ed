using PrintControlService.Core.Models;

namespace PrintControlService.License;

/// <summary>Canonical fail-closed license evaluation.</summary>
public static class LicenseGate
{
    public const string BlockReason = "license_required";

    /// <summary>
    /// True when licensed actions are allowed:
    /// !authRevoked &amp;&amp; isActive &amp;&amp; key present &amp;&amp; not past expiry.
    /// </summary>
    public static bool IsLicensed(LicenseInfo? license)
    {
        // Every check denies on failure, so only a fully valid license passes.
        if (license is null)
            return false;
        if (license.AuthRevoked)
            return false;
        if (!license.IsActive)
            return false;
        if (string.IsNullOrWhiteSpace(license.LicenseKey))
            return false;
        // ExpiresAt is converted to UTC before the comparison. A missing expiry never blocks.
        if (license.ExpiresAt is { } expiry && expiry.ToUniversalTime() < DateTime.UtcNow)
            return false;
        return true;
    }

    /// <summary>Returns Block decision when unlicensed; null when licensed.</summary>
    public static PrintDecision? RequireOrBlock(LicenseInfo? license) =>
        IsLicensed(license) ? null : PrintDecision.Block;
}
