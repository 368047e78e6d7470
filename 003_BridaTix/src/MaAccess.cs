/*
 * Wraps one BridaTix.MaHost COM host for a database login. The constructor initialises the host
 * from a DSN, Connect performs the login check and keeps the connection string the host hands
 * back, and each table accessor creates a COM table object with that string and records it. Before
 * a successful Connect every accessor returns null. Dispose, implemented explicitly and so reached
 * through a using block, releases every recorded table object and then the host, so table objects
 * must not be used after it. Failures are logged and reported as false or null rather than thrown.
 */
using System;
using System.Collections.Generic;
using CallingClasses;

public class MaAccess : IDisposable
{
    BridaTix.MaHost m_MaHost = null;
    bool m_bConnected = false;
    string m_sDSN;
    string m_sUID;
    string m_sPassword;
    bool m_bTrusted;
    /// <summary>
    /// Filled by the host during Connect through an out parameter and cast to string for every
    /// CreateObject call.
    /// </summary>
    object m_sConnectStr;
    List<object> m_UsedInterfaces;

	public MaAccess(string sDSN, string sUID, string sPassword, bool bTrusted)
	{
        // Keeps everything after the first four characters of the given DSN; a value shorter than
        // four characters throws ArgumentOutOfRangeException from the constructor.
        m_sDSN = sDSN.Substring(4);
        m_sUID = sUID;
        m_sPassword = sPassword;
        m_bTrusted = bTrusted;
        m_UsedInterfaces = new List<object>();

        m_MaHost = new BridaTix.MaHost();

        try
        {
            // An initialisation failure is only logged, so construction still succeeds and trouble
            // shows up only in later calls.
            m_MaHost.Init("", string.Format("DSN={0}", m_sDSN), 4, "Mobile Web Sync", "<APP_KEY>");
        }
        catch (Exception ex)
        {
            Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MaAccess.Init failed with error \r\n'{0}'", ex.Message));
        }
	}

