// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: customer-service cases, opportunities
// and currencies, kept in memory and seeded from the CSCase, Opportunity, DefaultOpportunity, Currency and
// NotificationTemplate elements of Valraria.Data.xml; their option lists name their codes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Valraria.Data
{
    // What cases and opportunities share: their records, kept by key, and the names their codes and keys stand for
    internal static class Records
    {
        internal static readonly List<Record> Cases = new List<Record>();
        internal static readonly List<Record> Opportunities = new List<Record>();

        // The records (not the default entries) that match the search string, at most maximumEntries (0: all), each
        // made into its object with the values of the user-defined fields of those type ids
        internal static IEnumerable<T> Read<T>(List<Record> records, string element, string search, ArrayList ids, int maximumEntries, Func<Record, T> make) where T : MxAbObject
        {
            List<Record> found;
            lock (Record.Seeded(records, element))
                found = records.Where(r => !r.Key.StartsWith("Default") && MxSearchString.Matches(search, Fields(r))).Take(maximumEntries > 0 ? maximumEntries : int.MaxValue).ToList();
            List<T> list = found.Select(make).ToList();
            for (int i = 0; i < list.Count; i++)
                list[i].FieldList.AddRange(Udf.Fields(found[i].Key, ids));
            return list;
        }

        // The object of a record, with its names, labels and mandatory fields
        internal static T Make<T>(T o, Record r, Action<string> setKey) where T : MxAbObject
        {
            setKey(r.Key);
            r.Read(o);
            o.SetFieldLabels("");
            o.CheckMandatoryFields();
            return o;
        }

        internal static string Now()
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // The display value of a code in an option list
        internal static string OptionName(int optionListId, int code)
        {
            return Store.Elements("OptionList").Where(e => e.GetAttribute("Id") == optionListId.ToString()).SelectMany(e => e.SelectNodes("Option").Cast<XmlElement>())
                .Where(o => o.GetAttribute("Value") == code.ToString()).Select(o => o.GetAttribute("Display")).FirstOrDefault() ?? "";
        }

        internal static OptionList Options(int optionListId, Func<XmlElement, bool> which)
        {
            OptionList list = new OptionList();
            list.AddRange(Store.Elements("OptionList").Where(e => e.GetAttribute("Id") == optionListId.ToString()).SelectMany(e => e.SelectNodes("Option").Cast<XmlElement>())
                .Where(which).Select(o => new Option { FieldValue = o.GetAttribute("Value"), DisplayValue = o.GetAttribute("Display"), Default = o.GetAttribute("Default") == "true" }));
            return list;
        }

        internal static string EntryName(string key)
        {
            lock (Store.Entries)
                return Store.Entries.Where(r => r.Key == key).Select(r => r.ToEntry().FullName.Value).FirstOrDefault() ?? "";
        }

        internal static string UserId(string userKey)
        {
            return Store.Users.Where(u => u.Key == userKey).Select(u => u.UserId.Value).FirstOrDefault() ?? "";
        }

        // A field for the search strings: the names of its keys and users, and its linked fields
        internal static Func<string, string> Fields(Record r)
        {
            return name =>
            {
                switch (name.ToUpperInvariant())
                {
                    case "PARENTKEY": return r.ParentKey;
                    case "PARENTNAME": return EntryName(r.ParentKey);
                    case "CONTACTNAME": return EntryName(r["ContactKey"]);
                    case "ASSIGNEDTOUSERID": return UserId(r["AssignedTo"]);
                    case "CASEOWNERUSERID": return UserId(r["CaseOwner"]);
                    case "CREATEDATE": return r["CreationDate"];
                    default: return r.LinkedField(name);
                }
            };
        }

        internal static void Add(List<Record> records, MxAbObject o, string kind, string parentKey, Action<string> setKey)
        {
            Record record = new Record { ParentKey = parentKey };
            lock (records)
            {
                record.Key = kind + ":" + (++Store.LastId);
                setKey(record.Key);
                record.Write(o);
                records.Add(record);
            }
        }

        // The entries whose keys a record keeps in a list (its partners or competitors)
        internal static AbEntryList Entries(List<Record> records, object key, string list)
        {
            string keys;
            lock (records)
                keys = records.Where(r => r.Key == (string)key).Select(r => r[list]).FirstOrDefault() ?? "";
            AbEntryList entries = new AbEntryList();
            lock (Store.Entries)
                entries.AddRange(keys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).SelectMany(k => Store.Entries.Where(r => r.Key == k)).Select(r => r.ToEntry()));
            return entries;
        }

        internal static void Link(List<Record> records, string key, string list, string entryKey)
        {
            lock (records)
            {
                Record record = Record.Get(records, key);
                record.Values[list] = String.Join(",", record[list].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Concat(new[] { entryKey }).Distinct());
            }
        }
    }

    public class CSCase : MxAbObject
    {
        public CSCase()
        {
            Key = "CSCase:";
            ParentKey = "";
        }

        public CSCase(string sParentKey) : this()
        {
            ParentKey = sParentKey;
        }

        public MxString AssignedTo { get; set; }
        public MxDouble BillableTime { get; set; }
        public MxDouble BillingRate { get; set; }
        public MxString CaseNumber { get; set; }
        public MxString CaseOwner { get; set; }
        public MxString ContactKey { get; set; }
        public MxString ContactName { get; set; }
        public MxDateTime CreationDate { get; set; }
        public MxDateTime DeadlineDate { get; set; }
        public MxString Description { get; set; }
        public MxDouble Fee { get; set; }
        public MxInteger FeeType { get; set; }
        public MxString FeeTypeName { get; set; }
        public string Key { get; set; }
        public MxDateTime LastModifyDate { get; set; }
        public MxInteger Origin { get; set; }
        public MxString OriginName { get; set; }
        public string ParentKey { get; set; }
        public MxString ParentName { get; set; }
        public MxInteger Priority { get; set; }
        public MxInteger Queue { get; set; }
        public MxString QueueName { get; set; }
        public MxInteger Reason { get; set; }
        public MxString ReasonName { get; set; }
        public MxString ResolvedBy { get; set; }
        public MxDateTime ResolvedDate { get; set; }
        public MxInteger Severity { get; set; }
        public MxInteger Status { get; set; }
        public MxString StatusName { get; set; }
        public MxString Subject { get; set; }
        public MxInteger Type { get; set; }
        public MxString TypeName { get; set; }

        // The names of the case's codes (option lists 82013 to 82020) and keys
        internal void SetNames()
        {
            StatusName.Value = Records.OptionName(82013, Status.Value);
            TypeName.Value = Records.OptionName(82014, Type.Value);
            ReasonName.Value = Records.OptionName(82015, Reason.Value);
            OriginName.Value = Records.OptionName(82016, Origin.Value);
            QueueName.Value = Records.OptionName(82017, Queue.Value);
            FeeTypeName.Value = Records.OptionName(82020, FeeType.Value);
            ParentName.Value = Records.EntryName(ParentKey);
            ContactName.Value = Records.EntryName(ContactKey.Value);
        }
    }

    // A user's template for new cases
    public class DefaultCSCaseEntry : CSCase
    {
    }

    public class CSCaseAccess
    {
        private readonly Login login;

        internal CSCaseAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        public string GetLoggedInUserKey() { return login.User.Key; }

        private static CSCase ToCase(Record r)
        {
            CSCase c = r.Key.StartsWith("DefaultCSCaseEntry:") ? new DefaultCSCaseEntry() : new CSCase(r.ParentKey);
            Records.Make(c, r, key => c.Key = key).SetNames();
            return c;
        }

        public CSCaseList ReadList(string csWhere) { return ReadListFull(csWhere, new ArrayList(), 0); }

        public CSCaseList ReadListFull(string search, ArrayList ids, int maximumEntries)
        {
            CSCaseList list = new CSCaseList();
            list.AddRange(Records.Read(Records.Cases, "CSCase", search, ids, maximumEntries, ToCase));
            return list;
        }

        // A new case gets its number, its dates and, unless it has them, the logged-in user as its owner and the default status
        public void Insert(CSCase c)
        {
            c.CreationDate.Value = c.LastModifyDate.Value = Records.Now();
            if (c.CaseOwner.Value.Length == 0)
                c.CaseOwner.Value = login.User.Key;
            if (c.Status.Value == 0)
                c.Status.Value = GetCSCaseDefaultStatus();
            Records.Add(Record.Seeded(Records.Cases, "CSCase"), c, "CSCase", c.ParentKey, key =>
            {
                c.Key = key;
                c.CaseNumber.Value = "CS" + key.Substring(key.IndexOf(':') + 1);
            });
        }

        public void Update(CSCase c)
        {
            c.LastModifyDate.Value = Records.Now();
            lock (Records.Cases)
                Record.Get(Records.Cases, c.Key).Write(c);
        }

        public void Delete(CSCase c)
        {
            lock (Records.Cases)
                Records.Cases.RemoveAll(r => r.Key == c.Key);
        }

        // Assigns (or escalates) the case to a user with a new status
        public void Assign(CSCase c, bool bEscalateAction, int nStatus, string userKey, string sSolutionNote, bool bEmailAssignedUser, bool bEmailCaseOwnerH, bool bEmailAbEntry, bool bCreateHotlistTask)
        {
            c.Status.Value = nStatus;
            c.AssignedTo.Value = userKey;
            Update(c);
        }

        // Resolves the case: its resolved status, who resolved it and when, and its billing
        public void Resolve(CSCase c, int nStatus, string userKey, int nFeeType, double nFee, double nRate, double nTime, string arg7, string sSolutionNote, bool arg9, bool bEmailAssignedUser, bool bEmailCaseOwnerH, bool bEmailAbEntry)
        {
            c.Status.Value = nStatus;
            c.AssignedTo.Value = userKey;
            c.ResolvedBy.Value = login.User.Key;
            c.ResolvedDate.Value = Records.Now();
            c.FeeType.Value = nFeeType;
            c.Fee.Value = nFee;
            c.BillingRate.Value = nRate;
            c.BillableTime.Value = nTime;
            Update(c);
        }

        public string GetSolutionNote(CSCase c)
        {
            lock (Records.Cases)
                return Records.Cases.Where(r => r.Key == c.Key).Select(r => r["SolutionNote"]).FirstOrDefault() ?? "";
        }

        public void SetSolutionNote(CSCase c, string sSolutionNote)
        {
            lock (Records.Cases)
                Record.Get(Records.Cases, c.Key).Values["SolutionNote"] = sSolutionNote;
        }

        // The status marked as default in the case status list
        public int GetCSCaseDefaultStatus()
        {
            return Records.Options(82013, o => o.GetAttribute("Default") == "true").Select(o => int.Parse(o.FieldValue)).FirstOrDefault();
        }

        // Now plus the address book's response time (its ResponseHours), or "" when it has none
        public string GenerateDeadlineDateByResponseTimePreference()
        {
            string hours = login.AddressBook.Element.GetAttribute("ResponseHours");
            return hours.Length == 0 ? "" : DateTime.Now.AddHours(double.Parse(hours, CultureInfo.InvariantCulture)).ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        // The statuses a case can take by an action: the status options whose Actions name it
        private static OptionList StatusesFor(string action)
        {
            return Records.Options(82013, o => o.GetAttribute("Actions").Split(' ').Contains(action));
        }

        public OptionList ReadStatusOptionListForAssign() { return StatusesFor("Assign"); }
        public OptionList ReadStatusOptionListForEscalate() { return StatusesFor("Escalate"); }
        public OptionList ReadStatusOptionListForResolve() { return StatusesFor("Resolve"); }

        private static bool TemplateFor(string action)
        {
            return Store.Elements("NotificationTemplate").Any(e => e.GetAttribute("Action") == action);
        }

        public bool IsCustomerNotificationTemplateDefinedForCSCaseAssign() { return TemplateFor("Assign"); }
        public bool IsCustomerNotificationTemplateDefinedForCSCaseEscalate() { return TemplateFor("Escalate"); }
        public bool IsCustomerNotificationTemplateDefinedForCSCaseResolve() { return TemplateFor("Resolve"); }

        public DefaultCSCaseEntry ReadDefaultCSCaseEntry(object userKey)
        {
            string key = "DefaultCSCaseEntry:" + userKey;
            lock (Record.Seeded(Records.Cases, "CSCase"))
            {
                Record r = Records.Cases.FirstOrDefault(x => x.Key == key);
                if (r != null)
                    return (DefaultCSCaseEntry)ToCase(r);
            }
            DefaultCSCaseEntry entry = new DefaultCSCaseEntry { Key = key };
            entry.Status.Value = GetCSCaseDefaultStatus();
            entry.SetNames();
            return entry;
        }

        public void SetDefaultCSCaseEntry(DefaultCSCaseEntry entry, object userKey)
        {
            entry.Key = "DefaultCSCaseEntry:" + userKey;
            lock (Record.Seeded(Records.Cases, "CSCase"))
            {
                Records.Cases.RemoveAll(r => r.Key == entry.Key);
                Record record = new Record { Key = entry.Key };
                record.Write(entry);
                Records.Cases.Add(record);
            }
        }
    }

    public class Opportunity : MxAbObject
    {
        public Opportunity()
        {
            Key = "Opportunity:";
        }

        public Opportunity(string parentKey) : this()
        {
            ParentKey = parentKey;
        }

        public MxDouble ActualRevenue { get; set; }
        public MxDateTime CloseDate { get; set; }
        public MxString Comment { get; set; }
        public MxString CompletionComment { get; set; }
        public MxString ContactKey { get; set; }
        public MxString ContactName { get; set; }
        public MxDouble Cost { get; set; }
        public MxDateTime CreationDate { get; set; }
        public MxDateTime DisplayCloseDate { get; set; }
        public MxString EstimatedNextAction { get; set; }
        public MxDouble ForecastRevenue { get; set; }
        public string Key { get; set; }
        public MxString LostTo { get; set; }
        public MxString NextAction { get; set; }
        public MxString Objective { get; set; }
        public string ParentKey { get; set; }
        public MxString ParentName { get; set; }
        public MxInteger ProbabilityClosing { get; set; }
        public MxString Rating { get; set; }
        public MxInteger Reason { get; set; }
        public MxString RevenueCurrencyKey { get; set; }
        public MxDateTime StartDate { get; set; }
        public MxInteger Status { get; set; }
        public MxString StatusName { get; set; }
        public MxString Strategy { get; set; }
        public MxString StrategyName { get; set; }
        public MxString Team { get; set; }
        public MxString TeamLeader { get; set; }
        public MxString TeamName { get; set; }

        // The names of its codes and keys; its stage (Rating) is the name of its stage field's item (60045)
        internal void SetNames()
        {
            StatusName.Value = Records.OptionName((int)OptionListID.StatusList, Status.Value);
            ParentName.Value = Records.EntryName(ParentKey);
            ContactName.Value = Records.EntryName(ContactKey.Value);
            DisplayCloseDate.Value = CloseDate.Value;
            Rating.Value = String.Join(", ", Udf.Choices(Key, 60045));
            StrategyName.Value = Strategy.Value.Length == 0 ? "(not using a strategy)"
                : Store.Elements("Strategy").Where(e => e.GetAttribute("Key") == Strategy.Value).Select(e => e.GetAttribute("Name")).FirstOrDefault() ?? "";
            TeamName.Value = Store.Elements("Group").Where(e => e.GetAttribute("Key") == Team.Value).Select(e => e.GetAttribute("Name")).FirstOrDefault() ?? "";
        }
    }

    // A user's template for new opportunities
    public class DefaultOpportunityEntry : Opportunity
    {
    }

    public class OpportunityStrategy
    {
        public MxString Description { get; set; }
    }

    public class OpportunityAccess
    {
        private readonly Login login;

        internal OpportunityAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        public string GetLoggedInUserKey() { return login.User.Key; }

        private static Opportunity ToOpportunity(Record r)
        {
            Opportunity o = r.Key.StartsWith("DefaultOpportunityEntry:") ? new DefaultOpportunityEntry() : new Opportunity(r.ParentKey);
            Records.Make(o, r, key => o.Key = key).SetNames();
            return o;
        }

        public OpportunityList ReadList(string csWhere) { return ReadListFull(csWhere, new ArrayList(), 0); }

        public OpportunityList ReadListFull(string sSearchString, ArrayList systemFieldsTypeIds, int maximumEntries)
        {
            OpportunityList list = new OpportunityList();
            list.AddRange(Records.Read(Records.Opportunities, "Opportunity", sSearchString, systemFieldsTypeIds, maximumEntries, ToOpportunity));
            return list;
        }

        // A new opportunity gets its creation date and, unless it has one, the logged-in user as its team leader
        public void Insert(Opportunity o)
        {
            o.CreationDate.Value = Records.Now();
            if (o.TeamLeader.Value.Length == 0)
                o.TeamLeader.Value = login.User.Key;
            Records.Add(Record.Seeded(Records.Opportunities, "Opportunity"), o, "Opportunity", o.ParentKey, key => o.Key = key);
        }

        public void Update(Opportunity o)
        {
            lock (Records.Opportunities)
            {
                Record record = Record.Get(Records.Opportunities, o.Key);
                record.Write(o);
            }
        }

        public void Delete(Opportunity o)
        {
            lock (Records.Opportunities)
                Records.Opportunities.RemoveAll(r => r.Key == o.Key);
        }

        public void RefreshMandatoryFieldProperty(Opportunity o) { o.CheckMandatoryFields(); }

        public AbEntryList ReadFullCompetitorList(object key, ref Hashtable foundList) { return Records.Entries(Record.Seeded(Records.Opportunities, "Opportunity"), key, "Competitors"); }
        public AbEntryList ReadFullPartnerList(object key, ref Hashtable foundList) { return Records.Entries(Record.Seeded(Records.Opportunities, "Opportunity"), key, "Partners"); }
        public void AddCompetitorLink(Opportunity o, AbEntry ab, bool arg2, string competition) { Records.Link(Records.Opportunities, o.Key, "Competitors", ab.Key); }
        public void AddPartnerLink(Opportunity o, AbEntry ab, bool arg2, string competition) { Records.Link(Records.Opportunities, o.Key, "Partners", ab.Key); }

        public OpportunityStrategy ReadOpportunityStrategy(object key)
        {
            string strategy = ReadList(MxSearchString.MakeKEY((string)key)).Select(o => o.Strategy.Value).FirstOrDefault() ?? "";
            return new OpportunityStrategy { Description = new MxString { Value = Store.Elements("Strategy").Where(e => e.GetAttribute("Key") == strategy).Select(e => e.GetAttribute("Description")).FirstOrDefault() ?? "" } };
        }

        // Whether the opportunity's strategy has been scheduled (its Scheduled value)
        public bool ReadIsOpportunityScheduled(object key)
        {
            lock (Record.Seeded(Records.Opportunities, "Opportunity"))
                return Records.Opportunities.Any(r => r.Key == (string)key && r["Scheduled"] == "true");
        }

        // The rights of the logged-in user as a member of the sales team (a group whose members list the user): MODIFY
        public void EvaluateCurrentUserInSalesTeam(object team, object teamLeader, ref string sRight)
        {
            if ((string)teamLeader == login.User.Key || GroupAccess.GroupsOf(login.User).Any(g => g.Key == (string)team))
                sRight = "MODIFY";
        }

        public DefaultOpportunityEntry ReadDefaultOpportunityEntry(object userKey, bool forEdit)
        {
            string key = "DefaultOpportunityEntry:" + userKey;
            Record r;
            lock (Record.Seeded(Records.Opportunities, "Opportunity"))
            {
                r = Records.Opportunities.FirstOrDefault(x => x.Key == key);
                if (r == null)
                {
                    XmlElement seed = Store.Elements("DefaultOpportunity").FirstOrDefault();
                    r = seed == null ? new Record() : Record.FromElement(seed);
                    r.Key = key;
                    Records.Opportunities.Add(r);
                }
            }
            return (DefaultOpportunityEntry)ToOpportunity(r);
        }

        public void SetDefaultOpportunityEntry(DefaultOpportunityEntry entry, object userKey)
        {
            entry.Key = "DefaultOpportunityEntry:" + userKey;
            lock (Record.Seeded(Records.Opportunities, "Opportunity"))
                Record.Get(Records.Opportunities, entry.Key).Write(entry);
        }
    }

    public class Currency
    {
        public bool IsCorporateCurrency { get; set; }
        public string Key { get; set; }
        public MxString Name { get; set; }
        public MxString Prefix { get; set; }
        public MxString ShortName { get; set; }
    }

    public class CurrencyAccess
    {
        private readonly Login login;

        internal CurrencyAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        public CurrencyList ReadList() { return ReadList("", 0); }

        // The currencies (Currency elements); the address book's corporate currency is marked
        public CurrencyList ReadList(string searchString, int maximumEntries)
        {
            CurrencyList list = new CurrencyList();
            list.AddRange(Store.Elements("Currency").Where(e => MxSearchString.Matches(searchString, Store.Fields(e, e.GetAttribute("Key"))))
                .Take(maximumEntries > 0 ? maximumEntries : int.MaxValue).Select(e => new Currency
                {
                    Key = e.GetAttribute("Key"),
                    Name = new MxString { Value = e.GetAttribute("Name") },
                    Prefix = new MxString { Value = e.GetAttribute("Prefix") },
                    ShortName = new MxString { Value = e.GetAttribute("ShortName") },
                    IsCorporateCurrency = e.GetAttribute("Key") == login.AddressBook.Element.GetAttribute("CorporateCurrencyKey")
                }));
            return list;
        }
    }
}
