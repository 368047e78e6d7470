/*
 * Turns one address book entry into a set of flat string fields plus a few JSON arrays, so that a
 * search result can be read by field name, sorted and sent on. The constructor does all the work:
 * it copies the entry's basic fields, branches on whether the entry is a company, contact or
 * individual, reshapes default entries, works out write rights, and does extra lookups only when
 * one record was asked for by key. The string indexer hands fields back by the names listed in
 * InitFields, while GetSortFieldIndex turns a field name into the integer that CompareByField
 * expects. SearchFields builds the searchable field table once and caches it in a static field
 * shared by every instance. Several data-access objects arrive by ref and are created when null,
 * so a caller that keeps passing the same variables reuses them across records.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// Every value is fixed in the constructor and never changed afterwards, so sorting and reading
    /// fields need no further data access.
    /// </summary>
    public class MaxClientData : MaxSearchableData
    {
        /// <summary>
        /// Holds the key after ToAbEntryKey has normalised it. Default Company, Contact and
        /// Individual entries set it to an empty string.
        /// </summary>
        internal string m_key;

        private string m_type;
        private string m_company;
        /// <summary>
        /// A composite sort key used only by CompareByField for the Company sort. Companies and
        /// contacts with a company get a "C|" prefix. Contacts and individuals without a company
        /// get an "A|" prefix. The indexer never returns it.
        /// </summary>
        private string m_companySortString;
        /// <summary>
        /// For a company this is the company name, and for a contact or individual it is the full
        /// name. Default entries set it to an empty string.
        /// </summary>
        internal string m_name;
        private string m_mrms;
        private string m_firstname;
        private string m_middlename;
        private string m_lastname;
        private string m_department;
        private string m_division;
        private string m_position;
        private string m_salutation;
        /// <summary>
        /// Contacts get "1" when the current address description can be modified and "0" otherwise.
        /// Every other entry type gets an empty string.
        /// </summary>
        private string m_altaddress;

        private string m_address1;
        private string m_address2;
        private string m_city;
        private string m_state;
        private string m_zip;
        private string m_country;

        /// <summary>
        /// The number, extension and email fields are internal, so other classes in this assembly
        /// can read them directly. Descriptions stay private and can only be read through the
        /// indexer.
        /// </summary>
        internal string m_phone1;
        private string m_phone1desc;
        internal string m_phone1ext;

        internal string m_phone2;
        private string m_phone2desc;
        internal string m_phone2ext;

        internal string m_phone3;
        private string m_phone3desc;
        internal string m_phone3ext;

        internal string m_phone4;
        private string m_phone4desc;
        internal string m_phone4ext;

        private string m_email1desc;
        private string m_email2desc;
        private string m_email3desc;

        /// <summary>
        /// m_reportsto and m_reportstoKey are both reset to empty after the type branches. Only the
        /// by-key lookup further down fills them again.
        /// </summary>
        private string m_reportsto;
        private string m_reportstoKey;
        private string m_territory;
        private string m_territorystatus;
        private string m_accountmanager;
        /// <summary>
        /// Holds "0" or "1" rather than a bool, because the indexer returns every scalar field as a
        /// string JsonNode.
        /// </summary>
        private string m_readonly;
        private string m_partnername;
        private string m_partnerKey;
        private string m_saleslead;

        /// <summary>
        /// A JSON array with one object per system UDF, each holding Type_Id, Description and
        /// Value. Email and website ids are never included, because they go into their own fields
        /// instead.
        /// </summary>
        private JsonNode m_udfvalues;

        internal string m_email1;
        internal string m_email2;
        internal string m_email3;
        private string m_website;

        /// <summary>
        /// Both hold JSON arrays of unique phone or email labels. They are left as empty arrays
        /// unless the record was looked up by key.
        /// </summary>
        private JsonNode m_phoneNames;
        private JsonNode m_emailNames;

        /// <summary>
        /// Returns the name the search layer uses to tell client records apart from other kinds of
        /// searchable data.
        /// </summary>
        public override string getSearchType()
        {
            return "ClientSearch";
        }

        /// <summary>
        /// Adds one Desc/Phone/Ext object to phoneList for each of the entry's four phone slots
        /// whose number is not empty. It keeps slot order and never removes or clears what the list
        /// already holds. The list must not be null before the call.
        /// </summary>
        public static void PopulatePhoneList(ref List<JsonNode> phoneList, AbEntry abEntry)
        {
            // A slot is skipped only when the number is empty. For example, if Phone2 is "" but
            // Phone2Description is "Fax", nothing is added for slot 2, and a later Phone3 becomes
            // the second item in the list.
            if (abEntry.Phone1.Value.Length > 0)
            {
                Dictionary<string, JsonNode> phone = new Dictionary<string, JsonNode>();
                phone.Add("Desc", new JsonNode(abEntry.Phone1Description.Value));
                phone.Add("Phone", new JsonNode(abEntry.Phone1.Value));
                phone.Add("Ext", new JsonNode(abEntry.Phone1Extension.Value));
                phoneList.Add(new JsonNode(phone));
            }

            if (abEntry.Phone2.Value.Length > 0)
            {
                Dictionary<string, JsonNode> phone = new Dictionary<string, JsonNode>();
                phone.Add("Desc", new JsonNode(abEntry.Phone2Description.Value));
                phone.Add("Phone", new JsonNode(abEntry.Phone2.Value));
                phone.Add("Ext", new JsonNode(abEntry.Phone2Extension.Value));
                phoneList.Add(new JsonNode(phone));
            }

            if (abEntry.Phone3.Value.Length > 0)
            {
                Dictionary<string, JsonNode> phone = new Dictionary<string, JsonNode>();
                phone.Add("Desc", new JsonNode(abEntry.Phone3Description.Value));
                phone.Add("Phone", new JsonNode(abEntry.Phone3.Value));
                phone.Add("Ext", new JsonNode(abEntry.Phone3Extension.Value));
                phoneList.Add(new JsonNode(phone));
            }

            if (abEntry.Phone4.Value.Length > 0)
            {
                Dictionary<string, JsonNode> phone = new Dictionary<string, JsonNode>();
                phone.Add("Desc", new JsonNode(abEntry.Phone4Description.Value));
                phone.Add("Phone", new JsonNode(abEntry.Phone4.Value));
                phone.Add("Ext", new JsonNode(abEntry.Phone4Extension.Value));
                phoneList.Add(new JsonNode(phone));
            }

        }

        /// <summary>
        /// Fills every field from the entry a. Partner, reports-to, phone and email names, and the
        /// mandatory-UDF check run only when bSearchingByKey is true, which keeps bulk loads cheap.
        /// optionAccess and udfAccess are created here when passed as null and handed back through
        /// ref for reuse. bMandatoryUdfs is only ever set to true here, never back to false, so the
        /// caller has to start it at false.
        /// </summary>
        public MaxClientData(AbEntry a,
            Session userSession,
            EntityRightsAccess erAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref UserAccess userAccess,
            bool bSearchingByKey,
            AbEntryAccess abAccess,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            string defaultEntryType,
            string sParentKeyForDefaultEntry,
            bool sortAscending,
            ref bool bMandatoryUdfs)
        {

            m_key = AbEntry.ToAbEntryKey(a.Key); // remove MA, SD, PA, PT as they don't make much sense for a mobile client

            // bContact is used again at the end, to leave out the MAXEXCHANGE UDF for contacts.
            // reportstoKey waits for the by-key pass, which turns the key into a name.
            bool bContact = false;
            string reportstoKey = "";

            // The user's rights are checked further down to decide whether the entry is read-only.
            Valraria.Data.User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            m_department = a.Department.Value;
            m_division = a.Division.Value;

            // The address and phone values are taken from the entry itself first. A default
            // Contact can later overwrite any non-empty part of them with values from its parent.
            m_address1 = a.CurrentAddress.AddressLine1.Value;
            m_address2 = a.CurrentAddress.AddressLine2.Value;
            m_city = a.CurrentAddress.City.Value;
            m_state = a.CurrentAddress.StateProvince.Value;
            m_zip = a.CurrentAddress.ZipCode.Value;
            m_country = a.CurrentAddress.Country.Value;

            // Default phones
            m_phone1 = a.Phone1.Value;
            m_phone1desc = a.Phone1Description.Value;
            m_phone1ext = a.Phone1Extension.Value;
            m_phone2 = a.Phone2.Value;
            m_phone2desc = a.Phone2Description.Value;
            m_phone2ext = a.Phone2Extension.Value;
            m_phone3 = a.Phone3.Value;
            m_phone3desc = a.Phone3Description.Value;
            m_phone3ext = a.Phone3Extension.Value;
            m_phone4 = a.Phone4.Value;
            m_phone4desc = a.Phone4Description.Value;
            m_phone4ext = a.Phone4Extension.Value;

            m_email1desc = a.EmailAddress1Description.Value;
            m_email2desc = a.EmailAddress2Description.Value;
            m_email3desc = a.EmailAddress3Description.Value;

            // Lead status is kept as the text of its ToString result. Sorting by Lead_Status
            // therefore compares that text, not an underlying number.
            m_saleslead = (a.LeadStatus).ToString();

            // The type checks run in order and the first match wins. An entry that is none of the
            // three types falls into the "Unknown" branch, where all the name fields are blank.
            if (a is Valraria.Data.Company)
            {
                m_type = "Company";
                Valraria.Data.Company c = (a as Valraria.Data.Company);
                m_company = c.CompanyName.Value;
                // For a company named "Acme", ascending order gives "C|Acme". A contact at Acme
                // gets "C|Acme|LSmith", which is longer and starts with the same text, so it sorts
                // just after its company.
                m_companySortString = "C|" + m_company;
                // In descending order the company gets "C|Acme|Z". Because "Z" sorts after "L",
                // the company compares greater than "C|Acme|LSmith", and after the reverse it
                // still comes before its contacts.
                if(!sortAscending) {
                    // short of rewriting the sort to sort by direction too, this will make reverse sort work correctly for company vs contact records
                    m_companySortString = m_companySortString + "|Z";
                }
                m_name = c.CompanyName.Value;
                m_mrms = "";
                m_firstname = "";
                m_middlename = "";
                m_lastname = "";
                m_position = "";
                m_salutation = "";
                m_altaddress = "";

                m_territory = c.Territory.Value;
                m_territorystatus = c.TerritoryStatus.ToFriendlyString();
                // Resolving the account manager's name may use or set resAccess, which the caller
                // passed by ref.
                m_accountmanager = MaxUser.getAccountManagersName(userAccess, abAccess, a, userSession, ref resAccess);
            }
            else if (a is Valraria.Data.Contact)
            {
                m_type = "Contact";
                bContact = true;
                Valraria.Data.Contact c = (a as Valraria.Data.Contact);
                m_company = c.CompanyName.Value;
                if (m_company.Length > 0)
                {
                    // Contacts get no "|Z" suffix in either direction. Keeping the company itself
                    // above them in a descending sort relies only on the company's suffix.
                    m_companySortString = "C|" + m_company + "|L" + c.LastName.Value;
                }
                else
                {
                    // A contact without a company name is grouped under its Parent value with the
                    // "A|" prefix. It then sorts among entries without a company rather than among
                    // companies.
                    m_companySortString = "A|" + c.Parent.Value + "|L" + c.LastName.Value;
                }
                m_name = c.FullName.Value;
                m_mrms = c.MrMs.Value;
                m_firstname = c.FirstName.Value;
                m_middlename = c.MiddleName.Value;
                m_lastname = c.LastName.Value;
                m_position = c.Position.Value;
                m_salutation = c.Salutation.Value;

                // The flag shows whether the contact's current address description can be edited.
                // It is sent as "1" or "0".
                m_altaddress = c.CurrentAddress.Description.Modifiable ? "1" : "0";

                // This holds the key of the reports to, but we need the name too, so lookup in a seperate pass.
                reportstoKey = c.ReportsTo.Value;

                // Contacts carry no territory or account manager of their own, so these stay blank
                // and sort first.
                m_territory = "";
                m_territorystatus = "";
                m_accountmanager = "";
            }
            else if (a is Valraria.Data.Individual)
            {
                m_type = "Individual";
                Valraria.Data.Individual c = (a as Valraria.Data.Individual);
                m_company = c.CompanyName.Value;
                if (m_company.Length > 0)
                {
                    m_companySortString = "C|" + m_company;
                }
                else
                {
                    // An individual without a company is sorted by last name under "A|". For
                    // example, "A|Jones" sits with other entries that have no company and before
                    // every "C|" key.
                    m_companySortString = "A|" + c.LastName.Value;
                }
                if (!sortAscending)
                {
                    // short of rewriting the sort to sort by direction too, this will make reverse sort work correctly for company vs contact records
                    m_companySortString = m_companySortString + "|Z";
                }
                m_name = c.FullName.Value;
                m_mrms = c.MrMs.Value;
                m_firstname = c.FirstName.Value;
                m_middlename = c.MiddleName.Value;
                m_lastname = c.LastName.Value;
                m_position = c.Position.Value;
                m_salutation = c.Salutation.Value;
                m_altaddress = ""; // no equivalent in Max6
                m_territory = c.Territory.Value;
                m_territorystatus = c.TerritoryStatus.ToFriendlyString();
                // The account manager is resolved here just as in the Company branch, and can
                // reuse resAccess in the same way.
                m_accountmanager = MaxUser.getAccountManagersName(userAccess, abAccess, a, userSession, ref resAccess);

            }
            else
            {
                // m_companySortString is not set in this branch. An unknown entry is therefore
                // left out of everything the company sort key drives.
                m_type = "Unknown";
                m_company = "";
                m_name = "";
                m_mrms = "";
                m_firstname = "";
                m_middlename = "";
                m_lastname = "";
                m_position = "";
                m_salutation = "";
                m_altaddress = "";
                m_reportsto = "";
                m_territory = "";
                m_territorystatus = "";
                m_accountmanager = "";
            }

            // default entry changes
            if (defaultEntryType != null && a is DefaultEntry)
            {
                // Only entries that really are DefaultEntry objects are reshaped, and only when
                // the caller supplies a type name. A null defaultEntryType leaves them as
                // "Unknown".
                m_type = defaultEntryType; // overwrite Unknown entry type
                m_reportsto = "";
                m_name = "";
                if (defaultEntryType == "Company")
                {
                    // A default Company keeps the address, phones, department and division read
                    // from a, but clears its identity. The client then gets a blank template that
                    // is already partly filled in.
                    m_key = "";
                    m_mrms = "";
                    m_firstname = "";
                    m_middlename = "";
                    m_lastname = "";
                    m_position = "";
                    m_salutation = "";
                    m_company = "";
                }
                else if (defaultEntryType == "Contact")
                {
                    // A default Contact clears its identity and, when a parent key is given, may
                    // take the address, phones, department, division, emails and website from that
                    // parent.
                    m_key = "";
                    m_company = "";
                    m_lastname = "";
                    m_territory = "";
                    m_territorystatus = "";
                    m_accountmanager = "";

                    // If no parent key is given, the contact keeps the values copied from the
                    // default entry a itself.
                    if (sParentKeyForDefaultEntry != null)
                    {
                        // lookup the parent record and use the details..
                        try
                        {
                            // The parent is used only if the lookup returns exactly one entry.
                            // Zero or several results leave the values from a unchanged.
                            AbEntryList abEntryParent = abAccess.ReadList(Valraria.Data.MxSearchString.MakeKEY(sParentKeyForDefaultEntry), 10);
                            if (abEntryParent.Count == 1)
                            {
                                AbEntry entry = abEntryParent[0];
                                // Address
                                Address addr = entry.CurrentAddress;
                                // The address is copied as one block, and only if at least one of
                                // its parts is non-empty. A parent whose only non-empty part is
                                // City "Leeds" still replaces every address field, and the empty
                                // ones become blank.
                                if (addr.AddressLine1.Value.Length > 0 ||
                                    addr.AddressLine2.Value.Length > 0 ||
                                    addr.City.Value.Length > 0 ||
                                    addr.Country.Value.Length > 0 ||
                                    addr.StateProvince.Value.Length > 0 ||
                                    addr.ZipCode.Value.Length > 0)
                                {
                                    m_address1 = addr.AddressLine1.Value;
                                    m_address2 = addr.AddressLine2.Value;
                                    m_city = addr.City.Value;
                                    m_state = addr.StateProvince.Value;
                                    m_zip = addr.ZipCode.Value;
                                    m_country = addr.Country.Value;
                                }

                                // Unlike the address, each of these fields is overwritten on its
                                // own, and only when the parent's value is non-empty. An empty
                                // parent field keeps the default entry's value.
                                if (entry.Department.Value.Length > 0)
                                {
                                    m_department = entry.Department.Value;
                                }

                                if (entry.Division.Value.Length > 0)
                                {
                                    m_division = entry.Division.Value;
                                }

                                // Phones
                                if (entry.Phone1.Value.Length > 0)
                                {
                                    m_phone1 = entry.Phone1.Value;
                                }
                                if (entry.Phone1Extension.Value.Length > 0)
                                {
                                    m_phone1ext = entry.Phone1Extension.Value;
                                }
                                if (entry.Phone1Description.Value.Length > 0)
                                {
                                    m_phone1desc = entry.Phone1Description.Value;
                                }

                                if (entry.Phone2.Value.Length > 0)
                                {
                                    m_phone2 = entry.Phone2.Value;
                                }
                                if (entry.Phone2Extension.Value.Length > 0)
                                {
                                    m_phone2ext = entry.Phone2Extension.Value;
                                }
                                if (entry.Phone2Description.Value.Length > 0)
                                {
                                    m_phone2desc = entry.Phone2Description.Value;
                                }
                                if (entry.Phone3.Value.Length > 0)
                                {
                                    m_phone3 = entry.Phone3.Value;
                                }
                                if (entry.Phone3Extension.Value.Length > 0)
                                {
                                    m_phone3ext = entry.Phone3Extension.Value;
                                }
                                if (entry.Phone3Description.Value.Length > 0)
                                {
                                    m_phone3desc = entry.Phone3Description.Value;
                                }

                                if (entry.Phone4.Value.Length > 0)
                                {
                                    m_phone4 = entry.Phone4.Value;
                                }
                                if (entry.Phone4Extension.Value.Length > 0)
                                {
                                    m_phone4ext = entry.Phone4Extension.Value;
                                }
                                if (entry.Phone4Description.Value.Length > 0)
                                {
                                    m_phone4desc = entry.Phone4Description.Value;
                                }

                                // UDF's
                                string em1 = null, em2 = null, em3 = null, ws = null;
                                foreach (Valraria.Data.MxField field in entry.FieldList)
                                {
                                    int udfTypeid = field.OptionListId; // get typeId
                                    // OptionListId identifies the system type of each field.
                                    // Fields that are not MxString are ignored even when their id
                                    // matches.
                                    switch (udfTypeid)
                                    {
                                    case (int)SYSTEM_TYPEID_AB.EMAIL1:
                                            if (field is MxString) { em1 = (field as MxString).Value; }                                        
                                        break;
                                    case (int)SYSTEM_TYPEID_AB.EMAIL2:
                                            if (field is MxString) { em2 = (field as MxString).Value; }
                                        break;
                                    case (int)SYSTEM_TYPEID_AB.EMAIL3:
                                            if (field is MxString) { em3 = (field as MxString).Value; }
                                        break;
                                    case (int)SYSTEM_TYPEID_AB.WEBSITE:
                                            if (field is MxString) { ws = (field as MxString).Value; }
                                        break;
                                    default:
                                        break;
                                    }
                                    
                                
                                }
                                // The parent's values are stored before the loop over a's own
                                // fields. A matching MxString field on the default entry itself
                                // replaces them there.
                                if (em1 != null) { m_email1 = em1; }
                                if (em2 != null) { m_email2 = em2; }
                                if (em3 != null) { m_email3 = em3; }
                                if (ws != null) { m_website = ws; }
                            }
                        }
                        catch
                        {
                            // error from abAccess.ReadList() - not a big deal, just leave blanks for address/phones
                        }
                    }

                }
                else if (defaultEntryType == "Individual")
                {
                    // A default Individual clears only the key and last name. The remaining values
                    // taken from a are kept.
                    m_key = "";
                    m_lastname = "";
                }

            }

            // Check for other users private entry rights
            bool readAccess = false;
            bool writeAccess = false;

            // The right to modify other users' private entries grants full access without asking
            // erAccess at all.
            if (user.Rights.AllowModifyOtherUsersPrivateEntries.Value)
            {
                readAccess = true;
                writeAccess = true;
            }
            else
            {
                // A null erAccess means access is not restricted, so the entry becomes writable.
                // Otherwise CheckUserAccessRights sets both flags for the logged-in user.
                if (erAccess != null)
                    erAccess.CheckUserAccessRights(a.Key, erAccess.GetLoggedInUserKey(), ref readAccess, ref writeAccess);
                else
                {
                    readAccess = true;
                    writeAccess = true;
                }

            }

            // "ReadOnly" is "1" when write access is false.
            m_readonly = writeAccess ? "0" : "1";
            // These fields are blanked for every record, so they stay empty unless the by-key
            // block below fills them.
            m_partnername = "";
            m_partnerKey = "";
            m_reportsto = "";
            m_reportstoKey = "";

            List<JsonNode> phoneNamesArray = new List<JsonNode>();
            List<JsonNode> emailNamesArray = new List<JsonNode>();
            // Everything in this block needs more reads, so it runs only when the caller asked for
            // one record by key.
            if (bSearchingByKey)
            {
                // Work out the calculated fields that take a further lookup - only if this is a single record result (won't work for a 
                // multi sync, reduce processing significantly)

                // Partner
                System.Collections.Hashtable ht = new System.Collections.Hashtable();
                // Only the first partner returned is kept. Its key goes through ToAbEntryKey, the
                // same normalisation applied to m_key.
                AbEntryList partnerList = abAccess.ReadPartnerList(a, ref ht);
                if (partnerList.Count > 0)
                {
                    m_partnerKey = AbEntry.ToAbEntryKey(partnerList[0].Key);
                    m_partnername = partnerList[0].FullName.Value;
                }

                // Reports to
                if (reportstoKey.Length > 0)
                {
                    // The reports-to key was recorded only for contacts, so this lookup never runs
                    // for any other entry type.
                    AbEntryList reportsToList = abAccess.ReadList(Valraria.Data.MxSearchString.MakeKEY(reportstoKey), 1);
                    if (reportsToList.Count > 0)
                    {
                        m_reportstoKey = AbEntry.ToAbEntryKey(reportsToList[0].Key);
                        m_reportsto = reportsToList[0].FullName.Value;
                    }
                }

                //MaxPhoneNames - Name of pre-defined phone fields
                Dictionary<string, int> dPhones = new Dictionary<string, int>();
                Dictionary<string, int> dEmails = new Dictionary<string, int>();
                // The record's own phone descriptions go first, in slot order 1 to 4. Empty
                // descriptions are skipped.
                if (m_phone1desc.Length > 0 && dPhones.ContainsKey(m_phone1desc.ToUpperInvariant()) == false)
                {
                    dPhones.Add(m_phone1desc.ToUpperInvariant(), 0);
                    phoneNamesArray.Add(new JsonNode(m_phone1desc));
                }
                if (m_phone2desc.Length > 0 && dPhones.ContainsKey(m_phone2desc.ToUpperInvariant()) == false)
                {
                    dPhones.Add(m_phone2desc.ToUpperInvariant(), 0);
                    phoneNamesArray.Add(new JsonNode(m_phone2desc));
                }
                if (m_phone3desc.Length > 0 && dPhones.ContainsKey(m_phone3desc.ToUpperInvariant()) == false)
                {
                    dPhones.Add(m_phone3desc.ToUpperInvariant(), 0);
                    phoneNamesArray.Add(new JsonNode(m_phone3desc));
                }
                if (m_phone4desc.Length > 0 && dPhones.ContainsKey(m_phone4desc.ToUpperInvariant()) == false)
                {
                    dPhones.Add(m_phone4desc.ToUpperInvariant(), 0);
                    phoneNamesArray.Add(new JsonNode(m_phone4desc));
                }

                // Email labels are collected the same way, from the three email descriptions in
                // slot order.
                if (m_email1desc.Length > 0 && dEmails.ContainsKey(m_email1desc.ToUpperInvariant()) == false)
                {
                    dEmails.Add(m_email1desc.ToUpperInvariant(), 0);
                    emailNamesArray.Add(new JsonNode(m_email1desc));
                }
                if (m_email2desc.Length > 0 && dEmails.ContainsKey(m_email2desc.ToUpperInvariant()) == false)
                {
                    dEmails.Add(m_email2desc.ToUpperInvariant(), 0);
                    emailNamesArray.Add(new JsonNode(m_email2desc));
                }
                if (m_email3desc.Length > 0 && dEmails.ContainsKey(m_email3desc.ToUpperInvariant()) == false)
                {
                    dEmails.Add(m_email3desc.ToUpperInvariant(), 0);
                    emailNamesArray.Add(new JsonNode(m_email3desc));
                }

                // Phone and email names, not sure how to get them through the object model so use option list directly
                if (optionAccess == null) { optionAccess = MaxUser.GetOptionAccess(userSession); }

                // optionAccess is created just above when the caller passed null, and the caller
                // gets it back through ref.
                Valraria.Data.OptionList options;

                // Phone type names
                options = optionAccess.ReadList(82044, "", "", 0, true);
                // Labels from the option list come after the record's own labels. Any label
                // already seen, in any case, is skipped, so each name appears once.
                foreach (Valraria.Data.Option option in options)
                {
                    if (option.FieldValue.Length > 0 && dPhones.ContainsKey(option.FieldValue.ToUpperInvariant()) == false)
                    {
                        phoneNamesArray.Add(new JsonNode(option.FieldValue));
                        dPhones.Add(option.FieldValue.ToUpperInvariant(), 0);
                    }
                }

                // Email names
                options = optionAccess.ReadList(82045, "", "", 0, true);
                // Email names follow the same merge rule as phone names, with their own duplicate
                // dictionary.
                foreach (Valraria.Data.Option option in options)
                {
                    if (option.FieldValue.Length > 0 && dEmails.ContainsKey(option.FieldValue.ToUpperInvariant()) == false)
                    {
                        emailNamesArray.Add(new JsonNode(option.FieldValue));
                        dEmails.Add(option.FieldValue.ToUpperInvariant(), 0);
                    }
                }

            }

            // check for mandatory UDFs
            if ((bSearchingByKey && defaultEntryType == null))
            {
                // some edge to work out if there are any mandatory udfs for this entry.
                // note invalid UDFs will never be passed back to the client from the server, so we don't need to perform that extra check

                // check UDFs only - need to look up all the system UDF's...
                if (udfAccess == null)
                {
                    // The new access object is given back through ref, so later calls reuse it and
                    // do not create it again.
                    udfAccess = MaxUdf.GetUdfAccess(userSession);
                }
                // The check runs only for a single existing record, never for default entries,
                // because those have no stored UDFs.
                UdfDefinitionList udfDefList = udfAccess.ReadUdfDefinitionAndUdfList(a.Key, false);
                // Only UDFs with no system Field that are both mandatory and modifiable count. One
                // match is enough to set the flag, and it is never cleared.
                foreach (UdfDefinition udfDef in udfDefList)
                {
                    // type id is not null is a system Udf.system UDF's don't count
                    if (udfDef.Field == null && udfDef.Mandatory && udfDef.Modifiable) { bMandatoryUdfs = true; }
                }
            }

            // When the record was not looked up by key, both arrays are empty and serialise as
            // empty JSON arrays.
            m_phoneNames = new JsonNode(phoneNamesArray);
            m_emailNames = new JsonNode(emailNamesArray);

            // System UDF's

            List<JsonNode> udfArray = new List<JsonNode>();

            // For this record, what ids are defined as existing?
            Dictionary<int, int> definedIds = new Dictionary<int, int>();

            // Default UDFs, or what a new contact took from its parent
            m_email1 = m_email1 ?? "";
            // The null-coalescing assignments turn every email and website value that is still
            // null into "". A value taken from a parent is kept until a's own field replaces it in
            // the loop below.
            m_email2 = m_email2 ?? "";
            m_email3 = m_email3 ?? "";
            m_website = m_website ?? "";

            // This can be slow - although most of the information are all blank in system UDF's...
            foreach (Valraria.Data.MxField field in a.FieldList)
            {
                // A field is handled only if its OptionListId is one of the eight system ids
                // listed below. Every other field is ignored, so regular UDFs never reach
                // udfArray.
                int udfTypeid = field.OptionListId; // get typeId

                switch (udfTypeid)
                {
                    case (int)SYSTEM_TYPEID_AB.EMAIL1:
                    case (int)SYSTEM_TYPEID_AB.EMAIL2:
                    case (int)SYSTEM_TYPEID_AB.EMAIL3:
                    case (int)SYSTEM_TYPEID_AB.WEBSITE:
                    case (int)SYSTEM_TYPEID_AB.CALL:
                    case (int)SYSTEM_TYPEID_AB.CALLRESULT:
                    case (int)SYSTEM_TYPEID_AB.CALL_LASTDATE:
                    case (int)SYSTEM_TYPEID_AB.MAXEXCHANGE:
                        // extract the default values
                        {
                            // The email and website ids are copied into their own fields. continue
                            // then moves on to the next field, so these ids never reach udfArray
                            // or definedIds.
                            switch (udfTypeid)
                            {
                                case (int)SYSTEM_TYPEID_AB.EMAIL1:
                                    if (field is MxString) { m_email1 = (field as MxString).Value; }
                                    continue;
                                case (int)SYSTEM_TYPEID_AB.EMAIL2:
                                    if (field is MxString) { m_email2 = (field as MxString).Value; }
                                    continue;
                                case (int)SYSTEM_TYPEID_AB.EMAIL3:
                                    if (field is MxString) { m_email3 = (field as MxString).Value; }
                                    continue;
                                case (int)SYSTEM_TYPEID_AB.WEBSITE:
                                    if (field is MxString) { m_website = (field as MxString).Value; }
                                    continue;
                                default:
                                    break;
                            }
                        }

                        // fall through and extract details for out of the blank UDF fields list
                        definedIds.Add(udfTypeid, 0);

                        Dictionary<string, JsonNode> udfValue = new Dictionary<string, JsonNode>();
                        udfValue.Add("Type_Id", new JsonNode(udfTypeid.ToString()));
                        // The description is looked up by type id, and the call may create or
                        // reuse udfAccess and sysUdfAccess through ref.
                        udfValue.Add("Description", new JsonNode(MaxUdf.GetSystemUdfName(udfTypeid, userSession, ref udfAccess, ref sysUdfAccess)));

                        JsonNode value = null;

                        // String fields keep their raw value, and table fields are sent as their
                        // friendly text. Any other field type is sent as an empty value.
                        if (field is Valraria.Data.MxString)
                        {
                            Valraria.Data.MxString s = (Valraria.Data.MxString)field;
                            value = new JsonNode(s.Value);
                        }
                        else if (field is Valraria.Data.MxTable)
                        {
                            Valraria.Data.MxTable t = (Valraria.Data.MxTable)field;
                            value = new JsonNode(t.ToFriendlyString());
                        }
                        else
                        {
                            value = new JsonNode("");
                        }

                        udfValue.Add("Value", value);

                        udfArray.Add(new JsonNode(udfValue));

                        break;
                    default:
                        break;
                }


            }

            // For remaining ypes that are known that were blank in the record, add them as blank fields
            foreach (SYSTEM_TYPEID_AB typeid in Enum.GetValues(typeof(SYSTEM_TYPEID_AB)))
            {
                // Contacts never get a MAXEXCHANGE entry, not even a blank one. Any MAXEXCHANGE
                // value a contact has was already added in the loop above.
                if (bContact && typeid == SYSTEM_TYPEID_AB.MAXEXCHANGE)
                {
                    // skip Max_Exchange for contacts
                    continue;
                }

                // The && means MaxExchangeUDFExists is called only for MAXEXCHANGE, and only for
                // entries that are not contacts.
                if ((typeid == SYSTEM_TYPEID_AB.MAXEXCHANGE) && !MaxUdf.MaxExchangeUDFExists(userSession, ref sysUdfAccess))
                {
                    // for servers that don't have MaxExchange, skip it.
                    continue;
                }

                switch (typeid)
                {
                    // The email and website ids are never added as blank UDFs, because they always
                    // have their own fields.
                    case SYSTEM_TYPEID_AB.EMAIL1:
                    case SYSTEM_TYPEID_AB.EMAIL2:
                    case SYSTEM_TYPEID_AB.EMAIL3:
                    case SYSTEM_TYPEID_AB.WEBSITE: // extract the default values
                        continue;
                    default:
                        break;
                }

                // Skipping ids already added keeps each system id to one entry. The record's
                // fields come first in FieldList order, followed by the missing ids with blank
                // values in enum order.
                if (definedIds.ContainsKey((int)typeid)) continue;

                Dictionary<string, JsonNode> udfValue = new Dictionary<string, JsonNode>();
                udfValue.Add("Type_Id", new JsonNode(((int)typeid).ToString()));
                udfValue.Add("Description", new JsonNode(MaxUdf.GetSystemUdfName((int)typeid, userSession, ref udfAccess, ref sysUdfAccess)));
                udfValue.Add("Value", new JsonNode(""));
                udfArray.Add(new JsonNode(udfValue));
            }

            m_udfvalues = new JsonNode(udfArray);
        }

        /// <summary>
        /// The numeric values of these members are what GetSortFieldIndex returns and what
        /// CompareByField casts back. Reordering them changes those numbers.
        /// </summary>
        private enum SORTFIELD
        {
            TYPE,
            COMPANY,
            NAME,
            MRMS,
            FIRSTNAME,
            MIDDLENAME,
            LASTNAME,
            DEPARTMENT,
            DIVISION,
            POSITION,
            SALUTATION,
            ADDRESS1,
            ADDRESS2,
            CITY,
            STATE,
            ZIP,
            COUNTRY,
            PHONE1,
            PHONE1EXT,
            PHONE2,
            PHONE2EXT,
            PHONE3,
            PHONE3EXT,
            PHONE4,
            PHONE4EXT,
            TERRITORY,
            TERRITORYSTATUS,
            ACCOUNTMANAGER,
            SALESLEAD,
            EMAIL1,
            EMAIL2,
            EMAIL3,
            WEBSITE
        }

        // corresponds with SORTFIELD enum
        public override int GetSortFieldIndex(string fieldName)
        {
            // Maps a client field name to its SORTFIELD number. For example, "Initial" gives
            // MIDDLENAME, which is 5, and "Title" gives POSITION. A name that is not listed gives
            // -1.
            switch (fieldName)
            {
                case "ClientType":
                    return (int)SORTFIELD.TYPE;
                case "Company":
                    return (int)SORTFIELD.COMPANY;
                case "Name":
                    return (int)SORTFIELD.NAME;
                case "MrMs":
                    return (int)SORTFIELD.MRMS;
                case "First_Name":
                    return (int)SORTFIELD.FIRSTNAME;
                case "Initial":
                    return (int)SORTFIELD.MIDDLENAME;
                case "Last_Name":
                    return (int)SORTFIELD.LASTNAME;
                case "Department":
                    return (int)SORTFIELD.DEPARTMENT;
                case "Division":
                    return (int)SORTFIELD.DIVISION;
                case "Title":
                    return (int)SORTFIELD.POSITION;
                case "Salutation":
                    return (int)SORTFIELD.SALUTATION;
                case "Address_Line_1":
                    return (int)SORTFIELD.ADDRESS1;
                case "Address_Line_2":
                    return (int)SORTFIELD.ADDRESS2;
                case "City":
                    return (int)SORTFIELD.CITY;
                case "State_Province":
                    return (int)SORTFIELD.STATE;
                case "Zip_Code":
                    return (int)SORTFIELD.ZIP;
                case "Country":
                    return (int)SORTFIELD.COUNTRY;
                case "Phone_1":
                    return (int)SORTFIELD.PHONE1;
                case "Phone_1_Extension":
                    return (int)SORTFIELD.PHONE1EXT;
                case "Phone_2":
                    return (int)SORTFIELD.PHONE2;
                case "Phone_2_Extension":
                    return (int)SORTFIELD.PHONE2EXT;
                case "Phone_3":
                    return (int)SORTFIELD.PHONE3;
                case "Phone_3_Extension":
                    return (int)SORTFIELD.PHONE3EXT;
                case "Phone_4":
                    return (int)SORTFIELD.PHONE4;
                case "Phone_4_Extension":
                    return (int)SORTFIELD.PHONE4EXT;
                case "Territory":
                    return (int)SORTFIELD.TERRITORY;
                case "TerritoryStatus":
                    return (int)SORTFIELD.TERRITORYSTATUS;
                case "Assigned_To":
                    return (int)SORTFIELD.ACCOUNTMANAGER;
                case "Lead_Status":
                    return (int)SORTFIELD.SALESLEAD;
                case "Email_1":
                    return (int)SORTFIELD.EMAIL1;
                case "Email_2":
                    return (int)SORTFIELD.EMAIL2;
                case "Email_3":
                    return (int)SORTFIELD.EMAIL3;
                case "Web_Site":
                    return (int)SORTFIELD.WEBSITE;

                default:
                    return -1;

            }
        }


        /// <summary>
        /// Compares this record with b on one field, using the SORTFIELD number taken from
        /// GetSortFieldIndex. b is cast directly, so passing a different MaxSearchableData type
        /// throws InvalidCastException.
        /// </summary>
        public override int CompareByField(MaxSearchableData b, int fieldIndex)
        {
            // The string comparisons use CompareTo, which follows the current culture, so the
            // ordering can change with the server's culture settings.
            MaxClientData o = (MaxClientData)b;

            SORTFIELD sortField = (SORTFIELD)fieldIndex;

            switch (sortField)
            {
                case SORTFIELD.TYPE:
                    return m_type.CompareTo(o.m_type);
                case SORTFIELD.COMPANY:
                    // Sorting by Company compares the composite sort key instead of m_company.
                    // This groups each company with its contacts, and puts entries without a
                    // company, under "A|", before every "C|" key.
                    return m_companySortString.CompareTo(o.m_companySortString);
                case SORTFIELD.NAME:
                    return m_name.CompareTo(o.m_name);
                case SORTFIELD.MRMS:
                    return m_mrms.CompareTo(o.m_mrms);
                case SORTFIELD.FIRSTNAME:
                    return m_firstname.CompareTo(o.m_firstname);
                case SORTFIELD.MIDDLENAME:
                    return m_middlename.CompareTo(o.m_middlename);
                case SORTFIELD.LASTNAME:
                    return m_lastname.CompareTo(o.m_lastname);
                case SORTFIELD.DEPARTMENT:
                    return m_department.CompareTo(o.m_department);
                case SORTFIELD.DIVISION:
                    return m_division.CompareTo(o.m_division);
                case SORTFIELD.POSITION:
                    return m_position.CompareTo(o.m_position);
                case SORTFIELD.SALUTATION:
                    return m_salutation.CompareTo(o.m_salutation);

                case SORTFIELD.ADDRESS1:
                    return m_address1.CompareTo(o.m_address1);
                case SORTFIELD.ADDRESS2:
                    return m_address2.CompareTo(o.m_address2);
                case SORTFIELD.CITY:
                    return m_city.CompareTo(o.m_city);
                case SORTFIELD.STATE:
                    return m_state.CompareTo(o.m_state);
                case SORTFIELD.ZIP:
                    return m_zip.CompareTo(o.m_zip);
                case SORTFIELD.COUNTRY:
                    return m_country.CompareTo(o.m_country);

                case SORTFIELD.PHONE1:
                    return m_phone1.CompareTo(o.m_phone1);
                case SORTFIELD.PHONE1EXT:
                    return m_phone1ext.CompareTo(o.m_phone1ext);
                case SORTFIELD.PHONE2:
                    return m_phone2.CompareTo(o.m_phone2);
                case SORTFIELD.PHONE2EXT:
                    return m_phone2ext.CompareTo(o.m_phone2ext);
                case SORTFIELD.PHONE3:
                    return m_phone3.CompareTo(o.m_phone3);
                case SORTFIELD.PHONE3EXT:
                    return m_phone3ext.CompareTo(o.m_phone3ext);
                case SORTFIELD.PHONE4:
                    return m_phone4.CompareTo(o.m_phone4);
                case SORTFIELD.PHONE4EXT:
                    return m_phone4ext.CompareTo(o.m_phone4ext);

                case SORTFIELD.TERRITORY:
                    return m_territory.CompareTo(o.m_territory);
                case SORTFIELD.TERRITORYSTATUS:
                    return m_territorystatus.CompareTo(o.m_territorystatus);
                case SORTFIELD.ACCOUNTMANAGER:
                    return m_accountmanager.CompareTo(o.m_accountmanager);
                case SORTFIELD.SALESLEAD:
                    return m_saleslead.CompareTo(o.m_saleslead);
                // A field number with no case here makes every pair compare as equal, so the sort
                // leaves those records in no particular order by that field.
                default:
                    return 0;
            }
        }


        /// <summary>
        /// Returns a field by the same names InitFields lists. Scalar values are wrapped in a new
        /// string JsonNode on each call. The three array fields return the stored node itself, and
        /// an unknown name gives an empty string.
        /// </summary>
        public override JsonNode this[string fieldName]
        {
            get
            {

                string ret = null;
                switch (fieldName)
                {
                    case "Key":
                        ret = m_key; break;
                    case "ClientType":
                        ret = m_type; break;
                    case "Company":
                        ret = m_company; break;
                    case "Name":
                        ret = m_name; break;
                    case "MrMs":
                        ret = m_mrms; break;
                    case "First_Name":
                        ret = m_firstname; break;
                    case "Initial":
                        ret = m_middlename; break;
                    case "Last_Name":
                        ret = m_lastname; break;
                    case "Department":
                        ret = m_department; break;
                    case "Division":
                        ret = m_division; break;
                    case "Title":
                        ret = m_position; break;
                    case "Salutation":
                        ret = m_salutation; break;
                    case "AltAddress":
                        ret = m_altaddress; break;
                    case "Address_Line_1":
                        ret = m_address1; break;
                    case "Address_Line_2":
                        ret = m_address2; break;
                    case "City":
                        ret = m_city; break;
                    case "State_Province":
                        ret = m_state; break;
                    case "Zip_Code":
                        ret = m_zip; break;
                    case "Country":
                        ret = m_country; break;
                    case "Phone_1":
                        ret = m_phone1; break;
                    case "Phone_1_Extension":
                        ret = m_phone1ext; break;
                    case "Phone_1_Desc":
                        ret = m_phone1desc; break;
                    case "Phone_2":
                        ret = m_phone2; break;
                    case "Phone_2_Extension":
                        ret = m_phone2ext; break;
                    case "Phone_2_Desc":
                        ret = m_phone2desc; break;
                    case "Phone_3":
                        ret = m_phone3; break;
                    case "Phone_3_Extension":
                        ret = m_phone3ext; break;
                    case "Phone_3_Desc":
                        ret = m_phone3desc; break;
                    case "Phone_4":
                        ret = m_phone4; break;
                    case "Phone_4_Extension":
                        ret = m_phone4ext; break;
                    case "Phone_4_Desc":
                        ret = m_phone4desc; break;
                    case "Email_1_Desc":
                        ret = m_email1desc; break;
                    case "Email_2_Desc":
                        ret = m_email2desc; break;
                    case "Email_3_Desc":
                        ret = m_email3desc; break;
                    case "Reports_To":
                        ret = m_reportsto; break;
                    case "ReportsToKey":
                        ret = m_reportstoKey; break;
                    case "Territory":
                        ret = m_territory; break;
                    case "TerritoryStatus":
                        ret = m_territorystatus; break;
                    case "Assigned_To":
                        ret = m_accountmanager; break;
                    case "ReadOnly":
                        ret = m_readonly; break;
                    case "Partner":
                        ret = m_partnername; break;
                    case "PartnerKey":
                        ret = m_partnerKey; break;
                    case "Lead_Status":
                        ret = m_saleslead; break;
                    case "UdfValues":
                        // These three cases return straight away with the node built in the
                        // constructor instead of wrapping a string.
                        return m_udfvalues;
                    case "Email_1":
                        ret = m_email1; break;
                    case "Email_2":
                        ret = m_email2; break;
                    case "Email_3":
                        ret = m_email3; break;
                    case "Web_Site":
                        ret = m_website; break;
                    case "PhoneNames":
                        return m_phoneNames;
                    case "EmailNames":
                        return m_emailNames;
                    
                    default:
                        ret = "";
                        break;

                }

                return new JsonNode(ret);
            }
        }


        /// <summary>
        /// A static cache shared by every instance. It is filled on the first call to SearchFields
        /// and never rebuilt.
        /// </summary>
        private static Dictionary<String, SearchField> m_SearchFields;

        /// <summary>
        /// Builds the field table on the first call and returns the same dictionary on every later
        /// call. A field given only a name and a type uses that name as both its client name and
        /// its base name.
        /// </summary>
        public static Dictionary<String, SearchField> SearchFields()
        {
            if (m_SearchFields == null)
            {

                List<SearchField> SearchFieldList = new List<SearchField>();            
                // Builds Search Fields for client from the following objects:
                // MaxReference.Client.Objects.AbAbEntry that has properties from:
                // Valraria.Data.AbEntry - Search_Abbr - abbreviated (database) name
                // , XmlSearchFieldType enum

                // Basics
                // Property Name, Enum, Base Abbreviated Name, System.Type.TypeCode
                SearchFieldList.Add(new SearchField("Key", SFTYPE.KEY));
                SearchFieldList.Add(new SearchField("ClientType", "AbEntryType", SFTYPE.STRING));
                SearchFieldList.Add(new SearchField("Company", "CompanyName", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("MrMs", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("First_Name", "FirstName", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Initial", "MiddleName", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Last_Name", "LastName", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Department", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Division", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Title", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Salutation", SFTYPE.STRING, true));
                
                // The base names for the address lines contain spaces, unlike the other base
                // names, so this table keeps them exactly as written.
                SearchFieldList.Add(new SearchField("Address_Line_1", "Address Line 1", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Address_Line_2", "Address Line 2", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("City", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("State_Province", "StateProvince", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Zip_Code", "ZipCode", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Country", SFTYPE.STRING, true));

                // Phones and Emails
                SearchFieldList.Add(new SearchField("Phone", "Phones", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Email", "EmailAddresses", SFTYPE.STRING, true));

                // Needed individually for advanced search to display these correctly
                SearchFieldList.Add(new SearchField("Email_1", "EmailAddress1", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Email_2", "EmailAddress2", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Email_3", "EmailAddress3", SFTYPE.STRING, true));
                SearchFieldList.Add(new SearchField("Web_Site", "Website", SFTYPE.STRING, true));

                // System.Search UDF's
                SearchFieldList.Add(new SearchField("DoNotSolicit", SFTYPE.SYSUDF));
                SearchFieldList.Add(new SearchField("Category", SFTYPE.SYSUDF));

                // Territory and Territory Status
                SearchFieldList.Add(new SearchField("Territory", "Territory_Id", SFTYPE.STRING));
                SearchFieldList.Add(new SearchField("TerritoryStatus", "Territory_Status", SFTYPE.STRING));

                // Users - this (Assigned To rather than AssignedTo) is what Web uses
                // looking up user description then doing a query using a numeric is quicker than querying a quoted string
                SearchFieldList.Add(new SearchField("Assigned_To", "AccountManager", SFTYPE.USER));

                // Lead status
                SearchFieldList.Add(new SearchField("Lead_Status", "LeadStatus", SFTYPE.STRING));

                SearchFieldList.Add(new SearchField("MaxExchange", SFTYPE.SYSUDF));

                // search fields from sample app - Last Name or Company name search
                SearchFieldList.Add(new SearchField("LastNameOrCompany", SFTYPE.STRING, true));
                
                // convert list to dictionary to allow accessing field by its name...
                Dictionary<string, SearchField> fields = new Dictionary<string, SearchField>();

                foreach (SearchField s in SearchFieldList)
                {
                    // Dictionary.Add throws on a repeated name, so every client field name in the
                    // list above must be unique.
                    fields.Add(s.m_name, s);
                }
                m_SearchFields = fields;
            }
            return m_SearchFields;
        }

        /// <summary>
        /// Returns a new list on each call, so a caller can change it without affecting others.
        /// Each name matches an indexer case, and the order is the order in which fields are
        /// listed.
        /// </summary>
        public static List<String> InitFields()
        {
            List<String> m_initFieldsClient = new List<String>();

            m_initFieldsClient.Add("ClientType");
            m_initFieldsClient.Add("Key");
            m_initFieldsClient.Add("Company");
            m_initFieldsClient.Add("Name");
            m_initFieldsClient.Add("MrMs");
            m_initFieldsClient.Add("First_Name");
            m_initFieldsClient.Add("Initial");
            m_initFieldsClient.Add("Last_Name");
            m_initFieldsClient.Add("Department");
            m_initFieldsClient.Add("Division");
            m_initFieldsClient.Add("Title");
            m_initFieldsClient.Add("Salutation");
            m_initFieldsClient.Add("AltAddress");
            m_initFieldsClient.Add("Address_Line_1");
            m_initFieldsClient.Add("Address_Line_2");
            m_initFieldsClient.Add("City");
            m_initFieldsClient.Add("State_Province");
            m_initFieldsClient.Add("Zip_Code");
            m_initFieldsClient.Add("Country");
            m_initFieldsClient.Add("Phone_1");
            m_initFieldsClient.Add("Phone_1_Extension");
            m_initFieldsClient.Add("Phone_1_Desc");
            m_initFieldsClient.Add("Phone_2");
            m_initFieldsClient.Add("Phone_2_Extension");
            m_initFieldsClient.Add("Phone_2_Desc" );
            m_initFieldsClient.Add("Phone_3" );
            m_initFieldsClient.Add("Phone_3_Extension");
            m_initFieldsClient.Add("Phone_3_Desc" );
            m_initFieldsClient.Add("Phone_4");
            m_initFieldsClient.Add("Phone_4_Extension");
            m_initFieldsClient.Add("Phone_4_Desc");
            m_initFieldsClient.Add("Email_1_Desc");
            m_initFieldsClient.Add("Email_2_Desc");
            m_initFieldsClient.Add("Email_3_Desc");
            m_initFieldsClient.Add("Reports_To");
            m_initFieldsClient.Add("ReportsToKey");
            m_initFieldsClient.Add("Territory");
            m_initFieldsClient.Add("TerritoryStatus" );
            m_initFieldsClient.Add("Assigned_To");
            // "ReadOnly" is "1" when the current user lacks write access to this entry.
            m_initFieldsClient.Add("ReadOnly");
            m_initFieldsClient.Add("Partner");
            m_initFieldsClient.Add("PartnerKey");
            m_initFieldsClient.Add("Lead_Status");
            m_initFieldsClient.Add("Email_1");
            m_initFieldsClient.Add("Email_2");
            m_initFieldsClient.Add("Email_3");
            m_initFieldsClient.Add("Web_Site");
            // The last three names return the stored JSON arrays rather than strings, so a reader
            // must treat these values as arrays.
            m_initFieldsClient.Add("UdfValues");
            m_initFieldsClient.Add("PhoneNames");
            m_initFieldsClient.Add("EmailNames");
            return m_initFieldsClient;
        }
    }
}
