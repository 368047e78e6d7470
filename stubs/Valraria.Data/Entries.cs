// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: field types, address book entries
// (companies, contacts, individuals, default entries), their access rights and user-defined field values, kept in
// memory and seeded from the AbEntry, UdfDefinition and Mandatory elements of Valraria.Data.xml.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;

namespace Valraria.Data
{
    public class MxField
    {
        public MxField()
        {
            FieldLabel = "";
            FieldName = "";
        }

        public string FieldLabel { get; set; }
        public string FieldName { get; set; }
        public bool Mandatory { get; set; }
        public int OptionListId { get; set; }

        public virtual string ToFriendlyString() { return ToString(); }

        // The field's value as stored
        internal virtual string Text { get { return ""; } set { } }

        public override string ToString() { return Text; }
    }

    public class MxString : MxField
    {
        public MxString() { Value = ""; Modifiable = true; }
        public bool Modifiable { get; set; }
        public string Value { get; set; }
        internal override string Text { get { return Value; } set { Value = value; } }
    }

    public class MxInteger : MxField
    {
        public MxInteger() { Modifiable = true; }
        public bool Modifiable { get; set; }
        public int Value { get; set; }
        internal override string Text { get { return Value.ToString(CultureInfo.InvariantCulture); } set { Value = value.Length == 0 ? 0 : int.Parse(value, CultureInfo.InvariantCulture); } }
    }

    public class MxDouble : MxField
    {
        public MxDouble() { Modifiable = true; }
        public int DecimalPlaces { get; set; }
        public bool Modifiable { get; set; }
        public double Value { get; set; }
        internal override string Text { get { return Value.ToString(CultureInfo.InvariantCulture); } set { Value = value.Length == 0 ? 0 : double.Parse(value, CultureInfo.InvariantCulture); } }
    }

    public class MxDateTime : MxField
    {
        public MxDateTime() { DateValue = ""; Modifiable = true; }
        public string DateValue { get; set; }
        public bool Modifiable { get; set; }
        public string Value { get { return DateValue; } set { DateValue = value; } }
        internal override string Text { get { return DateValue; } set { DateValue = value; } }
    }

    // A list field: its chosen options, stored as their values separated by commas
    public class MxTable : MxField
    {
        internal List<Option> Choices = new List<Option>();
        public MxTable() { Items = new List<Option>(); }
        public List<Option> Items { get; set; }
        public override string ToFriendlyString() { return String.Join(", ", Items.Select(o => o.DisplayValue)); }
        internal override string Text
        {
            get { return String.Join(",", Items.Select(o => o.FieldValue)); }
            set { Items = value.Split(',').Select(v => Choices.FirstOrDefault(o => o.FieldValue == v)).Where(o => o != null).ToList(); }
        }
    }

    public class MxMandatoryFieldException : Exception
    {
        public string ErrorMessage { get; set; }
    }

    // An object whose MxString, MxInteger and Address properties are its fields, listed in FieldList by property name
    public class MxAbObject
    {
        public MxAbObject()
        {
            FieldList = new List<MxField>();
            foreach (PropertyInfo property in GetType().GetProperties().Where(p => p.CanWrite && (typeof(MxField).IsAssignableFrom(p.PropertyType) || p.PropertyType == typeof(Address)) && p.GetValue(this) == null))
            {
                if (typeof(MxField).IsAssignableFrom(property.PropertyType))
                {
                    MxField field = (MxField)Activator.CreateInstance(property.PropertyType);
                    field.FieldName = property.Name;
                    property.SetValue(this, field);
                    FieldList.Add(field);
                }
                else if (property.PropertyType == typeof(Address))
                {
                    Address address = new Address();
                    property.SetValue(this, address);
                    FieldList.AddRange(address.Fields);
                }
            }
        }

        public List<MxField> FieldList { get; set; }

        // The stored fields: FieldList's own fields, those of no user-defined field
        internal IEnumerable<MxField> OwnFields { get { return FieldList.Where(f => f.OptionListId == 0); } }

