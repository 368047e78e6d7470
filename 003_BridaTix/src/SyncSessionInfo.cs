using System;
using System.Collections.Generic;
using System.Xml;

/// <summary>
/// Per-device state kept across requests of one sync session, including pending data and
/// customization chunks keyed by table or device.
/// </summary>
public class SyncSessionInfo
{
    public string MobileDeviceId;
    public string IP;
    public string MaxUserId = "N/A";
    public string ValrariaDbDSN;
    public bool UseTrustedConnection;
    public string MaxUserPassword;
    public DateTime LastTableSyncRequestTime = DateTime.Now;
    public string LastRequestedTable = "";

    public enSyncError eLastError; // Description of the last error occurred in MaxMobile sync handler services
    public bool Authenticated;     // Authentication set flag in MECISyncSessionTbl

    private string SessionLockKey; // This key is used for locking Data Sync Session, if the use is active
    public volatile bool AsyncSyncDone = true;
    private int AccessCounter;      // Session Counter
    private int MeciSessionId;  // The value of SessionId set in MECISyncSessionTbl after successful authentication, or GetMobileSession
    private Dictionary<int, byte[]> m_Id2DocumentBodyMap; // Map for easy access of document body stored in Letters.CaseId2
    private Dictionary<string, List<XmlDocument>> m_DataChunks; // document chunks per table
    private Dictionary<string, XmlDocument> m_InterfaceCustomizationXml;

    public byte[] DownloadDocumentBody; // Current document body requested
    public XmlSync CommitXml; // Contains the last COMMIT
    public XmlSync UploadedXml; // Contains the last uploaded data

    public SyncSessionInfo(string sDeviceId, string sIP)
    {
        MobileDeviceId = sDeviceId;
        IP = sIP;
        m_Id2DocumentBodyMap = new Dictionary<int, byte[]>();
        m_DataChunks = new Dictionary<string, List<XmlDocument>>();
        m_InterfaceCustomizationXml = new Dictionary<string, XmlDocument>();
    }

    /// <summary>
    /// A sign-in holds only for the address that made it.
    /// </summary>
    public bool AuthenticatedFrom(string sIP)
    {
        return Authenticated && IP == sIP;
    }

    /// <summary>
    /// Created lazily once and then reused, so every call in the session locks and commits with the
    /// same key.
    /// </summary>
    public string SessionKey
    {
        get
        {
            if (SessionLockKey != null)
                return SessionLockKey; // MainSyncSession and Commit must use the same

            SessionLockKey = Guid.NewGuid().ToString();
            return SessionLockKey;
        }
        set { SessionLockKey = value; }
    }

    public int Counter
    {
        get
        {
            // Post-increment, so the first read returns 0 and each read advances the counter. It
            // is used to number dumped files.
            return AccessCounter++;
        }
    }

    /// <summary>
    /// Looked up only after authentication and cached once nonzero. A failed lookup leaves 0, so
    /// the next call retries.
    /// </summary>
    public int GetMeciSessionId(MaAccess MA)
    {
        if (MeciSessionId == 0 && Authenticated)
        {
            BridaTix.MECISyncSessionTbl TblSyncSession = MA.SyncSessionTable();
            if (TblSyncSession != null)
            {
                TblSyncSession.MaxUserId = MaxUserId;
                TblSyncSession.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
                TblSyncSession.ExtDbName = MobileDeviceId;
                if (TblSyncSession.Select(1))
                {
                    MeciSessionId = TblSyncSession.SessionId;
                }
            }
        }
        return MeciSessionId;
    }

    public Dictionary<int, byte[]> Id2DocumentBodyMap { get { return m_Id2DocumentBodyMap; } }
    public Dictionary<string, List<XmlDocument>> DataChunks { get { return m_DataChunks; } }
    public Dictionary<string, XmlDocument> InterfaceCustomizationXml { get { return m_InterfaceCustomizationXml; } }
}
