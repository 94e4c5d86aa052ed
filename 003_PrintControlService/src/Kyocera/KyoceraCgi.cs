/*
 * Parses text from a printer's CGI web pages with regular expressions, without doing any I/O
 * itself. It pulls single values out of JavaScript assignments (`name = 'value'`), out of hidden
 * HTML inputs and out of department index/ID pairs, and it can return one element of a JS array.
 * It judges whether a response body is a success by checking its length and looking for error or
 * login-page markers. It also maps mode strings and an account-mode enum to the short codes used
 * in forms.
 */
using System.Text.RegularExpressions;

namespace PrintControlService.Kyocera;

/// <summary>Pure helpers for Kyocera CGI model_js + response validation (no printer I/O).</summary>
public static class KyoceraCgi
{
    public static bool TryExtractModelToken(string modelJs, out string token)
    {
        token = "";
        if (string.IsNullOrEmpty(modelJs))
            return false;
        // Captures only digits in single quotes, e.g. `hiddenValue = '48213'` yields "48213"; the
        // first match wins and the match ignores case.
        var m = Regex.Match(modelJs, @"hiddenvalue\s*=\s*'(\d+)'", RegexOptions.IgnoreCase);
        if (!m.Success)
            return false;
        token = m.Groups[1].Value;
        return token.Length > 0;
    }

    public static bool TryExtractHiddenInput(string html, out string value)
    {
        value = "";
        if (string.IsNullOrEmpty(html))
            return false;
        // Attribute order in the tag varies, so this tries name-before-value first and
        // value-before-name second; a matched but empty value still returns false.
        var m = Regex.Match(html, @"<input[^>]+name=[""']hidden[""'][^>]+value=[""']([^""']*)[""']", RegexOptions.IgnoreCase);
        if (!m.Success)
        {
            m = Regex.Match(html, @"<input[^>]+value=[""']([^""']*)[""'][^>]+name=[""']hidden[""']", RegexOptions.IgnoreCase);
        }

        if (!m.Success)
            return false;
        value = m.Groups[1].Value;
        return value.Length > 0;
    }

    /// <summary>
    /// The checks run in order and any one rejects, so a body shorter than minLength (200 by
    /// default) fails even when it carries no error marker.
    /// </summary>
    public static bool IsCgiSuccessResponse(string response, int minLength = 200)
    {
        if (string.IsNullOrWhiteSpace(response))
            return false;
        if (response.Length < minLength)
            return false;
        if (response.Contains("MngSet_Err", StringComparison.OrdinalIgnoreCase))
            return false;
        if (response.Contains("404 Page Not Found", StringComparison.OrdinalIgnoreCase))
            return false;
        if (response.Contains("403 Forbidden", StringComparison.OrdinalIgnoreCase))
            return false;
        if (ContainsLoginWall(response))
            return false;
        return true;
    }

    public static bool ContainsLoginWall(string html)
    {
        // All three must hold, so a large page (8000 characters or more) that only mentions the
        // login fields is not treated as a login wall; html must be non-null, which
        // IsCgiSuccessResponse ensures before calling.
        return html.Contains("authLogin", StringComparison.OrdinalIgnoreCase)
               && html.Contains("arg01_UserName", StringComparison.OrdinalIgnoreCase)
               && html.Length < 8000;
    }

