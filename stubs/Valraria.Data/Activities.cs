// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: tasks, appointments with their
// users, locations and resources, alarms, campaigns and action plans, kept in memory and seeded from the Task,
// Appointment, Location, Resource, Campaign and ActionPlan elements of Valraria.Data.xml; appointment changes are logged as notes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Xml;

namespace Valraria.Data
{
    // A user, location or resource of an appointment
    public class AppMember
    {
        public AppMember()
        {
            DisplayName = DisplayRsvp = Id = Key = "";
        }

        // The user with that key
        public AppMember(string owner) : this()
        {
            Key = owner;
            User user = Store.Users.FirstOrDefault(u => u.Key == owner);
            if (user != null)
            {
                Id = user.UserId.Value;
                DisplayName = user.DisplayName;
            }
        }

        public string DisplayName { get; set; }
        public string DisplayRsvp { get; set; }
        public string Id { get; set; }
        public string Key { get; set; }

        // The locations or resources of the address book (Location or Resource elements)
        internal static AppMemberList All(string kind)
        {
            AppMemberList list = new AppMemberList();
            list.AddRange(Store.Elements(kind).Select(e => new AppMember { Key = e.GetAttribute("Key"), Id = e.GetAttribute("Id"), DisplayName = e.GetAttribute("Name") }));
            return list;
        }
    }

    internal static class Activities
    {
        internal static readonly List<Record> Tasks = new List<Record>();
        internal static readonly List<Record> Appointments = new List<Record>();

        internal static DateTime Date(string value)
        {
            return DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        internal static string Text(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
        }

        internal static IEnumerable<string> List(Record r, string name)
        {
            return r[name].Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
        }

        // The table of the alarms due until a date (or of one key) of the user's tasks and appointments
        internal static DataTable Alarms(string userKey, DateTime until, string key)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Type", "Key", "Text", "AlertFlag", "LeadTime", "SnoozeEndTime", "ScheduledTime", "FinishTime", "ConcerningKeys" })
                table.Columns.Add(column);
            lock (Record.Seeded(Tasks, "Task"))
            lock (Record.Seeded(Appointments, "Appointment"))
            {
                foreach (Record r in Tasks.Where(t => t["Owner"] == userKey && t["Alarm"] == "1" && t["Completed"] != "1"))
                    AddAlarm(table, 0, r, Date(r["DateTime"]), Date(r["DateTime"]), until, key);
                foreach (Record r in Appointments.Where(a => List(a, "Users").Contains(userKey) && a["Alarm"] == "1"))
                    AddAlarm(table, 1, r, Date(r["DateTime"]), Date(r["DateTime"]).AddMinutes(int.Parse("0" + r["DurationMinutes"])), until, key);
            }
            return table;
        }

        private static void AddAlarm(DataTable table, int type, Record r, DateTime start, DateTime end, DateTime until, string key)
        {
            DateTime lead = start.AddMinutes(-int.Parse("0" + r["LeadMinutes"]));
            if (key == null ? lead <= until : r.Key == key)
                table.Rows.Add(type, r.Key, r["Text"], 1, Text(lead), Text(lead), Text(start), Text(end),
                    String.Join("|", new[] { r.ParentKey }.Concat(List(r, "AbEntryKeys")).Where(k => !String.IsNullOrEmpty(k))));
        }

        // The table of the appointments another user invited the user to
        internal static DataTable Notifications(string userKey, string key)
        {
            DataTable table = new DataTable();
            foreach (string column in new[] { "Key", "Text", "ScheduledTime", "FinishTime", "Response", "Creator", "WithAbEntryKeys" })
                table.Columns.Add(column);
            lock (Record.Seeded(Appointments, "Appointment"))
                foreach (Record r in Appointments.Where(a => List(a, "Users").Contains(userKey) && a["Creator"] != userKey && (key == null || a.Key == key)))
                    table.Rows.Add(r.Key, r["Text"], r["DateTime"], Text(Date(r["DateTime"]).AddMinutes(int.Parse("0" + r["DurationMinutes"]))), r["Rsvp"].Length == 0 ? "0" : r["Rsvp"],
                        r["Creator"], String.Join("|", List(r, "AbEntryKeys")));
            return table;
        }
    }

