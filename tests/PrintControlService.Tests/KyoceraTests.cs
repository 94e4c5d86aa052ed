/*
 * Pins KyoceraCgi's parsing of the printer's web pages. This covers the model JavaScript (token,
 * on/off settings, department slots and counters), the hidden HTML input, and CGI success
 * detection. It also covers the rules for account ids, restriction codes and enforce-like
 * policies. All inputs are inline strings.
 */
using PrintControlService.Kyocera;

namespace PrintControlService.Tests;

public class KyoceraTests
{
    /// <summary>
    /// Department ids follow `index = 'n'` assignments. Here that maps 1001 to slot 0 and 2002 to
    /// slot 3. The counter arrays mix bare and quoted numbers.
    /// </summary>
    private const string ModelJs = """
        _pp.hiddenvalue = '81723';
        _pp.jobAccount = '_mode_on'; _pp.unknownId = '_mode_off'; _pp.authModeIndex = '0';
        index = '0'; _pp.sDeptPublicID[index] = '1001';
        index = '3'; _pp.sDeptPublicID[index] = '2002';
        var copyCounter = [10, 20, 30, '44']; var printerCounter = [5,6,'77'];
        """;

    [Fact]
    public void ModelJs_TokenPostureDepartmentsAndCounters()
    {
        Assert.True(KyoceraCgi.TryExtractModelToken(ModelJs, out var token));
        Assert.Equal("81723", token);
        // An empty hidden value means no token was found.
        Assert.False(KyoceraCgi.TryExtractModelToken("_pp.hiddenvalue = ''", out _));

        Assert.True(KyoceraCgi.IsJobAccountingOn(KyoceraCgi.MatchModelValue(ModelJs, "jobAccount")));
        Assert.True(KyoceraCgi.IsUnknownIdRejected(KyoceraCgi.MatchModelValue(ModelJs, "unknownId")));
        Assert.Null(KyoceraCgi.MatchModelValue(ModelJs, "missing"));
        // The "_mode_on" setting maps to radio value "0".
        Assert.Equal("0", KyoceraCgi.OnOffRadio("_mode_on"));

        // The slot comes from the `index = '3'` assignment just before 2002. An id that is not
        // present gives -1.
        Assert.Equal(3, KyoceraCgi.ExtractDeptIndex(ModelJs, "2002"));
        Assert.Equal(-1, KyoceraCgi.ExtractDeptIndex(ModelJs, "3003"));
        Assert.Equal(new Dictionary<string, int> { ["1001"] = 0, ["2002"] = 3 }, KyoceraCgi.ParseDeptIndexMap(ModelJs));

        // A quoted element is read like a bare number, so index 3 of copyCounter gives 44.
        Assert.Equal(44, KyoceraCgi.ParseJsArrayElement(ModelJs, "copyCounter", 3));
        Assert.Equal(77, KyoceraCgi.ParseJsArrayElement(ModelJs, "printerCounter", 2));
        // An index past the end of the array gives 0.
        Assert.Equal(0, KyoceraCgi.ParseJsArrayElement(ModelJs, "printerCounter", 3));
    }

    [Fact]
    public void HtmlAndCgiAnswers_HiddenInputEitherOrder_SuccessUnlessErrorOrLoginWall()
    {
        // The attributes may come in any order, with double quotes, single quotes or no quotes.
        Assert.True(KyoceraCgi.TryExtractHiddenInput("""<input type="hidden" name="hidden" value="abc">""", out var v1));
        Assert.True(KyoceraCgi.TryExtractHiddenInput("""<input value='xyz' type=hidden name='hidden'>""", out var v2));
        Assert.Equal(("abc", "xyz"), (v1, v2));

        var page = new string('x', 300);
        // 300 characters of filler pass while "short" fails, so very short answers are treated as
        // failures.
        Assert.True(KyoceraCgi.IsCgiSuccessResponse(page));
        Assert.False(KyoceraCgi.IsCgiSuccessResponse("short"));
        // The MngSet_Err marker means failure whatever the length.
        Assert.False(KyoceraCgi.IsCgiSuccessResponse(page + "MngSet_Err"));
        // authLogin followed closely by arg01_UserName is taken as the login page.
        Assert.False(KyoceraCgi.IsCgiSuccessResponse(page + "authLogin arg01_UserName"));
        // The same two markers 8000 characters apart are not taken as the login page, so the check
        // needs them to be near each other.
        Assert.True(KyoceraCgi.IsCgiSuccessResponse(page + "authLogin" + new string('y', 8000) + "arg01_UserName"));
    }

    [Fact]
    public void AccountRules_IdsModesAndEnforcePolicy()
    {
        // Surrounding spaces are trimmed. Only digits are allowed, and 17 digits is too long.
        Assert.True(KyoceraCgi.IsValidAccountId(" 1234 "));
        Assert.False(KyoceraCgi.IsValidAccountId("12a4"));
        Assert.False(KyoceraCgi.IsValidAccountId(new string('1', 17)));

        Assert.Equal(("0", "1", "2"), (KyoceraCgi.RestrictModeCode(KyoceraAccountMode.Unlimited),
            KyoceraCgi.RestrictModeCode(KyoceraAccountMode.Limited), KyoceraCgi.RestrictModeCode(KyoceraAccountMode.Blocked)));

        // "0" is returned for "_mode_off"; both "2" and "_mode_on" give null.
        Assert.Equal("0", KyoceraCgi.SafeAuthModeForUnknownIdEdit("_mode_off"));
        Assert.Null(KyoceraCgi.SafeAuthModeForUnknownIdEdit("2"));
        Assert.Null(KyoceraCgi.SafeAuthModeForUnknownIdEdit("_mode_on"));

        // True when the first argument is "Enforce" in any letter case, or the second is
        // "failClosed". "recommend" with "failopen" is false.
        Assert.True(KyoceraCgi.IsEnforceLikePolicy("Enforce", "hold"));
        Assert.True(KyoceraCgi.IsEnforceLikePolicy("observe", "failClosed"));
        Assert.False(KyoceraCgi.IsEnforceLikePolicy("recommend", "failopen"));
    }
}
