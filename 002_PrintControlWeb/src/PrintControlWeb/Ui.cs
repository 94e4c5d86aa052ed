/*
 * Chooses the console language per request and maps stored mode and decision codes to Arabic or
 * English labels, each through T.
 */
namespace PrintControlWeb;

/// <summary>Shared helpers for the Arabic/English admin console.</summary>
public static class Ui
{
    public const string CookieName = "pc_lang";
    public const string CloudDefault = "https://cloud.vendor.example";

    public static bool IsArabic(HttpRequest request)
    {
        // A lang query value of ar or en wins over the cookie; other query values are ignored.
        var q = request.Query["lang"].ToString();
        if (q == "ar" || q == "en")
            return q == "ar";

        var cookie = request.Cookies[CookieName];
        // Default is Arabic; only explicit "en" switches to English.
        if (cookie == "en")
            return false;

        return true;
    }

    public static string Lang(HttpRequest request)
        => IsArabic(request) ? "ar" : "en";

    public static string T(bool ar, string arabic, string english)
        => ar ? arabic : english;

    /// <summary>
    /// Matching is case-insensitive; null and unknown modes get the unknown-users label.
    /// </summary>
    public static string FindMeLabel(bool ar, string mode) => (mode ?? "unknown").ToLowerInvariant() switch
    {
        "all" => T(ar, "الكل — احتجاز كل المهام (Find-Me)", "All — hold every job (Find-Me)"),
        "off" => T(ar, "معطّل — الطباعة فوراً", "Off — print immediately"),
        _ => T(ar, "المستخدمون غير المعروفين", "Unknown users"),
    };

    /// <summary>
    /// Null and unrecognized modes fall back to the Observe label.
    /// </summary>
    public static string PathLockLabel(bool ar, string mode) => (mode ?? "observe").ToLowerInvariant() switch
    {
        "enforce" => T(ar, "فرض (بوابة)", "Enforce (gateway)"),
        "recommend" => T(ar, "توصية", "Recommend"),
        _ => T(ar, "مراقبة", "Observe"),
    };

    /// <summary>
    /// Unrecognized decisions are shown as their raw text, and null as an empty string.
    /// </summary>
    public static string DecisionLabel(bool ar, string decision) => (decision ?? "").ToLowerInvariant() switch
    {
        "allow" => T(ar, "مسموح", "Allowed"),
        "block" => T(ar, "مرفوض", "Blocked"),
        "hold" => T(ar, "محتجز", "Held"),
        _ => decision ?? "",
    };

    public static string OnOff(bool ar, bool on) => on ? T(ar, "مفعّل", "On") : T(ar, "معطّل", "Off");
}
