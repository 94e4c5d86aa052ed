/*
 * Keeps one cookie-based admin session with a single Kyocera device's web interface and drives its
 * CGI forms to log in, read and set the Unknown-ID job setting, add, edit, block, delete and reset
 * job-accounting accounts, and read their counters. Every write follows the same path: make sure a
 * session exists, GET a fresh model or page file for its CSRF token, build the form, POST it with
 * a matching Referer, then judge the response body through KyoceraCgi.IsCgiSuccessResponse. The
 * cookie container and the _loggedIn flag are the shared state; HTTP 401/403, a login wall in a
 * CGI body or a missing token clear the flag, and the next EnsureLoggedInAsync call then runs
 * LoginAsync again. Each request rewrites the Referer default header on the shared HttpClient just
 * before sending.
 */
using System.Net;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace PrintControlService.Kyocera;

/// <summary>
/// HTTP/CGI client for ONE Kyocera/TASKalfa device. Session-oriented: owns its own CookieContainer +
/// HttpClientHandler. Login performs a two-phase flow (prime GET → re-fetch hidden → POST
/// login.cgi) and then validates the session with an authenticated page.
/// </summary>
public class KyoceraClient : IDisposable
{
    private readonly string _baseUrl;
    private readonly string _adminUser;
    private readonly string _adminPass;
    private readonly ILogger _logger;
    private readonly HttpClientHandler _handler;
    private readonly HttpClient _http;
    /// <summary>
    /// Set only by LoginAsync and cleared by any failure path that suggests a dead session;
    /// EnsureLoggedInAsync trusts it without probing the device.
    /// </summary>
    private bool _loggedIn;