    public static string MatchModelValue(string? js, string prop)
    {
        if (string.IsNullOrEmpty(js) || string.IsNullOrEmpty(prop))
            return null!;
        // The leading \b stops prop from matching the end of a longer identifier, e.g. prop "mode"
        // skips `xmode = 'a'`; empty quotes return "", while empty input or no match returns null
        // despite the non-nullable type.
        var m = Regex.Match(js, @"\b" + Regex.Escape(prop) + @"\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value : null!;
    }

    /// <summary>
    /// Only the exact "_mode_on" gives "0"; null or any other string gives "1".
    /// </summary>
    public static string OnOffRadio(string modelValue) => modelValue == "_mode_on" ? "0" : "1";

    public static bool IsUnknownIdRejected(string unknownIdMode) => unknownIdMode == "_mode_off";

    public static bool IsJobAccountingOn(string jobAccountMode) => jobAccountMode == "_mode_on";

    public static string RestrictModeCode(KyoceraAccountMode mode) => mode switch
    {
        KyoceraAccountMode.Unlimited => "0",
        KyoceraAccountMode.Blocked => "2",
        _ => "1",
    };

    /// <summary>
    /// Surrounding whitespace is allowed because of the trim, but the rest must be 1 to 16 digits.
    /// </summary>
    public static bool IsValidAccountId(string kyoceraId)
    {
        if (string.IsNullOrWhiteSpace(kyoceraId))
            return false;
        return Regex.IsMatch(kyoceraId.Trim(), @"^\d{1,16}$");
    }

    public static int ExtractDeptIndex(string? modelJs, string kyoceraId)
    {
        if (string.IsNullOrEmpty(modelJs) || string.IsNullOrEmpty(kyoceraId))
            return -1;
        // Returns the index from the first pair whose ID equals kyoceraId exactly (case-sensitive,
        // untrimmed); an index too large for int also gives -1.
        foreach (Match m in Regex.Matches(
                     modelJs,
                     @"index\s*=\s*'(\d+)';\s*_pp\.sDeptPublicID\[index\]\s*=\s*'([^']*)'",
                     RegexOptions.IgnoreCase))
        {
            if (m.Groups[2].Value == kyoceraId)
                return int.TryParse(m.Groups[1].Value, out var idx) ? idx : -1;
        }

        return -1;
    }

    public static Dictionary<string, int> ParseDeptIndexMap(string? modelJs)
    {
        var map = new Dictionary<string, int>();
        if (string.IsNullOrEmpty(modelJs))
            return map;
        // Unlike ExtractDeptIndex, a later duplicate ID overwrites the earlier one, and pairs
        // whose index overflows int are skipped.
        foreach (Match m in Regex.Matches(
                     modelJs,
                     @"index\s*=\s*'(\d+)';\s*_pp\.sDeptPublicID\[index\]\s*=\s*'([^']*)'",
                     RegexOptions.IgnoreCase))
        {
            if (int.TryParse(m.Groups[1].Value, out var idx))
                map[m.Groups[2].Value] = idx;
        }

        return map;
    }

    public static int ParseJsArrayElement(string? js, string varName, int index)
    {
        if (string.IsNullOrEmpty(js) || string.IsNullOrEmpty(varName) || index < 0)
            return 0;
        var m = Regex.Match(
            js,
            @"\b" + Regex.Escape(varName) + @"\s*=\s*\[([^\]]+)\]",
            RegexOptions.IgnoreCase);
        if (!m.Success)
            return 0;
        // Elements are split on commas and stripped of spaces and quotes, e.g. `cnt = [5, '7', 9]`
        // with index 1 gives 7; a miss, an index out of range or a non-integer all give 0.
        var parts = m.Groups[1].Value.Split(',');
        if (index >= parts.Length)
            return 0;
        var raw = parts[index].Trim().Trim('\'', '"');
        return int.TryParse(raw, out var v) ? v : 0;
    }

    /// <summary>Map panel ON/OFF to CGI unknown id mode.</summary>
    public static string SafeAuthModeForUnknownIdEdit(string authModeRaw)
    {
        // A null input is treated as "_mode_off"; only "_mode_off" or "0" yields "0", and every
        // other input ends in null.
        var m = authModeRaw ?? "_mode_off";
        if (m == "_mode_off" || m == "0")
            return "0";
        if (Regex.IsMatch(m, @"^\d+$") && m != "0")
            return null!;
        if (Regex.IsMatch(m, @"^\d+$"))
            return m;
        return null!;
    }

    public static bool IsEnforceLikePolicy(string? pathLockMode, string? offlineMode)
    {
        // Both comparisons ignore case, and a null argument simply fails its comparison.
        if (string.Equals(pathLockMode, "enforce", StringComparison.OrdinalIgnoreCase))
            return true;
        return string.Equals(offlineMode, "failclosed", StringComparison.OrdinalIgnoreCase);
    }
}
