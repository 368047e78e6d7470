/*
 * Wraps one BridaTix.MaConfig COM object to read string settings by section and key. It holds
 * constant names for the global section, its keys and two expected values, and disposing it
 * releases the COM object.
 */
using System;
using CallingClasses;

public class MaConfig : IDisposable
{
	public const string   MACONFIGSEC_GLOBAL_SETTINGS                = "Global Settings";
	public const string   MACONFIGKEY_COMMON_WORKSPACES              = "COMMON_WORKSPACES";
	public const string   MACONFIGKEY_SERVICE_WORKSPACE_PATH         = "SERVICE_WORKSPACE_PATH";
	public const string   MACONFIGKEY_DB_SYS_TYPE                    = "DB_SYS_TYPE";
    public const string   MACONFIGKEY_DB_USERFRIENDLY_NAME           = "DB_USERFRIENDLY_NAME";
    public const string   MACONFIGKEY_USE_NT_AUTHENTICATION          = "USE_NT_AUTHENTICATION";
	public const string   MACONFIGKEY_DB_SERVER                      = "DB_SERVER";
	public const string   MACONFIGKEY_DB_NAME                        = "DB_NAME";
	public const string   MACONFIGVAL_SqlServer                      = "SqlServer";
	public const string   MACONFIGVAL_Yes                            = "YES";

    private BridaTix.MaConfig m_MaConfig;

    public MaConfig()
	{
        m_MaConfig = new BridaTix.MaConfig();
        
	}

	/// <summary>
	/// Implemented explicitly, so it runs through a using block or an IDisposable cast; the
	/// instance cannot be used afterwards.
	/// </summary>
	void IDisposable.Dispose()
	{
        if (System.Runtime.InteropServices.Marshal.IsComObject(m_MaConfig))
            System.Runtime.InteropServices.Marshal.ReleaseComObject(m_MaConfig);
        m_MaConfig = null;
	}

    /// <summary>
    /// Returns an empty string, after logging, when the COM call throws, so a failure looks the
    /// same as an empty setting.
    /// </summary>
    public string GetConfigString(string sSection, string sKey)
    {
        string sRetVal = "";
        try
        {
            sRetVal = m_MaConfig.GetConfigString(sSection, sKey);
        }
        catch (Exception ex)
        {
            Utils.LogEvent("N/A", "N/A", Utils.enSEVERITY.eErrorCritical, string.Format("Call to MaConfig.GetConfigString failed with error \r\n'{0}'", ex.Message));
        }
        return sRetVal;
    }
}
