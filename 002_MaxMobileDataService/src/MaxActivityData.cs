/*
 * Shared base for activity search results that holds the display and sort values of one activity.
 * AddWithPhoneEmail fills the With text, parent description, contact key, phones and e-mails for a
 * whole result list in bulk. It first sorts parent keys into address-book, case and opportunity
 * sets, then runs one OR query per set. Case and opportunity reads add their contact and parent
 * keys to the address-book set, so a single final address-book read covers everything the second
 * loop looks up. GetSortFieldIndex and CompareByField let the generic search code sort activities
 * by a named column.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using Valraria.Data;

namespace MaxMobileDataService
{
    public abstract class MaxActivityData : MaxSearchableData
    {
        /// <summary>
        /// Values returned by GetSortFieldIndex and switched on in CompareByField. They are also
        /// the integer fieldIndex the base class passes back.
        /// </summary>
        protected enum SORTFIELD
        {
            SCHEDULE_DATE = 0,
            ALARM = 1,
            LEADDATE = 2,
            COMPLETED = 3,
            TEXTCOL = 4,
            WITH = 5,
            OWNER = 6,
            PRIORITY = 7
        }

        /// <summary>
        /// Sort and display values. AddWithPhoneEmail sets m_with, m_phone, m_email and m_parent.
        /// </summary>
        internal DateTime m_dateTime;
        internal String m_alarm;
        internal DateTime m_leadDate;
        internal String m_completed;
        internal String m_text;
        internal String m_owner;
        internal String m_priority;
        internal JsonNode m_phone;
        internal JsonNode m_email;
        internal JsonNode m_parent;
        internal String m_with;

        /// <summary>
        /// m_parentKey is read to find the related record. m_contactKey is set to the address-book
        /// key the With text came from, or "" when none was found.
        /// </summary>
        protected String m_parentKey;
        protected String m_contactKey;

        public override string getSearchType()
        {
            return "ActivitySearch";
        }

        /// <summary>
        /// Both "App_Date" and "Schedule_Date" sort by the schedule date. Any unknown name gives
        /// -1, which CompareByField treats as equal (0).
        /// </summary>
        public override int GetSortFieldIndex(string fieldName)
        {
            switch (fieldName)
            {
                case "App_Date":
                case "Schedule_Date":
                    return (int)SORTFIELD.SCHEDULE_DATE;
                case "Alarm":
                    return (int)SORTFIELD.ALARM;
                case "Lead_Date":
                    return (int)SORTFIELD.LEADDATE;
                case "Completed":
                    return (int)SORTFIELD.COMPLETED;
                case "TextCol":
                    return (int)SORTFIELD.TEXTCOL;
                case "With":
                    return (int)SORTFIELD.WITH;
                case "Owner":
                    return (int)SORTFIELD.OWNER;
                case "Priority":
                    return (int)SORTFIELD.PRIORITY;
            }

            return -1;
        }

        /// <summary>
        /// b must be a MaxActivityData because of the cast. String columns compare with
        /// String.CompareTo, a culture-sensitive ordinal-free comparison, and date columns compare
        /// chronologically.
        /// </summary>
        public override int CompareByField(MaxSearchableData b, int fieldIndex)
        {
            SORTFIELD sf = (SORTFIELD)fieldIndex;
            MaxActivityData actB = (MaxActivityData)b;

            switch (sf)
            {
                case SORTFIELD.SCHEDULE_DATE:
                    return m_dateTime.CompareTo(actB.m_dateTime);
                case SORTFIELD.ALARM:
                    return m_alarm.CompareTo(actB.m_alarm);
                case SORTFIELD.LEADDATE:
                    return m_leadDate.CompareTo(actB.m_leadDate);
                case SORTFIELD.COMPLETED:
                    return m_completed.CompareTo(actB.m_completed);
                case SORTFIELD.TEXTCOL:
                    return m_text.CompareTo(actB.m_text);
                case SORTFIELD.WITH:
                    return m_with.CompareTo(actB.m_with);
                case SORTFIELD.OWNER:
                    return m_owner.CompareTo(actB.m_owner);
                case SORTFIELD.PRIORITY:
                    return m_priority.CompareTo(actB.m_priority);
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Maps a key's object type to a one-letter code. Company, Individual and Contact all count
        /// as "A", and an unrecognized type gives "". AddWithPhoneEmail only acts on "A", "C" and
        /// "O".
        /// </summary>
        public static String GetKeyType(String sKey)
        {
            MxKey key = new MxKey(sKey);
            if (key.IsForObject("AbEntry") || key.IsForObject("Company") || key.IsForObject("Individual") || key.IsForObject("Contact"))
                return "A";
            else if (key.IsForObject("CSCase"))
                return "C";
            else if (key.IsForObject("Opportunity"))
                return "O";
            else if (key.IsForObject("Campaign"))
                return "M";
            else if (key.IsForObject("ActionPlan"))
                return "N";
            else if (key.IsForObject("Appointment"))
                return "P";
            else if (key.IsForObject("Task"))
                return "T";
            else
                return "";
        }

        /// <summary>
        /// Fills every activity in the list. Each entry must be a MaxActivityData, and the session
        /// must hold the address book master, the login string and, for case follow-ups, a Double
        /// under "SYS_TimeOffset". bWithPrefix chooses between "With: name" and the bare name, and
        /// between a personal-appointment text and "" when there is no contact.
        /// </summary>
        public static void AddWithPhoneEmail(List<MaxSearchableData> activities, Session userSession, bool bWithPrefix)
        {
            AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            String sLoginString = (String)userSession["SYS_LoginString"];

            HashSet<String> abKeys = new HashSet<string>();
            HashSet<String> caseKeys = new HashSet<string>();
            HashSet<String> oppKeys = new HashSet<string>();

            foreach (MaxSearchableData d in activities)
            {
                MaxActivityData activity = (MaxActivityData)d;

                // Activities without a parent key are left out of all three sets and later get
                // only the defaults set at the end.
                if (activity.m_parentKey != null && activity.m_parentKey.Length > 0)
                {
                    String sKeyType = GetKeyType(activity.m_parentKey);
                    if (sKeyType == "A")
                    {
                        if (!abKeys.Contains(activity.m_parentKey))
                        {
                            abKeys.Add(activity.m_parentKey);
                        }
                    }
                    else if (sKeyType == "C")
                    {
                        if (!caseKeys.Contains(activity.m_parentKey))
                        {
                            caseKeys.Add(activity.m_parentKey);
                        }
                    }
                    else if (sKeyType == "O")
                    {
                        if (!oppKeys.Contains(activity.m_parentKey))
                        {
                            oppKeys.Add(activity.m_parentKey);
                        }
                    }
                }
            }

            Dictionary<String, AbEntry> entries = new Dictionary<string, AbEntry>();
            Dictionary<String, Valraria.Data.CSCase> cases = new Dictionary<string, Valraria.Data.CSCase>();
            Dictionary<String, Opportunity> opps = new Dictionary<string, Opportunity>();

            // Case parents are read in one query. Each key is wrapped by MakeKEY and the results
            // are ORed.
            if (caseKeys.Count > 0)
            {
                String[] orKeys = new String[caseKeys.Count];
                Int32 k = 0;
                foreach (String key in caseKeys)
                {
                    orKeys[k++] = MxSearchString.MakeKEY(key);
                }
                String csWhere = MxSearchString.MakeOR(orKeys);
                CSCaseAccess caseAccess = abm.CreateCSCaseAccess(sLoginString);
                caseAccess.PopulateFieldLabels = false;
                // A failed case read is ignored. Those activities still get a "C" parent with
                // "n/a" values, and their With text comes from the parent key itself.
                try
                {
                    Valraria.Data.CSCaseList caseList = caseAccess.ReadList(csWhere);
                    foreach (Valraria.Data.CSCase c in caseList)
                    {
                        String key = c.Key;
                        if (!cases.ContainsKey(key))
                        {
                            cases.Add(key, c);
                        }
                        // The case contact (if any) and the case's parent are queued for the
                        // address-book read, because the second loop shows them instead of the
                        // case.
                        if (c.ContactKey.Value.Length > 0)
                        {
                            if (!abKeys.Contains(c.ContactKey.Value))
                            {
                                abKeys.Add(c.ContactKey.Value);
                            }
                        }
                        if (!abKeys.Contains(c.ParentKey))
                        {
                            abKeys.Add(c.ParentKey);
                        }
                    }
                }
                catch { }
            }

            // Opportunities follow the same pattern as cases: one ORed read, failures ignored, and
            // contact and parent keys queued for the address-book read.
            if (oppKeys.Count > 0)
            {
                String[] orKeys = new String[oppKeys.Count];
                Int32 k = 0;
                foreach (String key in oppKeys)
                {
                    orKeys[k++] = MxSearchString.MakeKEY(key);
                }
                String csWhere = MxSearchString.MakeOR(orKeys);
                OpportunityAccess oppAccess = abm.CreateOpportunityAccess(sLoginString);
                oppAccess.PopulateFieldLabels = false;
                try
                {
                    Valraria.Data.OpportunityList oppList = oppAccess.ReadList(csWhere);
                    foreach (Valraria.Data.Opportunity o in oppList)
                    {
                        String key = o.Key;
                        if (!opps.ContainsKey(key))
                        {
                            opps.Add(key, o);
                        }
                        if (o.ContactKey.Value.Length > 0)
                        {
                            if (!abKeys.Contains(o.ContactKey.Value))
                            {
                                abKeys.Add(o.ContactKey.Value);
                            }
                        }
                        if (!abKeys.Contains(o.ParentKey))
                        {
                            abKeys.Add(o.ParentKey);
                        }
                    }
                }
                catch { }
            }

            // abKeys now holds direct address-book parents plus the contacts and parents of the
            // cases and opportunities read above. Unlike the two reads above, a failure here is
            // not caught.
            if (abKeys.Count > 0)
            {
                String[] orKeys = new String[abKeys.Count];
                Int32 k = 0;
                foreach (String key in abKeys)
                {
                    orKeys[k++] = MxSearchString.MakeKEY(key);
                }
                String csWhere = MxSearchString.MakeOR(orKeys);
                AbEntryAccess abAccess = abm.CreateAbEntryAccess(sLoginString);
                abAccess.PopulateFieldLabels = false;
                // Requests the three e-mail fields (option list ids 58850, 58852 and 58853). The e-mail
                // loop below finds the addresses by these same ids.
                ArrayList requestedFields = new ArrayList();
                requestedFields.Add((int)SYSTEM_TYPEID_AB.EMAIL1);
                requestedFields.Add((int)SYSTEM_TYPEID_AB.EMAIL2);
                requestedFields.Add((int)SYSTEM_TYPEID_AB.EMAIL3);
                AbEntryList abList = abAccess.ReadListFull(csWhere, requestedFields, 0);
                foreach (AbEntry e in abList)
                {
                    // Entries are stored under the ToAbEntryKey form of their key, and the lookups
                    // below use the activity's or record's key as given.
                    String abKey = AbEntry.ToAbEntryKey(e.Key);
                    if (!entries.ContainsKey(abKey))
                    {
                        entries.Add(abKey, e);
                    }
                }
            }

            // Second pass: builds the parent description and then resolves parentKey to the
            // address-book entry whose name, phones and e-mails are attached.
            foreach (MaxSearchableData d in activities)
            {
                MaxActivityData activity = (MaxActivityData)d;

                List<JsonNode> phone = new List<JsonNode>();
                List<JsonNode> email = new List<JsonNode>();

                String parentKey = activity.m_parentKey;
                if (parentKey != null && parentKey.Length > 0)
                {
                    // The case and opportunity checks come before the address-book check. abKeys
                    // also contains keys added from cases and opportunities, so only the first
                    // matching branch runs.
                    Boolean bCaseKey = caseKeys.Contains(parentKey);
                    Boolean bOppKey = oppKeys.Contains(parentKey);
                    Boolean bAbKey = abKeys.Contains(parentKey);

                    Dictionary<String, JsonNode> dParent = new Dictionary<String, JsonNode>();

                    if (bCaseKey) // Case
                    {
                        String forValue = "n/a";
                        String subjValue = "n/a";
                        String caseNumberValue = "n/a";
                        String followUp = "";
                        Boolean hasTime = true;

                        if (cases.ContainsKey(parentKey))
                        {
                            Valraria.Data.CSCase c = cases[parentKey];

                            // For a case, the activity is shown as being with the case contact, or
                            // with the case's parent when there is no contact. parentKey is
                            // replaced so the lookup at the end uses that key.
                            if (c.ContactKey.Value.Length > 0)
                            {
                                parentKey = c.ContactKey.Value;
                            }
                            else
                            {
                                parentKey = c.ParentKey;
                            }

                            AbEntry caseParent = null;
                            if (entries.ContainsKey(c.ParentKey))
                            {
                                caseParent = entries[c.ParentKey];
                            }

                            forValue = FormatUtility.AbNameFirstMiddleLast(caseParent);
                            subjValue = c.Subject.Value;
                            caseNumberValue = c.CaseNumber.Value;

                            // Follow-up tasks show the case deadline. Without a deadline they show
                            // the creation date shifted by (12 - offset) hours, with no time. For
                            // example, an offset of 5 adds 7 hours.
                            if (activity is MaxTaskData && ((MaxTaskData)activity).isFollowUp)
                            {
                                if (c.DeadlineDate.Value.Length > 0)
                                {
                                    followUp = FormatUtility.DateTimeStringToNumericDateTime(c.DeadlineDate.Value);
                                }
                                else
                                {
                                    double offset = (Double)userSession["SYS_TimeOffset"];
                                    DateTime dt = DateTime.Parse(c.CreationDate.DateValue);
                                    try
                                    {
                                        // If AddHours throws for an out-of-range result, dt stays
                                        // at the unshifted creation date.
                                        dt = dt.AddHours(12 - offset);
                                    }
                                    catch { }
                                    followUp = FormatUtility.DateTimeToNumericDateTime(dt);
                                    hasTime = false; // Don't show a time
                                }
                            }
                        }

                        // Non-task activities get no FollowUp entries. CaseNumber is added last in
                        // both cases.
                        dParent.Add("ParentType", new JsonNode("C"));
                        dParent.Add("For", new JsonNode(forValue));
                        dParent.Add("Subject", new JsonNode(subjValue));
                        if (activity is MaxTaskData)
                        {
                            dParent.Add("FollowUp", new JsonNode(followUp));
                            dParent.Add("FollowUpHasTime", new JsonNode(hasTime ? "1" : "0"));
                        }
                        dParent.Add("CaseNumber", new JsonNode(caseNumberValue));
                    }
                    else if (bOppKey) // Opp
                    {
                        String forValue = "n/a";
                        String objValue = "n/a";

                        // Same substitution as for cases: contact key first, else the
                        // opportunity's parent, with "n/a" kept when the read failed or returned
                        // no match.
                        if (opps.ContainsKey(parentKey))
                        {
                            Opportunity o = opps[parentKey];

                            if (o.ContactKey.Value.Length > 0)
                            {
                                parentKey = o.ContactKey.Value;
                            }
                            else
                            {
                                parentKey = o.ParentKey;
                            }

                            AbEntry opParent = null;
                            if (entries.ContainsKey(o.ParentKey))
                            {
                                opParent = entries[o.ParentKey];
                            }

                            forValue = FormatUtility.AbNameFirstMiddleLast(opParent);
                            objValue = o.Objective.Value;
                        }

                        dParent.Add("ParentType", new JsonNode("O"));
                        dParent.Add("For", new JsonNode(forValue));
                        dParent.Add("Objective", new JsonNode(objValue));
                    }
                    else if (bAbKey)
                    {
                        // A direct address-book parent only records its type. Name, phones and
                        // e-mails come from the lookup below.
                        dParent.Add("ParentType", new JsonNode("A"));
                    }

                    // When no entry was read for the resolved key, m_contactKey stays unset here
                    // and m_with becomes whatever AbNameFirstMiddleLast gives for null.
                    if (entries.ContainsKey(parentKey))
                    {
                        activity.m_contactKey = parentKey;
                        AbEntry entry = entries[parentKey];
                        MxKey key = new MxKey(entry.Key);

                        activity.m_with = FormatUtility.AbNameFirstMiddleLast(entry);
                        // Contacts and individuals with a company get " - Company" appended, e.g.
                        // "Ann Lee - Acme". Other entry types show the name only.
                        if (key.IsForObject("Contact"))
                        {
                            Contact contact = (Contact)entry;
                            if (contact.CompanyName.Value.Length > 0)
                            {
                                activity.m_with += " - " + contact.CompanyName.Value;
                            }
                        }
                        else if (key.IsForObject("Individual"))
                        {
                            Individual individual = (Individual)entry;
                            if (individual.CompanyName.Value.Length > 0)
                            {
                                activity.m_with += " - " + individual.CompanyName.Value;
                            }
                        }

                        MaxClientData.PopulatePhoneList(ref phone, entry);

                        // E-mails are picked out by the option list id of the three requested
                        // fields. Empty addresses are skipped, and each kept address is paired
                        // with its matching description field.
                        foreach (MxField mf in entry.FieldList)
                        {
                            String emailValue = null;
                            String descValue = null;
                            if (mf.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL1)
                            {
                                emailValue = mf.ToFriendlyString();
                                descValue = entry.EmailAddress1Description.Value;
                            }
                            else if (mf.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL2)
                            {
                                emailValue = mf.ToFriendlyString();
                                descValue = entry.EmailAddress2Description.Value;
                            }
                            else if (mf.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL3)
                            {
                                emailValue = mf.ToFriendlyString();
                                descValue = entry.EmailAddress3Description.Value;
                            }

                            if (emailValue != null && emailValue.Length > 0)
                            {
                                Dictionary<String, JsonNode> emailEntry = new Dictionary<string, JsonNode>();
                                emailEntry.Add("Desc", new JsonNode(descValue));
                                emailEntry.Add("Address", new JsonNode(emailValue));
                                email.Add(new JsonNode(emailEntry));
                            }
                        }
                    }
                    else
                    {
                        activity.m_with = FormatUtility.AbNameFirstMiddleLast(null);
                    }

                    activity.m_parent = new JsonNode(dParent);
                }

                // Runs for every activity, including those without a parent key.
                String personalAppt = Message.GetMessage(userSession, "Personal appointment");
                String withPrefix = Message.GetMessage(userSession, "With");
                // If nothing set m_with, the personal-appointment text is used with the prefix
                // option and "" without it. A non-empty name gets the localized "With: " prefix
                // only when bWithPrefix is true.
                if (activity.m_with == null)
                {
                    activity.m_with = bWithPrefix ? personalAppt : "";
                }
                else if (bWithPrefix && activity.m_with.Length > 0)
                {
                    activity.m_with = withPrefix + ": " + activity.m_with;
                }

                // After this point m_parent, m_contactKey, m_phone and m_email are never null.
                // m_phone and m_email may hold empty lists.
                if (activity.m_parent == null)
                {
                    activity.m_parent = new JsonNode("");
                }
                if (activity.m_contactKey == null)
                {
                    activity.m_contactKey = "";
                }

                activity.m_phone = new JsonNode(phone);
                activity.m_email = new JsonNode(email);
            }
        }
    }
}