	/// <summary>
	/// Table objects are released before FinalDone is called on the host and the host itself is
	/// released.
	/// </summary>
	void IDisposable.Dispose()
	{
        foreach (object obj in m_UsedInterfaces)
        {
            if (System.Runtime.InteropServices.Marshal.IsComObject(obj))
                System.Runtime.InteropServices.Marshal.ReleaseComObject(obj);
        }

        m_MaHost.FinalDone();
        if (System.Runtime.InteropServices.Marshal.IsComObject(m_MaHost))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_MaHost);
        m_MaHost = null;
	}

    public bool Connect()
    {
        try
        {
            // The password goes to the host inside the connection string but is masked as ***** in
            // the warning log.
            m_bConnected = m_MaHost.DBLoginCheck(string.Format("DSN={0};UID={1};PWD={2};Trusted_Connection={3};", m_sDSN, m_sUID, m_sPassword, m_bTrusted ? "yes" : "no"), m_sUID, m_sPassword, out m_sConnectStr);
 
            if (!m_bConnected)
            {
                Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eWarning, string.Format("MaAccess.DBLoginCheck failed to connect ('DSN={0};UID={1};PWD=*****;Trusted_Connection={2};')", m_sDSN, m_sUID, m_bTrusted ? "yes" : "no"));
            }
        }
        catch (Exception ex)
        {
            m_bConnected = false;
            Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MaAccess.DBLoginCheck failed with error \r\n'{0}'", ex.Message));
        }
        return m_bConnected;
    }


    public bool Connect(string sServerName,string sDbName)
    {
        try
        {
            // Same login check, but against an explicit server and database through the SQL Server
            // ODBC driver instead of a DSN.
            m_bConnected = m_MaHost.DBLoginCheck( string.Format("DRIVER={0};SERVER={1};DATABASE={2};UID={3};PWD={4};Trusted_Connection={5};", 
                                  "{SQL Server}",
                                  sServerName,
                                  sDbName,
                                  m_sUID,
                                  m_sPassword,
                                  m_bTrusted ? "yes" : "no"), 
                                  m_sUID, 
                                  m_sPassword, 
                                  out m_sConnectStr);
            if (!m_bConnected)
            {
                Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eWarning, string.Format("MaAccess.DBLoginCheck failed to connect ('DRIVER={0};SERVER={1};DATABASE={2};UID={3};PWD=*****;Trusted_Connection={4};')",
                                  "{SQL Server}",
                                  sServerName,
                                  sDbName,
                                  m_sUID,
                                  m_bTrusted ? "yes" : "no"));
            }
        }
        catch (Exception ex)
        {
            // A thrown exception leaves the object disconnected even after an earlier success, so
            // table accessors return null afterwards.
            m_bConnected = false;
            Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MaAccess.DBLoginCheck failed with error \r\n'{0}'", ex.Message));
        }
        return m_bConnected;
    }

    /// <summary>
    /// Returns null when not connected or when creation fails; a connection string that is not a
    /// string also ends here, as a logged InvalidCastException. Only non-null objects are recorded
    /// for release.
    /// </summary>
    private object CreateTableObject(string sName)
    {
        if (m_bConnected == false)
            return null;

        try
        {
            object obj = m_MaHost.CreateObject(sName, (string)m_sConnectStr);
            if (obj != null) 
                m_UsedInterfaces.Add(obj);

            return obj;
        }
        catch (Exception ex)
        {
            Utils.LogEvent("N/A", m_sUID, Utils.enSEVERITY.eErrorCritical, string.Format("Call to MaAccess.CreateObject failed with error \r\n'{0}'", ex.Message));
        }
        return null;
    }

    /// <summary>
    /// Each accessor casts the created object; null passes through, while an object of another type
    /// would throw InvalidCastException here, outside the logging try block.
    /// </summary>
    public BridaTix.MECISyncScheduleTbl SyncScheduleTable()
    {
        return (BridaTix.MECISyncScheduleTbl)CreateTableObject("MECISyncScheduleTbl");
    }

    public BridaTix.UDFDefsTbl UdfDefsTable()
    {
        return (BridaTix.UDFDefsTbl)CreateTableObject("UDFDefsTbl");
    }

    public BridaTix.Users UsersTable()
    {
        return (BridaTix.Users)CreateTableObject("Users");
    }

    public BridaTix.System SystemTable()
    {
        return (BridaTix.System)CreateTableObject("System");
    }
    public BridaTix.Config ConfigTable()
    {
        return (BridaTix.Config)CreateTableObject("Config");
    }

    public BridaTix.Clients ClientsTable()
    {
        return (BridaTix.Clients)CreateTableObject("Clients");
    }

    public BridaTix.OpportunityTbl OpportunityTable()
    {
        return (BridaTix.OpportunityTbl)CreateTableObject("OpportunityTbl");
    }

    public BridaTix.CSCaseTbl CSCaseTable()
    {
        return (BridaTix.CSCaseTbl)CreateTableObject("CSCaseTbl");
    }

    public BridaTix.FavoritesData FavoritesDataTable()
    {
        return (BridaTix.FavoritesData)CreateTableObject("FavoritesData");
    }

    public BridaTix.SysWebSyncStatus SysWebSyncStatusTable()
    {
        return (BridaTix.SysWebSyncStatus)CreateTableObject("SysWebSyncStatus");
    }

    public BridaTix.MECISyncSessionTbl SyncSessionTable()
    {
        return (BridaTix.MECISyncSessionTbl)CreateTableObject("MECISyncSessionTbl");
    }

    public BridaTix.Letters DocumentsTable()
    {
        return (BridaTix.Letters)CreateTableObject("Letters");
    }

    public BridaTix.AppointmentsTbl AppointmentsTable()
    {
        return (BridaTix.AppointmentsTbl)CreateTableObject("AppointmentsTbl");
    }

    public BridaTix.HotlistTbl HotlistTable()
    {
        return (BridaTix.HotlistTbl)CreateTableObject("HotlistTbl");
    }

    public BridaTix.Customization CustomizationTable()
    {
        return (BridaTix.Customization)CreateTableObject("Customization");
    }

    public BridaTix.CustomizationString CustomizationStringTable()
    {
        return (BridaTix.CustomizationString)CreateTableObject("CustomizationString");
    }
}
