// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: address books, users, groups,
// option lists and settings, kept in memory and seeded from Valraria.Data.xml (or the file that VALRARIA_DATA names),
// with the search strings that MxSearchString builds and that the access classes parse back to filter their rows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

namespace Valraria.Data
{
    // The seeded data, and the logins made since the start
    internal static class Store
    {
        private static XmlElement root;
        private static List<User> users;
        private static List<ConfigSetting> settings;
        private static List<EntryRow> entries;
        internal static readonly Dictionary<string, Login> Logins = new Dictionary<string, Login>();
        internal static readonly List<Record> Notes = new List<Record>();
        internal static readonly List<Record> Documents = new List<Record>();
        internal static int LastId = 1000;

        internal static XmlElement Root
        {
            get
            {
                lock (Logins)
                {
                    if (root == null)
                    {
                        XmlDocument doc = new XmlDocument();
                        doc.Load(Environment.GetEnvironmentVariable("VALRARIA_DATA") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Valraria.Data.xml"));
                        root = doc.DocumentElement;
                    }
                    return root;
                }
            }
        }

        internal static IEnumerable<XmlElement> Elements(string name)
        {
            return Root.SelectNodes(name).Cast<XmlElement>();
        }

        internal static List<User> Users
        {
            get
            {
                lock (Logins)
                    return users ?? (users = Elements("User").Select(e => new User(e)).ToList());
            }
        }

        internal static List<ConfigSetting> Settings
        {
            get
            {
                lock (Logins)
                    return settings ?? (settings = Elements("ConfigSetting").Select(e => new ConfigSetting(e)).ToList());
            }
        }

        // The address book entries (AbEntry elements: their attributes are the fields, their Udf elements the values
        // of user-defined fields)
        internal static List<EntryRow> Entries
        {
            get
            {
                lock (Logins)
                {
                    if (entries == null)
                    {
                        entries = new List<EntryRow>();
                        foreach (XmlElement e in Elements("AbEntry"))
                        {
                            EntryRow row = new EntryRow { Kind = e.GetAttribute("Kind"), Key = e.GetAttribute("Key"), AddressBook = e.GetAttribute("AddressBook") };
                            foreach (XmlAttribute a in e.Attributes)
                                row.Values[a.Name] = a.Value;
                            foreach (XmlElement udf in e.SelectNodes("Udf"))
                                Udf.Set(row.Key, new MxString { OptionListId = int.Parse(udf.GetAttribute("TypeId")), Value = udf.GetAttribute("Value") });
                            entries.Add(row);
                        }
                    }
                    return entries;
                }
            }
        }

        internal static Login GetLogin(string loginString)
        {
            lock (Logins)
            {
                Login login;
                if (loginString == null || !Logins.TryGetValue(loginString, out login))
                    throw new UnauthorizedAccessException("The login is not valid.");
                return login;
            }
        }

        // A row's fields by name: the attributes of its element, and KEY
        internal static Func<string, string> Fields(XmlElement e, string key)
        {
            return name => String.Compare(name, "KEY", true) == 0 ? key
                : e.Attributes.Cast<XmlAttribute>().Where(a => String.Compare(a.Name, name, true) == 0).Select(a => a.Value).FirstOrDefault();
        }
    }

    internal class Login
    {
        public AddressBook AddressBook;
        public User User;
    }

    public class MxBoolean : MxField
    {
        public MxBoolean() { Modifiable = true; }
        public bool Modifiable { get; set; }
        public bool Value { get; set; }
        internal override string Text { get { return Value ? "1" : "0"; } set { Value = value == "1"; } }
    }

    public class AddressBook
    {
        internal readonly XmlElement Element;

        internal AddressBook(XmlElement e)
        {
            Element = e;
            Key = e.GetAttribute("Key");
            Name = new MxString { Value = e.GetAttribute("Name") };
            DisplayName = e.GetAttribute("DisplayName");
            RequiresWindowsAuthentication = e.GetAttribute("WindowsAuthentication") == "true";
        }