        // Marks the fields that the address book's Mandatory elements name for this kind of record
        public void CheckMandatoryFields()
        {
            string kind = this is AbEntry ? GetType().Name : GetType().Name.Replace("Default", "").Replace("Entry", "");
            HashSet<string> names = new HashSet<string>(Store.Elements("Mandatory").Where(e => e.GetAttribute("Kind") == kind)
                .SelectMany(e => e.GetAttribute("Fields").Split(' ')));
            foreach (MxField field in OwnFields)
                field.Mandatory = names.Contains(field.FieldName);
        }

        // Labels the fields by their names: "CompanyName" is "Company Name"
        public void SetFieldLabels(string languageKey)
        {
            foreach (MxField field in OwnFields)
                field.FieldLabel = Regex.Replace(field.FieldName, "(?<=[a-z])(?=[A-Z0-9])", " ");
        }
    }

    public class Address
    {
        internal readonly List<MxField> Fields = new List<MxField>();

        public Address()
        {
            foreach (PropertyInfo property in GetType().GetProperties())
            {
                MxString field = new MxString { FieldName = property.Name };
                property.SetValue(this, field);
                Fields.Add(field);
            }
        }

        public MxString AddressLine1 { get; set; }
        public MxString AddressLine2 { get; set; }
        public MxString City { get; set; }
        public MxString Country { get; set; }
        public MxString StateProvince { get; set; }
        public MxString ZipCode { get; set; }
        public MxString Description { get; set; }
    }

    public class AbEntry : MxAbObject
    {
        public AbEntry()
        {
            Key = GetType().Name + ":";
        }

        public MxString ClientId { get; set; }
        public MxInteger ContactNumber { get; set; }
        public Address CurrentAddress { get; set; }
        public MxString Department { get; set; }
        public MxString Division { get; set; }
        public MxString EmailAddress1Description { get; set; }
        public MxString EmailAddress2Description { get; set; }
        public MxString EmailAddress3Description { get; set; }
        public MxString FullName { get; set; }
        public bool IsPartnerFieldMandatory { get; set; }
        public string Key { get; set; }
        public MxInteger LeadStatus { get; set; }
        public MxString Owner { get; set; }
        public MxString Phone1 { get; set; }
        public MxString Phone1Description { get; set; }
        public MxString Phone1Extension { get; set; }
        public MxString Phone2 { get; set; }
        public MxString Phone2Description { get; set; }
        public MxString Phone2Extension { get; set; }
        public MxString Phone3 { get; set; }
        public MxString Phone3Description { get; set; }
        public MxString Phone3Extension { get; set; }
        public MxString Phone4 { get; set; }
        public MxString Phone4Description { get; set; }
        public MxString Phone4Extension { get; set; }
        public MxString ReadAccess { get; set; }

        public static string GeneralizeKeyIfDefaultEntry(string defaultEntryKey) { return defaultEntryKey; }

        public static string GetAccountManagerValue(List<string> accountManagerList) { return String.Join(",", accountManagerList); }

        public static string ToAbEntryKey(object key) { return Convert.ToString(key); }

        // The entry's row values, read from its fields
        internal void WriteTo(Dictionary<string, string> row)
        {
            foreach (MxField field in OwnFields)
                row[field.FieldName] = field.Text;
        }
    }

    public class Company : AbEntry
    {
        public MxString AccountManager { get; set; }
        public MxString CompanyName { get; set; }
        public MxString Territory { get; set; }
        public MxString TerritoryStatus { get; set; }
    }

    public class Contact : AbEntry
    {
        public Contact() { }

        // A contact of the company or individual with that key
        public Contact(string parentKey)
        {
            ParentKey.Value = parentKey;
            Parent.Value = parentKey;
        }

        public MxString CompanyName { get; set; }
        public MxString FirstName { get; set; }
        public MxString LastName { get; set; }
        public MxString MiddleName { get; set; }
        public MxString MrMs { get; set; }
        public MxString Parent { get; set; }
        public MxString ParentKey { get; set; }
        public MxString Position { get; set; }
        public MxString ReportsTo { get; set; }
        public MxString Salutation { get; set; }
    }

    public class Individual : AbEntry
    {
        public MxString AccountManager { get; set; }
        public MxString CompanyName { get; set; }
        public MxString FirstName { get; set; }
        public MxString LastName { get; set; }
        public MxString MiddleName { get; set; }
        public MxString MrMs { get; set; }
        public MxString Position { get; set; }
        public MxString Salutation { get; set; }
        public MxString Territory { get; set; }
        public MxString TerritoryStatus { get; set; }
    }