    public class Task : MxAbObject
    {
        public Task() { }

        public Task(string sParentKey)
        {
            ParentKey.Value = sParentKey;
        }

        public Task(string sParentKey, string contactKey) : this(sParentKey)
        {
            ParentContactKey.Value = contactKey;
        }

        public MxInteger Alarm { get; set; }
        public MxInteger Completed { get; set; }
        public MxDateTime DateTime { get; set; }
        public bool IsCaseFollowUp { get { return ParentKey.Value.StartsWith("CSCase:"); } set { } }
        public string Key { get; set; }
        public MxDateTime LeadDateTime { get; set; }
        public MxInteger LeadMinutes { get; set; }
        public MxString Owner { get; set; }
        public MxString ParentContactKey { get; set; }
        public MxString ParentKey { get; set; }
        public MxInteger PersonalActivity { get; set; }
        public MxString Priority { get; set; }
        public MxString Text { get; set; }
        public MxBoolean Timeless { get; set; }

        public void TimelessOverride(bool bTimeless) { Timeless.Value = bTimeless; }
    }

    public class TaskAccess
    {
        private readonly Login login;

        internal TaskAccess(Login login)
        {
            this.login = login;
            LoggingTimeZoneDisplay = "";
        }

        public string LoggingTimeZoneDisplay { get; set; }
        public double LoggingTimeZoneOffset { get; set; }
        public bool PopulateFieldLabels { get; set; }

        public TaskList ReadList(string searchString) { return ReadList(searchString, 0); }

        // The tasks, each with the time of its alarm
        public TaskList ReadList(string searchString, int maxRecords)
        {
            TaskList list = new TaskList();
            lock (Record.Seeded(Activities.Tasks, "Task"))
                list.AddRange(Activities.Tasks.Where(r => MxSearchString.Matches(searchString, r.LinkedField)).Take(maxRecords > 0 ? maxRecords : int.MaxValue).Select(r =>
                {
                    Task t = new Task { Key = r.Key };
                    r.Read(t);
                    t.LeadDateTime.Value = t.Alarm.Value == 0 ? "" : Activities.Text(Activities.Date(t.DateTime.Value).AddMinutes(-t.LeadMinutes.Value));
                    return t;
                }).ToList());
            return list;
        }

        public void Insert(Task aTask)
        {
            if (aTask.Owner.Value.Length == 0)
                aTask.Owner.Value = login.User.Key;
            Record record = new Record { ParentKey = aTask.ParentKey.Value };
            lock (Record.Seeded(Activities.Tasks, "Task"))
            {
                aTask.Key = record.Key = "Task:" + (++Store.LastId);
                record.Write(aTask);
                Activities.Tasks.Add(record);
            }
        }

        public void Update(Task aTask)
        {
            lock (Record.Seeded(Activities.Tasks, "Task"))
                Record.Get(Activities.Tasks, aTask.Key).Write(aTask);
        }

        public void Delete(string sKey)
        {
            lock (Record.Seeded(Activities.Tasks, "Task"))
                Activities.Tasks.RemoveAll(r => r.Key == sKey);
        }
    }

    public class Appointment : MxAbObject
    {
        public Appointment()
        {
            AbEntryKeys = new List<string>();
            Locations = new ArrayList();
            Resources = new AppMemberList();
            Users = new List<AppMember>();
        }

        public Appointment(string sParentKey) : this()
        {
            ParentKey.Value = sParentKey;
        }

