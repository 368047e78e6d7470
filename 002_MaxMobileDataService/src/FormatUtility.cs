/*
 * Static helpers that convert between DateTime values, date text and epoch-millisecond strings,
 * format numbers and address-book names, and build display strings and JSON arrays. Epoch values
 * are milliseconds counted from DateTime.Parse("1970-01-01") or new DateTime(1970, 1, 1), with no
 * time-zone handling beyond an explicit hours offset. Numeric input that fails to parse counts as
 * zero, and an offset that would push a date out of range is silently skipped. The Format*String
 * methods read address-book entries through the given AbEntryAccess, name them with
 * AbNameFirstMiddleLast, localize their labels with Message.GetMessage and return side results
 * through ref parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Valraria.Data;

namespace MaxMobileDataService {

    public class FormatUtility {
        /// <summary>
        /// Zero-padded year-month-day, for example "1970-01-02". TimeToString is the matching
        /// 24-hour "HH:mm" with seconds dropped.
        /// </summary>
        public static string DateToString(DateTime d) {
            return string.Format("{0:0000}-{1:00}-{2:00}", d.Year, d.Month, d.Day);
        }

        public static string TimeToString(DateTime d) {
            return string.Format("{0:00}:{1:00}", d.Hour, d.Minute);
        }

        public static string DateAndTimeToString(DateTime d) {
            return DateToString(d) + " " + TimeToString(d);
        }

        // UTC millis
        public static string DateTimeStringToNumericDateTime(string dateTime) {
            return DateTimeStringToNumericDateTime(dateTime, 0);
        }

        // UTC millis after an hours offset is applied to local time
        public static string DateTimeStringToNumericDateTime(string dateTime, double offsetHours) {
            // Empty input returns "0" without parsing; other text must parse with DateTime.Parse
            // or a FormatException escapes. The offset is added before the epoch is subtracted, so
            // "1970-01-02" with offsetHours 1 gives 86400000 + 3600000 = 90000000. The long cast
            // truncates fractional milliseconds.
            if (dateTime.Length == 0) return "0";
            DateTime d = DateTime.Parse(dateTime);
            try {
                d = d.AddHours(offsetHours);
            }
            catch {
            }
            return ((long)(d - DateTime.Parse("1970-01-01")).TotalMilliseconds).ToString();
        }

        public static string DateToNumericDate(DateTime date) {
            // The time of day is dropped before the subtraction, so any moment on 1970-01-02
            // yields "86400000".
            DateTime d = new DateTime(date.Year,date.Month,date.Day);
            return ((long)(d - DateTime.Parse("1970-01-01")).TotalMilliseconds).ToString();
        }

        public static string DateTimeToNumericDateTime(DateTime date) {
            return ((long)(date - DateTime.Parse("1970-01-01")).TotalMilliseconds).ToString();
        }

        /// <summary>
        /// A value that fails Int64.Parse becomes 0, so bad input yields "1970-01-01" rather than
        /// an error.
        /// </summary>
        public static string NumericDateToDateString(string dateNumeric) {
            long utcMilliseconds = 0;
            try {
                utcMilliseconds = Int64.Parse(dateNumeric);
            }
            catch {
            }
            DateTime d = new DateTime(1970, 1, 1);
            d = d.AddMilliseconds(utcMilliseconds);
            return DateToString(d);
        }

        public static string NumericDateToDateTimeString(string dateNumeric) {
            return NumericDateToDateTimeString(dateNumeric,0);
        }

        // number of UTC milliseconds after an hours offset is applied
        public static string NumericDateToDateTimeString(string dateNumeric, double offsetHours) {
            // The offset is applied after the milliseconds, so "0" with offsetHours -5 gives
            // "1969-12-31 19:00".
            long utcMilliseconds = 0;
            try {
                utcMilliseconds = Int64.Parse(dateNumeric);
            }
            catch {
            }
            DateTime d = new DateTime(1970, 1, 1);
            d = d.AddMilliseconds(utcMilliseconds);
            try {
                d = d.AddHours(offsetHours);
            }
            catch {
            }
            return DateToString(d) + " " + TimeToString(d);
        }

        // UTC millis to DateTime
        public static DateTime NumericDateToDateTime(string dateNumeric) {
            // Unparseable input returns the epoch itself rather than throwing.
            long utcMilliseconds = 0;
            try {
                utcMilliseconds = Int64.Parse(dateNumeric);
            }
            catch {
            }
            DateTime d = new DateTime(1970, 1, 1);
            d = d.AddMilliseconds(utcMilliseconds);
            return d;
        }

        /// <summary>
        /// The offset is applied before the date is taken, so "0" with offsetHours -1 gives
        /// "1969-12-31".
        /// </summary>
        public static string NumericDateToDateString(string dateNumeric, double offsetHours) {
            DateTime d = NumericDateToDateTime(dateNumeric);
            try {
                d = d.AddHours(offsetHours);
            }
            catch {
            }
            return DateToString(d);
        }

        /// <summary>
        /// Keeps only hours, minutes and seconds, as milliseconds since midnight. For example,
        /// 01:30:15 gives 5400000 + 15000 = 5415000, and sub-second parts are lost.
        /// </summary>
        public static string TimeToNumericTime(DateTime time) {
            DateTime d = new DateTime(1970, 1, 1, time.Hour, time.Minute, time.Second);
            return ((long)(d - DateTime.Parse("1970-01-01")).TotalMilliseconds).ToString();
        }

        /// <summary>
        /// Does nothing unless convert is true; then SYS_TimeOffset must hold a boxed double or the
        /// cast throws. Each non-empty date that parses is shifted by the offset and rewritten as
        /// "yyyy-MM-dd HH:mm", dropping seconds. A date that fails to parse is left as it was.
        /// </summary>
        public static void ConvertDates(ref string date1, ref string date2, bool convert, Session userSession) {
            if (convert) {
                //get time zone offset
                double offsetHours = (double)userSession["SYS_TimeOffset"];
                if (date1.Length > 0) {
                    try {
                        DateTime dt1 = DateTime.Parse(date1);
                        try {
                            dt1 = dt1.AddHours(offsetHours);
                        }
                        catch {
                        }
                        date1 = DateToString(dt1) + " " + TimeToString(dt1);
                    }
                    catch {
                    }
                }
                if (date2.Length > 0) {
                    try {
                        DateTime dt2 = DateTime.Parse(date2);
                        try {
                            dt2 = dt2.AddHours(offsetHours);
                        }
                        catch {
                        }
                        date2 = DateToString(dt2) + " " + TimeToString(dt2);
                    }
                    catch {
                    }
                }
            }
        }

        /// <summary>
        /// The N format in the invariant culture inserts thousands separators, which are then
        /// stripped. For example, 1234.5 with 2 decimal places becomes "1,234.50" and then
        /// "1234.50".
        /// </summary>
        public static string FormatDouble(MxDouble d) {
            int decPlaces = d.DecimalPlaces;
            string val = d.Value.ToString("N" + decPlaces.ToString(), 
                System.Globalization.CultureInfo.InvariantCulture);
            return val.Replace(",", "");  // undo any commas they added
        }

        // code to manage JSON string escaping
        public static string UnEscapeString(string s) {
            // Reverses the escapes \n, \r, \" and \\. Any other escaped character keeps its
            // backslash, so \t stays as backslash plus t. A lone backslash at the very end is also
            // kept.
            StringBuilder sb = new StringBuilder(s.Length);
            bool isEscaped = false;
            foreach (char c in s) {
                if (isEscaped) {
                    if (c == 'n') {
                        sb.Append('\n');
                    }
                    else if (c == '"') {
                        sb.Append('"');
                    }
                    else if (c == 'r') {
                        sb.Append('\r');
                    }
                    else if (c == '\\') {
                        sb.Append('\\');
                    }
                    else {
                        sb.Append('\\');
                        sb.Append(c);
                    }
                    isEscaped = false;
                }
                else if (c == '\\') {
                    isEscaped = true;
                }
                else {
                    sb.Append(c);
                }
            }
            if (isEscaped) {
                sb.Append('\\');
            }
            return sb.ToString();
        }

        // Return a string of a Valraria entry as "FirstName MiddleName LastName" and optionally "- [Company]"
        public static string AbNameFirstMiddleLast(AbEntry abEntry) {
            return AbNameFirstMiddleLast(abEntry, false);
        }
        
        /// <summary>
        /// A null entry gives a placeholder rather than throwing. For Contact and Individual the
        /// last name is prefixed by the middle and first names only when those are non-empty, so
        /// first "F", empty middle and last "L" gives "F L". With includeCompany and a non-empty
        /// company, " - " and the company are appended. A Company uses its full name, and any other
        /// entry type gives "".
        /// </summary>
        public static string AbNameFirstMiddleLast(AbEntry abEntry, bool includeCompany) {
            
            if (abEntry == null) {
                return "[Private or missing entry]";
            }
            if (abEntry is Contact) {
                Contact c = (Contact)abEntry;
                string ret = c.LastName.Value;
                if (c.MiddleName.Value.Length > 0) {
                    ret = c.MiddleName.Value + " " + ret;
                }
                if (c.FirstName.Value.Length > 0) {
                    ret = c.FirstName.Value + " " + ret;
                }
                if (includeCompany && c.CompanyName.Value.Length > 0) {
                    ret = ret + " - " + c.CompanyName.Value;
                }
                return ret;
            }
            else if (abEntry is Individual) {
                Individual c = (Individual)abEntry;
                string ret = c.LastName.Value;
                if (c.MiddleName.Value.Length > 0) {
                    ret = c.MiddleName.Value + " " + ret;
                }
                if (c.FirstName.Value.Length > 0) {
                    ret = c.FirstName.Value + " " + ret;
                }
                if (includeCompany && c.CompanyName.Value.Length > 0) {
                    ret = ret + " - " + c.CompanyName.Value;
                }
                return ret;
            }
            else if (abEntry is Company) {
                Company c = (Company)abEntry;
                return c.FullName.Value;
            }
            return "";
        }

        /// <summary>
        /// Reads the parent entry, plus the contact entry when the case has one, in a single
        /// OR-keyed ReadList call and matches the results back by normalized key. An entry that is
        /// not returned is named by the placeholder. sActiveId becomes the contact key if present,
        /// otherwise the parent key. sContactInfo is "parent, contact", or just the parent name.
        /// With untranslated labels the result looks like "Case 42 for P, C; Regarding: S".
        /// </summary>
        internal static string FormatCaseString(CSCase c, Session userSession, 
            AbEntryAccess abAccess, ref string sActiveId, ref string sContactInfo,
            ref string sFollowUp) {

            AbEntry parent = null;
            AbEntry contact = null;

            string target = MxSearchString.MakeKEY(c.ParentKey);
            if (c.ContactKey.Value.Length > 0) {
                target = MxSearchString.MakeOR(target, MxSearchString.MakeKEY(c.ContactKey.Value));
                sActiveId = AbEntry.ToAbEntryKey(c.ContactKey.Value);
            }
            else {
                sActiveId = AbEntry.ToAbEntryKey(c.ParentKey);
            }

            AbEntryList abEntryList = abAccess.ReadList(target, MxListReadType.FullMxObject);

            foreach (AbEntry abEntry in abEntryList) {
                string key = AbEntry.ToAbEntryKey(abEntry.Key);
                if (key == AbEntry.ToAbEntryKey(c.ParentKey)) {
                    parent = abEntry;
                }
                else if (key == AbEntry.ToAbEntryKey(c.ContactKey.Value)) {
                    contact = abEntry;
                }
            }
            string pstr = AbNameFirstMiddleLast(parent);
            string cstr = AbNameFirstMiddleLast(contact);
            string subject = c.Subject.Value;
            string caseNumber = c.CaseNumber.Value;
            // sFollowUp is assigned only when a deadline exists, so the caller must pass it in
            // non-null for the Length check below. The deadline itself goes back in sFollowUp as
            // epoch milliseconds; only its label and ": " are added to the text.
            if (c.DeadlineDate.Value.Length > 0) {
                sFollowUp = DateTimeStringToNumericDateTime(c.DeadlineDate.Value);
            }

            if (contact == null) {
                sContactInfo = pstr;
            }
            else {
                sContactInfo = string.Format("{0}, {1}", pstr, cstr);
            }

            string tcase = Message.GetMessage(userSession, "Case");
            string tfor = Message.GetMessage(userSession, "for");
            string tregarding = Message.GetMessage(userSession, "Regarding");

            string sfmt = "{0} {1} {2} {3}; {4}: {5}";

            string ret = string.Format(sfmt, tcase, caseNumber, tfor, sContactInfo, tregarding, subject);
            
            if (sFollowUp.Length > 0) {
                ret = ret + "; " + Message.GetMessage(userSession, "Follow-up by") + ": ";
            }
            return ret;
        }

        /// <summary>
        /// Uses the same lookup and the same sActiveId and sContactInfo rules as FormatCaseString,
        /// but with no case number and no follow-up. The result looks like "Opportunity for P, C;
        /// Objective: O".
        /// </summary>
        internal static string FormatOpportunityString(Opportunity o, Session userSession, 
            AbEntryAccess abAccess, ref string sActiveId, ref string sContactInfo) {

            AbEntry parent = null;
            AbEntry contact = null;

            string target = MxSearchString.MakeKEY(o.ParentKey);
            if (o.ContactKey.Value.Length > 0) {
                target = MxSearchString.MakeOR(target, MxSearchString.MakeKEY(o.ContactKey.Value));
                sActiveId = AbEntry.ToAbEntryKey(o.ContactKey.Value);
            }
            else {
                sActiveId = AbEntry.ToAbEntryKey(o.ParentKey);
            }

            AbEntryList abEntryList = abAccess.ReadList(target, MxListReadType.FullMxObject);

            foreach (AbEntry abEntry in abEntryList) {
                string key = AbEntry.ToAbEntryKey(abEntry.Key);
                if (key == AbEntry.ToAbEntryKey(o.ParentKey)) {
                    parent = abEntry;
                }
                else if (key == AbEntry.ToAbEntryKey(o.ContactKey.Value)) {
                    contact = abEntry;
                }
            }
            string pstr = AbNameFirstMiddleLast(parent);
            string cstr = AbNameFirstMiddleLast(contact);
            string subject = o.Objective.Value;

            if (contact == null) {
                sContactInfo = pstr;
            }
            else {
                sContactInfo = string.Format("{0}, {1}", pstr, cstr);
            }

            string topp = Message.GetMessage(userSession, "Opportunity");
            string tfor = Message.GetMessage(userSession, "for");
            string tobj = Message.GetMessage(userSession, "Objective");

            string sfmt = "{0} {1} {2}; {3}: {4}";

            string ret = string.Format(sfmt, topp, tfor, sContactInfo, tobj, subject);
            
            return ret;
        }

        /// <summary>
        /// The "Campaign" label is a fixed literal rather than a Message lookup. When there is a
        /// start date, sFollowUp receives it as epoch milliseconds and the localized start-date
        /// label plus ": " is appended. As in FormatCaseString, sFollowUp must come in non-null.
        /// </summary>
        internal static string FormatCampaignString(Campaign c, Session userSession,
            ref string sFollowUp) {

            string subject = c.Name.Value;
            if (c.StartDate.Value.Length > 0) {
                sFollowUp = DateTimeStringToNumericDateTime(c.StartDate.Value);
            }

            string ret = string.Format("Campaign: {0}", subject);
            if (sFollowUp.Length > 0) {
                ret = ret + "; " + Message.GetMessage(userSession, "Start date") + ": ";
            }
            return ret;
        }

        // Valraria.Data.OptionList is a collection of Option objects
        // each Option has DisplayValue and FieldValue members
        public class UserPair : IComparable {
            public string userID;
            public string displayName;

            public UserPair(string id, string name) {
                userID = id;
                displayName = name;
            }

            // it's done this way by default; preserve ability to change later
            public int CompareTo(object o) {
                UserPair key = (UserPair)o;
                return displayName.CompareTo(key.displayName);
            }
        }

        /// <summary>
        /// Each option's FieldValue is mapped to a user id through MaxUser.GetUserID, and options
        /// whose id equals userIdToExclude are dropped; null excludes nothing. The pairs are sorted
        /// by display name. They are returned as [[id,name],...] when wrapEachPair is true, or
        /// flattened as [id,name,id,name,...] otherwise.
        /// </summary>
        public static JsonNode UserPairDataFromOptionList(OptionList plist, Session userSession,
            ref UserAccess userAccess, string userIdToExclude, bool wrapEachPair) {
            List<UserPair> keypairs = new List<UserPair>();

            foreach (Valraria.Data.Option opt in plist) {
                string id = MaxUser.GetUserID(opt.FieldValue, userSession, ref userAccess);
                if (userIdToExclude == null || userIdToExclude != id) {
                    keypairs.Add(new UserPair(id, opt.DisplayValue));
                }
            }
            keypairs.Sort();
            if (wrapEachPair) {
                List<JsonNode> nodes = new List<JsonNode>();
                foreach (UserPair rep in keypairs) {
                    List<string> pair = new List<string>();
                    pair.Add(rep.userID);
                    pair.Add(rep.displayName);
                    nodes.Add(new JsonNode(pair));
                }
                return new JsonNode(nodes);
            }
            else {
                List<string> nodes = new List<string>();
                foreach (UserPair rep in keypairs) {
                    nodes.Add(rep.userID);
                    nodes.Add(rep.displayName);
                }
                return new JsonNode(nodes);
            }
        }

        /// <summary>
        /// Column header for the rows built by CodeNamePairDataFromOptionList, which hold
        /// FieldValue then DisplayValue in this order.
        /// </summary>
        public static JsonNode CodeNameFields() {
            List<string> nodes = new List<string>();
            nodes.Add("Code");
            nodes.Add("Name");
            return new JsonNode(nodes);
        }

        public static JsonNode CodeNamePairDataFromOptionList(OptionList plist, Session userSession) {
            List<JsonNode> nodes = new List<JsonNode>();
            foreach (Valraria.Data.Option opt in plist) {
                List<string> tnodes = new List<string>();
                tnodes.Add(opt.FieldValue);
                tnodes.Add(opt.DisplayValue);
                nodes.Add(new JsonNode(tnodes));
            }
            return new JsonNode(nodes);
        }
    }
}
