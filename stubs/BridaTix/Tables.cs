// Stand-in for the maker's COM data layer (BridaTix): one class per table interface, over the in-memory store of Table.cs.
using System;
using System.Linq;

namespace BridaTix
{
    public class AppointmentsTbl : Table, IAppointmentsTbl
    {
        public enum enSelectFilter { sfUserIdx = 1 }
        public enum enEntityType { etAB = 1, etOpp = 2, etCs = 3 }
        public string Owner_Id { get { return Get<string>(); } set { Set(value); } }
        public string Client_Id { get { return Get<string>(); } set { Set(value); } }
        public int Contact_Number { get { return Get<int>(); } set { Set(value); } }
        public string Master_Id { get { return Get<string>(); } set { Set(value); } }
        public int Master_Number { get { return Get<int>(); } set { Set(value); } }
        public int Entity_Type { get { return Get<int>(); } set { Set(value); } }
    }

    public class CSCaseTbl : Table, ICSCaseTbl
    {
        public enum enSelectFilter { sfIndex = 1 }
        public string Case_Id { get { return Get<string>(); } set { Set(value); } }
        public string Client_Id { get { return Get<string>(); } set { Set(value); } }
        public string Contact_Id { get { return Get<string>(); } set { Set(value); } }
        public int Contact_Number { get { return Get<int>(); } set { Set(value); } }
        public int Data_Machine_Id { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number { get { return Get<int>(); } set { Set(value); } }
    }

    public class Clients : Table, IClients
    {
        public enum enSelectFilter { sfIndex = 1 }
        public string Client_Id { get { return Get<string>(); } set { Set(value); } }
        public int Contact_Number { get { return Get<int>(); } set { Set(value); } }
        public int Data_Machine_Id { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number { get { return Get<int>(); } set { Set(value); } }
    }

    public class Customization : Table, ICustomization
    {
        public string Last_Modify_Date { get { return Get<string>(); } set { Set(value); } }
    }

    public class CustomizationString : Table, ICustomizationString
    {
        public string Customization_Type { get { return Get<string>(); } set { Set(value); } }
        public string Resource_Id { get { return Get<string>(); } set { Set(value); } }
        public string Value { get { return Get<string>(); } set { Set(value); } }
    }

    public class HotlistTbl : Table, IHotlistTbl
    {
        public enum enSelectFlags { eUserIdx = 1 }
        public string Client_Id { get { return Get<string>(); } set { Set(value); } }
        public int Contact_Number { get { return Get<int>(); } set { Set(value); } }
        public string Owner_Id { get { return Get<string>(); } set { Set(value); } }
        public int Completed { get { return Get<int>(); } set { Set(value); } }
        public string Opp_Id { get { return Get<string>(); } set { Set(value); } }
        public int Opp_Number { get { return Get<int>(); } set { Set(value); } }
        public int Related_To { get { return Get<int>(); } set { Set(value); } }
    }

    public class Letters : Table, ILetters
    {
        public enum enSelectFilter { sfIndex = 1 }
        public int Data_Machine_Id { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number { get { return Get<int>(); } set { Set(value); } }
        public int Record_Id { get { return Get<int>(); } set { Set(value); } }
        public object TextCol { get { return Get<object>(); } set { Set(value); } }
    }

    public class MECISyncScheduleTbl : Table, IMECISyncScheduleTbl
    {
        public enum enSelectFlags { eIndexFilter = 1, eCache = 2 }
        public int Enabled { get { return Get<int>(); } set { Set(value); } }
        public string MaxUserId { get { return Get<string>(); } set { Set(value); } }
        public string ExtType { get { return Get<string>(); } set { Set(value); } }
        public string ExtDbName { get { return Get<string>(); } set { Set(value); } }
        public string SyncTable { get { return Get<string>(); } set { Set(value); } }
        public string SyncCriteria { get { return Get<string>(); } set { Set(value); } }
        public string SyncCriteriaExt { get { return Get<string>(); } set { Set(value); } }
    }

    public class MECISyncSessionTbl : Table, IMECISyncSessionTbl
    {
        public int SessionId { get { return Get<int>(); } set { Set(value); } }
        public string MaxUserId { get { return Get<string>(); } set { Set(value); } }
        public string ExtType { get { return Get<string>(); } set { Set(value); } }
        public string ExtDbName { get { return Get<string>(); } set { Set(value); } }
        public string LockId { get { return Get<string>(); } set { Set(value); } }
    }