        public List<string> AbEntryKeys { get; set; }
        public MxInteger Alarm { get; set; }
        public MxInteger Completed { get; set; }
        public MxDateTime DateTime { get; set; }
        public MxInteger DurationMinutes { get; set; }
        public MxInteger Email { get; set; }
        public MxDateTime EndDateTime { get; set; }
        public MxInteger IsRecurring { get; set; }
        public bool IsScheduledActionPlanAppointment { get { return ParentKey.Value.StartsWith("ActionPlan:"); } set { } }
        public string Key { get; set; }
        public MxDateTime LeadDateTime { get; set; }
        public MxDateTime LeadEmailDateTime { get; set; }
        public MxInteger LeadEmailMinutes { get; set; }
        public MxInteger LeadMinutes { get; set; }
        public ArrayList Locations { get; set; }
        public MxString OwnerId { get; set; }
        public MxString ParentKey { get; set; }
        public MxString Priority { get; set; }
        public MxInteger Private { get; set; }
        public AppMemberList Resources { get; set; }
        public MxInteger Rsvp { get; set; }
        public MxString Text { get; set; }
        public List<AppMember> Users { get; set; }

        public string GetActionPlanKey() { return ParentKey.Value; }

        internal DateTime Start { get { return Activities.Date(DateTime.Value); } }
        internal DateTime End { get { return Start.AddMinutes(DurationMinutes.Value); } }

        // The keys of its users, locations and resources (a location not of the address book is kept by its name)
        internal IEnumerable<string> MemberKeys
        {
            get
            {
                return Users.Select(u => u.Key).Concat(Locations.Cast<object>().Select(l => l is AppMember ? ((AppMember)l).Key : "Name:" + l)).Concat(Resources.Select(r => r.Key));
            }
        }
    }

    public class AppointmentAccess
    {
        private readonly Login login;

        internal AppointmentAccess(Login login)
        {
            this.login = login;
            LoggingTimeZoneDisplay = MostRecentLoggedNote = "";
        }

        public string LoggingTimeZoneDisplay { get; set; }
        public double LoggingTimeZoneOffset { get; set; }
        public string MostRecentLoggedNote { get; set; }
        public bool PopulateFieldLabels { get; set; }

        public string GetLoggedInUserKey() { return login.User.Key; }

        public void SetSortedUserList(object sortedUserList) { }

        public AppMemberList GetAllLocations() { return AppMember.All("Location"); }
        public AppMemberList GetAllResources() { return AppMember.All("Resource"); }

        private static Appointment ToAppointment(Record r)
        {
            Appointment a = new Appointment { Key = r.Key };
            r.Read(a);
            a.EndDateTime.Value = Activities.Text(a.End);
            a.LeadDateTime.Value = a.Alarm.Value == 0 ? "" : Activities.Text(a.Start.AddMinutes(-a.LeadMinutes.Value));
            a.LeadEmailDateTime.Value = a.Email.Value == 0 ? "" : Activities.Text(a.Start.AddMinutes(-a.LeadEmailMinutes.Value));
            a.AbEntryKeys.AddRange(Activities.List(r, "AbEntryKeys"));
            a.Users.AddRange(Activities.List(r, "Users").Select(k => new AppMember(k)));
            AppMemberList locations = AppMember.All("Location");
            foreach (string l in Activities.List(r, "Locations"))
                a.Locations.Add((object)locations.FirstOrDefault(m => m.Key == l) ?? l.Substring("Name:".Length));
            a.Resources.AddRange(AppMember.All("Resource").Where(m => Activities.List(r, "Resources").Contains(m.Key)));
            return a;
        }

        private static void Write(Record r, Appointment a)
        {
            r.Write(a);
            r.ParentKey = a.ParentKey.Value;
            r.Values["AbEntryKeys"] = String.Join("|", a.AbEntryKeys);
            r.Values["Users"] = String.Join("|", a.Users.Select(u => u.Key));
            r.Values["Locations"] = String.Join("|", a.Locations.Cast<object>().Select(l => l is AppMember ? ((AppMember)l).Key : "Name:" + l));
            r.Values["Resources"] = String.Join("|", a.Resources.Select(m => m.Key));
        }

