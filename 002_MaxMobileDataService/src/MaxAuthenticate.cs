/*
 * Handles a mobile client's Authenticate request. Authenticate reads fields from the JSON request,
 * checks the client version against the server assembly version and the trial status, and may
 * impersonate a Windows account. It then logs in to the address book and builds a JSON reply.
 * Impersonate and StopImpersonation wrap the Win32 LogonUser, ImpersonateLoggedOnUser and
 * RevertToSelf calls, and a successful impersonation is reported to the caller through
 * mustLogOutLater. On success a new session holds the address book object, login string and time
 * offset (plus the credentials under Windows security), and the reply carries SessionID. Otherwise
 * the reply carries Error, and Type is present in every case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Security.Principal;

using Valraria.Data;

using MaxMobileRelayService;
using Valraria.License;

namespace MaxMobileDataService
{
    public class MaxAuthenticate
    {
        /// <summary>
        /// Win32 logon type codes for LogonUser; of these, Impersonate passes only
        /// LOGON32_LOGON_NETWORK_CLEARTEXT, together with LOGON32_PROVIDER_DEFAULT.
        /// </summary>
        const int LOGON32_LOGON_INTERACTIVE = 2;
        const int LOGON32_LOGON_NETWORK = 3;
        const int LOGON32_LOGON_BATCH = 4;
        const int LOGON32_LOGON_SERVICE = 5;
        const int LOGON32_LOGON_UNLOCK = 7;
        const int LOGON32_LOGON_NETWORK_CLEARTEXT = 8;
        const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        const int LOGON32_PROVIDER_DEFAULT = 0;

        /// <summary>
        /// Returns nonzero on success and writes a token handle to phToken; SetLastError lets the
        /// Win32 error code be read through Marshal.GetLastWin32Error after a failure.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int LogonUser(string lpszUsername, string lpszDomain, string lpszPassword,
                   int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        public static extern int ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern int RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern int CloseHandle(IntPtr hObject);

        /// <summary>
        /// Logs on with the given credentials and, on success, calls ImpersonateLoggedOnUser for
        /// the calling thread, which keeps that identity until StopImpersonation; returns false
        /// without impersonating when LogonUser fails.
        /// </summary>
        internal static Boolean Impersonate(string sUserId, string sPassword)
        {
            IntPtr tokenHandle;
            //
            // Parse the UserId into parts
            //
            char[] slashes = { '\\' };
            String[] userParts = sUserId.Split(slashes);

            String userPart = sUserId;
            String domainPart = ".";
            if (userParts.Length == 2)
            {
                domainPart = userParts[0];
                userPart = userParts[1];
            }
            //
            // Valraria NOTE : We found some case it doesn't work with LOGON32_LOGON_NEW_CREDENTIALS
            //                  and mysteriously work with LOGON32_LOGON_NETWORK_CLEARTEXT.

            int result = LogonUser(userPart, domainPart, sPassword, LOGON32_LOGON_NETWORK_CLEARTEXT, 
                                LOGON32_PROVIDER_DEFAULT, out tokenHandle);

            // LogonUser returns nonzero on success, so only then is the token used and closed.
            if (result > 0)
            {
                // imperonate
                ImpersonateLoggedOnUser(tokenHandle);

                // close handle
                CloseHandle(tokenHandle);

                return true;
            }

            return false;
         }

        internal static void StopImpersonation()
        {
            // RevertToSelf ends impersonation on the calling thread, so this must run on the same
            // thread that called Impersonate.
            RevertToSelf();
        }

        /// <summary>
        /// Orders two versions by Major, then Minor, then Build, returning 1, -1 or 0; Revision is
        /// ignored, so 11.0.2013.1549 and 11.0.2013.1550 compare as equal.
        /// </summary>
        static int CompareVersion(Version a, Version b)
        {
            if (a.Major > b.Major)
            {
                return 1;
            }
            if (a.Major < b.Major)
            {
                return -1;
            }
            if (a.Minor > b.Minor)
            {
                return 1;
            }
            if (a.Minor < b.Minor)
            {
                return -1;
            }
            if (a.Build > b.Build)
            {
                return 1;
            }
            if (a.Build < b.Build)
            {
                return -1;
            }

            return 0;
        }

        static string CheckAllowedVersion(Version clientVersion, Version serverVersion, int interfaceVersion)
        {
            int ver = 120;
            // Because CompareVersion ignores Revision, any client whose first three parts are
            // 11.0.2013 or higher meets this threshold, including 11.0.2013.0.
            Version v1550 = new Version("11.0.2013.1550");
            if (interfaceVersion == 0 && CompareVersion(clientVersion, v1550) >= 0)
            {
                interfaceVersion = 110; // clients from this build on that send no interface version are treated as V110
            }
            // for 9.9.9.9 version, bypass the version check, allow connection.
            if (serverVersion.CompareTo(new System.Version("1.0.0.0")) == 0 ||
                serverVersion.CompareTo(new System.Version("9.9.9.9")) == 0 ||
                clientVersion.CompareTo(new System.Version("1.0.0.0")) == 0 ||
                clientVersion.CompareTo(new System.Version("9.9.9.9")) == 0)
            {
                return null;
            }
                
            if(ver == interfaceVersion)
            {
                return null;
            }

            return "Unable to connect to the server.  The device version and server version are not compatible.";
        }

        /// <summary>
        /// ASCII digits only; used to find where the numeric prefix of the build part ends.
        /// </summary>
        private static Boolean isDigit(char c)
        {
            return (c) >= '0' && (c) <= '9';
        }

        /// <summary>
        /// SessionID is set once a session is created, and mustLogOutLater becomes true as soon as
        /// an impersonation succeeds, so the calling thread may still run as that Windows account
        /// when this returns.
        /// </summary>
        internal static JsonNode Authenticate(ref string SessionID, ref Session userSession, JsonNode request, ref Boolean mustLogOutLater, ref UserAccess userAccess)
        {
            Dictionary <string, JsonNode> outDict = new Dictionary<string, JsonNode>();
            JsonNode jno;

            outDict.Add("Type", new JsonNode("Authenticate"));

            // Cleared up front so a failed request leaves the caller with no session ID unless one
            // is created below.
            SessionID = null;

            string abKey = JsonNode.getJsonString(request, "ABKey");
            string userId = JsonNode.getJsonString(request, "UserID");
            string password = JsonNode.getJsonString(request, "Password");
            string timeOffset = JsonNode.getJsonString(request, "TimeZoneOffset");
            string verStr = JsonNode.getJsonString(request, "Version");
            string interfaceVerStr = JsonNode.getJsonString(request, "InterfaceVersion");
            string customizationId = JsonNode.getJsonString(request, "CustomizationID");

            string sessionId = null;
            string error = null;
            // Defaults to the server's local-minus-UTC difference in hours, e.g. -5 on a server at
            // UTC-5; a client value such as "-4.5" replaces it, while one that fails to parse is
            // ignored.
            double hours = (DateTime.Now - DateTime.UtcNow).TotalHours;
            if (timeOffset != null)
            {
                try
                {
                    hours = double.Parse(timeOffset, System.Globalization.CultureInfo.InvariantCulture);
                }
                catch
                {
                }
            }
            // A missing or empty Version is an error, but a Version with fewer than four
            // dot-separated parts skips the check entirely and leaves error null.
            if (verStr != null && verStr.Length > 0)
            {
                string[] verNums = verStr.Split(new char[]{'.'});
                if (verNums.Length >= 4)
                {
                    int major = 1;
                    int minor = 0;
                    int rev = 0;
                    int build = 0;
                    // Parts are parsed in order and a failure stops the rest, keeping earlier
                    // results and defaults for later ones: "11.x.3.4" gives 11.0.0.0. The fourth
                    // part keeps only its leading digits, so "1550b" gives 1550, while one
                    // starting with a non-digit makes int.Parse fail on an empty string and build
                    // stays 0.
                    try
                    {
                        major = int.Parse(verNums[0]);
                        minor = int.Parse(verNums[1]);
                        rev = int.Parse(verNums[2]);
                        string buildString = (string)verNums[3];
                        int pos;
                        for (pos = 0; pos < buildString.Length; pos++)
                        {
                            if (!isDigit(buildString[pos]))
                                break;
                        }
                        build = int.Parse(verNums[3].Substring(0, pos));
                    }
                    catch
                    {
                    }

                    // The third request part becomes Build and the fourth Revision, so
                    // CompareVersion looks only at the first three request parts.
                    System.Version clientVersion = new System.Version(major, minor, rev, build);
                    System.Version serverVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
                    int interfaceVersion = 0;
                    // A missing or non-numeric InterfaceVersion stays 0, which CheckAllowedVersion
                    // may turn into 110 for newer clients.
                    if (interfaceVerStr != null && interfaceVerStr.Length > 0)
                    {
                        try
                        {
                            interfaceVersion = int.Parse(interfaceVerStr);
                        }
                        catch
                        {
                        }
                    }
                    error = CheckAllowedVersion(clientVersion, serverVersion, interfaceVersion);
                }
            }
            else
            {
                error = "Version must be specified in order to connect";
            }
            TrialFullControl trialControl = new TrialFullControl(ProductType.MxProduct);
            // An expired trial replaces any version error rather than adding to it.
            if (trialControl.IsTrialVersion() && trialControl.IsTrialExpired())
            {
                error = "#ERROR01";
            }

            if (error == null)
            {
                // All three of ABKey, UserID and Password must be present, even when security is
                // later bypassed and the credentials blanked.
                if (abKey != null && userId != null && password != null)
                {
                    try
                    {
                        Boolean ok = true;
                        // When Windows authentication is forced, the supplied credentials must
                        // pass LogonUser before the address book is opened; success sets
                        // mustLogOutLater, which also skips the second impersonation attempt
                        // below.
                        if (ApplicationSettings.instance.bForceWindowsAuthentication)
                        {
                            ok = MaxAuthenticate.Impersonate(userId, password);
                            if (ok)
                            {
                                mustLogOutLater = true;
                            }
                            else
                            {
                                error = "Windows credentials are not valid.";
                            }
                        }
                        if (error == null)
                        {
                            AddressBookMaster abmaster = new AddressBookMaster(abKey);
                            Boolean useWindowsSecurity = abmaster.GetCurrentRequiresAuthentication();
                            Boolean bypassSecurity = abmaster.IsSecurityDisabled();
                            // Security is reported as "0" when the address book has security
                            // disabled, and the credentials are then blanked, so later login and
                            // impersonation use empty strings.
                            string security = bypassSecurity ? "0" : "1";
                            if(bypassSecurity)
                            {
                                userId = "";
                                password = "";
                            }
                            // Impersonates only if not already impersonating; when the address
                            // book does not require Windows authentication, ok keeps its value and
                            // the address book login below decides.
                            if (!mustLogOutLater)
                            {
                                if (useWindowsSecurity)
                                {
                                    ok = MaxAuthenticate.Impersonate(userId, password);
                                    if (ok)
                                    {
                                        mustLogOutLater = true;
                                    }
                                }
                            }
                            if (ok)
                            {
                                try
                                {
                                    // Reserved account names are refused case-insensitively; the
                                    // exception is caught by the inner handler, so its Message
                                    // becomes the reply's Error.
                                    string userIdUpper = userId.ToUpperInvariant();
                                    if (userIdUpper == "EMAILUSER" || userIdUpper == "WEBUSER")
                                    {
                                        throw new MxLoginDisabledException();
                                    }

                                    // With Windows security the address book login takes no
                                    // credentials; otherwise the address book checks UserID and
                                    // Password itself.
                                    if (useWindowsSecurity)
                                    {
                                        sessionId = abmaster.LoginMaxMobileAuth();
                                    }
                                    else
                                    {
                                        sessionId = abmaster.LoginMaxMobile(userId, password);
                                    }
                                    // The session is created and SessionID assigned before the
                                    // license check, so SessionID stays set even when a later
                                    // error keeps "SessionID" out of the reply.
                                    userSession = SessionManager.instance.getNewSession();
                                    userSession["SYS_AddressBookMaster"] = abmaster;
                                    userSession["SYS_LoginString"] = sessionId;
                                    if (useWindowsSecurity)
                                    {
                                        // Credentials are stored in the session only under Windows
                                        // security.
                                        userSession["SYS_AuthUserID"] = userId;
                                        userSession["SYS_AuthPassword"] = password;

                                    }
                                    SessionID = userSession.SessionID;
                                    userSession["SYS_TimeOffset"] = hours;

                                    GlobalAccess global = new GlobalAccess();

                                    // Trial installations skip the license count check.
                                    if (!trialControl.IsTrialVersion())
                                    {
                                        int modLicenseCount = 0;
                                        LicenseControl lc = new LicenseControl();
                                        List<LicenseDef> lic = lc.GetLicenseList();
                                        // Only the first module-type license in the list counts,
                                        // and the loop stops there on either branch; an installed
                                        // count of 65532 becomes 999999, and with no module
                                        // license the count stays 0.
                                        foreach (LicenseDef ld in lic)
                                        {
                                            if (ld.LicenseType == LicenseType.LT_MODULE)
                                            {
                                                int count = lc.GetInstalledLicenseCount(sessionId, ld.LicenseType, ld.Prefix);
                                                if (count == 65532) 
                                                {
                                                    modLicenseCount = 999999;
                                                    break;
                                                }
                                                modLicenseCount = count;
                                                break;
                                            }
                                        }
    						            // The count is adjusted through GlobalAccess for this
    						            // workspace and then compared with the enabled count: 5
    						            // allowed and 6 enabled users produce the error below,
    						            // while 5 and 5 pass.
    						            modLicenseCount = global.GetReducedLicenseCount(abmaster.GetConnectionSqlDatabaseName(sessionId), GlobalAccess.GlobalLicenseType.GLT_MOBILE, modLicenseCount);

                                        int enabledModLicenseCount = lc.GetEnabledLicenseCount(sessionId, LicenseType.LT_MODULE, "");

                                        if (enabledModLicenseCount > modLicenseCount)
                                        {
                                            error = Message.GetMessage(userSession, "There are more enabled MaxMobile users than the number of installed licenses for MaxMobile server. Please ask your administrator to install the appropriate number of MaxMobile licenses.");
                                        }
                                    }

                                    if (error == null)
                                    {
                                        ConfigSettingAccess csa = abmaster.CreateConfigSettingAccess(sessionId);
                                        ConfigSetting cs = csa.GetConfigSetting("", "", "AUTO_EMAIL_RUN", "");
                                        // EmailService is "1" only when the AUTO_EMAIL_RUN setting
                                        // exists with integer value 1.
                                        Boolean emailService = ((cs != null) && (cs.IntegerValue.Value == 1));
                                        outDict.Add("EmailService", new JsonNode(emailService ? "1" : "0"));

                                        string workspace = abmaster.GetConnectionSqlDatabaseName(sessionId);
                                        string wirelessURL = global.GetMaConfigString("", workspace, "DSGN_ISAPI_WML");
                                        outDict.Add("WirelessURL", new JsonNode(wirelessURL));
                                        outDict.Add("Workspace", new JsonNode(workspace)); 

                                        UserAccess userAccess2 = abmaster.CreateUserAccess(sessionId);
                                        User user = userAccess2.GetLoggedInUserLight(sessionId);
                                        string loggedInUserId = user.UserId.Value;

                                        outDict.Add("UserID", new JsonNode(loggedInUserId));
                                        outDict.Add("Security", new JsonNode(security));

                                        string currencyKey = userAccess2.ReadCorporateCurrencyKey();
                                        // Any nonempty corporate currency key marks the workspace
                                        // as multicurrency.
                                        outDict.Add("Multicurrency", new JsonNode((currencyKey.Length > 0) ? "1" : "0"));

                                        outDict.Add("SalesTeams", new JsonNode(!ApplicationSettings.instance.bRetailEdition ? "1" : "0"));

                                        // Edition is 0 by default, 1 for team and 2 for retail;
                                        // retail is checked last, so it wins if both flags are
                                        // set.
                                        int edition = 0;
                                        if (ApplicationSettings.instance.bTeamEdition)
                                        {
                                            edition = 1;
                                        }
                                        if (ApplicationSettings.instance.bRetailEdition)
                                        {
                                            edition = 2;
                                        }

                                        outDict.Add("Edition", new JsonNode(edition.ToString()));

                                        // Sent only when the client supplied a CustomizationID:
                                        // equal IDs give 0; a server with none and a client with
                                        // one give 2; any other difference gives 1, e.g. client ""
                                        // with server "A".
                                        if (customizationId != null)
                                        {
                                            int action = 0; // Never mind
                                            int majorversion = 0;
                                            string authorID = Customization.GetCustomizationID(userSession, ref majorversion, null);
                                            if (authorID.Length == 0 && customizationId.Length > 0)
                                            {
                                                action = 2; // remove mobile customization
                                            }
                                            else if (authorID != customizationId)
                                            {
                                                action = 1; // sync mobile customization
                                            }
                                            outDict.Add("CustomizationAction", new JsonNode(action.ToString()));
                                        }

                                        // Runs before SessionID is added, so a failure here leaves
                                        // the reply with Error and no SessionID.
                                        OptionAccess optionAccess = MaxUser.GetOptionAccess(userSession);
                                        MaxUser.CacheOptionListUsers(userSession, optionAccess);

                                        outDict.Add("SessionID", new JsonNode(SessionID));
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Any failure after the credentials are accepted, including a
                                    // rejected login or a reserved name, is reported with its own
                                    // message.
                                    error = ex.Message;
                                }
                            }
                            else
                            {
                                error = "Windows credentials are not valid.";
                            }
                        }
                    }
                    catch (MxKeyTypeException)
                    {
                        // Exceptions raised before the inner handler, such as while opening the
                        // address book or reading its security settings, land here: a key type
                        // failure is reported as an invalid key, and anything else gets the
                        // generic message below.
                        error = "Address book key is invalid";
                    }
                    catch(Exception)
                    {
                        error = "Unable to access this address book";
                    }
                }
                else
                {
                    error = "ABKey, UserID, or Password is missing.";
                }
            }

            // Error is added last, next to any fields already collected, so a failure partway
            // through the success steps can leave some of them in the reply.
            if(error != null)
            {
                outDict.Add("Error", new JsonNode(error));
            }
            
            jno = new JsonNode(outDict);
            return jno;
        }

    }
}
