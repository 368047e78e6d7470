/*
 * Wraps a MeciSynchronizer COM object for one mobile device, whose id goes into every call along
 * with the database name and credentials. Synchronize runs a sync for one table under a lock key.
 * Commit applies id changes and releases that lock through the same key. ResetTable resets a table
 * for the device, and UnlockSession releases the device's session. Each method catches exceptions,
 * logs them and returns false; only Synchronize also reports an error code.
 */
using System;
using CallingClasses;

public class MeciSync : IDisposable
{
    /// <summary>
    /// The XML connector id stays private, while the ActiveSync id and MOBILE_DBTYPE_NAME are also
    /// used by other classes as keys into the sync schedule and session tables.
    /// </summary>
    private const string MECI_XML_CONNECTOR_GUID = "00AC5712-6DCC-462D-A0E7-336AD0900C28";
    public const string MECI_ACTIVESYNC_CONNECTOR_GUID = "581B4E3B-8D73-4338-98E8-AFF5AAB75FFB";
    public const string MOBILE_DBTYPE_NAME = "MaxMobile";

    private Interop.MeciSyncLib.MeciSynchronizer m_MeciSync;
    string m_sDeviceId;

	public MeciSync(string sDeviceId)
	{
        m_MeciSync = new Interop.MeciSyncLib.MeciSynchronizer();
        m_sDeviceId = sDeviceId;
	}

	/// <summary>
	/// Explicit implementation, so release happens through using or an IDisposable cast, and the
	/// instance is unusable afterwards.
	/// </summary>
	void IDisposable.Dispose()
	{
        if (System.Runtime.InteropServices.Marshal.IsComObject(m_MeciSync))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_MeciSync);
        m_MeciSync = null;
	}

    public bool ResetTable(string sMaxDatabase, string sMaxUserId, string sMaxPassword, string sTable)
    {
        bool bRetVal = false;

        try
        {
            // Passes both connector ids, the device id and the table name; the remaining positions
            // are empty strings.
            m_MeciSync.ResetExternalDb(sMaxDatabase, sMaxUserId, sMaxPassword, MECI_XML_CONNECTOR_GUID, MECI_ACTIVESYNC_CONNECTOR_GUID, m_sDeviceId, "", "", sTable, "", "");
            bRetVal = true;
        }
        catch (Exception ex)
        {
            Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MeciSync.ResetExternalDb failed with error \r\n'{0}'\r\n\r\nCheck MECI logs for details.", ex.Message));
        }
        return bRetVal;
    }

    public bool Synchronize(string sMaxDatabase, string sMaxExtraInfo, string sMaxUserId, string sMaxPassword, string sSourceXML, string sTargetXML, 
        string sTable, string sCriteria, string sCriteriaExt, string sLockKey,
        out int nRetMaxInserted, out int nRetMaxUpdated, out int nRetMaxDeleted, out int nRetMaxFailed, out enSyncError eSyncError)
            {
                bool bRetVal = false;
                int nRetMaxFailedBySecurity = 0;
                int nRetWebInserted = 0;
                int nRetWebUpdated = 0;
                int nRetWebDeleted = 0;
                int nRetWebFailed = 0;
                int nRetWebFailedBySecurity = 0;
                string sReason;
                eSyncError = enSyncError.eNone;

                // Counts are zeroed first so a failed call reports zeros. Only the database-side
                // counts are returned; the web-side counts are only logged.
                nRetMaxInserted = nRetMaxUpdated = nRetMaxDeleted = nRetMaxFailed = 0;
                try
                {
                    Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eTrace, string.Format("About to call MECI Sync: {0}, {1}, {2}.", sTable, sCriteria, sCriteriaExt));
                    // Source and target XML are joined into one argument, so "src.xml" and
                    // "dst.xml" become "src.xml;dst.xml".
                    m_MeciSync.Synchronize(false, "", sMaxDatabase, sMaxExtraInfo, sMaxUserId, sMaxPassword, 
                        MECI_XML_CONNECTOR_GUID, MECI_ACTIVESYNC_CONNECTOR_GUID, m_sDeviceId, 
                        string.Format("{0};{1}", sSourceXML, sTargetXML), "", "", sTable, sCriteria, sCriteriaExt, "", "", sLockKey,
                        out nRetMaxInserted, out nRetMaxUpdated, out nRetMaxDeleted, out nRetMaxFailed, out nRetMaxFailedBySecurity,
                        out nRetWebInserted, out nRetWebUpdated, out nRetWebDeleted, out nRetWebFailed, out nRetWebFailedBySecurity, out sReason);
                    Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eTrace, string.Format("Valraria result: {0} inserted, {1} updated, {2} deleted, {3} failed, {4} failed by security.",
                        nRetMaxInserted, nRetMaxUpdated, nRetMaxDeleted, nRetMaxFailed, nRetMaxFailedBySecurity));
                    Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eTrace, string.Format("WebXML result   : {0} inserted, {1} updated, {2} deleted, {3} failed, {4} failed by security.",
                        nRetWebInserted, nRetWebUpdated, nRetWebDeleted, nRetWebFailed, nRetWebFailedBySecurity));
                    bRetVal = true;
                }
                catch (UnauthorizedAccessException)
                { 
                    // If the SynchroNet X object is locked by another MaxMobile sync session, we will get this exception
                    eSyncError = enSyncError.eSessionLocked;
                    Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eWarning, string.Format("Some other Synchronization Session in progress, accsess denied. Used {0} lock key.", sLockKey));
                }
                catch (Exception ex)
                {
                    // Any other exception maps to eException, and success leaves the eNone set at
                    // the start.
                    eSyncError = enSyncError.eException;
                    Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MeciSync.Synchronize failed with error \r\n'{0}'\r\n\r\nCheck MECI logs for details.", ex.Message));
                }
                return bRetVal;
            }

    public bool Commit(string sMaxDatabase, string sMaxUserId, string sMaxPassword, string[] IdChanges, string sLockKey)
    {
        bool bRetVal = false;
        try
        {
            // Passes only the ActiveSync connector id; ChangeIdsAndUnlock takes the lock key,
            // which pairs this call with the Synchronize that used the same key.
            m_MeciSync.ChangeIdsAndUnlock(sMaxDatabase, sMaxUserId, sMaxPassword, MECI_ACTIVESYNC_CONNECTOR_GUID, m_sDeviceId, "", "", sLockKey, IdChanges);
            bRetVal = true;
        }
        catch (Exception ex)
        {
            Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MeciSync.ChangeIdsAndUnlock failed with error \r\n'{0}'\r\n\r\nCheck MECI logs for details.", ex.Message));
        }
        return bRetVal;
    }

    public bool UnlockSession(string sMaxDatabase, string sMaxUserId, string sMaxPassword)
    {
        bool bRetVal = false;

        try
        {
            // Unlike Commit, no lock key is passed; the trailing arguments are empty strings.
            m_MeciSync.UnlockSession(sMaxDatabase, sMaxUserId, sMaxPassword, MECI_ACTIVESYNC_CONNECTOR_GUID, m_sDeviceId, "", "", "");
            bRetVal = true;
        }
        catch (Exception ex)
        {
            Utils.LogEvent(m_sDeviceId, sMaxUserId, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MeciSync.UnlockSession failed with error \r\n'{0}'\r\n\r\nCheck MECI logs for details.", ex.Message));
        }
        return bRetVal;
    }
}