        public string DisplayName { get; set; }
        public string Key { get; set; }
        public MxString Name { get; set; }
        public bool RequiresWindowsAuthentication { get; set; }
    }

    public class GlobalAccess
    {
        public enum GlobalLicenseType { GLT_MOBILE }

        public AddressBookList ReadAddressBookList()
        {
            AddressBookList list = new AddressBookList();
            list.AddRange(Store.Elements("AddressBook").Select(e => new AddressBook(e)));
            return list;
        }

        // A workspace's setting (MaConfig elements of the data file), "" when it has none
        public string GetMaConfigString(string section, string workspace, string key)
        {
            return Store.Elements("MaConfig").Where(e => e.GetAttribute("Workspace") == workspace && e.GetAttribute("Key") == key)
                .Select(e => e.GetAttribute("Value")).FirstOrDefault() ?? "";
        }

        // The licences left for the workspace: no more than the installed ones
        public int GetReducedLicenseCount(string workspace, GlobalLicenseType type, int licenseCount)
        {
            return licenseCount;
        }
    }

    public class AddressBookMaster
    {
        private readonly AddressBook addressBook;

        public AddressBookMaster(string key)
        {
            XmlElement e = Store.Elements("AddressBook").FirstOrDefault(x => x.GetAttribute("Key") == key);
            if (e == null)
                throw new MxKeyTypeException();
            addressBook = new AddressBook(e);
        }

        public bool IsSecurityDisabled()
        {
            return addressBook.Element.GetAttribute("SecurityDisabled") == "true";
        }

        public bool GetCurrentRequiresAuthentication()
        {
            return addressBook.RequiresWindowsAuthentication;
        }

        // Logs the user in and answers the login string that the access classes take.
        // With security disabled, the first seeded user is logged in without credentials.
        public string LoginMaxMobile(string userId, string password)
        {
            User user = IsSecurityDisabled() ? Store.Users.FirstOrDefault()
                : Store.Users.FirstOrDefault(u => String.Compare(u.UserId.Value, userId, true) == 0 && u.Password == password);
            if (user == null)
                throw new UnauthorizedAccessException("Invalid User ID or password.");
            string loginString = "LOGIN:" + addressBook.Key + ":" + user.Key + ":" + Guid.NewGuid().ToString("N");
            lock (Store.Logins)
                Store.Logins[loginString] = new Login { AddressBook = addressBook, User = user };
            return loginString;
        }

        // Windows authentication needs a Windows domain, which this machine has not
        public string LoginMaxMobileAuth()
        {
            throw new NotSupportedException("Windows authentication is not available.");
        }

        public string GetConnectionSqlDatabaseName(string loginString)
        {
            return Store.GetLogin(loginString).AddressBook.Element.GetAttribute("Database");
        }