        // One appointment by key, or those of an owner and a record between two dates
        public AppointmentList ReadListSpecial(string appKey, string ownerKey, string parentKey, string startDate, string endDate, bool hideCompleted, int maxRecords)
        {
            return ReadListSpecial(appKey, ownerKey, parentKey, new ArrayList(), startDate, endDate, hideCompleted, false, maxRecords);
        }

        // The appointments of a key, an owner (one of its users), a record (its parent or one of its entries) and
        // days (from the start date to the end of the end date), each when given
        public AppointmentList ReadListSpecial(string appKey, string ownerKey, string parentKey, ArrayList planKeys, string startDate, string endDate, bool hideCompleted, bool showContactApp, int maxRecords)
        {
            DateTime from = startDate.Length == 0 ? DateTime.MinValue : Activities.Date(startDate);
            DateTime to = endDate.Length == 0 ? DateTime.MaxValue : Activities.Date(endDate);
            if (endDate.Length > 0 && to.TimeOfDay == TimeSpan.Zero)
                to = to.AddDays(1);
            AppointmentList list = new AppointmentList();
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
                list.AddRange(Activities.Appointments.Select(ToAppointment).Where(a => (appKey.Length == 0 || a.Key == appKey)
                    && (ownerKey.Length == 0 || a.Users.Any(u => u.Key == ownerKey))
                    && (parentKey.Length == 0 || a.ParentKey.Value == parentKey || a.AbEntryKeys.Contains(parentKey))
                    && a.Start < to && a.End >= from && !(hideCompleted && a.Completed.Value != 0)).Take(maxRecords > 0 ? maxRecords : int.MaxValue).ToList());
            return list;
        }

        // Logs a change as the data layer does: a note on the appointment's address book entries with the change, the
        // subject, the start and end in the logging time zone, the attendees and the names it is handed; the text is kept
        // in MostRecentLoggedNote with its angle brackets as HTML entities
        private void Log(Appointment a, string change, string products, string categories)
        {
            DateTime start = a.Start.AddHours(LoggingTimeZoneOffset);
            string text = change + "\r\n\r\nSubject: " + a.Text.Value
                + "\r\nStart: " + Activities.Text(start) + LoggingTimeZoneDisplay
                + "\r\nEnd: " + Activities.Text(start.AddMinutes(a.DurationMinutes.Value)) + LoggingTimeZoneDisplay
                + "\r\n\r\nAttendee(s):\r\n" + String.Join("\r\n", a.Users.Select(u => Store.Users.Where(x => x.Key == u.Key && x.Details.EmailAddress.Value.Length > 0)
                    .Select(x => u.DisplayName + " <" + x.Details.EmailAddress.Value + ">").FirstOrDefault() ?? u.DisplayName));
            if (products.Length > 0)
                text += "\r\n\r\nProducts/Services: " + products;
            if (categories.Length > 0)
                text += "\r\n\r\nCategories: " + categories;
            NoteAccess notes = new NoteAccess(login);
            foreach (string key in new[] { a.ParentKey.Value }.Concat(a.AbEntryKeys).Where(k => k.Length > 0 && new MxKey(k).IsForObject("AbEntry")).Distinct())
            {
                Note note = new Note(key);
                note.Text.Value = text;
                note.DateTime.Value = Records.Now();
                notes.Insert(note);
            }
            MostRecentLoggedNote = text.Replace("<", "&lt;").Replace(">", "&gt;");
        }

