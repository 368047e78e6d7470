/*
 * Turns database rows for timers, alarms and notifications into sortable search records that
 * expose their columns by field name as JsonNode values. The constructor reads one row into
 * fields. For a notification it also resolves the creator to a display name through the session's
 * address book objects. It reduces the '|'-separated contact keys to address book entry keys.
 * AddContacts then runs over a whole list of records: it reads the address book entries for all
 * distinct contact keys in one request and attaches to each record a list of name/phone pairs.
 * Until it runs, the ContactList field is null. GetSortFieldIndex and CompareByField map field
 * names to sortable columns and compare two records by one of them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Valraria.Data;
using System.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// One search result row, built either from a timer/alarm row or from a notification row; the
    /// constructor's isNotification flag decides which columns are read.
    /// </summary>
    public class AlarmData : MaxSearchableData
    {
        // for sorting purpose
        private enum SORTFIELD
        {
            /// <summary>
            /// The numeric values are what GetSortFieldIndex returns and what CompareByField casts
            /// back; -1 is used instead for fields that cannot be sorted.
            /// </summary>
            TEXT = 0,
            LEADDATE = 1,
            SCHEDULEDATE = 2
        };

        // the 3 type of messages : normal Timer, normal Alarm, Notification
        private string m_type;

        // key of alarm
        internal string m_key;

        // message body
        private string m_text;

        // when to fire message
        private DateTime m_leadDate;

        // snobze end time
        internal DateTime m_snoozeEndDate;

        // the update time
        private DateTime m_scheduleDate;

        // for Notification, here is the time when processed,
        // for timer and Alarm, it is the end time of the timer/alarm
        // normal timer, the  end time of the timer/alarm is always same with its schedule time.
        private DateTime m_endDate;

        // contact list
        private JsonNode m_contactList;

        // alert flag
        internal int m_alertFlag;

        // response for notification
        internal String m_response;

        // creator name for notification
        internal string creatorName;

        // associated contact informaiton
        internal List<string> m_contactKeys;

        /// <summary>
        /// isNotification selects the columns read: notification rows need ScheduledTime, Response,
        /// Creator, FinishTime and WithAbEntryKeys, other rows need Type, AlertFlag, LeadTime,
        /// SnoozeEndTime, ScheduledTime, ConcerningKeys and, for alarms, FinishTime. A column
        /// absent from the row throws from the DataRow indexer, and Convert.ToDateTime or
        /// Convert.ToInt16 throws on a value it cannot convert, so construction fails.
        /// </summary>
        public AlarmData(DataRow a, bool isNotification, Session userSession)
        {
            // Type letters: N for notifications, T when the Type column is 0, A for any other Type
            // value; End_Date and FinishTime handling below depend on these letters.
            if (isNotification)
                m_type = "N";
            else
                m_type = (Convert.ToInt16(a["Type"]) == 0 ? "T" : "A"); // 0 : TIMER; 1 : alarm
            m_key = Convert.ToString(a["Key"]);
            m_text = Convert.ToString(a["Text"]);
            if (isNotification == false)
            {
                //no alert files for notification.
                m_alertFlag = Convert.ToInt16(a["AlertFlag"]);
            }
            else
            {
                // Notifications start as alertable; the Response check below can clear the flag to
                // 0.
                m_alertFlag = 1;
            }

            if (isNotification == false)
            {
                m_leadDate = Convert.ToDateTime(a["LeadTime"]);
                m_snoozeEndDate = Convert.ToDateTime(a["SnoozeEndTime"]);
                // notification has its own response and creator
                m_response = "0";
                creatorName = "";
            }
            else
            {
                // notification no lead date field. However, the schedule date has made this?
                m_leadDate = Convert.ToDateTime(a["ScheduledTime"]);
                // Notifications have no snooze, so both the lead date and the snooze end come from
                // ScheduledTime.
                m_snoozeEndDate = Convert.ToDateTime(a["ScheduledTime"]);
                m_response = Convert.ToString(a["Response"]);
                // Any response other than the exact string "0" counts as processed, e.g. "1" or an
                // empty string both clear the flag, and MaxAlarm only keeps records with
                // m_alertFlag above 0.
                if (m_response != "0")
                {
                    // if receiver has processed this notification before, do not notifiy him again.
                    m_alertFlag = 0;
                }

                String creator = Convert.ToString(a["Creator"]);
                // The creator is resolved in two steps, first to a login id through
                // MaxUser.GetUserID and then to a display name; if the creator is empty or no
                // login id comes back, creatorName stays null for a notification.
                if (creator != null && creator.Length > 0)
                {
                    // Creator : CODE
                    AddressBookMaster opMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    String userKey = (String)userSession["SYS_LoginString"];
                    UserAccess access = opMaster.CreateUserAccess(userKey);

                    string loginId = MaxUser.GetUserID(creator, userSession, ref access);
                    if (loginId != null && loginId.Length > 0)
                    {
                        ResourceAccess resourceAccess = opMaster.CreateResourceAccess(userKey);
                        creatorName = MaxUser.GetUserDisplayName(loginId, userSession, ref resourceAccess);
                    }
                }
            }
            m_scheduleDate = Convert.ToDateTime(a["ScheduledTime"]);

            // Only alarms and notifications read FinishTime; timers get the current time, and the
            // indexer reports End_Date as an empty string for them.
            if (m_type == "A" || m_type == "N")
            {
                // end time is real : when user snoozes the alarm, then end time will change.
                m_endDate = Convert.ToDateTime(a["FinishTime"]);
            }
            else
            {
                // the end time is not very meaningful. However, it has to be a value now. Otherwise, some error may occur ...
                m_endDate = DateTime.Now;
            }

            m_contactList = null;

            char[] sep  = {'|'};
            String[] keys = null;
            // Empty pieces are dropped, so "a||b|" yields two keys and an empty column yields an
            // empty list.
            if (isNotification == true)
            {
                keys = Convert.ToString(a["WithAbEntryKeys"]).Split(sep, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                keys = Convert.ToString(a["ConcerningKeys"]).Split(sep, StringSplitOptions.RemoveEmptyEntries);
            }
            // strip the UID+ID prefix in each contact key
            for (int i = 0; i < keys.Length; ++i)
            {
                // A key that AbEntry.ToAbEntryKey rejects with an exception becomes null instead
                // of failing the row; AddContacts skips null keys.
                try
                {
                    keys[i] = AbEntry.ToAbEntryKey(keys[i]);
                }
                catch
                {
                    keys[i] = null;
                }
            }
            m_contactKeys = new List<string>(keys);
        }

        public override string getSearchType()
        {
            return("AlarmSearch");
        }

        /// <summary>
        /// Any name outside the three sortable fields returns -1.
        /// </summary>
        public override int GetSortFieldIndex(String fieldName) {
            switch (fieldName) {
                case "TextCol" : return (int) SORTFIELD.TEXT;
                case "LeadDate": return (int) SORTFIELD.LEADDATE;
                case "Schedule_Date": return(int) SORTFIELD.SCHEDULEDATE;
                default :       return -1;                                    // no sorting
            }
        }

        /// <summary>
        /// The other record must be an AlarmData or the cast throws; text uses string.CompareTo,
        /// which compares by the current culture, and an unknown index compares as equal.
        /// </summary>
        public override int CompareByField(MaxSearchableData b, int fieldIndex)
        {
            AlarmData data = (AlarmData) b;
            SORTFIELD field = (SORTFIELD) fieldIndex;

            switch (field) {
                case SORTFIELD.TEXT : 
                    return(m_text.CompareTo(data.m_text));
                case SORTFIELD.LEADDATE :
                    return(m_leadDate.CompareTo(data.m_leadDate));
                case SORTFIELD.SCHEDULEDATE :
                    return(m_scheduleDate.CompareTo(data.m_scheduleDate));
                default :
                    return(0);
            }
        }

        /// <summary>
        /// Dates pass through FormatUtility.DateTimeToNumericDateTime. ContactList returns the
        /// stored node itself, which is null before AddContacts has run. Any unknown field name
        /// yields an empty-string node rather than an error.
        /// </summary>
        public override JsonNode this[String fieldName] {
            get {
                string value = null;

                switch (fieldName)
                {
                    case "Type": value = m_type; break;
                    case "Key": value = m_key; break;
                    case "TextCol": value = m_text; break;
                    case "LeadDate": value = FormatUtility.DateTimeToNumericDateTime(m_leadDate); break;
                    case "Schedule_Date": value = FormatUtility.DateTimeToNumericDateTime(m_scheduleDate); break;
                    case "End_Date": value = (m_type == "A" || m_type == "N") ? FormatUtility.DateTimeToNumericDateTime(m_endDate) : "";
                        break;
                    case "Snooze_End_Date": value = FormatUtility.DateTimeToNumericDateTime(m_snoozeEndDate); break;
                    case "Response": value = m_response; break;
                    case "CreatorName": value = creatorName; break;
                    case "ContactList": return (m_contactList);
                    default: value = ""; break;

                }
                return (new JsonNode(value));
            }
        }

        /// <summary>
        /// Default column order used when the request has no Fields list; every name here is one
        /// the indexer handles, so output rows line up with this list.
        /// </summary>
        public static List<String> InitFields()
        {
            List<String> fields = new List<String>();

            fields.Add("Type");
            fields.Add("Key");
            fields.Add("TextCol");
            fields.Add("LeadDate");
            fields.Add("Snooze_End_Date");
            fields.Add("Schedule_Date");
            fields.Add("End_Date");
            fields.Add("ContactList");
            fields.Add("Response");
            fields.Add("CreatorName");

            return (fields);
        }

        /// <summary>
        /// Replaces m_contactList on every record in alarms; the list must hold only AlarmData
        /// items, or the foreach cast throws.
        /// </summary>
        public static void AddContacts(List<MaxSearchableData> alarms, Session userSession)
        {
            // A set means a contact shared by several records is read only once.
            HashSet<String> contactKeys = new HashSet<string>();

            // get the set of notification WITH contact's abentry key
            foreach (AlarmData data in alarms)
            {
                if (data.m_contactKeys != null)
                {
                    foreach (String key in data.m_contactKeys)
                    {
                        if (key != null)
                        {
                            if (contactKeys.Contains(key) == false)
                            {
                                contactKeys.Add(key);
                            }
                        }
                    }
                }
            }

            //response data of contacs
            Dictionary<String, JsonNode> contactResponse = new Dictionary<string, JsonNode>();

            if (contactKeys.Count > 0)
            {
                string[] keys = new string[contactKeys.Count];
                int i = 0;
                foreach (String s in contactKeys)
                {
                    // Each key is wrapped with MxSearchString.MakeKEY, and MakeOR joins them into
                    // one query. All contacts therefore come back from a single ReadListFull call,
                    // restricted to the three email field types.
                    keys[i++] = MxSearchString.MakeKEY(s);
                }

                // Any failure while reading contacts is swallowed; the map then holds only what
                // was added before the failure, and the remaining keys get the placeholder pair
                // below.
                try
                {
                    AddressBookMaster opMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    String sLoginString = (String)userSession["SYS_LoginString"];

                    AbEntryAccess abAccess = opMaster.CreateAbEntryAccess(sLoginString);
                    ArrayList typeList = new ArrayList();
                    typeList.Add(SYSTEM_TYPEID_AB.EMAIL1);
                    typeList.Add(SYSTEM_TYPEID_AB.EMAIL2);
                    typeList.Add(SYSTEM_TYPEID_AB.EMAIL3);

                    AbEntryList cList = abAccess.ReadListFull(MxSearchString.MakeOR(keys), typeList, 0);

                    foreach (AbEntry entry in cList)
                    {
                        // 2 : index of the response data
                        List<JsonNode> data = new List<JsonNode>();

                        // Each value is a two-element list: index 0 holds the formatted name,
                        // index 1 the phone list.
                        string value = FormatUtility.AbNameFirstMiddleLast(entry, true);
                        data.Add(new JsonNode(value));

                        // populate phone list for data[1]
                        List<JsonNode> phoneList = new List<JsonNode>();
                        MaxClientData.PopulatePhoneList(ref phoneList, entry);
                        data.Add(new JsonNode(phoneList));

                        // Entry keys are passed through ToAbEntryKey so they match the keys the
                        // constructor normalized the same way.
                        contactResponse.Add(AbEntry.ToAbEntryKey(entry.Key), new JsonNode(data));
                    }
                }
                catch
                {
                }
            }

            // generate final response for each notification
            {
                // add an empty jsonNode to 2
                List<JsonNode> data = new List<JsonNode>();

                // Placeholder for keys with no address book match: a name formatted from null and
                // an empty string where a phone list would be. One node instance is shared by
                // every miss.
                List<JsonNode> emptyPair = new List<JsonNode>();
                emptyPair.Add(new JsonNode(FormatUtility.AbNameFirstMiddleLast(null)));
                emptyPair.Add(new JsonNode(""));

                JsonNode emptyData = new JsonNode(emptyPair);

                // Each record keeps its own key order, e.g. keys [k1, null, k2] with only k2 found
                // yield [placeholder, k2's pair]; null keys add nothing.
                foreach (AlarmData msg in alarms)
                {
                    List<JsonNode> contactData = new List<JsonNode>();

                    if (msg.m_contactKeys != null)
                    {
                        foreach (String key in msg.m_contactKeys)
                        {
                            if (key != null)
                            {
                                if (contactResponse.ContainsKey(key) == true)
                                {
                                    contactData.Add(contactResponse[key]);
                                }
                                else
                                {
                                    contactData.Add(emptyData);
                                }
                            }
                        }
                    }
                    // A later call overwrites the list built by an earlier one.
                    msg.m_contactList = new JsonNode(contactData);
                }
            }
        }
    }
}