        public UserAccess CreateUserAccess(string loginString) { return new UserAccess(Store.GetLogin(loginString)); }
        public OptionAccess CreateOptionAccess(string loginString) { return new OptionAccess(Store.GetLogin(loginString)); }
        public GroupAccess CreateGroupAccess(string loginString) { Store.GetLogin(loginString); return new GroupAccess(); }
        public ConfigSettingAccess CreateConfigSettingAccess(string loginString) { Store.GetLogin(loginString); return new ConfigSettingAccess(); }
        public ResourceAccess CreateResourceAccess(string loginString) { Store.GetLogin(loginString); return new ResourceAccess(); }
        public AbEntryAccess CreateAbEntryAccess(string sLoginString) { return new AbEntryAccess(Store.GetLogin(sLoginString)); }
        public ActionPlanAccess CreateActionPlanAccess(string sLoginString) { return new ActionPlanAccess(); }
        public AppointmentAccess CreateAppointmentAccess(string sLoginString) { return new AppointmentAccess(Store.GetLogin(sLoginString)); }
        public CampaignAccess CreateCampaignAccess(string sLoginString) { return new CampaignAccess(); }
        public CSCaseAccess CreateCSCaseAccess(string sLoginString) { return new CSCaseAccess(Store.GetLogin(sLoginString)); }
        public CurrencyAccess CreateCurrencyAccess(string loginString) { return new CurrencyAccess(Store.GetLogin(loginString)); }
        public CustomizationAccess CreateCustomizationAccess(string loginString) { return new CustomizationAccess(); }
        public UdfAccess CreateDetailFieldAccess(string loginString) { return new UdfAccess(Store.GetLogin(loginString), "Detail"); }
        public DocumentAccess CreateDocumentAccess(string loginString) { return new DocumentAccess(Store.GetLogin(loginString)); }
        public EntityRightsAccess CreateEntityRightsAccess(string loginString) { return new EntityRightsAccess(Store.GetLogin(loginString)); }
        public FavoriteListAccess CreateFavoriteListAccess(string loginString) { Store.GetLogin(loginString); return new FavoriteListAccess(); }
        public MandatoryFieldsAccess CreateMandatoryFieldsAccess(string loginString) { return new MandatoryFieldsAccess(); }
        public NoteAccess CreateNoteAccess(string loginStr) { return new NoteAccess(Store.GetLogin(loginStr)); }
        public OpportunityAccess CreateOpportunityAccess(string sLoginString) { return new OpportunityAccess(Store.GetLogin(sLoginString)); }
        public SearchCatalogAccess CreateSearchCatalogAccess(string loginString) { Store.GetLogin(loginString); return new SearchCatalogAccess(); }
        public TaskAccess CreateTaskAccess(string sLoginString) { return new TaskAccess(Store.GetLogin(sLoginString)); }
        public UdfAccess CreateUdfAccess(string loginString) { return new UdfAccess(Store.GetLogin(loginString), "Plain"); }
    }

    public class UserDetails
    {
        public MxString EmailAddress { get; set; }
    }

    // What the user may do: the rights named in the user's Rights attribute ("*" grants all)
    public class UserRights
    {
        internal UserRights(string granted)
        {
            string[] names = granted.Split(new char[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var property in GetType().GetProperties())
                property.SetValue(this, new MxBoolean { Value = names.Contains("*") || names.Contains(property.Name) });
        }

        public MxBoolean AbEntryRead { get; set; }
        public MxBoolean AbEntryInsert { get; set; }
        public MxBoolean AbEntryModify { get; set; }
        public MxBoolean AbEntryDelete { get; set; }
        public MxBoolean UdfRead { get; set; }
        public MxBoolean UdfInsert { get; set; }
        public MxBoolean UdfModify { get; set; }
        public MxBoolean UdfDelete { get; set; }
        public MxBoolean NoteRead { get; set; }
        public MxBoolean NoteInsert { get; set; }
        public MxBoolean NoteModify { get; set; }
        public MxBoolean NoteDelete { get; set; }
        public MxBoolean DocumentRead { get; set; }
        public MxBoolean DocumentInsert { get; set; }
        public MxBoolean DocumentModify { get; set; }
        public MxBoolean DocumentDelete { get; set; }
        public MxBoolean CustomerServiceRead { get; set; }
        public MxBoolean CustomerServiceInsert { get; set; }
        public MxBoolean CustomerServiceModify { get; set; }
        public MxBoolean CustomerServiceDelete { get; set; }
        public MxBoolean OpportunityRead { get; set; }
        public MxBoolean OpportunityInsert { get; set; }
        public MxBoolean OpportunityModify { get; set; }
        public MxBoolean OpportunityDelete { get; set; }
        public MxBoolean AllowModifyDeleteOtherUsersNotes { get; set; }
        public MxBoolean AllowModifyDistributionField { get; set; }
        public MxBoolean AllowModifyOtherUsersPrivateEntries { get; set; }
        public MxBoolean AllowPrivateEntries { get; set; }
        public MxBoolean AllowPublicEntries { get; set; }
        public MxBoolean ModifyNoteProperties { get; set; }
    }