    // A user's template for new entries
    public class DefaultEntry : AbEntry
    {
        public MxString Territory { get; set; }
        public MxString TerritoryStatus { get; set; }
    }

    // An entry as stored: its kind, key and field values by name
    internal class EntryRow
    {
        public string Kind;
        public string Key;
        public string AddressBook;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string this[string name]
        {
            get { string v; return Values.TryGetValue(name, out v) ? v : ""; }
        }

        // The entry built from the row (under the entries' lock: other requests write the rows and add entries)
        public AbEntry ToEntry()
        {
            lock (Store.Entries)
                return BuildEntry();
        }

        private AbEntry BuildEntry()
        {
            AbEntry entry = (AbEntry)Activator.CreateInstance(typeof(AbEntry).Assembly.GetType("Valraria.Data." + Kind));
            entry.Key = Key;
            foreach (MxField field in entry.OwnFields)
                field.Text = this[field.FieldName];
            entry.FullName.Value = Kind == "Company" ? this["CompanyName"]
                : String.Join(" ", new[] { this["FirstName"], this["MiddleName"], this["LastName"] }.Where(n => n.Length > 0));
            if (Kind == "Contact")
                ((Contact)entry).CompanyName.Value = Store.Entries.Where(r => r.Key == this["ParentKey"]).Select(r => r["CompanyName"]).FirstOrDefault() ?? "";
            entry.SetFieldLabels("");
            entry.CheckMandatoryFields();
            return entry;
        }

