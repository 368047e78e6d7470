/*
 * Models SQL Server setup command-line parameters: an argument such as /FEATURES=... or /Q is
 * parsed into an object that knows its category, whether it carries a value, and how to print
 * itself back. GetParameter splits the argument with GetParaName and resolves the name
 * case-insensitively against SQLParaDef. It then extracts the value with GetParaValue and picks a
 * subclass through a switch. Each subclass normalizes its raw value in its constructor, falling
 * back to a default when the text is missing or invalid, and exposes the normalized form through
 * ValueText. The base ToString then rebuilds the argument as /NAME="value" or /NAME from that
 * normalized value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace SetupHelper
{
    /// <summary>
    /// The base stores only the definition, the category and NeedValue. Each subclass keeps its own
    /// typed value and renders it through ValueText.
    /// </summary>
    public abstract class SQLPara
    {
        public SQLParaDef Parameter { get; set; }
        public SQLParaCategory Category { get; set; }
        /// <summary>
        /// Decides the output form in ToString: true gives /NAME="value", and false gives /NAME
        /// with no value.
        /// </summary>
        public bool NeedValue { get; set; }

        // the corresponding string of the SQL parameter
        // for example /ACTION=""
        protected abstract string ValueText { get;  }

        /// <summary>
        /// The value argument is not kept here; subclasses read it in their own constructors.
        /// </summary>
        public SQLPara(SQLParaDef parameter, string value, SQLParaCategory category, bool needValue)
        {
            Parameter = parameter;
            Category = category;
            NeedValue = needValue;
        }

        public SQLPara(SQLParaDef parameter, string value, SQLParaCategory category) : this(parameter, value, category, true)
        {
        }

        /// <summary>
        /// Used for switches without a value. NeedValue is false, so ToString never reads ValueText
        /// for these.
        /// </summary>
        public SQLPara(SQLParaDef parameter, SQLParaCategory category)
            : this(parameter,null, category, false)
        {
        }

        public override string ToString()
        {
            // Example: a SQLPara_TcpEnabled with Value true prints /TCPENABLED="1". The name comes
            // from the enum member, so its casing follows SQLParaDef (RSSVCStartupType prints as
            // written there), not the original argument.
            if (NeedValue)
                return String.Format("/{0}=\"{1}\"", Enum.GetName(typeof(SQLParaDef), Parameter), ValueText);

            return String.Format("/{0}", Enum.GetName(typeof(SQLParaDef), Parameter));
        }

        public static string GetParaValue(SQLParaDef paraDef, string arg)
        {
            // return "" to indicate that arg is same as /<paraName>
            // return null to indicate that arg has nothing to do with the /<paraName>

            string paraName = Enum.GetName(typeof(SQLParaDef), paraDef);

            // A bare switch, compared ignoring case: "/q" matches Q and returns "".
            if (String.Compare("/" + paraName, arg, true) == 0)
                return "";

            // Example: for /SAPWD="abc", the name SAPWD has length 5, so the first 7 characters
            // are skipped. That leaves "abc" with its quotes, and Trim strips only the quotes at
            // either end.
            if (arg.StartsWith("/" + paraName + "=", StringComparison.InvariantCultureIgnoreCase))
            {
                return arg.Substring(paraName.Length + 2).Trim('\"');
            }

            return null;
        }

        /// <summary>
        /// Takes the text after the first character up to the first '=': "/SQLCOLLATION=Latin1"
        /// gives "SQLCOLLATION" and "/Q" gives "Q". The first character is dropped whatever it is.
        /// </summary>
        public static string GetParaName(string arg)
        {
            int idx = arg.IndexOf('=');
            // An '=' at index 0 is treated as absent, so the whole remainder becomes the name.
            if(idx > 0)
                return arg.Substring(1, idx-1);
            else
                return arg.Substring(1);
        }

        public static SQLPara GetParameter(string arg)
        {
            // remove the "/" at the position 0
            string paraName = GetParaName(arg);

            // A lone "/" yields an empty name and therefore no parameter.
            if (string.IsNullOrEmpty(paraName))
                return null;

            try
            {
                // Enum.Parse ignores case. An unknown name throws and lands in the catch, which
                // returns null.
                SQLParaDef paraDef = (SQLParaDef)Enum.Parse(typeof(SQLParaDef), paraName, true);
                // val is "" for a bare switch, and most typed constructors below replace that with
                // a default. val is null when arg does not begin with '/', because GetParaValue
                // then finds no match.
                string val = GetParaValue(paraDef, arg);

                // set the return value
                SQLPara para = null;
                // Definitions that parse but have no case here, such as ACTION, leave para null,
                // so the caller gets null just as for an unknown name.
                switch (paraDef)
                {
                    case SQLParaDef.FEATURES:
                        para = new SQLPara_Feature(val);
                        break;
                    case SQLParaDef.INSTANCEID:
                        para = new SQLPara_InstanceID(val);
                        break;
                    case SQLParaDef.INSTANCENAME:
                        para = new SQLPara_InstanceName(val);
                        break;
                    case SQLParaDef.BROWSERSVCSTARTUPTYPE:
                        para = new SQLPara_BrowserSvcStartupType(val);
                        break;
                    case SQLParaDef.SECURITYMODE:
                        // The argument's value is discarded; security mode always becomes SQL.
                        para = new SQLPara_SecurityMode();
                        break;
                    case SQLParaDef.SAPWD:
                        para = new SQLPara_SaPwd(val);
                        break;
                    case SQLParaDef.SQLSVCSTARTUPTYPE:
                        para = new SQLPara_SQLSvcStartupType(val);
                        break;
                    case SQLParaDef.ADDCURRENTUSERASSQLADMIN:
                        para = new SQLPara_AddCurrentUserAsSQLAdmin(val);
                        break;
                    case SQLParaDef.SQLSVCACCOUNT:
                        para = new SQLPara_SQLSvcAccount(val);
                        break;
                    case SQLParaDef.ISSVCACCOUNT:
                        para = new SQLPara_IsSvcAccount(val);
                        break;
                    case SQLParaDef.TCPENABLED:
                        para = new SQLPara_TcpEnabled(val);
                        break;
                    case SQLParaDef.FILESTREAMLEVEL:
                        para = new SQLPara_FileStreamLevel(val);
                        break;
                    case SQLParaDef.RSSVCACCOUNT:
                        para = new SQLPara_RsSvcAccount(val);
                        break;
                    case SQLParaDef.RSSVCStartupType:
                        para = new SQLPara_RsSvcStartupType(val);
                        break;
                    case SQLParaDef.SKIPRULES:
                        para = new SQLPara_SkipRules(val);
                        break;

                    // Value-less switches: any text after '=' is dropped and they print as /NAME.
                    case SQLParaDef.IACCEPTSQLSERVERLICENSETERMS:
                    case SQLParaDef.ENU:
                    case SQLParaDef.INDICATEPROGRESS:
                    case SQLParaDef.Q:
                    case SQLParaDef.QS:
                    case SQLParaDef.HIDECONSOLE:
                        para = new SQLPara_GeneralNoValue(paraDef, SQLParaCategory.Control);
                        break;

                    case SQLParaDef.PRINTARGSONLY:
                        para = new SQLPara_GeneralNoValue(paraDef, SQLParaCategory.Control);
                        break;

                    // Plain string parameters, grouped by the category each is filed under. The
                    // value passes through unchanged.
                    case SQLParaDef.INSTALLSHAREDDIR:
                    case SQLParaDef.INSTALLSHAREDWOWDIR:
                    case SQLParaDef.INSTANCEDIR:
                        para = new SQLPara_General(paraDef, val, SQLParaCategory.Control);
                        break;

                    case SQLParaDef.INSTALLSQLDATADIR:
                    case SQLParaDef.SQLCOLLATION:
                        para = new SQLPara_General(paraDef, val, SQLParaCategory.DbEngine);
                        break;

                    case SQLParaDef.FILESTREAMSHARENAME:
                        para = new SQLPara_General(paraDef, val, SQLParaCategory.FileStream);
                        break;

                    case SQLParaDef.FTSVCACCOUNT:
                        para = new SQLPara_General(paraDef, val, SQLParaCategory.FullText);
                        break;

                    case SQLParaDef.NPENABLED:
                        para = new SQLPara_General(paraDef, val, SQLParaCategory.NetworkCfg);
                        break;
                }

                return para;
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Shared by the three startup-type parameters. Their constructors parse ignoring case and
        /// also accept numeric text, so "1" becomes Manual.
        /// </summary>
        public enum StartupTypeDef { Automatic, Manual, Disabled };
    }

    public class SQLPara_GeneralNoValue : SQLPara
    {
        public SQLPara_GeneralNoValue(SQLParaDef paraDef, SQLParaCategory category) : base(paraDef, category) { }

        protected override string ValueText
        {
            get { return null; }
        }
    }

    public class SQLPara_General : SQLPara
    {
        public string Value { get; set; }

        public SQLPara_General(SQLParaDef paraDef, string val, SQLParaCategory category) : base(paraDef, val, category)
        {
            Value = val;
        }

        protected override string ValueText
        {
            get { return Value; }
        }
    }
    public class SQLPara_Action : SQLPara
    {
        public enum ValueDef { Install, Upgrade};
        public ValueDef Value { get; set; }

        public SQLPara_Action(ValueDef value) : base(SQLParaDef.ACTION, value.ToString(), SQLParaCategory.Control) 
        {
            Value = value;
        }

        protected override string ValueText
        {
            get { return Enum.GetName(typeof(ValueDef), Value); }
        }
    }

    public class SQLPara_Feature : SQLPara
    {
        public List<SQLFeature> Values { get; set; }

        /// <summary>
        /// Splits on commas, drops empty entries and silently skips any name that is not an
        /// SQLFeature member, keeping only the recognized ones. A null value throws from Split, and
        /// under GetParameter that becomes a null result.
        /// </summary>
        public SQLPara_Feature(string values) : base(SQLParaDef.FEATURES, values, SQLParaCategory.Control, true) 
        {
            Values = new List<SQLFeature>();

            string[] valArray = values.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            foreach (string v in valArray)
            {
                try
                {
                    Values.Add((SQLFeature)Enum.Parse(typeof(SQLFeature), v, true));
                }
                catch { }
            }
        }

        protected override string ValueText
        {
            get
            {
                // Rejoins the parsed features with commas using the enum's own spelling, so input
                // casing is normalized and unrecognized names are gone.
                StringBuilder sb = new StringBuilder();

                foreach (SQLFeature sqlFeature in Values)
                {
                    if(sb.Length != 0)
                        sb.Append(',');

                    sb.Append(Enum.GetName(typeof(SQLFeature), sqlFeature));
                }

                return sb.ToString(); 
            }
        }
    }

    public class SQLPara_InstanceID : SQLPara
    {
        public string Value { get; set; }

        public SQLPara_InstanceID(string value) : base(SQLParaDef.INSTANCEID, value, SQLParaCategory.Control)
        {
            Value = value;
        }

        protected override string ValueText
        {
            get { return Value; }
        }
    }

    public class SQLPara_InstanceName : SQLPara
    {
        public string Value { get; set; }
        public const string DefaultName = "VALRARIA";

        public SQLPara_InstanceName(string value) : base(SQLParaDef.INSTANCENAME, value, SQLParaCategory.Control)
        {
            Value = value;
        }
        protected override string ValueText
        {
            get { return Value; }
        }
    }

    public class SQLPara_BrowserSvcStartupType : SQLPara
    {
        public StartupTypeDef Value { get; set; }
        public SQLPara_BrowserSvcStartupType(string val) : base(SQLParaDef.BROWSERSVCSTARTUPTYPE, val, SQLParaCategory.DbEngine)
        {
            try
            {
                // A null or unrecognized value throws and falls back to Automatic: "manual" gives
                // Manual, while "" gives Automatic.
                Value = (StartupTypeDef)Enum.Parse(typeof(StartupTypeDef), val, true);
            }
            catch
            {
                Value = StartupTypeDef.Automatic;
            }
        }

        public SQLPara_BrowserSvcStartupType() : this(StartupTypeDef.Automatic.ToString()) { }

        protected override string ValueText
        {
            get { return Enum.GetName(typeof(StartupTypeDef), Value); }
        }
    }

    public class SQLPara_SecurityMode : SQLPara
    {
        public SQLPara_SecurityMode()
            : base(SQLParaDef.SECURITYMODE, "SQL", SQLParaCategory.DbEngine, true)
        { }

        protected override string ValueText
        {
            get { return "SQL"; }
        }
    }

    public class SQLPara_SaPwd : SQLPara
    {
        /// <summary>
        /// Used whenever no password text is given, including for a bare /SAPWD switch.
        /// </summary>
        private const string DefaultSaPwd = "<SA_PASSWORD>";
        public string Value { get; set; }

        public SQLPara_SaPwd() : this(null) { }

        public SQLPara_SaPwd(string value) : base(SQLParaDef.SAPWD, value, SQLParaCategory.DbEngine, true)
        {
            if (string.IsNullOrEmpty(value))
                Value = DefaultSaPwd;
            else
                Value = value;
        }

        protected override string ValueText
        {
            get { return Value; }
        }
    }

    public class SQLPara_SQLSvcStartupType : SQLPara
    {
        public StartupTypeDef Value { get; set; }
        public SQLPara_SQLSvcStartupType(string val) : base(SQLParaDef.SQLSVCSTARTUPTYPE, val, SQLParaCategory.DbEngine)
        {
            try
            {
                // Same rule as the browser service: null or unparsable text gives Automatic.
                Value = (StartupTypeDef)Enum.Parse(typeof(StartupTypeDef), val, true);
            }
            catch
            {
                Value = StartupTypeDef.Automatic;
            }
        }

        public SQLPara_SQLSvcStartupType() : this(StartupTypeDef.Automatic.ToString()) { }

        protected override string ValueText
        {
            get { return Enum.GetName(typeof(StartupTypeDef), Value); }
        }
    }

    public class SQLPara_AddCurrentUserAsSQLAdmin : SQLPara
    {
        public bool Value { get; set; }
        public SQLPara_AddCurrentUserAsSQLAdmin() : this("True") { }
        public SQLPara_AddCurrentUserAsSQLAdmin(string val) : base(SQLParaDef.ADDCURRENTUSERASSQLADMIN, val, SQLParaCategory.DbEngine)
        {
            try
            {
                // Convert.ToBoolean accepts "true" and "false" in any case and yields false for
                // null. "" or "1" throw and fall back to true, so a bare /ADDCURRENTUSERASSQLADMIN
                // means true.
                Value = Convert.ToBoolean(val);
            }
            catch
            {
                Value = true;
            }
        }

        protected override string ValueText
        {
            // Printed in upper case as TRUE or FALSE.
            get { return Value.ToString().ToUpper(); }
        }
    }

    public class SQLPara_SQLSvcAccount : SQLPara
    {
        public string Account { get; set; }
        public SQLPara_SQLSvcAccount() : this(Helper.GetSystemAccountName()) { }
        public SQLPara_SQLSvcAccount(string account) : base(SQLParaDef.SQLSVCACCOUNT, account, SQLParaCategory.DbEngine)
        {
            // Null or empty falls back to the name returned by Helper.GetSystemAccountName.
            if (string.IsNullOrEmpty(account))
                Account = Helper.GetSystemAccountName();
            else
                Account = account;
        }

        protected override string ValueText
        {
            get { return Account; }
        }
    }

    public class SQLPara_IsSvcAccount : SQLPara
    {
        public string Account { get; set; }
        public SQLPara_IsSvcAccount() : this(Helper.GetNetworkServiceAccountName()) { }
        public SQLPara_IsSvcAccount(string account) : base(SQLParaDef.ISSVCACCOUNT, account, SQLParaCategory.Integration)
        {
            // Same fallback rule as SQLPara_SQLSvcAccount, but to
            // Helper.GetNetworkServiceAccountName.
            if (string.IsNullOrEmpty(account))
                Account = Helper.GetNetworkServiceAccountName();
            else
                Account = account;
        }

        protected override string ValueText
        {
            get { return Account; }
        }
    }
    public class SQLPara_TcpEnabled : SQLPara
    {
        public bool Value { get; set; }
        public SQLPara_TcpEnabled() : this("1") { }
        public SQLPara_TcpEnabled(string val) : base(SQLParaDef.TCPENABLED, val, SQLParaCategory.NetworkCfg)
        {
            // "0" disables TCP. Anything else, including "", enables it. The output is "1" or "0".
            Value = val != "0";
        }

        protected override string ValueText
        {
            get { return Value ? "1" : "0"; }
        }
    }

    public class SQLPara_FileStreamLevel : SQLPara
    {
        public int Value { get; set; }
        public SQLPara_FileStreamLevel() : this("0") { }
        public SQLPara_FileStreamLevel(string val) : base(SQLParaDef.FILESTREAMLEVEL, val, SQLParaCategory.FileStream)
        {
            // Convert.ToInt32 returns 0 for null without throwing. Non-numeric text such as "high"
            // throws and is caught, and "5" parses but is out of range, so all three end at 0.
            try
            {
                // Levels run from 0 to 3. Anything else falls back to 0 (disabled).
                Value = Convert.ToInt32(val);
                if (Value < 0 || Value > 3)
                    Value = 0;
            }
            catch
            {
                Value = 0;
            }
        }

        protected override string ValueText
        {
            get { return Value.ToString(); }
        }
    }

    public class SQLPara_RsSvcAccount : SQLPara
    {
        public string Account { get; set; }
        public SQLPara_RsSvcAccount() : this(Helper.GetNetworkServiceAccountName()) { }
        public SQLPara_RsSvcAccount(string account) : base(SQLParaDef.RSSVCACCOUNT, account, SQLParaCategory.ReportingServices)
        {
            // Null or empty falls back to Helper.GetNetworkServiceAccountName, as for the
            // integration services account.
            if (string.IsNullOrEmpty(account))
                Account = Helper.GetNetworkServiceAccountName();
            else
                Account = account;
        }

        protected override string ValueText
        {
            get { return Account; }
        }
    }

    public class SQLPara_RsSvcStartupType : SQLPara
    {
        public StartupTypeDef Value { get; set; }
        public SQLPara_RsSvcStartupType(string val) : base(SQLParaDef.RSSVCStartupType, val, SQLParaCategory.ReportingServices)
        {
            try
            {
                // Same Automatic fallback as the other startup types.
                Value = (StartupTypeDef)Enum.Parse(typeof(StartupTypeDef), val, true);
            }
            catch
            {
                Value = StartupTypeDef.Automatic;
            }
        }

        public SQLPara_RsSvcStartupType() : this(StartupTypeDef.Automatic.ToString()) { }

        protected override string ValueText
        {
            get { return Enum.GetName(typeof(StartupTypeDef), Value); }
        }
    }

    public class SQLPara_SkipRules : SQLPara
    {
        public string Value { get; set; }

        /// <summary>
        /// The rule list is passed through as given, so an empty value prints as /SKIPRULES="".
        /// </summary>
        public SQLPara_SkipRules(string value) : base(SQLParaDef.SKIPRULES, value, SQLParaCategory.Control)
        {
            Value = value;
        }

        protected override string ValueText
        {
            get { return Value; }
        }
    }
}