    public class User
    {
        internal readonly XmlElement Element;
        internal readonly string Password;

        internal User(XmlElement e)
        {
            Element = e;
            Key = e.GetAttribute("Key");
            UserId = new MxString { Value = e.GetAttribute("UserId") };
            DisplayName = e.GetAttribute("DisplayName");
            Password = e.GetAttribute("Password");
            Details = new UserDetails { EmailAddress = new MxString { Value = e.GetAttribute("EmailAddress") } };
            Rights = new UserRights(e.GetAttribute("Rights"));
        }

        public string Key { get; set; }
        public MxString UserId { get; set; }
        public string DisplayName { get; set; }
        public UserDetails Details { get; set; }
        public UserRights Rights { get; set; }

        public string Id
        {
            get { return UserId.Value; }
        }

        internal bool CanLogIn
        {
            get { return Element.GetAttribute("CanLogIn") != "false"; }
        }

        public static string GetUserKeyFromId(string userId)
        {
            return "User:" + userId;
        }
    }

    public class UserAccess
    {
        private readonly Login login;

        internal UserAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        public User GetLoggedInUser(string loginString)
        {
            return Store.GetLogin(loginString).User;
        }

        public User GetLoggedInUserLight(string loginString)
        {
            return GetLoggedInUser(loginString);
        }

        public string GetLoggedInUserKey()
        {
            return login.User.Key;
        }

        public UserList ReadListLight()
        {
            return ReadListLight("");
        }

        // The users whose fields match the search string
        public UserList ReadListLight(string searchString)
        {
            UserList list = new UserList();
            list.AddRange(Store.Users.Where(u => MxSearchString.Matches(searchString, Store.Fields(u.Element, u.Key))));
            return list;
        }

        public GroupList ReadGroupList(User user)
        {
            return GroupAccess.GroupsOf(user);
        }

        public string ReadCorporateCurrencyKey()
        {
            return login.AddressBook.Element.GetAttribute("CorporateCurrencyKey");
        }

        // The alarms of the user's tasks and appointments, and the appointments other users invited the user to
        public System.Data.DataTable ReadAlarmByKey(object userKey, string singleKey) { return Activities.Alarms((string)userKey, DateTime.MaxValue, singleKey); }
        public System.Data.DataTable ReadAlarms(object userKey, string searchUntilDate) { return Activities.Alarms((string)userKey, Activities.Date(searchUntilDate), null); }
        public System.Data.DataTable ReadNotifications(object userKey) { return Activities.Notifications((string)userKey, null); }
        public System.Data.DataTable ReadNotificationsByKey(object userKey, string singleKey) { return Activities.Notifications((string)userKey, singleKey); }
    }

    public class Group
    {
        public string Key { get; set; }
    }

    public class GroupAccess
    {
        public bool PopulateFieldLabels { get; set; }

        public GroupList GetGroupListForLoggedInUser(string loginString)
        {
            return GroupsOf(Store.GetLogin(loginString).User);
        }

        // The groups whose Members list the user's key
        internal static GroupList GroupsOf(User user)
        {
            GroupList list = new GroupList();
            list.AddRange(Store.Elements("Group").Where(g => g.GetAttribute("Members").Split(' ').Contains(user.Key)).Select(g => new Group { Key = g.GetAttribute("Key") }));
            return list;
        }
    }

    public class Option
    {
        public bool Default { get; set; }
        public string DisplayValue { get; set; }
        public string FieldValue { get; set; }
    }

    public class OptionListUser
    {
        public bool bAllowValrariaOrPortalLogin { get; set; }
        public bool isCustomerServiceManager { get; set; }
        public bool isCustomerServiceRepresentative { get; set; }
        public string sDisplayName { get; set; }
        public string sEmailAddress { get; set; }
        public string sUserId { get; set; }
        public string sUserKey { get; set; }
    }

    public class OptionAccess
    {
        private readonly Login login;
        private ArrayList sortedUsers;