        // Stores the appointment under a new key, with the logged-in user as its creator, and logs it
        public void Insert(Appointment appointment, string prodKeys, string catKeys, bool bNotify)
        {
            appointment.OwnerId.Value = login.User.UserId.Value;
            Record record = new Record();
            record.Values["Creator"] = login.User.Key;
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
            {
                appointment.Key = record.Key = "Appointment:" + (++Store.LastId);
                Write(record, appointment);
                Activities.Appointments.Add(record);
            }
            Log(appointment, "Appointment Created", prodKeys, catKeys);
        }

        public void Update(Appointment appointment, bool bNotify, bool arg2)
        {
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
                Write(Record.Get(Activities.Appointments, appointment.Key), appointment);
            Log(appointment, "Appointment Modified", "", "");
        }

        public void Delete(string sKey, bool bUseNotification, bool arg2)
        {
            Record record;
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
            {
                record = Activities.Appointments.FirstOrDefault(r => r.Key == sKey);
                Activities.Appointments.Remove(record);
            }
            if (record != null)
                Log(ToAppointment(record), "Appointment Deleted", "", "");
        }

        public string GetDescription(object key)
        {
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
                return Activities.Appointments.Where(r => r.Key == (string)key).Select(r => r["Description"]).FirstOrDefault() ?? "";
        }

        public void SetDescription(object key, string sDescription, bool arg2)
        {
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
                Record.Get(Activities.Appointments, (string)key).Values["Description"] = sDescription;
        }

        public void TurnOffAlarm(ArrayList alarmList)
        {
            lock (Record.Seeded(Activities.Appointments, "Appointment"))
                foreach (Record r in Activities.Appointments.Where(a => alarmList.Contains(a.Key)))
                    r.Values["Alarm"] = "0";
        }

        // The intervals between the start and the end in which none of the users, locations and resources has an
        // appointment (a table of start and end)
        public DataTable ReadFreeTimeIntervals(ArrayList memberKeys, string start, string end)
        {
            DateTime from = Activities.Date(start), to = Activities.Date(end);
            List<Appointment> busy = ReadListSpecial("", "", "", start, end, false, 0).Where(a => a.MemberKeys.Any(memberKeys.Contains)).OrderBy(a => a.Start).ToList();
            DataTable table = new DataTable();
            table.Columns.Add("Start");
            table.Columns.Add("End");
            foreach (Appointment a in busy)
            {
                if (a.Start > from)
                    table.Rows.Add(Activities.Text(from), Activities.Text(a.Start < to ? a.Start : to));
                if (a.End > from)
                    from = a.End;
            }
            if (from < to)
                table.Rows.Add(Activities.Text(from), Activities.Text(to));
            return table;
        }
    }

    public class Campaign
    {
        public MxString Name { get; set; }
        public MxDateTime StartDate { get; set; }
    }

    public class CampaignAccess
    {
        public bool PopulateFieldLabels { get; set; }

        // The campaigns (Campaign elements)
        public CampaignList ReadList(string searchString)
        {
            CampaignList list = new CampaignList();
            list.AddRange(Store.Elements("Campaign").Where(e => MxSearchString.Matches(searchString, Store.Fields(e, e.GetAttribute("Key"))))
                .Select(e => new Campaign { Name = new MxString { Value = e.GetAttribute("Name") }, StartDate = new MxDateTime { Value = e.GetAttribute("StartDate") } }));
            return list;
        }
    }

    public class ActionPlan
    {
        public MxString Name { get; set; }
        public MxString ParentKey { get; set; }
    }

    public class ActionPlanAccess
    {
        public bool PopulateFieldLabels { get; set; }

        // The action plan with that key (ActionPlan elements)
        public ActionPlanList ReadList(string actionKey)
        {
            ActionPlanList list = new ActionPlanList();
            list.AddRange(Store.Elements("ActionPlan").Where(e => e.GetAttribute("Key") == actionKey)
                .Select(e => new ActionPlan { Name = new MxString { Value = e.GetAttribute("Name") }, ParentKey = new MxString { Value = e.GetAttribute("ParentKey") } }));
            return list;
        }
    }
}