        // A field for the search strings: the row's values, and those the data layer works out
        public string Field(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "KEY": return Key;
                case "ABENTRYTYPE": return Kind;
                case "ALLCONTACTSKEY": return Kind == "Contact" ? this["ParentKey"] : Key;
                case "PHONES": return String.Join("\n", Enumerable.Range(1, 4).Select(i => Regex.Replace(this["Phone" + i], "[^0-9]", "")).Where(p => p.Length > 0));
                case "EMAILADDRESSES": return String.Join("\n", new[] { 58850, 58852, 58853 }.Select(id => Udf.Value(Key, id)).Where(v => v.Length > 0));
                case "EMAILADDRESS1": return Udf.Value(Key, 58850);
                case "EMAILADDRESS2": return Udf.Value(Key, 58852);
                case "EMAILADDRESS3": return Udf.Value(Key, 58853);
                case "WEBSITE": return Udf.Value(Key, 58851);
                case "CATEGORY": return String.Join("\n", Udf.Choices(Key, 60030));
                case "ACCOUNTMANAGER": return this["AccountManager"].Replace(',', '\n');
                case "TERRITORY_ID": return this["Territory"];
                case "TERRITORY_STATUS": return this["TerritoryStatus"];
                default: return Values.ContainsKey(name) ? this[name] : null;
            }
        }
    }

    public class AbEntryAccess
    {
        private readonly Login login;

        internal AbEntryAccess(Login login)
        {
            this.login = login;
        }

        public bool PopulateFieldLabels { get; set; }

        public string GetLoggedInUserKey() { return login.User.Key; }

        private IEnumerable<EntryRow> Rows(string searchString)
        {
            lock (Store.Entries)
                return Store.Entries.Where(r => r.AddressBook == login.AddressBook.Key && r.Kind != "DefaultEntry"
                    && MxSearchString.Matches(searchString, r.Field)).ToList();
        }

        private EntryRow Row(string key)
        {
            lock (Store.Entries)
                return Store.Entries.FirstOrDefault(r => r.Key == key);
        }

        public AbEntryList ReadList(string searchString) { return ReadList(searchString, int.MaxValue); }

        public AbEntryList ReadList(string searchString, MxListReadType readType) { return ReadList(searchString); }

        // At most maximumEntries entries; 0 reads them all
        public AbEntryList ReadList(string searchString, int maximumEntries)
        {
            AbEntryList list = new AbEntryList();
            list.AddRange(Rows(searchString).Take(maximumEntries > 0 ? maximumEntries : int.MaxValue).Select(r => r.ToEntry()));
            return list;
        }

        // The entries with the user-defined fields of the type ids asked for
        public AbEntryList ReadListFull(string searchString, System.Collections.ArrayList typeIds, int maximumEntries)
        {
            AbEntryList list = ReadList(searchString, maximumEntries);
            foreach (AbEntry entry in list)
                entry.FieldList.AddRange(Udf.Fields(entry.Key, typeIds));
            return list;
        }

        public AbEntryList ReadContactList(string masterKey) { return ReadList(MxSearchString.MakeEQ("ParentKey", masterKey)); }

        public DefaultEntry ReadDefaultEntry(object userKey)
        {
            EntryRow row = Row("DefaultEntry:" + userKey);
            if (row != null)
                return (DefaultEntry)row.ToEntry();
            DefaultEntry entry = new DefaultEntry { Key = "DefaultEntry:" + userKey };
            entry.Owner.Value = User.GetUserKeyFromId("*");
            return entry;
        }

        public void SetDefaultEntry(DefaultEntry entry, object userKey)
        {
            entry.Key = "DefaultEntry:" + userKey;
            lock (Store.Entries)
            {
                EntryRow row = Row(entry.Key);
                if (row == null)
                    Store.Entries.Add(row = new EntryRow { Kind = "DefaultEntry", Key = entry.Key, AddressBook = login.AddressBook.Key });
                entry.WriteTo(row.Values);
            }
        }

        // Stores a new entry under a new key; a contact joins its parent's client id
        public void Insert(AbEntry abEntry)
        {
            lock (Store.Entries)
            {
                int id = ++Store.LastId;
                EntryRow row = new EntryRow { Kind = abEntry.GetType().Name, Key = abEntry.GetType().Name + ":" + id, AddressBook = login.AddressBook.Key };
                Contact contact = abEntry as Contact;
                if (contact != null)
                {
                    EntryRow parent = Row(contact.ParentKey.Value);
                    if (parent == null)
                        throw new ArgumentException("The contact's parent entry does not exist.");
                    abEntry.ClientId.Value = parent["ClientId"];
                    abEntry.ContactNumber.Value = Store.Entries.Where(r => r["ClientId"] == parent["ClientId"]).Max(r => int.Parse(r["ContactNumber"])) + 1;
                }
                else
                {
                    abEntry.ClientId.Value = id.ToString();
                    abEntry.ContactNumber.Value = 0;
                }
                abEntry.Key = row.Key;
                abEntry.WriteTo(row.Values);
                Store.Entries.Add(row);
            }
        }

        public void Insert(AbEntry abEntry, EntityRights entityRights)
        {
            abEntry.Owner.Value = entityRights.GetFullAccessMemberListStr();
            abEntry.ReadAccess.Value = entityRights.GetReadAccessMemberListStr();
            Insert(abEntry);
        }

        public void Update(AbEntry abEntry)
        {
            lock (Store.Entries)
            {
                EntryRow row = Row(abEntry.Key);
                if (row == null)
                    throw new InvalidOperationException("This record may have been deleted by another user.");
                abEntry.WriteTo(row.Values);
            }
        }

        // Deletes the entry, and a company's or individual's contacts with it
        public void Delete(AbEntry abEntry)
        {
            lock (Store.Entries)
            {
                EntryRow row = Row(abEntry.Key);
                if (row != null)
                    Store.Entries.RemoveAll(r => r == row || (row["ContactNumber"] == "0" && r.AddressBook == row.AddressBook && r["ClientId"] == row["ClientId"]));
            }
        }

        public List<string> ReadAccountManagers(object abEntry)
        {
            EntryRow row = Row(((AbEntry)abEntry).Key);
            string managers = row == null ? "" : row["AccountManager"];
            return managers.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public void UpdateAccountManagers(AbEntry abEntry, List<string> accountManagerList)
        {
            lock (Store.Entries)
                Row(abEntry.Key).Values["AccountManager"] = AbEntry.GetAccountManagerValue(accountManagerList);
        }

        public AbEntryList ReadPartnerList(AbEntry a, ref System.Collections.Hashtable ht)
        {
            EntryRow row = Row(a.Key);
            return row == null || row["PartnerKey"].Length == 0 ? new AbEntryList() : ReadList(MxSearchString.MakeKEY(row["PartnerKey"]));
        }

        public void AddPartnerLink(object key, string partnerKey, bool arg2, string arg3)
        {
            lock (Store.Entries)
                Row((string)key).Values["PartnerKey"] = partnerKey;
        }

        public void DeletePartnerLink(object key, string oldPartnerKey)
        {
            lock (Store.Entries)
                Row((string)key).Values["PartnerKey"] = "";
        }

        public static bool UdfDefinitionAppliesToCompany(UdfDefinition definition) { return definition.AppliesTo("Company"); }
        public static bool UdfDefinitionAppliesToContact(UdfDefinition definition) { return definition.AppliesTo("Contact"); }
        public static bool UdfDefinitionAppliesToIndividual(UdfDefinition definition) { return definition.AppliesTo("Individual"); }
    }

    // Who may change an entry (full access) and who may only read it: user keys separated by commas, "User:*" for all users
    public class EntityRights
    {
        public EntityRights() : this("", "") { }

        public EntityRights(string fullAccessUserKeys, string readAccessUserKeys)
        {
            FullAccessMembers = fullAccessUserKeys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            ReadAccessMembers = readAccessUserKeys.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        public List<string> FullAccessMembers { get; set; }
        public List<string> ReadAccessMembers { get; set; }
        public string GetFullAccessMemberListStr() { return String.Join(",", FullAccessMembers); }
        public string GetReadAccessMemberListStr() { return String.Join(",", ReadAccessMembers); }
        public string GetFullAccessFieldKey() { return GetFullAccessMemberListStr(); }
        public string GetReadAccessFieldKey() { return GetReadAccessMemberListStr(); }
    }

    public class EntityRightsAccess
    {
        private readonly AbEntryAccess entries;

        internal EntityRightsAccess(Login login)
        {
            entries = new AbEntryAccess(login);
        }

        public string GetLoggedInUserKey() { return entries.GetLoggedInUserKey(); }

        // The rights kept in the entry's Owner and ReadAccess fields
        public EntityRights Read(object key)
        {
            string entryKey = (string)key;
            AbEntry entry = entryKey.StartsWith("DefaultEntry:") ? entries.ReadDefaultEntry(entryKey.Substring("DefaultEntry:".Length))
                : entries.ReadList(MxSearchString.MakeKEY(entryKey)).FirstOrDefault();
            if (entry == null)
                throw new ArgumentException("The entry " + key + " does not exist.");
            return new EntityRights(entry.Owner.Value, entry.ReadAccess.Value);
        }

        public void CheckUserAccessRights(object key, object userKey, ref bool readAccess, ref bool writeAccess)
        {
            EntityRights rights = Read(key);
            writeAccess = rights.FullAccessMembers.Contains(User.GetUserKeyFromId("*")) || rights.FullAccessMembers.Contains((string)userKey);
            readAccess = writeAccess || rights.ReadAccessMembers.Contains((string)userKey);
        }
    }

    public class UdfDefinition
    {
        internal XmlElement Element;

        public UdfDefinition()
        {
            Items = new List<Option>();
        }

        public bool AnnuallyRecurringNoYear { get; set; }
        public bool AnnuallyRecurringWithYear { get; set; }
        public int DataType { get; set; }
        public bool Encrypted { get; set; }
        public MxField Field { get; set; }
        public string FieldName { get; set; }
        public bool FormulaStyle { get; set; }
        public bool Inactive { get; set; }
        public bool InInactiveFolder { get; set; }
        public List<Option> Items { get; set; }
        public string Key { get; set; }
        public bool Mandatory { get; set; }
        public int MaximumCharacters { get; set; }
        public bool Modifiable { get; set; }
        public bool SingleSelect { get; set; }
        public int TypeId { get; set; }
        public bool YesNoStyle { get; set; }

        internal bool AppliesTo(string kind)
        {
            return Element.GetAttribute("Applies").Split(' ').Contains(kind);
        }

        // An empty field of the definition's data type
        public MxField NewEmptyField(bool arg0)
        {
            MxField field;
            switch ((UdfDataType)DataType)
            {
                case UdfDataType.TextCheck: field = new MxTable { Choices = Items }; break;
                case UdfDataType.Number: field = new MxDouble { DecimalPlaces = Element.HasAttribute("DecimalPlaces") ? int.Parse(Element.GetAttribute("DecimalPlaces")) : 0 }; break;
                case UdfDataType.Date: field = new MxDateTime(); break;
                default: field = new MxString(); break;
            }
            field.OptionListId = TypeId;
            field.FieldName = FieldName;
            field.FieldLabel = FieldName;
            return field;
        }
    }

    public class UdfSetupTable
    {
        public List<UdfSetupTableItem> Items { get; set; }
    }

    public class UdfSetupTableItem
    {
        public MxString Name { get; set; }
    }

    // The user-defined fields' definitions (UdfDefinition elements) and the values stored for the entries
    internal static class Udf
    {
        internal static readonly Dictionary<string, Dictionary<int, string>> Values = new Dictionary<string, Dictionary<int, string>>();

        // Access "Detail" for the detail (system) fields, "Plain" for the others; Object names the kind of record
        internal static IEnumerable<UdfDefinition> Definitions(string access, string objectName)
        {
            return Store.Elements("UdfDefinition").Where(e => (access == null || e.GetAttribute("Access") == access) && (objectName == null || e.GetAttribute("Object") == objectName))
                .Select(e => new UdfDefinition
                {
                    Element = e,
                    TypeId = int.Parse(e.GetAttribute("TypeId")),
                    Key = "Udf:" + e.GetAttribute("TypeId"),
                    FieldName = e.GetAttribute("FieldName"),
                    DataType = (int)Enum.Parse(typeof(UdfDataType), e.GetAttribute("DataType")),
                    Mandatory = e.GetAttribute("Mandatory") == "true",
                    Modifiable = e.GetAttribute("Modifiable") != "false",
                    Inactive = e.GetAttribute("Inactive") == "true",
                    YesNoStyle = e.GetAttribute("YesNo") == "true",
                    SingleSelect = e.GetAttribute("SingleSelect") == "true",
                    AnnuallyRecurringNoYear = e.GetAttribute("Recurring") == "true",
                    MaximumCharacters = e.HasAttribute("MaximumCharacters") ? int.Parse(e.GetAttribute("MaximumCharacters")) : 0,
                    Items = e.SelectNodes("Option").Cast<XmlElement>().Select(o => new Option { FieldValue = o.GetAttribute("Value"), DisplayValue = o.GetAttribute("Display"), Default = o.GetAttribute("Default") == "true" }).ToList()
                });
        }

        internal static string Value(string key, int typeId)
        {
            Store.Entries.Count(); // the seeded values come with the entries
            lock (Values)
            {
                Dictionary<int, string> values;
                string value;
                return Values.TryGetValue(key, out values) && values.TryGetValue(typeId, out value) ? value : "";
            }
        }

        internal static IEnumerable<string> Choices(string key, int typeId)
        {
            UdfDefinition definition = Definitions(null, null).FirstOrDefault(d => d.TypeId == typeId);
            MxField field = definition == null ? null : Field(definition, key);
            return field is MxTable ? ((MxTable)field).Items.Select(o => o.DisplayValue) : Enumerable.Empty<string>();
        }

        internal static MxField Field(UdfDefinition definition, string key)
        {
            string value = Value(key, definition.TypeId);
            if (value.Length == 0)
                return null;
            MxField field = definition.NewEmptyField(false);
            field.Text = value;
            return field;
        }

        // The values stored for the record, of the type ids asked for (ints or enum values)
        internal static IEnumerable<MxField> Fields(string key, System.Collections.ArrayList typeIds)
        {
            HashSet<int> ids = new HashSet<int>(typeIds.Cast<object>().Select(Convert.ToInt32));
            return Definitions(null, null).Where(d => ids.Contains(d.TypeId)).Select(d => Field(d, key)).Where(f => f != null).ToList();
        }

        internal static void Set(string key, MxField field)
        {
            lock (Values)
            {
                if (!Values.ContainsKey(key))
                    Values[key] = new Dictionary<int, string>();
                if (field.Text.Length == 0)
                    Values[key].Remove(field.OptionListId);
                else
                    Values[key][field.OptionListId] = field.Text;
            }
        }
    }

    public class UdfAccess
    {
        private readonly string access;

        internal UdfAccess(Login login, string access)
        {
            this.access = access;
        }

        public bool PopulateFieldLabels { get; set; }

        // The kind of record a key names: "Company:3" is an address book entry
        private static string ObjectName(object key)
        {
            string type = Convert.ToString(key).Split(':')[0];
            return new[] { "AbEntry", "Company", "Contact", "Individual", "DefaultEntry" }.Contains(type) ? "AbEntry"
                : type == "DefaultCSCaseEntry" ? "CSCase" : type == "DefaultOpportunityEntry" ? "Opportunity" : type;
        }

        public UdfDefinitionList ReadUdfDefinitionList(object sampleKey)
        {
            UdfDefinitionList list = new UdfDefinitionList();
            list.AddRange(Udf.Definitions(access, ObjectName(sampleKey)));
            return list;
        }

        // The definitions, each with the record's value when it has one
        public UdfDefinitionList ReadUdfDefinitionAndUdfList(object sKey, bool arg1)
        {
            UdfDefinitionList list = ReadUdfDefinitionList(sKey);
            foreach (UdfDefinition definition in list)
                definition.Field = Udf.Field(definition, Convert.ToString(sKey));
            return list;
        }

        public MxFieldList ReadUdfList(string key)
        {
            MxFieldList list = new MxFieldList();
            list.AddRange(ReadUdfDefinitionAndUdfList(key, false).Where(d => d.Field != null).Select(d => d.Field));
            return list;
        }

        public void Insert(MxField field, string key, bool arg2) { Udf.Set(key, field); }

        public void Update(MxField field, string key) { Udf.Set(key, field); }

        public void Delete(MxField field, string key)
        {
            lock (Udf.Values)
                if (Udf.Values.ContainsKey(key))
                    Udf.Values[key].Remove(field.OptionListId);
        }

        // The entries' categories: the options of the category field
        public UdfSetupTable ReadAbEntryCategoryUdfSetup()
        {
            UdfDefinition category = Udf.Definitions(null, "AbEntry").First(d => d.TypeId == 60030);
            return new UdfSetupTable { Items = category.Items.Select(o => new UdfSetupTableItem { Name = new MxString { Value = o.DisplayValue } }).ToList() };
        }

        // Throws when the address book has no distribution field
        public void ReadAbEntryMaxExchangeDistributionUdfSetup()
        {
            Udf.Definitions(null, "AbEntry").First(d => d.TypeId == 59900);
        }

        // The entry's first e-mail address (e-mail 1, 2 or 3)
        public string GetBestEmailAddress(object key, bool arg1, bool arg2)
        {
            return new[] { 58850, 58852, 58853 }.Select(id => Udf.Value(Convert.ToString(key), id)).FirstOrDefault(v => v.Length > 0) ?? "";
        }

        // For each item of a master field, the items of the dependent field it allows (UdfDependency elements)
        public System.Collections.Hashtable GetDependencies(string masterKey, object dependentKey)
        {
            System.Collections.Hashtable dependencies = new System.Collections.Hashtable();
            UdfDefinition dependent = Udf.Definitions(null, null).FirstOrDefault(d => d.Key == Convert.ToString(dependentKey));
            foreach (XmlElement e in Store.Elements("UdfDependency").Where(e => e.GetAttribute("Master") == masterKey && dependent != null && e.GetAttribute("Dependent") == dependent.Key))
            {
                OptionList items = new OptionList();
                items.AddRange(dependent.Items.Where(o => e.GetAttribute("Items").Split(' ').Contains(o.FieldValue)));
                dependencies[int.Parse(e.GetAttribute("MasterItem"))] = items;
            }
            return dependencies;
        }
        // Marks the definitions that lie in an inactive folder (their Folder is one of the InactiveFolder elements)
        public void PropagateInactiveFolders(UdfDefinitionList udfDefinitionList)
        {
            HashSet<string> inactive = new HashSet<string>(Store.Elements("InactiveFolder").Select(e => e.GetAttribute("Name")));
            foreach (UdfDefinition definition in udfDefinitionList)
                definition.InInactiveFolder = inactive.Contains(definition.Element.GetAttribute("Folder"));
        }
    }
}