    public class OpportunityTbl : Table, IOpportunityTbl
    {
        public enum enSelectFilter { sfIndex = 1 }
        public int Data_Machine_Id { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number { get { return Get<int>(); } set { Set(value); } }
        public string Client_Id { get { return Get<string>(); } set { Set(value); } }
        public string Opp_Id { get { return Get<string>(); } set { Set(value); } }
        public string Cont_Client_Id { get { return Get<string>(); } set { Set(value); } }
        public int Cont_Cont_No { get { return Get<int>(); } set { Set(value); } }
        public int Opp_Number { get { return Get<int>(); } set { Set(value); } }
    }

    public class SysWebSyncStatus : Table, ISysWebSyncStatus
    {
        public enum enSelectFlags { eIndexFilter = 1 }
        public int SessionId { get { return Get<int>(); } set { Set(value); } }
        public string SyncTable { get { return Get<string>(); } set { Set(value); } }
        public int Status { get { return Get<int>(); } set { Set(value); } }
        public string Response { get { return Get<string>(); } set { Set(value); } }
    }

    public class System : Table, ISystem
    {
        public int Data_Machine_Id { get { return Get<int>(); } }
        public int Security { get { return Get<int>(); } set { Set(value); } }
    }

    public class UDFDefsTbl : Table, IUDFDefsTbl
    {
        public enum enSelectFilter { sfIndex = 1 }
        public int Data_Machine_Id { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number { get { return Get<int>(); } set { Set(value); } }
        public int Type_Id { get { return Get<int>(); } set { Set(value); } }
        public int Code_Id { get { return Get<int>(); } set { Set(value); } }
    }

    public partial class Users : Table, IUsers
    {
        public string User_Id { get { return Get<string>(); } set { Set(value); } }
        public int Disabled { get { return Get<int>(); } set { Set(value); } }
    }

    // Values of HotlistTbl.Related_To
    public enum DataTypes { etOpportunity = 2, etCase = 3 }

    // Values of HotlistTbl.Completed
    public enum TaskTypes { ttInComplete = 0 }

    public partial class Users
    {
        // Stand-in only: the seeded user's password, checked by MaHost.DBLoginCheck
        internal string Password { get { return Get<string>(); } }
    }

    public class FavoritesData : Table
    {
        public int Type_Id { get { return Get<int>(); } set { Set(value); } }
        public int Data_Machine_Id_Ref { get { return Get<int>(); } set { Set(value); } }
        public int Sequence_Number_Ref { get { return Get<int>(); } set { Set(value); } }
    }

    // Config values are Config rows: Section, Key, Value
    public class Config : Table
    {
        public string Key { get { return Get<string>(); } set { Set(value); } }
        public string Value { get { return Get<string>(); } set { Set(value); } }

        public void GetConfigValueInt(string sSection, string sSubSection, string sKey, string sDefault, out int nValue)
        {
            Clear();
            Key = sKey;
            if (!Select(1) || !int.TryParse(Value, out nValue))
                nValue = int.TryParse(sDefault, out nValue) ? nValue : 0;
        }
    }

    // The workspace settings: Config elements of the data file (section, key, value)
    public class MaConfig
    {
        public MaConfig()
        {
            Table.Load();
        }

        public string GetConfigString(string sSection, string sKey)
        {
            string value;
            if (Table.config.ContainsKey(sSection) && Table.config[sSection].TryGetValue(sKey, out value))
                return value;
            return "";
        }
    }

    public class MaHost
    {
        public MaHost()
        {
            Table.Load();
        }

        public void Init(string sIniFile, string sDSN, int nFlags, string sAppName, string sAppKey)
        {
        }

        // Checks the user id and password against the Users rows; the connection string is handed back for CreateObject
        public bool DBLoginCheck(string sConnect, string sUserId, string sPassword, out object sConnectStr)
        {
            sConnectStr = sConnect;
            Users users = new Users();
            users.User_Id = sUserId;
            return users.Select(1) && users.Password == (sPassword ?? "");
        }

        // Creates the table class of that name
        public object CreateObject(string sName, string sConnectStr)
        {
            Type type = typeof(Table).Assembly.GetType("BridaTix." + sName);
            return type == null ? null : Activator.CreateInstance(type);
        }

        public void FinalDone()
        {
        }
    }
}