        internal OptionAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        // The options of the list with that id (OptionList elements of the data file); an option with a ListType is
        // one of that type's list only
        public OptionList ReadList(int optionListId, string arg1, string arg2, int listType)
        {
            OptionList list = new OptionList();
            XmlElement e = Store.Elements("OptionList").FirstOrDefault(x => x.GetAttribute("Id") == optionListId.ToString());
            if (e != null)
                list.AddRange(e.SelectNodes("Option").Cast<XmlElement>().Where(o => !o.HasAttribute("ListType") || o.GetAttribute("ListType") == listType.ToString()).Select(o => new Option
                {
                    FieldValue = o.GetAttribute("Value"),
                    DisplayValue = o.HasAttribute("Display") ? o.GetAttribute("Display") : o.GetAttribute("Value"),
                    Default = o.GetAttribute("Default") == "true"
                }));
            return list;
        }

        public OptionList ReadList(int optionListId, string arg1, string arg2, int listType, bool arg4)
        {
            return ReadList(optionListId, arg1, arg2, listType);
        }

        public OptionList ReadList(MxField field)
        {
            return ReadList(field.OptionListId, "", "", 0);
        }

        // The users sorted by display name (the list set by SetSortedUserList when there is one)
        public ArrayList GetSortedUserList()
        {
            if (sortedUsers == null)
                sortedUsers = new ArrayList(Store.Users.OrderBy(u => u.DisplayName, StringComparer.CurrentCultureIgnoreCase).Select(u => new OptionListUser
                {
                    sUserKey = u.Key,
                    sUserId = u.UserId.Value,
                    sDisplayName = u.DisplayName,
                    sEmailAddress = u.Details.EmailAddress.Value,
                    bAllowValrariaOrPortalLogin = u.CanLogIn,
                    isCustomerServiceManager = u.Element.GetAttribute("CustomerService") == "Manager",
                    isCustomerServiceRepresentative = u.Element.GetAttribute("CustomerService") != ""
                }).ToList());
            return sortedUsers;
        }

        public void SetSortedUserList(object sortedUserList)
        {
            sortedUsers = (ArrayList)sortedUserList;
        }

        // The users who may log in
        public ArrayList GetSortedUsersFiltered()
        {
            return new ArrayList(GetSortedUserList().Cast<OptionListUser>().Where(u => u.bAllowValrariaOrPortalLogin).ToList());
        }

        // Whose hotlists the user may see (all users), or modify (the user and the members of the user's groups)
        public OptionList GetUsersLoggedInUserCanSeeOrModifyHotlistOf(bool modify)
        {
            HashSet<string> groups = new HashSet<string>(GroupAccess.GroupsOf(login.User).Select(g => g.Key));
            OptionList list = new OptionList();
            foreach (OptionListUser u in GetSortedUserList())
            {
                User user = Store.Users.First(x => x.Key == u.sUserKey);
                if (!modify || user == login.User || GroupAccess.GroupsOf(user).Any(g => groups.Contains(g.Key)))
                    list.Add(new Option { FieldValue = u.sUserKey, DisplayValue = u.sDisplayName, Default = user == login.User });
            }
            return list;
        }
    }

    public class ConfigSetting
    {
        public ConfigSetting()
        {
            ApplicationCode = new MxString { Value = "" };
            TaskCode = new MxString { Value = "" };
            KeyCode = new MxString { Value = "" };
            SubKeyCode = new MxString { Value = "" };
            StringValue = new MxString { Value = "" };
            IntegerValue = new MxInteger();
        }

        internal ConfigSetting(XmlElement e) : this()
        {
            ApplicationCode.Value = e.GetAttribute("ApplicationCode");
            TaskCode.Value = e.GetAttribute("TaskCode");
            KeyCode.Value = e.GetAttribute("KeyCode");
            SubKeyCode.Value = e.GetAttribute("SubKeyCode");
            StringValue.Value = e.GetAttribute("StringValue");
            IntegerValue.Value = e.HasAttribute("IntegerValue") ? int.Parse(e.GetAttribute("IntegerValue")) : 0;
        }

