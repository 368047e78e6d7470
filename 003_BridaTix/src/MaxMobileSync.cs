/*
 * Implements a SOAP web service through which a mobile device signs in to a configured workspace
 * database, exchanges compressed synchronization XML, moves document bodies in pieces and asks for
 * per-table status. Each web method first calls ServiceInit to copy the device id and caller
 * address into instance fields. Later helpers read those fields to find the device's
 * SyncSessionInfo, which is kept in the ASP.NET cache under the device id. Authenticate must
 * succeed before the other calls do real work; they gate on IsAuthenticated and record failures as
 * an enSyncError that LastError turns into text. Large responses are split into XML chunks, parked
 * in the session under a GUID and handed out one per GetNextDataChunk call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Services;
using System.IO;
using System.Web.Caching;
using System.Xml;
using System.Threading;
using Valraria.License;

using Valraria.Mobile.Compression;

using BridaTix;


using System.IO.Compression;
using CallingClasses;
using MobileSync;

/// <summary>
/// Maximiezr Mobile Synchronization WebService
/// </summary>
[WebService(Namespace = "http://mobilesync.example/")]
[WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
public class MaxMobileSync : System.Web.Services.WebService
{
    // Class constants
    private const int DEVICE_SOFTWARE_VERSION_3 = 3;

    // Support for disabling app-level web syncs. This would allow us to prevent account abuse (requesting
    // web syncs for the purpose of executing workflows, sending mail merges etc.) when this code ships,
    // without having to update the released software
    private const int DISABLED_WEB_SYNC = 4;

    // Class members
    private volatile string m_sDeviceId;
    /// <summary>
    /// Caller address captured by ServiceInit; it is stored on the session at sign-in and passed to
    /// AuthenticatedFrom on every later check.
    /// </summary>
    private volatile string m_sIP;

    // Asynchronous synchronization support
    private volatile byte[] m_DataXML;
    /// <summary>
    /// Refresh flag copied from SynchronizeAsync so that the background DoSynchronizeAsync thread
    /// can read it after the request returns.
    /// </summary>
    private volatile bool m_bNeedRefresh;
    /// <summary>
    /// GUID issued by SynchronizeAsync; the worker thread passes it to RunMeciSync, and the same
    /// value is returned to the device.
    /// </summary>
    private volatile string m_sDataChunkId;

    public MaxMobileSync()
    {
    }

    /// <summary>
    /// Needs neither a device id nor a session, so a device can list workspaces before it
    /// authenticates. The two output arrays are parallel: index i of the names array labels index i
    /// of the workspace array.
    /// </summary>
    [WebMethod(Description = "Available Workspace List")]
    public void WorkspaceList(out string[] sWorkspaces, out string[] sNames)
    {
        GetWorkspaceList(out sWorkspaces, out sNames);
    }

    [WebMethod(Description = "Last error message")]
    public enSyncError LastError(string sDeviceId, out string sErrorDescription)
    {
        // No authentication check here, so an unauthenticated device can still read why it failed.
        // GetLastError reads the cache directly and reports eNotAuthenticated when no session
        // exists.
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);

        enSyncError eLastError = GetLastError();
        sErrorDescription = GetLastErrorMessage(eLastError);

        return eLastError;
    }

    [WebMethod(Description = "Last table requested for synchronization")]
    public string LastRequestedTable(string sDeviceId)
    {
        Utils.LogEvent(sDeviceId, "", Utils.enSEVERITY.eTrace, "Asked for last requested table.");
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Last table request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return "";
        }

        // Reads the cache directly instead of through SessionInfo, so no new session entry is
        // created here; a missing entry yields an empty string.
        SyncSessionInfo ssi = (SyncSessionInfo)Context.Cache.Get(m_sDeviceId);
        if (ssi != null)
        {
            Utils.LogEvent(sDeviceId, ssi.MaxUserId, Utils.enSEVERITY.eTrace, string.Format("Last requested table is {0}.", ssi.LastRequestedTable));
            return ssi.LastRequestedTable;
        }

        return "";
    }

    /// <summary>
    /// Sign-in runs in a fixed order: license, then device version, then workspace, then user, then
    /// the optional session-resume check. The workspace step must come before the user step because
    /// it stores the DSN and the trusted-connection flag on the session, and ValidateMaxUser and
    /// CanContinueInterruptedSession open the database with them.
    /// </summary>
    [WebMethod(Description = "Mobile user autentication")]
    public bool Authenticate(int nVersion, string sDeviceId, ref int nDatabaseId, string sWorkspace, string sUserId, string sPassword, bool bNeedRefresh, ref string sLockKey)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);

	    Utils.LogEvent(sDeviceId, sUserId, Utils.enSEVERITY.eTrace, "Authentication requested.");

        // The error is reset and the session is marked unauthenticated before any validation, so a
        // failed attempt never leaves an earlier successful sign-in in force.
        SetLastError(enSyncError.eNone);
        SessionInfo.Authenticated = false;
        if (ValidateLicense() &&
            ValidateVersion(nVersion))
        {
            string sServer;
            string sDatabase;
            if (ValidateMaxWorkspace(sWorkspace, out sServer, out sDatabase))
            {
                // A refresh discards the database id and lock key sent by the device.
                // ValidateMaxUser then adopts the server's machine id, and the current session key
                // is handed back instead of resuming an old lock.
                if (bNeedRefresh)
                {
                    nDatabaseId = 0;
                    sLockKey = "";
                }
                if (ValidateMaxUser(ref nDatabaseId, sUserId, sPassword, sServer, sDatabase))
                {
                    // A non-blank lock key means the device wants to resume an interrupted sync.
                    // The key is validated against the stored lock, and that check depends on the
                    // user name and password that ValidateMaxUser has just saved on the session.
                    if ((null != sLockKey) && sLockKey.Trim().Length > 0)
                    {
                        if (CanContinueInterruptedSession(sLockKey.Trim()))
                        {
                            SessionInfo.SessionKey = sLockKey.Trim();
                        }
                        else
                        {
                            Utils.LogEvent(sDeviceId, sUserId, Utils.enSEVERITY.eWarning, string.Format("Authentication failed with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
                            return false;
                        }
                    }
                    else
                    {
                        // When the device is not resuming, it receives the session's own key to
                        // present on its next sign-in.
                        sLockKey = SessionInfo.SessionKey;
                    }

                    SessionInfo.Authenticated = true;
                    SessionInfo.IP = m_sIP;

                    // Any uploaded document pieces, pending response chunks and partial commit XML
                    // from an earlier sign-in are dropped, so a new session never mixes in stale
                    // fragments.
                    SessionInfo.Id2DocumentBodyMap.Clear();
                    SessionInfo.DataChunks.Clear();
                    SessionInfo.AsyncSyncDone = true;

                    SessionInfo.CommitXml = null;

                    SessionInfo.InterfaceCustomizationXml.Remove(sDeviceId);

                    Utils.LogEvent(sDeviceId, sUserId, Utils.enSEVERITY.eSuccess, "Authentication succeeded.");

                    // Unlocking happens only after sign-in has fully succeeded, using the
                    // credentials that ValidateMaxUser stored on the session.
                    if (bNeedRefresh)
                    {
                        using (MeciSync ms = new MeciSync(sDeviceId))
                        {
                            ms.UnlockSession(SessionInfo.ValrariaDbDSN, SessionInfo.MaxUserId, SessionInfo.MaxUserPassword);
                        }
                    }
                    return true;
                }
            }
        }

        Utils.LogEvent(sDeviceId, sUserId, Utils.enSEVERITY.eWarning, string.Format("Authentication failed with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
        return false;
    }

    /// <summary>
    /// Thin transport wrapper; all the upload buffering and chunking logic lives in DoSynchronize.
    /// </summary>
    [WebMethod(Description = "Synchronize data")]
    public bool Synchronize(string sDeviceId, byte[] DataXml, bool bNeedRefresh, bool bFinal, int nMaxRowCount, out byte[] DataUpdateXml, out string sNextDataChunkId)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        return DoSynchronize(sDeviceId, DataXml, bNeedRefresh, bFinal, nMaxRowCount, out DataUpdateXml, out sNextDataChunkId);
    }

    /// <summary>
    /// The chunk id is passed by ref because DoGetNextDataChunk blanks it once the last chunk has
    /// been handed out.
    /// </summary>
    [WebMethod(Description = "Get next data portion")]
    public bool GetNextDataChunk(string sDeviceId, ref string sNextDataChunkId, out byte[] DataUpdateXml)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        return DoGetNextDataChunk(sDeviceId, ref sNextDataChunkId, out DataUpdateXml);
    }

    /// <summary>
    /// Thin wrapper over DoTableStatus; eMeciUnknown in the result signals failure or an
    /// unauthenticated caller.
    /// </summary>
    [WebMethod(Description = "Get table synchronization status")]
    public enTableSyncStatus TableStatus(string sDeviceId, string sTable, int nMaxRowCount, out byte[] TableUpdateXml, out string sNextDataChunkId)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        return DoTableStatus(sDeviceId, sTable, nMaxRowCount, out TableUpdateXml, out sNextDataChunkId);
    }

    [WebMethod(Description = "Commit synchronization process")]
    public bool Commit(string sDeviceId, byte[] DataXML, bool bFinal)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        // SessionInfo is read here before the authentication check, so for an unknown device this
        // call creates an empty cache entry.
        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, string.Format("Synchronization {0}Commit requested.", bFinal ? "Final " : ""));
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Commit request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }
        // Refreshes the time stamp that CanContinueInterruptedSession compares against the
        // execution timeout to judge whether a table sync is still alive.
        ResetLastTableSyncRequestTime();

        // A commit discards any download chunks that were not fetched and any uploaded document
        // pieces still held in the session.
        SessionInfo.Id2DocumentBodyMap.Clear();
        SessionInfo.DataChunks.Clear();
        try
        {
            string sXml = DeflateCompression.DecompressString(DataXML);
            
            Utils.DumpXML(string.Format("{0}_Commit_{1}.xml", SessionInfo.MaxUserId, SessionInfo.Counter), sXml);

            // A commit may arrive in several parts. The first part is loaded into a new XmlSync,
            // and each later part is appended with AddXML until a call with bFinal set runs the
            // commit on the merged document.
            if (null == SessionInfo.CommitXml)
            {
                SessionInfo.CommitXml = new XmlSync();
                SessionInfo.CommitXml.Load(sXml);
            }
            else
            {
                SessionInfo.CommitXml.AddXML(sXml);
            }

            if (bFinal)
            {
                SyncServer ss = new SyncServer(SessionInfo);
                if (ss.RunMeciCommit(SessionInfo.CommitXml.XmlDocument))
                {
                    Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, "Synchronization Process successfully committed.");
                    return true;
                }
                SetLastError(ss.LastError);
            }
            else
            {
                // A non-final part only buffers XML and reports success at once; nothing is
                // written to the database yet.
                return true;
            }
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Commit Synchronization Request failed with exception:\r\n{0}", e.Message));
        }
        finally
        {
            // After a final commit the whole cached session is removed, whether the commit
            // succeeded, failed or threw. The device therefore has to authenticate again before
            // its next sync.
            if (bFinal)
            {
                Context.Cache.Remove(sDeviceId);
            }
        }
        return false;
    }

    [WebMethod(Description = "Download Document body")]
    public bool DocumentDownload(string sDeviceId, int nDocumentId, int nPosition, int nSize, out byte[] DocumentBody)
    {
        DocumentBody = null;
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, "DocumentDownload requested.");
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("DocumentDownload request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }
        ResetLastTableSyncRequestTime();
        try 
        {
            // Position 0 starts a download: the document is read and compressed again, and the
            // result is kept on the session. Later calls at other positions slice that cached
            // buffer, so the pieces must be requested starting from 0.
            if (0 == nPosition)
            {
                if (!GetDocumentBody(nDocumentId, out SessionInfo.DownloadDocumentBody))
                {
                    // GetDocumentBody returns false only when the database or document table
                    // cannot be opened. A missing record still gives true, with a null body.
                    return false;
                }
            }

            // A position at or past the end, or a missing body, returns true with a null buffer.
            // The client uses that as the end-of-document signal.
            if ((null != SessionInfo.DownloadDocumentBody) && (SessionInfo.DownloadDocumentBody.Length > nPosition))
            {
                int nLen = nSize;
                // Clamps the piece to the bytes that remain. With a 1000-byte body, nPosition 800
                // and nSize 500, nLen becomes 200 and bytes 800 to 999 are copied; the next call
                // at 1000 gets null.
                if (nLen > SessionInfo.DownloadDocumentBody.Length - nPosition)
                {
                    nLen = SessionInfo.DownloadDocumentBody.Length - nPosition;
                }
                DocumentBody = new byte[nLen];
                Array.Copy(SessionInfo.DownloadDocumentBody, nPosition, DocumentBody, 0, nLen);
            }

            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, "DocumentDownload succeed.");
            return true;
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("DocumentDownload failed with exception:\r\n{0}", e.Message));
        }

        return false;
    }

    [WebMethod(Description = "Upload Document body")]
    public bool DocumentUpload(string sDeviceId, int nDocumentId, byte[] DocumentBody)
    {
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, "DocumentUpload requested.");
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("DocumentUpload request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }
        ResetLastTableSyncRequestTime();
        byte[] sDocBody;
        // Pieces for one document id are concatenated in arrival order. With 300 bytes stored and
        // a 200-byte piece, the array is resized to 500 and the new piece is copied in at offset
        // 300.
        if (SessionInfo.Id2DocumentBodyMap.TryGetValue(nDocumentId, out sDocBody))
        {
            int nLen = sDocBody.Length;
            Array.Resize(ref sDocBody, (sDocBody.Length + DocumentBody.Length));
            DocumentBody.CopyTo(sDocBody, nLen);
            // Array.Resize allocates a new array, so the dictionary entry must be replaced;
            // otherwise the map would keep pointing at the old, shorter array.
            SessionInfo.Id2DocumentBodyMap.Remove(nDocumentId);
            SessionInfo.Id2DocumentBodyMap.Add(nDocumentId, sDocBody);
        }
        else
        {
            SessionInfo.Id2DocumentBodyMap.Add(nDocumentId, DocumentBody);
        }
        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, "DocumentUpload succeed.");
        return true;
    }

    [WebMethod(Description = "Get generic property value by its name")]
    public string GetProperty(string sDeviceId, string sName)
    {
        Utils.LogEvent(sDeviceId, "", Utils.enSEVERITY.eTrace, "Asked for last requested table.");
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Get property \"{0}\" request rejected with error:\r\n{1}", sName, GetLastErrorMessage(GetLastError())));
            return "";
        }

        // Only the name "security" is recognised, in any letter case. It returns the system
        // security value as text, or "-1" when the database lookup fails; every other name yields
        // an empty string.
        if (sName.ToLower() == "security")
        {
            return GetSecurity().ToString();
        }
        return "";
    }

    [WebMethod(Description = "Synchronize data (Async)")]
    public bool SynchronizeAsync(string sDeviceId, byte[] DataXml, bool bNeedRefresh, out string sDataChunkId)
    {
        sDataChunkId = "";
        ServiceInit(sDeviceId, HttpContext.Current.Request.UserHostAddress);

        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Main Data Synchronization (Async) rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }
        // The request is copied into instance fields because the worker thread has no parameters
        // and reads them after this method has returned.
        m_DataXML = DataXml;
        m_bNeedRefresh = bNeedRefresh;
        sDataChunkId = m_sDataChunkId = Guid.NewGuid().ToString();
        // Clearing DataChunks drops chunks left from an earlier sync. AsyncSyncDone stays false
        // until the worker finishes its RunMeciSync call.
        SessionInfo.DataChunks.Clear();
        SessionInfo.AsyncSyncDone = false;

        Thread thread = new Thread(new ThreadStart(DoSynchronizeAsync));
        thread.Start();
        return true;
    }

    /// <summary>
    /// Must run before any other helper, because SessionInfo, IsAuthenticated and GetLastError all
    /// locate the session through these two fields.
    /// </summary>
    private void ServiceInit(string sDeviceId, string sIP)
    {
        m_sDeviceId = sDeviceId;
        m_sIP = sIP;
    }

    /// <summary>
    /// Returns the cached session for the current device, creating and caching a fresh one on first
    /// access. The entry has a one-day sliding expiration and NotRemovable priority, so each access
    /// pushes its expiry forward.
    /// </summary>
    private SyncSessionInfo SessionInfo
    {
        get
        {
            SyncSessionInfo ssi = (SyncSessionInfo)Context.Cache.Get(m_sDeviceId);
            if (null == ssi)
            {
                ssi = new SyncSessionInfo(m_sDeviceId, m_sIP);
                Context.Cache.Insert(m_sDeviceId, ssi, null, Cache.NoAbsoluteExpiration, TimeSpan.FromDays(1), CacheItemPriority.NotRemovable, null);
            }
            return ssi;
        }
    }

    /// <summary>
    /// Reads the cache directly, so checking a device that has no session neither creates an entry
    /// nor counts as authenticated.
    /// </summary>
    private bool IsAuthenticated()
    {
        SyncSessionInfo ssi = (SyncSessionInfo)Context.Cache.Get(m_sDeviceId);
        if (null == ssi)
        {
            return false;
        }
        return ssi.AuthenticatedFrom(m_sIP);
    }

    /// <summary>
    /// Goes through SessionInfo, so recording an error for an unknown device creates its session
    /// entry.
    /// </summary>
    private void SetLastError(enSyncError eError)
    {
        SessionInfo.eLastError = eError;
    }

    private void ResetLastTableSyncRequestTime()
    {
        SessionInfo.LastTableSyncRequestTime = DateTime.Now;
    }

    private enSyncError GetLastError()
    {
        SyncSessionInfo ssi = (SyncSessionInfo)Context.Cache.Get(m_sDeviceId);
        if (null == ssi)
        {
            return enSyncError.eNotAuthenticated;
        }
        return ssi.eLastError;
    }

    /// <summary>
    /// Static mapping from error code to the text sent back to the device. Codes without a case
    /// fall to default; for example, a value of 42 gives "Unknown error 42".
    /// </summary>
    public static string GetLastErrorMessage(enSyncError eErrCode)
    {
        switch (eErrCode)
        {
            case enSyncError.eInvalidXmlFormat:
                return "Invalid XML format.";
            case enSyncError.eException:
                return "Critical Server Error.";
            case enSyncError.eNone:
                return "Success.";
            case enSyncError.eNotAuthenticated:
                return "Synchronization request from not authenticated party.";
            case enSyncError.eWrongDeviceVersion:
                return "Client and Server software versions are not compatible.";
            case enSyncError.eWrongWorkspace:
                return "Unrecognized Valraria Workspace.";
            case enSyncError.eWrongUserIdOrPassword:
                return "User authentication has failed due to an invalid User ID and/or Password. To synchronize your User ID and Password, use the USB synchronization method.";
            case enSyncError.eUserDisabled:
                return "You are not enabled for the Wireless Synchronization.";
            case enSyncError.eSessionLocked:
                return "Your sync records are locked by some other synchronization process. Try \"Reset\" mode.";
            case enSyncError.eSessionUnlocked:
                return "Synchronization session unlocked by some other synchronization process.";
            case enSyncError.eRefreshRequired:
                return "Interrupted earlier synchronization process cannot be continued. Try \"Reset\" mode.";
            case enSyncError.eSyncCancelling:
                return "Interrupted synchronization session still in progress.";
            case enSyncError.eTrialExpired:
                return "Synchronization server trial version is expired.";
            case enSyncError.eNoMoreData:
                return "No more data";
            case enSyncError.eDSNError:
                return "Database connection failed due to DSN misconfiguration.";
            default:
                return string.Format("Unknown error {0}", (int)eErrCode);
        }
    }

    /// <summary>
    /// Uses two connections. Connect(server, database) with the user's own credentials checks the
    /// password, and failure there is reported as a wrong user or password. The parameterless
    /// Connect then opens the DSN database, and failure there is reported as a DSN error.
    /// </summary>
    private bool ValidateMaxUser(ref int nDatabaseId, string sUserId, string sPassword, string sServer, string sDatabase)
    {
        using (MaAccess maxAccess = new MaAccess(SessionInfo.ValrariaDbDSN, sUserId, sPassword, SessionInfo.UseTrustedConnection))
        {
            if (!maxAccess.Connect(sServer, sDatabase))
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }

            // Open the Valraria.MAD database
            if (!maxAccess.Connect())
            {
                SetLastError(enSyncError.eDSNError);
                return false;
            }

            Users maxUsers = maxAccess.UsersTable();
            BridaTix.System maxSystem = maxAccess.SystemTable();
            if ((null == maxUsers) ||
                (null == maxSystem) ||
                !maxSystem.Select(1))
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }

            maxUsers.User_Id = sUserId;
            // Disabled is a bit field, and the bit worth 4 blocks web sync. For example, Disabled
            // 5 gives 5 & 4 = 4 and the user is rejected, while Disabled 1 gives 0 and the user is
            // allowed; a missing user row is also reported as disabled.
            if (!maxUsers.Select(1) || (0 < (maxUsers.Disabled & DISABLED_WEB_SYNC)))
            {
                SetLastError(enSyncError.eUserDisabled);
                return false;
            }
            // A zero database id from the device adopts the server's Data_Machine_Id and returns
            // it through ref. A nonzero id must match that value, so a device paired with one
            // machine cannot sign in to another.
            if (0 == nDatabaseId)
            {
                nDatabaseId = maxSystem.Data_Machine_Id;
            }
            else if (nDatabaseId != maxSystem.Data_Machine_Id)
            {
                SetLastError(enSyncError.eWrongWorkspace);
                return false;
            }
        }

        // Credentials are saved on the session only after every check has passed.
        // CanContinueInterruptedSession, GetDocumentBody and GetSecurity all reconnect with them
        // later.
        SessionInfo.MaxUserId = sUserId;
        SessionInfo.MaxUserPassword = sPassword;
        return true;
    }

    #region ValidateLicense

    /// <summary>
    /// Check if the product is on trial, and whether the trial period has expired.
    /// </summary>
    /// <returns>True, if the product is not on trial or the trial period is not expired.</returns>
    private bool ValidateLicense()
    {
        TrialFullControl tc = new TrialFullControl(ProductType.MobileWeb);
        if (tc.IsTrialVersion() && tc.IsTrialExpired())
        {
            SetLastError(enSyncError.eTrialExpired);
            return false;
        }
        return true;
    }
    #endregion

    /// <summary>
    /// Only device version 3 is accepted; any other value fails sign-in with eWrongDeviceVersion.
    /// </summary>
    private bool ValidateVersion(int nDeviceVersion)
    {
        if (DEVICE_SOFTWARE_VERSION_3 == nDeviceVersion)
        {
            return true;
        }
        SetLastError(enSyncError.eWrongDeviceVersion);
        return false;
    }

    #region ValidateValrariaWorkspace
    /// <summary>
    /// This Method validates the ValrariaDbDSN is not null or empty
    /// </summary>
    /// <param name="sWorkspace">Valraria workspace</param>
    /// <returns>false if not valid</returns>
    private bool ValidateMaxWorkspace(string sWorkspace, out string sServer, out string sDatabase)
    {
        sServer = "";
        sDatabase = "";
        using (MaConfig cfg = new MaConfig())
        {
            // The DSN is written to the session before it is checked, so a blank value replaces
            // any earlier DSN even though the method then fails.
            SessionInfo.ValrariaDbDSN = cfg.GetConfigString(sWorkspace, MaConfig.MACONFIGKEY_SERVICE_WORKSPACE_PATH);
            if (0 == SessionInfo.ValrariaDbDSN.Trim().Length)
            {
                SetLastError(enSyncError.eWrongWorkspace);
                return false;
            }
            sServer = cfg.GetConfigString(sWorkspace, MaConfig.MACONFIGKEY_DB_SERVER);
            sDatabase = cfg.GetConfigString(sWorkspace, MaConfig.MACONFIGKEY_DB_NAME);
            if ((0 == sServer.Trim().Length)
                || (0 == sDatabase.Trim().Length))
            {
                SetLastError(enSyncError.eWrongWorkspace);
                return false;
            }
            // The trusted-connection flag is true only when the configured value, after trimming
            // and uppercasing, equals MACONFIGVAL_Yes.
            SessionInfo.UseTrustedConnection = MaConfig.MACONFIGVAL_Yes == cfg.GetConfigString(sWorkspace, MaConfig.MACONFIGKEY_USE_NT_AUTHENTICATION).Trim().ToUpper();
        }
        return true;
    }
    #endregion

    private void GetWorkspaceList(out string[] WorkspaceArray, out string[] NameArray)
    {
        System.Collections.Specialized.StringCollection wksp = 
            new System.Collections.Specialized.StringCollection();
        System.Collections.Specialized.StringCollection names =
            new System.Collections.Specialized.StringCollection();
        using (MaConfig cfg = new MaConfig())
        {
            string sCommon = cfg.GetConfigString(MaConfig.MACONFIGSEC_GLOBAL_SETTINGS, MaConfig.MACONFIGKEY_COMMON_WORKSPACES);
            // Walks the comma-separated common workspace list and keeps only the entries whose
            // system type matches SQL Server, compared case-insensitively.
            string[] arr = sCommon.Split(',');
            for (int i = 0;(i < arr.Length) ; i++)
            {
                string sSysType = cfg.GetConfigString(arr[i].Trim(), MaConfig.MACONFIGKEY_DB_SYS_TYPE).Trim();
                if (sSysType.ToUpper() != MaConfig.MACONFIGVAL_SqlServer.ToUpper())
                {
                    continue;
                }
                string sFriendlyName = cfg.GetConfigString(arr[i].Trim(), MaConfig.MACONFIGKEY_DB_USERFRIENDLY_NAME).Trim();
                wksp.Add(arr[i].Trim());
                // The workspace id is trimmed, but the fallback display name is the raw entry. For
                // example, " Sales" with no friendly name gives the id "Sales" and the name "
                // Sales".
                names.Add((sFriendlyName.Length > 0) ? sFriendlyName : arr[i]);
            }
        }
        WorkspaceArray = new string[wksp.Count];
        NameArray = new string[names.Count];
        wksp.CopyTo(WorkspaceArray, 0);
        names.CopyTo(NameArray, 0);
    }

    private bool CanContinueInterruptedSession(string sLockKey)
    {
        // Uses the credentials that ValidateMaxUser has just stored, so this check only makes
        // sense after a successful user validation.
        using (MaAccess maxAccess = new MaAccess(SessionInfo.ValrariaDbDSN, SessionInfo.MaxUserId, SessionInfo.MaxUserPassword, SessionInfo.UseTrustedConnection))
        {
            // Open the Valraria.MAD database
            if (!maxAccess.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }

            SysWebSyncStatus wst = maxAccess.SysWebSyncStatusTable();
            MECISyncSessionTbl mst = maxAccess.SyncSessionTable();
            if (null == wst
                || null == mst)
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }
            string sLockId = "";
            // Finds the sync session row by user, connector GUID and device id together. If no row
            // matches, sLockId stays empty and the session is treated as unlocked.
            mst.MaxUserId = SessionInfo.MaxUserId;
            mst.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
            mst.ExtDbName = m_sDeviceId;
            if (mst.Select(1))
            {
                sLockId = mst.LockId.Trim();
            }

            if (0 == sLockId.Length)
            {
                SetLastError(enSyncError.eSessionUnlocked);
                return false;
            }

            // Lock keys are compared case-insensitively. A different non-empty key means another
            // sync process owns the lock.
            if (sLockId.ToUpper() != sLockKey.ToUpper())
            {
                SetLastError(enSyncError.eSessionLocked);
                return false;
            }

            wst.SessionId = mst.SessionId;
            // Steps through every status row for the locked session. A failed row requires a
            // refresh; unknown, succeeded or committed rows are skipped; any other status means a
            // table sync is still in progress.
            for (bool bOk = wst.Select(0); bOk; bOk = wst.GetNext())
            {
                enTableSyncStatus eSyncStatus = (enTableSyncStatus)wst.Status;
                if (enTableSyncStatus.eMeciFailed == eSyncStatus
                    || enTableSyncStatus.eCommitFailed == eSyncStatus)
                {
                    SetLastError(enSyncError.eRefreshRequired);
                    return false;
                }
                switch (eSyncStatus)
                {
                    case enTableSyncStatus.eMeciUnknown:
                    case enTableSyncStatus.eMeciSucceed:
                    case enTableSyncStatus.eCommitted:
                        continue;
                }
                System.Configuration.Configuration rootWebConfig =
                    System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
                System.Web.Configuration.HttpRuntimeSection httpSection = rootWebConfig.GetSection
                    ("system.web/httpRuntime") as System.Web.Configuration.HttpRuntimeSection;
                
                // When httpRuntime is not configured, a default HttpRuntimeSection supplies the
                // default ExecutionTimeout.
                if (httpSection == null)
                {
                    httpSection = new System.Web.Configuration.HttpRuntimeSection();
                }
                
                // If more than the request execution timeout has passed since the last table
                // request, the in-flight sync is taken as dead and a refresh is required;
                // otherwise it may still be running. For example, with a 110-second timeout and a
                // last request three minutes ago, eRefreshRequired is set.
                if ((DateTime.Now - SessionInfo.LastTableSyncRequestTime) > httpSection.ExecutionTimeout)
                {
                    SetLastError(enSyncError.eRefreshRequired);
                }
                else
                {
                    SetLastError(enSyncError.eSyncCancelling);
                }
                return false;
            }

        }
        return true;
    }

    #region Transport methods definition.

    #region DoSynchronize

    /// <summary>
    /// Synchronization process:
    ///  takes XML request which ported by the mobile device
    ///  and synchronizes st against the Valraria Database Server.
    ///  returns an XML response to the mobile device
    ///  which contains the result of the synchronization operation. 
    /// </summary>
    public bool DoSynchronize(string sDeviceId, byte[] DataXml, bool bNeedRefresh, bool bFinal, int nMaxRowCount, out byte[] DataUpdateXml, out string sNextDataChunkId)
    {
        // Uploads can come in parts. Each non-final call is appended to SessionInfo.UploadedXml
        // and answered with true and no response. A final call runs the sync on the merged
        // document, or on its own XML alone if no earlier parts were buffered.
        string sReqXml = "";
        string sRspXml = "";
        DataUpdateXml = null;
        sNextDataChunkId = "";

        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, "Main Data Synchronization Process started...");
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Main Data Synchronization rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }

        ResetLastTableSyncRequestTime();
        try
        {
            sReqXml = DeflateCompression.DecompressString(DataXml);

            SyncServer ss = new SyncServer(SessionInfo);
            XmlSync rspXml = new XmlSync();
            // The counter is read once, so all dump files written by this call share the same
            // number.
            int counter = SessionInfo.Counter;
            // Traced cases: bFinal false makes bSucceed true, so the part is buffered and the
            // method returns at the early exit. bFinal true with nothing buffered makes bSucceed
            // false, so this request is parsed alone. bFinal true with buffered parts appends this
            // last part and runs the merged document.
            bool bSucceed = !bFinal || null != SessionInfo.UploadedXml;
            if (bSucceed)
            {
                if (null == SessionInfo.UploadedXml)
                {
                    SessionInfo.UploadedXml = new XmlSync();
                    SessionInfo.UploadedXml.Load(sReqXml);
                }
                else
                {
                    SessionInfo.UploadedXml.AddXML(sReqXml);
                }
            }
            if (bFinal && bSucceed)
            {
                StringWriter sw = new StringWriter();
                SessionInfo.UploadedXml.XmlDocument.Save(sw);
                Utils.DumpXML(string.Format("{0}_Source_{1}_Final.xml", SessionInfo.MaxUserId, counter), sw.ToString());
            }
            else
            {
                Utils.DumpXML(string.Format("{0}_Source_{1}.xml", SessionInfo.MaxUserId, counter), sReqXml);
            }

            XmlDocument xmlReq = null;
            if (bSucceed)
            {
                if (bFinal)
                {
                    xmlReq = SessionInfo.UploadedXml.XmlDocument;
                    // The buffer is cleared as soon as the merged document is taken, so the next
                    // upload starts fresh even if the sync fails.
                    SessionInfo.UploadedXml = null;
                }
                else
                {
                    return true;
                }
            }
            else
            {
                xmlReq = new XmlDocument();
                StringReader sr = new StringReader(sReqXml);
                xmlReq.Load(sr);
            }
            
            if (ss.RunMeciSync(xmlReq, bNeedRefresh, rspXml, null))
            {
                StringWriter sw = new StringWriter();
                // A positive row limit splits the response. The first document is returned now,
                // and the rest are parked under a new GUID; for example, three pieces give one
                // returned now and two GetNextDataChunk calls. A limit of zero or less returns the
                // whole response in one piece.
                if (nMaxRowCount > 0)
                {
                    List<XmlDocument> dataChunks = rspXml.Split(nMaxRowCount);
                    dataChunks[0].Save(sw);
                    dataChunks.RemoveAt(0);
                    if (dataChunks.Count > 0)
                    {
                        sNextDataChunkId = System.Guid.NewGuid().ToString();
                        SessionInfo.DataChunks.Add(sNextDataChunkId, dataChunks);
                    }
                    Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, string.Format("Next chunk of data id is: {0}", sNextDataChunkId));
                }
                else
                {
                    rspXml.Save(sw);
                }
                sRspXml = sw.ToString();
                DataUpdateXml = DeflateCompression.CompressString(sRspXml);
                Utils.DumpXML(string.Format("{0}_Response_{1}.xml", SessionInfo.MaxUserId, counter), sRspXml);
                Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, "Main Data Synchronization successfully finished.");
                return true;
            }
            SetLastError(ss.LastError);
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Main Data Synchronization failed with exception:\r\n{0}", e.Message));
        }

        return false;
    }

    #endregion

    #region DoGetNextDataChunk

    /// <summary>
    /// Continue synchronization process with next data chunk
    /// </summary>
    /// <param name="sDeviceId"></param>
    /// <param name="sNextDataChunkId"></param>
    /// <param name="DataUpdateXml"></param>
    /// <returns></returns>
    public bool DoGetNextDataChunk(string sDeviceId, ref string sNextDataChunkId, out byte[] DataUpdateXml)
    {
        // Hands out one chunk per call. The list is removed and stored again under the same id
        // while chunks remain. When it empties, the id is cleared, which tells the client there is
        // nothing more; an unknown id gives eNoMoreData.
        string sXmlRsp = "";
        DataUpdateXml = null;
        
        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, string.Format("Next Data Chunk ({0}) requested...", sNextDataChunkId));
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Next Data Chunk request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return false;
        }

        ResetLastTableSyncRequestTime();
        try
        {
            List<XmlDocument> dataChunks;
            if (SessionInfo.DataChunks.TryGetValue(sNextDataChunkId, out dataChunks))
            {
                SessionInfo.DataChunks.Remove(sNextDataChunkId);
                StringWriter sw = new StringWriter();
                dataChunks[0].Save(sw);
                sXmlRsp = sw.ToString();
                dataChunks.RemoveAt(0);
                if (dataChunks.Count > 0)
                {
                    // For example, a list of two returns the first, stores the remaining one under
                    // the same id and leaves the id unchanged; the next call returns the last
                    // chunk and blanks the id.
                    SessionInfo.DataChunks.Add(sNextDataChunkId, dataChunks);
                }
                else
                {
                    sNextDataChunkId = "";
                }

                DataUpdateXml = DeflateCompression.CompressString(sXmlRsp);
                Utils.DumpXML(string.Format("{0}_Response_{1}.xml", SessionInfo.MaxUserId, SessionInfo.Counter), sXmlRsp);
                Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, string.Format("Next Data Chunk successfully finished ({0}).", sNextDataChunkId.Length > 0 ? "more data available" : "no more data"));
                return true;
            }
            SetLastError(enSyncError.eNoMoreData);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, "Next Data Chunk did not found expected data!");
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Next Data Chunk request failed with exception:\r\n{0}", e.Message));
        }

        return false;
    }

    #endregion

    #region DoTableStatus

    /// <summary>
    /// Get table synchronization status
    /// </summary>
    /// <param name="sDeviceId"></param>
    /// <param name="sTable"></param>
    /// <param name="nMaxRowCount"></param>
    /// <param name="TableUpdateXml"></param>
    /// <param name="sNextDataChunkId"></param>
    /// <returns></returns>
    public enTableSyncStatus DoTableStatus(string sDeviceId, string sTable, int nMaxRowCount, out byte[] TableUpdateXml, out string sNextDataChunkId)
    {
        // eMeciUnknown doubles as the failure value. It is returned for an unauthenticated caller,
        // a failed status lookup and an exception, each with the reason recorded as the last
        // error.
        string sRsp;
        TableUpdateXml = null;
        sNextDataChunkId = "";

        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, string.Format("Table {0} Status requested.", sTable));
        if (!IsAuthenticated())
        {
            SetLastError(enSyncError.eNotAuthenticated);
            Utils.LogEvent(sDeviceId, "N/A", Utils.enSEVERITY.eWarning, string.Format("Table Status Request rejected with error:\r\n{0}", GetLastErrorMessage(GetLastError())));
            return enTableSyncStatus.eMeciUnknown;
        }
        
        try
        {
            SyncServer ss = new SyncServer(SessionInfo);
            enTableSyncStatus eRetVal = ss.GetTableStatus(sTable, out sRsp);
            if (enTableSyncStatus.eMeciUnknown != eRetVal)
            {
                // The status name is shortened only for the log. For example, "eMeciSucceed"
                // becomes "Succeed" and "eCommitted" becomes "Committed".
                string sStatus = eRetVal.ToString();
                if (sStatus.StartsWith("eMeci"))
                {
                    sStatus = sStatus.Substring("eMeci".Length);
                }
                else if (sStatus.StartsWith("e"))
                {
                    sStatus = sStatus.Substring("e".Length);
                }

                string sLogMsg = string.Format("Table Status Request successfully processed - {0}.", sStatus);
                Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, sLogMsg);
                // An empty response leaves TableUpdateXml null. Otherwise the response is chunked
                // exactly as in DoSynchronize and shares the same DataChunks store and the same
                // GetNextDataChunk follow-up.
                if (sRsp.Length > 0)
                {
                    if (nMaxRowCount > 0)
                    {
                        StringWriter sw = new StringWriter();
                        XmlSync xml = new XmlSync();
                        xml.Load(sRsp);
                        List<XmlDocument> dataChunks = xml.Split(nMaxRowCount);
                        dataChunks[0].Save(sw);
                        dataChunks.RemoveAt(0);
                        if (dataChunks.Count > 0)
                        {
                            sNextDataChunkId = System.Guid.NewGuid().ToString();
                            SessionInfo.DataChunks.Add(sNextDataChunkId, dataChunks);
                        }
                        sRsp = sw.ToString();
                        Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eSuccess, string.Format("Next chunk of data id is: {0}", sNextDataChunkId));
                    }
                    TableUpdateXml = DeflateCompression.CompressString(sRsp);
                    Utils.DumpXML(string.Format("{0}_TableStatus_Response_{1}.xml", SessionInfo.MaxUserId, SessionInfo.Counter), sRsp);
                }
                return eRetVal;
            }
            else
            {
                SetLastError(ss.LastError);
                Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eWarning, string.Format("{0} Table Status Request failed with error:\r\n{1}", sTable, GetLastErrorMessage(GetLastError())));
            }
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("{0} Table Status Request failed with exception:\r\n{1}", sTable, e.Message));
        }

        return enTableSyncStatus.eMeciUnknown;
    }

    #endregion

    #region DoDocumentDownload support.

    /// <summary>
    /// Connection or table failures give false. A missing record gives true with a null body. A
    /// found record is returned deflate-compressed, so DocumentDownload slices and sends compressed
    /// bytes.
    /// </summary>
    public bool GetDocumentBody(int nDocumentId, out byte[] DocumentBody)
    {
        DocumentBody = null;

        using (MaAccess maxAccess = new MaAccess(SessionInfo.ValrariaDbDSN, SessionInfo.MaxUserId, SessionInfo.MaxUserPassword, SessionInfo.UseTrustedConnection))
        {
            // Open the Valraria.MAD database
            if (!maxAccess.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }

            Letters LetterTable;

            if ((LetterTable = maxAccess.DocumentsTable()) == null)
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return false;
            }

            LetterTable.Record_Id = nDocumentId;

            // Select the document record
            if (LetterTable.Select(1))
            {
                DocumentBody = DeflateCompression.CompressBuffer((byte[])LetterTable.TextCol);
            }
        }
        return true;
    }

    /// <summary>
    /// Returns the system row's Security value, or -1 after recording an error when the database or
    /// system row is unavailable.
    /// </summary>
    private int GetSecurity()
    {
        using (MaAccess maxAccess = new MaAccess(SessionInfo.ValrariaDbDSN, SessionInfo.MaxUserId, SessionInfo.MaxUserPassword, SessionInfo.UseTrustedConnection))
        {
            // Open the Valraria.MAD database
            if (!maxAccess.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return -1;
            }
            BridaTix.System maxSystem = maxAccess.SystemTable();

            if (null == maxSystem
                || !maxSystem.Select(1))
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return -1;
            }
            return maxSystem.Security;
        }
    }
    
    
    #endregion

    #endregion

    
    #region DoSynchronizeAsync

    /// <summary>
    /// Background synchronization process:
    ///  takes XML request which ported by the mobile device
    ///  and synchronizes st against the Valraria Database Server.
    /// </summary>
    public void DoSynchronizeAsync()
    {
        // Runs on the thread started by SynchronizeAsync, using the request, refresh flag and
        // chunk id held in instance fields. No response document is passed; the chunk id goes to
        // RunMeciSync instead, and AsyncSyncDone is set once the sync call returns.
        string sReqXml = "";

        Utils.LogEvent(m_sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eTrace, "Async Main Data Synchronization Process started...");
        ResetLastTableSyncRequestTime();

        try
        {
            sReqXml = DeflateCompression.DecompressString(m_DataXML);

            SyncServer ss = new SyncServer(SessionInfo);
            int counter = SessionInfo.Counter;
            Utils.DumpXML(string.Format("{0}_Source_{1}.xml", SessionInfo.MaxUserId, counter), sReqXml);
            XmlDocument xmlReq = new XmlDocument();
            StringReader sr = new StringReader(sReqXml);
            xmlReq.Load(sr);
            
            if (!ss.RunMeciSync(xmlReq, m_bNeedRefresh, null, m_sDataChunkId))
            {
                SetLastError(ss.LastError);
            }
            SessionInfo.AsyncSyncDone = true;
        }
        catch (Exception e)
        {
            SetLastError(enSyncError.eException);
            Utils.LogEvent(m_sDeviceId, SessionInfo.MaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Async Main Data Synchronization failed with exception:\r\n{0}", e.Message));
        }
    }

    #endregion
}