    public KyoceraClient(string ipAddress, string adminUser, string adminPass, ILogger logger)
    {
        _baseUrl = "https://" + ipAddress;
        _adminUser = adminUser;
        _adminPass = adminPass;
        _logger = logger;

        // One handler and cookie container per client, so the session cookies set during login
        // travel with every later request from this instance.
        _handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            UseCookies = true,
            ServerCertificateCustomValidationCallback = (_, _, _, _) => true
        };
        // A device that does not answer within 15 seconds makes the call throw; LoginAsync,
        // ReadMobilePostureAsync, SetUnknownIdJobAsync and the per-account loop in
        // ReadCountersAsync catch this, while AddEditAccountAsync, DeleteAccountAsync,
        // ResetCounterAsync and the index-map load let it reach the caller.
        _http = new HttpClient(_handler) { Timeout = TimeSpan.FromSeconds(15) };
        // Origin is fixed for the client's lifetime, unlike Referer, which GetPageAsync and
        // PostFormAsync replace on every request.
        _http.DefaultRequestHeaders.Add("Origin", _baseUrl);
    }

    // ---- Auth -----------------------------------------------------------------

    public async Task<bool> LoginAsync()
    {
        // Any exception in the three phases ends as false with the session flag cleared.
        try
        {
            // Phase 1 — prime: GET root so the device sets its session cookies
            await GetPageAsync("/");

            // Phase 2 — get the per-page login nonce as the page was served AFTER cookies were set
            string loginPage = await GetPageAsync("/startwlm/Start_Wlm.htm");

            string nonce;
            // Login goes ahead whatever TryExtractHiddenInput returns; the value it leaves in
            // nonce is posted as is, because PostFormAsync exempts login.cgi from its empty-token
            // refusal.
            KyoceraCgi.TryExtractHiddenInput(loginPage, out nonce);

            // Both okhtmfile and failhtmfile point back to Start_Wlm.htm, so the POST response
            // alone cannot show whether the credentials were accepted, which is why phase 3 probes
            // a protected page.
            var fields = new Dictionary<string, string>
            {
                ["failhtmfile"] = "/startwlm/Start_Wlm.htm",
                ["okhtmfile"] = "/startwlm/Start_Wlm.htm",
                ["func"] = "authLogin",
                ["arg03_LoginType"] = "1",
                ["arg04_LoginFrom"] = "_wlm_login",
                ["hidden"] = nonce,
                ["arg01_UserName"] = _adminUser,
                ["arg02_Password"] = _adminPass,
                ["arg05_AccountId"] = "",
                ["language"] = "100",
                ["arg06_DomainName"] = "",
                ["Login"] = "Login",
                ["hiddRefreshDevice"] = "../startwlm/Hme_DvcSts.htm",
                ["hiddRefreshPanelUsed"] = "../startwlm/Hme_PnlUsg.htm",
                ["hiddRefreshPaperid"] = "../startwlm/Hme_Paper.htm",
                ["hiddRefreshTonerid"] = "../startwlm/Hme_StplPnch.htm",
                ["hiddRefreshStapleid"] = "../startwlm/Hme_Toner.htm",
                ["hiddnBackNavIndx"] = "1"
            };

            // The response body is discarded; only the cookies it sets matter for the probe that
            // follows.
            await PostFormAsync("/startwlm/login.cgi", fields, "/startwlm/Start_Wlm.htm?arg11=");

            // Phase 3 — validate: probe an account-management page that only returns content
            // when authenticated.
            var probe = await GetPageAsync("/mngset/jobset/MngSet_JobAcc_JobAccLst.htm");

            // All three tests must hold: a body longer than 3000 characters, "JobAcc" or "Account"
            // found ignoring case, and no login wall. A 2,500-character page fails even if it
            // contains "JobAcc".
            _loggedIn = probe.Length > 3000 &&
                        (probe.Contains("JobAcc", StringComparison.OrdinalIgnoreCase) || probe.Contains("Account", StringComparison.OrdinalIgnoreCase)) &&
                        !KyoceraCgi.ContainsLoginWall(probe);

            if (_loggedIn)
            {
                _logger.LogInformation("Kyocera {Url}: logged in as {User}.", _baseUrl, _adminUser);
            }
            else
            {
                _logger.LogWarning("Kyocera {Url}: login failed — check admin credentials.", _baseUrl);
            }

            return _loggedIn;
        }
        catch (Exception ex)
        {
            _loggedIn = false;
            _logger.LogWarning(ex, "Kyocera {Url}: login error.", _baseUrl);
            return false;
        }
    }

    /// <summary>
    /// Reads the Auth_Det model file and derives the two mobile-relevant booleans:
    /// Job Accounting master on/off + Unknown-ID reject/permit. Returns null on read failure.
    /// </summary>
    public async Task<MobilePosture?> ReadMobilePostureAsync()
    {
        // A failed login returns null, the same result as a failed read, so callers cannot tell
        // the two apart.
        if (!await EnsureLoggedInAsync())
        {
            return null;
        }
        try
        {
            string modelJs = await GetPageAsync("/js/jssrc/model/mngset/authset/MngSet_Auth_AuthDet.model.htm");

            string? jobAccount = KyoceraCgi.MatchModelValue(modelJs, "jobAccount");
            string? unknownId = KyoceraCgi.MatchModelValue(modelJs, "unknownId");
            // Null only when both values are missing; if just one is found, the other is passed on
            // as null and IsJobAccountingOn or IsUnknownIdRejected decides what null means.
            if (jobAccount == null && unknownId == null)
            {
                return null;
            }

            return new MobilePosture(
                JobAccounting: KyoceraCgi.IsJobAccountingOn(jobAccount),
                RequireAccount: KyoceraCgi.IsUnknownIdRejected(unknownId));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kyocera {Url}: failed to read mobile posture.", _baseUrl);
            return null;
        }
    }

    /// <summary>Unknown-ID job → Reject. Job Accounting master is left untouched.</summary>
    public Task<bool> LockMobileAsync() => SetUnknownIdJobAsync(reject: true);

    /// <summary>Unknown-ID job → Permit.</summary>
    public Task<bool> UnlockMobileAsync() => SetUnknownIdJobAsync(reject: false);

    /// <summary>
    /// CGI: setAuthSettings(arg12_Guest2 ∈ {0=Reject, 1=Permit}). Mirrors every other option
    /// from the current model file so the other authentication settings are re-submitted unchanged.
    /// Bails (returning false) when no safe authentication mode can be sent, and verifies the
    /// result by reading the posture back.
    /// </summary>
    public async Task<bool> SetUnknownIdJobAsync(bool reject)
    {
        // The model file is read fresh each call because its CSRF token and current settings are
        // both mirrored into the form.
        if (!await EnsureLoggedInAsync())
        {
            return false;
        }
        try
        {
            // Fresh mirror — never reuse a cached model file.
            string modelJs = await GetPageAsync("/js/jssrc/model/mngset/authset/MngSet_Auth_AuthDet.model.htm");

            // A missing token is taken as a dead session: the flag is cleared so the next call
            // logs in again, but unlike AddEditAccountAsync there is no retry here.
            if (!KyoceraCgi.TryExtractModelToken(modelJs, out string csrfToken))
            {
                _logger.LogWarning("Kyocera {Url}: Unknown-ID set aborted — no CSRF token.", _baseUrl);
                _loggedIn = false;
                return false;
            }

            // Bail when no safe authentication mode can be mirrored, so we don't silently
            // switch the authentication mode on the operator.
            string? authMode = KyoceraCgi.SafeAuthModeForUnknownIdEdit(KyoceraCgi.MatchModelValue(modelJs, "authModeIndex"));
            // The session stays marked as logged in, since the refusal comes from the device's
            // settings rather than from the session.
            if (authMode == null)
            {
                _logger.LogWarning(
                    "Kyocera {Url}: Unknown-ID set skipped — User Login Authentication is enabled. Set 'Unknown ID Job = Reject' manually in Command Center.",
                    _baseUrl);
                return false;
            }

            // Local helpers over the same modelJs: ModelValue turns a missing property into "",
            // while ModelOnOff hands a possibly null value to OnOffRadio to turn into the
            // radio-button value.
            string ModelOnOff(string prop) => KyoceraCgi.OnOffRadio(KyoceraCgi.MatchModelValue(modelJs, prop));
            string ModelValue(string prop) => KyoceraCgi.MatchModelValue(modelJs, prop) ?? "";

            // Mirror of the current settings. Field names differ between the model file (strXxxVal)
            // and the form (arg0N_Xxx).
            var fields = new Dictionary<string, string>
            {
                ["currenthtmfile"] = "/mngset/authset/MngSet_Auth_AuthDet.htm",
                ["okhtmfile"] = "/mngset/authset/MngSet_Rslt.htm",
                ["failhtmfile"] = "/mngset/authset/MngSet_Err.htm",
                ["func"] = "setAuthSettings",
                ["hidden"] = csrfToken,
                ["arg01_AuthMode"] = authMode,
                ["arg02_AuthHost"] = ModelValue("strAuthHostVal"),
                ["arg03_PortNumber"] = ModelValue("strPortNumberVal"),
                ["arg04_AuthType"] = ModelValue("strAuthTypeVal"),
                ["arg05_AthDefDomain"] = ModelValue("strAthDefDomainVal"),
                ["arg06_AthNetUsrPrprty"] = ModelOnOff("strAthNetUsrPrprtyVal"),
                ["arg07_GroupAuth"] = ModelOnOff("strMngSetGroupAuthorizationVal"),
                ["arg08_LocalAuth"] = ModelOnOff("strMngSetUserListSettingVal"),
                ["arg09_GuestAuth"] = ModelOnOff("strGuestAuthorizationVal"),
                ["arg10_SimpleLogin"] = ModelOnOff("strSimpleLoginVal"),
                ["arg11_pinloging"] = ModelOnOff("strPinLoginVal"),
                ["arg12_Guest2"] = reject ? "0" : "1",
                ["submit001"] = "OK"
            };

            // The Referer is the AuthDet page the form normally lives on.
            string body = await PostFormAsync("/mngset/authset/set.cgi", fields, "/mngset/authset/MngSet_Auth_AuthDet.htm");

            // On a failed response only a login-wall body clears the session; other failures leave
            // it marked as logged in.
            if (!KyoceraCgi.IsCgiSuccessResponse(body, 200))
            {
                _logger.LogWarning("Kyocera {Url}: SetUnknownIdJob({State}) CGI failed.", _baseUrl, reject ? "Reject" : "Permit");
                if (KyoceraCgi.ContainsLoginWall(body))
                {
                    _loggedIn = false;
                }
                return false;
            }

            // Verify by re-reading the model — match = success.
            MobilePosture? posture = await ReadMobilePostureAsync();
            // ReadMobilePostureAsync logs in again if needed and re-fetches the model; success
            // needs RequireAccount equal to reject, so reject=true needs IsUnknownIdRejected to
            // report true. A null posture counts as a mismatch, and false is then returned even
            // though the POST was accepted.
            bool matched = posture is not null && posture.RequireAccount == reject;
            if (!matched)
            {
                _logger.LogWarning(
                    "Kyocera {Url}: Unknown-ID set to {State} but posture read-back mismatch (RequireAccount={R}).",
                    _baseUrl, reject ? "Reject" : "Permit", posture?.RequireAccount);
                return false;
            }

            _logger.LogInformation("Kyocera {Url}: Unknown ID Job set to {State} (verified).", _baseUrl, reject ? "Reject" : "Permit");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Kyocera {Url}: Unknown-ID set error.", _baseUrl);
            return false;
        }
    }

    // ---- Account / counter writes --------------------------------------------

    public Task<bool> CreateAccountAsync(string kyoceraId, string accountName, int pageLimit)
        => AddEditAccountAsync(kyoceraId, accountName, pageLimit, editType: 0,
                               pageLimit > 0 ? KyoceraAccountMode.Limited : KyoceraAccountMode.Unlimited);

    /// <summary>
    /// Create and update choose the mode from the limit alone: any limit above zero gives Limited,
    /// while 0 or a negative value gives Unlimited.
    /// </summary>
    public Task<bool> UpdateAccountLimitAsync(string kyoceraId, string accountName, int pageLimit)
        => AddEditAccountAsync(kyoceraId, accountName, pageLimit, editType: 1,
                               pageLimit > 0 ? KyoceraAccountMode.Limited : KyoceraAccountMode.Unlimited);

    /// <summary>
    /// Blocking sends a limit of 0, which AddEditAccountAsync turns into "9999999"; only the mode
    /// carries the block.
    /// </summary>
    public Task<bool> DisableAccountAsync(string kyoceraId, string accountName)
        => AddEditAccountAsync(kyoceraId, accountName, pageLimit: 0, editType: 1, KyoceraAccountMode.Blocked);

    /// <summary>
    /// Re-enabling uses the same rule as an update, so restoredLimit 0 brings the account back as
    /// Unlimited rather than Limited.
    /// </summary>
    public Task<bool> EnableAccountAsync(string kyoceraId, string accountName, int restoredLimit)
        => AddEditAccountAsync(kyoceraId, accountName, restoredLimit, editType: 1,
                               restoredLimit > 0 ? KyoceraAccountMode.Limited : KyoceraAccountMode.Unlimited);

    /// <summary>
    /// model.htm URL for the NewAcc page. In Edit mode (editType=1) the account id is passed as arg3;
    /// in Add mode all arguments are empty.
    /// </summary>
    private static string NewAccModelUrl(string kyoceraId, int editType)
    {
        // Any editType other than 1 falls through to the add-mode URL with every argument empty.
        if (editType == 1)
        {
            return $"/js/jssrc/model/mngset/jobset/MngSet_JobAcc_NewAcc.model.htm" +
                   $"?arg1=1&arg2=0&arg3={kyoceraId}&arg4=0&arg5=&arg6=&arg7=1&arg8=0&arg9=&arg10=&arg11=&arg12=0&arg13=";
        }
        return "/js/jssrc/model/mngset/jobset/MngSet_JobAcc_NewAcc.model.htm" +
               "?arg1=&arg2=&arg3=&arg4=&arg5=&arg6=&arg7=&arg8=&arg9=&arg10=&arg11=&arg12=&arg13=";
    }

    /// <summary>
    /// NewAcc.htm page URL used as the Referer for the AddEdit POST. In edit mode it carries
    /// arg1=1&arg3={kyoceraId} for the account being edited.
    /// </summary>
    private static string NewAccPageUrl(string kyoceraId, int editType)
    {
        // In add mode this page URL carries arg1=0 and fixed defaults, while the add-mode model
        // URL leaves every argument empty.
        if (editType == 1)
        {
            return $"/mngset/jobset/MngSet_JobAcc_NewAcc.htm" +
                   $"?arg1=1&arg2=0&arg3={kyoceraId}&arg4=0&arg5=&arg6=&arg7=1&arg8=0&arg9=&arg10=&arg11=&arg12=0";
        }
        return "/mngset/jobset/MngSet_JobAcc_NewAcc.htm" +
               "?arg1=0&arg2=0&arg3=&arg4=0&arg5=&arg6=&arg7=1&arg8=0&arg9=&arg10=&arg11=&arg12=0";
    }

    /// <summary>
    /// Shared body of create, update, disable and enable: validate the id, make sure a session
    /// exists, get the token from the NewAcc model file, resolve the device index in edit mode,
    /// then POST setJobAccAddEdit.
    /// </summary>
    private async Task<bool> AddEditAccountAsync(string kyoceraId, string accountName,
                                                  int pageLimit, int editType, KyoceraAccountMode mode)
    {
        // The id is checked before any network call because it is placed unescaped in the model
        // and Referer query strings.
        if (!KyoceraCgi.IsValidAccountId(kyoceraId))
        {
            _logger.LogWarning("Kyocera {Url}: refusing AddEdit — invalid account id '{Id}'.", _baseUrl, kyoceraId);
            return false;
        }

        if (!await EnsureLoggedInAsync())
        {
            return false;
        }

        string modelUrl = NewAccModelUrl(kyoceraId, editType);
        string modelJs = await GetPageAsync(modelUrl);

        // One recovery attempt: clear the flag, log in again and re-fetch the same model URL; a
        // second missing token returns false.
        if (!KyoceraCgi.TryExtractModelToken(modelJs, out string csrfToken))
        {
            _logger.LogWarning("Kyocera {Url}: AddEdit aborted — no CSRF token (session may be dead).", _baseUrl);
            // Force re-login + single retry
            _loggedIn = false;
            if (!await EnsureLoggedInAsync())
            {
                return false;
            }
            modelJs = await GetPageAsync(modelUrl);
            if (!KyoceraCgi.TryExtractModelToken(modelJs, out csrfToken))
            {
                return false;
            }
        }

        // Edit-mode requires the device's dept index of our account.
        int deptIdx = KyoceraCgi.ExtractDeptIndex(modelJs, kyoceraId);
        // Add mode sends an empty arg26_deptId; edit mode sends the index the device gives the
        // account.
        string deptIdxStr = editType == 1 && deptIdx >= 0 ? deptIdx.ToString() : "";
        // An edit whose account is not found in the model never reaches the device.
        if (editType == 1 && deptIdx < 0)
        {
            _logger.LogWarning("Kyocera {Url}: edit account {Id} — dept index not found (account missing on device).", _baseUrl, kyoceraId);
            return false;
        }

        // The restrict mode code goes into the copy/print/scan mode fields; the limit value is only
        // sent when the mode is "1", otherwise "9999999".
        string restrictMode = KyoceraCgi.RestrictModeCode(mode);
        // For example, Limited with pageLimit 500 gives limitValue "500", and copy, print and scan
        // maxima become "500" only if RestrictModeCode returned "1"; otherwise all three stay
        // "9999999". Blocked with pageLimit 0 gives "9999999" everywhere.
        string limitValue = pageLimit > 0 ? pageLimit.ToString() : "9999999";
        string copymax = restrictMode == "1" ? limitValue : "9999999";
        string scanother = restrictMode;
        string scanothermax = copymax;
        // Fax transmit and fax port copy get "2" only for Blocked and "0" for every other mode,
        // while their limit stays "9999999".
        string faxMode = mode == KyoceraAccountMode.Blocked ? "2" : "0";
        const string faxLimit = "9999999";
        const string copycolormax = "9999999";
        const string copyfullmax = "9999999";
        const string queueLimit = "9999999";

        // Colour-copy and full-colour restrictions are always "0" with "9999999" maxima, and
        // arg13_print is always "9999999", whatever the mode.
        var fields = new Dictionary<string, string>
        {
            // Response / error routing
            ["okhtmfile"] = "/mngset/jobset/MngSet_AddEditRslt.htm",
            ["failhtmfile"] = "/mngset/jobset/MngSet_Err.htm",
            ["func"] = "setJobAccAddEdit",
            ["arg25_editType"] = editType.ToString(),
            ["arg26_deptId"] = deptIdxStr,
            ["arg27"] = "0",
            ["hidden"] = csrfToken,

            // Account identifier fields
            ["arg01_Acname"] = accountName,
            ["arg03_id"] = kyoceraId,

            // Copy / Print limits
            ["arg04_copy"] = restrictMode,
            ["arg05_copymax"] = copymax,
            ["arg06_copycolor"] = "0",
            ["arg07_copycolormax"] = copycolormax,
            ["arg08_copyfull"] = "0",
            ["arg09_copyfullmax"] = copyfullmax,
            ["arg10_print"] = restrictMode,
            ["arg11_printmax"] = copymax,
            ["arg12_copy"] = "0",
            ["arg13_print"] = queueLimit,

            // Scan / Fax
            ["arg20_scanother"] = scanother,
            ["arg21_scanothermax"] = scanothermax,
            ["arg22_faxtx"] = faxMode,
            ["arg23_faxtxmax"] = faxLimit,
            ["arg24_faxportcopy"] = faxMode,
            ["submit001"] = "Submit"
        };

        // The Referer is the NewAcc page for the same mode and id as the model URL the token came
        // from.
        string body = await PostFormAsync("/mngset/jobset/set.cgi", fields, NewAccPageUrl(kyoceraId, editType));

        bool ok = KyoceraCgi.IsCgiSuccessResponse(body, 200);
        // Only a login-wall body clears the session; other failures leave the flag set.
        if (!ok && KyoceraCgi.ContainsLoginWall(body))
        {
            _loggedIn = false;
        }

        if (ok)
        {
            _logger.LogInformation("Kyocera {Url}: account '{Name}' (ID {Id}) {Action} — mode={Mode}.",
                _baseUrl, accountName, kyoceraId, editType == 0 ? "created" : "updated", restrictMode);
        }
        else
        {
            _logger.LogWarning("Kyocera {Url}: AddEdit account '{Name}' (ID {Id}, editType={T}) failed.",
                _baseUrl, accountName, kyoceraId, editType);
        }
        return ok;
    }

    /// <summary>
    /// No try block here: network errors and timeouts propagate to the caller.
    /// </summary>
    public async Task<bool> DeleteAccountAsync(string kyoceraId)
    {
        if (!KyoceraCgi.IsValidAccountId(kyoceraId))
        {
            return false;
        }

        if (!await EnsureLoggedInAsync())
        {
            return false;
        }

        // TryGetModelTokenAsync already logs in again and retries once, so false means the token
        // was missing twice.
        var (ok, csrfToken) = await TryGetModelTokenAsync("/js/jssrc/model/mngset/jobset/MngSet_JobAcc_JobAccLst.model.htm");
        if (!ok)
        {
            return false;
        }

        var fields = new Dictionary<string, string>
        {
            ["okhtmfile"] = "/mngset/jobset/MngSet_JobAcc_JobAccLst.htm",
            ["failhtmfile"] = "/mngset/jobset/MngSet_Err.htm",
            ["func"] = "setJobAccDelete",
            ["hidden"] = csrfToken,
            ["arg01_id"] = kyoceraId,
            ["submit001"] = "Submit"
        };

        // The Referer is the account list page, the page whose model file supplied the token.
        string body = await PostFormAsync("/mngset/jobset/set.cgi", fields, "/mngset/jobset/MngSet_JobAcc_JobAccLst.htm");

        bool done = KyoceraCgi.IsCgiSuccessResponse(body, 200);
        if (!done && KyoceraCgi.ContainsLoginWall(body))
        {
            _loggedIn = false;
        }
        return done;
    }

    public async Task<bool> ResetCounterAsync(string kyoceraId)
    {
        if (!KyoceraCgi.IsValidAccountId(kyoceraId))
        {
            return false;
        }

        if (!await EnsureLoggedInAsync())
        {
            return false;
        }

        // This is the HTML reset page rather than a model file, and the account id goes in arg6.
        string resetModelUrl = "/mngset/jobset/MngSet_EchJobAcc_Reset.htm?arg1=1&arg2=0&arg3=&arg4=0&arg5=&arg6=" + kyoceraId +
                               "&arg7=1&arg8=0&arg9=&arg10=&arg11=2";
        string resetModelJs = await GetPageAsync(resetModelUrl);

        // The token is taken from a hidden input first and from the model-style token second;
        // there is no login-and-retry and no login-wall check, so the session flag only changes
        // here if GetPageAsync saw 401/403.
        if (!KyoceraCgi.TryExtractHiddenInput(resetModelJs, out string csrfToken) &&
            !KyoceraCgi.TryExtractModelToken(resetModelJs, out csrfToken))
        {
            _logger.LogWarning("Kyocera {Url}: ResetCounter aborted — no CSRF token.", _baseUrl);
            return false;
        }

        var fields = new Dictionary<string, string>
        {
            ["okhtmfile"] = "/mngset/jobset/MngSet_ResetCounter.htm",
            ["failhtmfile"] = "/mngset/jobset/MngSet_Err.htm",
            ["func"] = "clearIndividualCounter",
            ["arg01"] = "2",
            ["hidden"] = csrfToken,
            ["submit001"] = "Reset"
        };

        string body = await PostFormAsync("/mngset/jobset/set.cgi", fields, "/mngset/jobset/MngSet_EchJobAcc_Reset.htm");

        // Passes 50 as the second argument where the other writes pass 200.
        return KyoceraCgi.IsCgiSuccessResponse(body, 50);
    }

    // ---- Counter read ---------------------------------------------------------

    /// <summary>
    /// Enumerates the printer's account list once to map each account to its dept index, then
    /// GETs each counter model file with that index. Skips any response whose
    /// <c>accountId</c> doesn't match what we asked for.
    /// </summary>
    public async Task<Dictionary<string, int>> ReadCountersAsync(IEnumerable<string> kyoceraIds)
    {
        // Returns an empty dictionary when login fails; ids whose counters could not be read are
        // simply missing, so callers must treat an absent key as unknown rather than zero.
        var result = new Dictionary<string, int>();
        if (!await EnsureLoggedInAsync())
        {
            return result;
        }

        // Materialised once because the ids are enumerated twice, for the sample id and for the
        // loop.
        var ids = kyoceraIds.ToList();
        // The index map is loaded once, using the first id as the edit-mode sample, and an empty
        // list gives the sample "". This call is outside the per-id try, so its failures reach the
        // caller.
        Dictionary<string, int> indexMap = await GetDeptIndexMapAsync(ids.FirstOrDefault() ?? "");

        foreach (string id in ids)
        {
            try
            {
                if (!indexMap.TryGetValue(id, out int deptIndex))
                {
                    _logger.LogWarning("Kyocera {Url}: account {Id} not found in printer account list — skipping counter.", _baseUrl, id);
                    continue;
                }

                int total = await ReadSingleCounterAsync(id, deptIndex);
                // ReadSingleCounterAsync returns -1 on an id mismatch; any negative total is
                // skipped, while a total of 0 is recorded.
                if (total >= 0)
                {
                    result[id] = total;
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Kyocera {Url}: counter read failed for account {Id}.", _baseUrl, id);
            }
        }
        return result;
    }

    /// <summary>Loads the account model page once and parses the dept index of each account.</summary>
    private async Task<Dictionary<string, int>> GetDeptIndexMapAsync(string sampleId)
    {
        // Uses the edit-mode NewAcc model URL, which ParseDeptIndexMap reads for the id-to-index
        // pairs of all accounts.
        string html = await GetPageAsync(NewAccModelUrl(sampleId, 1));
        return KyoceraCgi.ParseDeptIndexMap(html);
    }

    private async Task<int> ReadSingleCounterAsync(string kyoceraId, int deptIndex)
    {
        // The device index goes into both arg6 and arg11.
        string js = await GetPageAsync($"/js/jssrc/model/mngset/jobset/MngSet_JobAcc_EchJobPrnCnt.model.htm" +
                                       $"?arg1=1&arg2=0&arg3=&arg4=0&arg5=&arg6={deptIndex}&arg7=1&arg8=0&arg9=&arg10=&arg11={deptIndex}");

        Match m = Regex.Match(js, @"accountId\s*=\s*'([^']*)'", RegexOptions.IgnoreCase);
        string respId = m.Success ? m.Groups[1].Value : "?";
        // The comparison is exact and case-sensitive; when no accountId is found the response id
        // is "?", which is logged and treated as a mismatch.
        if (respId != kyoceraId)
        {
            _logger.LogWarning("Kyocera {Url}: counter for account {Id} (deptIdx={Idx}) returned account {RId} — skipping.",
                _baseUrl, kyoceraId, deptIndex, respId);
            return -1;
        }

        int copyTotal = KyoceraCgi.ParseJsArrayElement(js, "copyCounter", 3);
        int printTotal = KyoceraCgi.ParseJsArrayElement(js, "printerCounter", 2);
        _logger.LogInformation("Kyocera {Url} account {Id} (deptIdx={Idx}): copyTotal={C} printTotal={P} → raw={R}",
            _baseUrl, kyoceraId, deptIndex, copyTotal, printTotal, copyTotal + printTotal);
        // The result is the sum of element 3 of copyCounter and element 2 of printerCounter; for
        // example, 120 and 380 give 500.
        return copyTotal + printTotal;
    }

    // ---- Mobile posture -------------------------------------------------------

    /// <summary>
    /// Snapshot of the two settings the lock state machine cares about. Both come out of one
    /// <c>MngSet_Auth_AuthDet.model.htm</c> read so callers don't hit the device twice.
    /// </summary>
    public sealed record MobilePosture(bool JobAccounting, bool RequireAccount);

    // ---- Helpers --------------------------------------------------------------

    private async Task<bool> EnsureLoggedInAsync()
    {
        // The flag is trusted as is; a session that expired on the device is only noticed when a
        // later request clears the flag.
        if (_loggedIn)
        {
            return true;
        }
        return await LoginAsync();
    }

    /// <summary>
    /// Same one-retry recovery as AddEditAccountAsync, returned as a tuple; (false, "") means the
    /// token was missing before and after a fresh login.
    /// </summary>
    private async Task<(bool Ok, string Token)> TryGetModelTokenAsync(string modelUrl)
    {
        string modelJs = await GetPageAsync(modelUrl);
        if (KyoceraCgi.TryExtractModelToken(modelJs, out string token))
        {
            return (true, token);
        }

        _logger.LogWarning("Kyocera {Url}: could not extract CSRF token from model file.", _baseUrl);
        _loggedIn = false;
        if (!await EnsureLoggedInAsync())
        {
            return (false, "");
        }

        modelJs = await GetPageAsync(modelUrl);
        return KyoceraCgi.TryExtractModelToken(modelJs, out token) ? (true, token) : (false, "");
    }

    private async Task<string> GetPageAsync(string path)
    {
        // Remove comes first because Add on DefaultRequestHeaders would otherwise append a second
        // Referer value; GETs always claim the site root.
        _http.DefaultRequestHeaders.Remove("Referer");
        _http.DefaultRequestHeaders.Add("Referer", _baseUrl + "/");
        var resp = await _http.GetAsync(_baseUrl + path);
        string body = await resp.Content.ReadAsStringAsync();
        // The body is returned even on an HTTP error, so callers parse error pages as ordinary
        // content; only 401 and 403 clear the session flag.
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("Kyocera {Url}: GET {Path} → HTTP {Code}.", _baseUrl, path, (int)resp.StatusCode);
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                _loggedIn = false;
            }
        }
        return body;
    }

    private async Task<string> PostFormAsync(string path, Dictionary<string, string> fields, string referer)
    {
        // Never POST with an empty CSRF token. login.cgi is authenticated by username/password
        // (no session yet, so its "hidden" may legitimately be empty) — exempt it.
        if (!path.Contains("login.cgi", StringComparison.OrdinalIgnoreCase) &&
            fields.TryGetValue("hidden", out string? hidden) && string.IsNullOrEmpty(hidden))
        {
            _logger.LogWarning("Kyocera {Url}: refusing POST {Path} — empty CSRF token.", _baseUrl, path);
            return "";
        }

        _http.DefaultRequestHeaders.Remove("Referer");
        _http.DefaultRequestHeaders.Add("Referer", _baseUrl + referer);
        // FormUrlEncodedContent URL-encodes every field, so names, ids and passwords are sent
        // encoded.
        var resp = await _http.PostAsync(_baseUrl + path, new FormUrlEncodedContent(fields));
        string body = await resp.Content.ReadAsStringAsync();
        if (!resp.IsSuccessStatusCode)
        {
            _logger.LogWarning("Kyocera {Url}: POST {Path} → HTTP {Code}.", _baseUrl, path, (int)resp.StatusCode);
            if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
            {
                _loggedIn = false;
            }
        }
        return body;
    }

    public void Dispose()
    {
        // The client is disposed before the handler that it wraps.
        _http.Dispose();
        _handler.Dispose();
    }
}