        public MxString ApplicationCode { get; set; }
        public MxString TaskCode { get; set; }
        public MxString KeyCode { get; set; }
        public MxString SubKeyCode { get; set; }
        public MxString StringValue { get; set; }
        public MxInteger IntegerValue { get; set; }

        internal string Field(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "APPLICATIONCODE": return ApplicationCode.Value;
                case "TASKCODE": return TaskCode.Value;
                case "KEYCODE": return KeyCode.Value;
                case "SUBKEYCODE": return SubKeyCode.Value;
                case "STRINGVALUE": return StringValue.Value;
                case "INTEGERVALUE": return IntegerValue.Value.ToString();
                default: return null;
            }
        }
    }

    public class ConfigSettingAccess
    {
        public ConfigSetting GetConfigSetting(string applicationCode, string taskCode, string keyCode, string subKeyCode)
        {
            return ReadList(MxSearchString.MakeAND(MxSearchString.MakeEQ("ApplicationCode", applicationCode), MxSearchString.MakeEQ("TaskCode", taskCode),
                MxSearchString.MakeEQ("KeyCode", keyCode), MxSearchString.MakeEQ("SubKeyCode", subKeyCode))).FirstOrDefault();
        }

        public ConfigSettingList ReadList(string searchString)
        {
            ConfigSettingList list = new ConfigSettingList();
            lock (Store.Settings)
                list.AddRange(Store.Settings.Where(s => MxSearchString.Matches(searchString, s.Field)));
            return list;
        }

        public void Insert(ConfigSetting setting)
        {
            lock (Store.Settings)
                Store.Settings.Add(setting);
        }

        // The settings are kept by reference: an update of a read setting is already in place
        public void Update(ConfigSetting setting)
        {
            lock (Store.Settings)
                if (!Store.Settings.Contains(setting))
                    Store.Settings.Add(setting);
        }
    }

    public class ResourceAccess
    {
        public string GetUserDisplayNameById(string userId)
        {
            User user = Store.Users.FirstOrDefault(u => String.Compare(u.UserId.Value, userId, true) == 0);
            return user == null ? "" : user.DisplayName;
        }
    }

    // A key names its object's type before the colon, as in "Company:12"
    public class MxKey
    {
        private static readonly string[] abEntryTypes = { "AbEntry", "Company", "Individual", "Contact" };
        private readonly string type;

        public MxKey(string key)
        {
            int colon = (key ?? "").IndexOf(':');
            if (colon <= 0)
                throw new MxKeyTypeException();
            type = key.Substring(0, colon);
        }

        public bool IsForObject(string objectName)
        {
            return String.Compare(type, objectName, true) == 0 || (objectName == "AbEntry" && abEntryTypes.Contains(type));
        }
    }

    // Builds search strings (Field = 'value', Field LIKE 'a%_', Field BETWEEN 'a' AND 'b', KEY = 'key', FLIST(key),
    // joined by AND and OR in parentheses) and parses them back to test a row's fields
    public class MxSearchString
    {
        private static string Quote(object value)
        {
            return "'" + Convert.ToString(value, CultureInfo.InvariantCulture).Replace("'", "''") + "'";
        }

        public static string MakeKEY(string key) { return "KEY = " + Quote(key); }
        public static string MakeEQ(string field, object value) { return field + " = " + Quote(value); }
        public static string MakeNEQ(string field, object value) { return field + " <> " + Quote(value); }
        public static string MakeLIKE(string field, string pattern) { return field + " LIKE " + Quote(pattern); }
        public static string MakeRANGE(string field, string begin, string end) { return field + " BETWEEN " + Quote(begin) + " AND " + Quote(end); }
        public static string MakeAND(params string[] searchStrings) { return Join(" AND ", searchStrings); }
        public static string MakeOR(params string[] searchStrings) { return Join(" OR ", searchStrings); }

