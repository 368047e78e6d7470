namespace SetupHelper
{
    // Names of the SQL Server setup parameters, written as /NAME on the setup command line
    public enum SQLParaDef
    {
        ACTION, FEATURES, INSTANCEID, INSTANCENAME, BROWSERSVCSTARTUPTYPE, SECURITYMODE, SAPWD,
        SQLSVCSTARTUPTYPE, ADDCURRENTUSERASSQLADMIN, SQLSVCACCOUNT, ISSVCACCOUNT, TCPENABLED,
        FILESTREAMLEVEL, RSSVCACCOUNT, RSSVCStartupType, SKIPRULES, IACCEPTSQLSERVERLICENSETERMS, ENU,
        INDICATEPROGRESS, Q, QS, HIDECONSOLE, PRINTARGSONLY, INSTALLSHAREDDIR, INSTALLSHAREDWOWDIR,
        INSTANCEDIR, INSTALLSQLDATADIR, SQLCOLLATION, FILESTREAMSHARENAME, FTSVCACCOUNT, NPENABLED
    }

    public enum SQLParaCategory { Control, DbEngine, FileStream, FullText, NetworkCfg, Integration, ReportingServices }

    // Features that /FEATURES may list
    public enum SQLFeature { SQL, SQLEngine, Replication, FullText, AS, RS, IS, Tools, BC, BOL, BIDS, Conn, SSMS, ADV_SSMS, SDK }
}
