/*
 * Holds a snapshot of one task as a MaxActivityData record, taken from the store entity when the
 * object is built. The constructor parses the dates, resolves the owner's ID and display name, and
 * stores flags as "0"/"1" strings. The indexer maps client field names to JSON values, and
 * InitFields gives the column order used with it. Contact-related fields are set to null, since
 * they do not apply to a task.
 */
using Valraria.Data;
using System;
using System.Collections.Generic;

using Valraria;

namespace MaxMobileDataService
{
    public class MaxTaskData : MaxActivityData
    {
        private string m_key;
        /// <summary>
        /// Holds "1" or "0" from the task's Timeless flag.
        /// </summary>
        private string m_timeless;
        /// <summary>
        /// Holds "1" when the task is a case follow-up, otherwise "0".
        /// </summary>
        private string m_flags;
        private string m_ownerName;
        /// <summary>
        /// Stores the same follow-up state as m_flags, but as a bool.
        /// </summary>
        public bool isFollowUp;

        public MaxTaskData(Valraria.Data.Task t, Session userSession, ref UserAccess userAccess, ref ResourceAccess resAccess)
        {
            // DateTime.Parse uses the current culture and throws FormatException on text it cannot
            // read, which aborts construction.
            m_dateTime = DateTime.Parse(t.DateTime.Value);
            m_owner = MaxUser.GetUserID(t.Owner.Value, userSession, ref userAccess);
            // The display name is looked up from the resolved user ID, so it must follow the owner
            // lookup.
            m_ownerName = MaxUser.GetUserDisplayName(m_owner, userSession, ref resAccess);
            m_text = t.Text.Value;
            // Any nonzero alarm or completed value maps to "1".
            m_alarm = t.Alarm.Value == 0 ? "0" : "1";
            m_completed = t.Completed.Value == 0 ? "0" : "1";

            if (t.LeadDateTime.Value.Length > 0)
            {
                m_leadDate = DateTime.Parse(t.LeadDateTime.Value);
            }
            else
            {
                // Without a stored lead time, the lead date defaults to ten minutes before the
                // scheduled time, e.g. 09:00 gives 08:50.
                m_leadDate = m_dateTime.AddMinutes(-10);
            }

            m_key = t.Key;
            m_phone = null;
            m_email = null;
            m_priority = t.Priority.Value;
            m_parentKey = t.ParentKey.Value;
            m_parent = null;
            m_contactKey = null;
            m_with = null;
            m_flags = t.IsCaseFollowUp ? "1" : "0";
            m_timeless = t.Timeless.Value ? "1" : "0";
            isFollowUp = t.IsCaseFollowUp;
        }

        /// <summary>
        /// Returns each known field as a JSON node, with dates formatted by FormatUtility.
        /// </summary>
        public override JsonNode this[string fieldName]
        {
            get
            {
                string n = null;
                switch(fieldName)
                {
                    case "Schedule_Date":
                        n = FormatUtility.DateTimeToNumericDateTime(m_dateTime);
                        break;
                    case "Timeless":
                        n = m_timeless;
                        break;
                    case "Alarm":
                        n = m_alarm;
                        break;
                    case "Lead_Date":
                        n = FormatUtility.DateTimeToNumericDateTime(m_leadDate);
                        break;
                    case "Completed":
                        n = m_completed;
                        break;
                    case "Type":
                        // Every task reports type "T", whatever its contents.
                        n = "T";
                        break;
                    case "TextCol":
                        n = m_text;
                        break;
                    case "Key":
                        n = m_key;
                        break;
                    case "With":
                        n = m_with;
                        break;
                    case "Owner":
                        n = m_owner;
                        break;
                    case "OwnerName":
                        n = m_ownerName;
                        break;
                    case "Priority":
                        n = m_priority;
                        break;
                    case "Flags":
                        n = m_flags;
                        break;
                    case "Parent":
                        // Parent, Phone and Email are returned as stored rather than wrapped, and
                        // the constructor sets all three to null.
                        return m_parent;
                    case "ParentKey":
                        n = m_parentKey;
                        break;
                    case "ContactKey":
                        n = m_contactKey;
                        break;
                    case "Phone":
                        return m_phone;
                    case "Email":
                        return m_email;
                    default:
                        // An unknown field name yields an empty-string node rather than an error.
                        n = "";
                        break;
                }
                return new JsonNode(n);
            }
        }

        /// <summary>
        /// Returns the column order for task rows, and each name has a matching case in the
        /// indexer.
        /// </summary>
        public static List<string> InitFields()
        {
            List<string> aList = new List<string>();
            aList.Add("Type");
            aList.Add("Schedule_Date");
            aList.Add("Timeless");
            aList.Add("Alarm");
            aList.Add("Lead_Date");
            aList.Add("Completed");
            aList.Add("TextCol");
            aList.Add("Flags");
            aList.Add("Key");
            aList.Add("With");
            aList.Add("Owner");
            aList.Add("OwnerName");
            aList.Add("Priority");
            aList.Add("ParentKey");
            aList.Add("ContactKey");
            aList.Add("Phone");
            aList.Add("Email");
            aList.Add("Parent");
            return aList;
        }
    }
}