        private static string Join(string op, string[] searchStrings)
        {
            return String.Join(op, searchStrings.Where(s => !String.IsNullOrEmpty(s)).Select(s => "(" + s + ")"));
        }

        // An empty search string matches every row
        internal static bool Matches(string searchString, Func<string, string> field)
        {
            if (String.IsNullOrEmpty(searchString))
                return true;
            Parser parser = new Parser(searchString, field);
            bool result = parser.Or();
            if (parser.Token != null)
                throw new FormatException("Unexpected '" + parser.Token + "' in search string " + searchString);
            return result;
        }

        private class Parser
        {
            private static readonly Regex tokenPattern = new Regex(@"\s*('(?:[^']|'')*'|\(|\)|<>|=|[^\s()'=<>]+)");
            private readonly List<string> tokens = new List<string>();
            private readonly Func<string, string> field;
            private int position;

            public Parser(string text, Func<string, string> field)
            {
                this.field = field;
                foreach (Match m in tokenPattern.Matches(text))
                    tokens.Add(m.Groups[1].Value);
            }

            public string Token
            {
                get { return position < tokens.Count ? tokens[position] : null; }
            }

            private string Next()
            {
                if (Token == null)
                    throw new FormatException("The search string ends too soon.");
                return tokens[position++];
            }

            private bool Accept(string word)
            {
                if (Token == null || String.Compare(Token, word, true) != 0)
                    return false;
                position++;
                return true;
            }

            public bool Or()
            {
                bool result = And();
                while (Accept("OR"))
                    result |= And();
                return result;
            }

            private bool And()
            {
                bool result = Atom();
                while (Accept("AND"))
                    result &= Atom();
                return result;
            }

            private string Value()
            {
                string token = Next();
                if (!token.StartsWith("'"))
                    throw new FormatException("A value must be quoted: " + token);
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            }

            private bool Atom()
            {
                if (Accept("("))
                {
                    bool result = Or();
                    if (!Accept(")"))
                        throw new FormatException("A ')' is missing in the search string.");
                    return result;
                }
                // FLIST(key): the record (the first line of its KEY) is one of the favourite list's members
                if (Accept("FLIST"))
                {
                    if (!Accept("("))
                        throw new FormatException("FLIST needs its list's key in parentheses.");
                    string list = Next();
                    if (!Accept(")"))
                        throw new FormatException("A ')' is missing in the search string.");
                    return FavoriteListAccess.Members(list).Contains((field("KEY") ?? "").Split('\n')[0]);
                }
                // A field of several values (one a line) matches when one of them does
                string[] actuals = (field(Next()) ?? "").Split('\n');
                bool known = actuals.Length > 1 || actuals[0].Length > 0;
                string op = Next().ToUpperInvariant();
                string value = Value();
                switch (op)
                {
                    case "=":
                        return actuals.Any(actual => String.Compare(actual.Trim(), value.Trim(), true) == 0);
                    case "<>":
                        return !actuals.Any(actual => String.Compare(actual.Trim(), value.Trim(), true) == 0);
                    case "LIKE":
                        return actuals.Any(actual => Regex.IsMatch(actual, "^" + Regex.Escape(value).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline));
                    case "BETWEEN":
                        if (!Accept("AND"))
                            throw new FormatException("BETWEEN needs AND.");
                        string end = Value();
                        return known && actuals.Any(actual => Compare(actual, value) >= 0 && Compare(actual, end) <= 0);
                    default:
                        throw new FormatException("Unknown operator " + op);
                }
            }

            // Numbers compare as numbers, dates as dates, other text ignoring case
            private static int Compare(string a, string b)
            {
                double x, y;
                DateTime d, e;
                if (double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out x) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out y))
                    return x.CompareTo(y);
                if (DateTime.TryParse(a, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) && DateTime.TryParse(b, CultureInfo.InvariantCulture, DateTimeStyles.None, out e))
                    return d.CompareTo(e);
                return String.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
