using System;
using Xunit;
using static MaxMobileDataService.Tests.DataServiceTests;

namespace MaxMobileDataService.Tests
{
    // Tasks and appointments of Acme Ltd (Company:1), which has a task on 2026-12-10 and an appointment with an alarm
    // on 2026-12-21 10:00-11:00 (MASTER, Cafeteria); tests create theirs on other days and change only those
    public class ActivityTests
    {
        // Milliseconds since 1970 (UTC), as the mobile client sends and gets dates
        static string Ms(int year, int month, int day, int hour, int minute = 0)
        {
            return ((long)(new DateTime(year, month, day, hour, minute, 0) - new DateTime(1970, 1, 1)).TotalMilliseconds).ToString();
        }

        static string Tasks(string session, string criteria, string maxEntries = "0")
        {
            return Batch(session, "{\"Type\":\"ActivitySearch\",\"MaxEntries\":\"" + maxEntries + "\",\"TypeFilter\":\"Tasks\",\"TaskFields\":[\"Key\",\"TextCol\",\"Completed\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Company:1\"," + criteria + "}}");
        }

        [Fact]
        public void CreateFindCompleteAndDeleteATask()
        {
            string s = Master();
            string task = Key(Batch(s, "{\"Type\":\"InsertTask\",\"ParentKey\":\"Company:1\",\"TextCol\":\"Call about skates\",\"Schedule_Date\":\"" + Ms(2026, 12, 15, 9) + "\"}"));
            Assert.StartsWith("Task:", task);

            Assert.Equal("{\"Responses\":[{\"Type\":\"ActivitySearch\",\"TaskFields\":[\"Key\",\"TextCol\",\"Completed\"],\"Data\":[[\"" + task + "\",\"Call about skates\",\"0\"]],\"Total\":\"1\"}]}",
                Tasks(s, "\"Schedule_Date\":[\"2026-12-15\",\"2026-12-16\"]"));
            // as many as MaxEntries asks for are all answered
            Assert.Contains("\"Data\":[[\"" + task + "\",\"Call about skates\",\"0\"]]", Tasks(s, "\"Schedule_Date\":[\"2026-12-15\",\"2026-12-16\"]", "1"));
            Assert.Contains("[\"" + task + "\",\"Call about skates\",\"0\"]", Tasks(s, "\"Completed\":\"0\""));

            Assert.Contains("\"Data\":[\"" + task + "\",\"1\"]", Batch(s, "{\"Type\":\"ModifyTask\",\"Key\":\"" + task + "\",\"Completed\":\"1\",\"Fields\":[\"Key\",\"Completed\"]}"));
            Assert.DoesNotContain(task, Tasks(s, "\"Completed\":\"0\""));
            Assert.Contains("[\"" + task + "\",\"Call about skates\",\"1\"]", Tasks(s, "\"Completed\":\"1\""));

            Assert.Equal("{\"Responses\":[{\"Type\":\"DeleteTask\",\"Key\":\"" + task + "\"}]}", Batch(s, "{\"Type\":\"DeleteTask\",\"Key\":\"" + task + "\"}"));
            Assert.DoesNotContain(task, Tasks(s, "\"Completed\":\"1\""));
            Assert.Contains("\"Error\":\"TextCol must not be empty\"", Batch(s, "{\"Type\":\"InsertTask\",\"ParentKey\":\"Company:1\"}"));
        }

        [Fact]
        public void CreateSeeEditFreeTimeAndDeleteAnAppointment()
        {
            string s = Master();
            string inserted = Batch(s, "{\"Type\":\"InsertAppointment\",\"ParentKey\":\"Company:1\",\"TextCol\":\"Demo\",\"App_Date\":\"" + Ms(2026, 12, 16, 14) + "\",\"End_Date\":\"" + Ms(2026, 12, 16, 15, 30) + "\","
                + "\"Users\":[\"MASTER\",\"JSMITH\"],\"Location\":\"Board room\",\"Fields\":[\"Key\",\"TextCol\",\"Location\",\"Users\"]}");
            string app = Key(inserted);
            Assert.Contains("\"Data\":[\"" + app + "\",\"Demo\",\"Board room\",{\"Fields\":[\"UserID\",\"DisplayName\",\"RSVPValue\"],\"Data\":[[\"MASTER\",\"Master User\",\"\"],[\"JSMITH\",\"John Smith\",\"\"]]}]", inserted);

            Assert.Contains(Ms(2026, 12, 16, 12), Batch(s, "{\"Type\":\"MonthlyAppointments\",\"StartDate\":\"2026-12-01\",\"EndDate\":\"2026-12-31\"}"));
            string day = "{\"Type\":\"ActivitySearch\",\"TypeFilter\":\"Appointments\",\"AppointmentFields\":[\"Key\",\"TextCol\",\"App_Date\",\"End_Date\"],\"Criteria\":{\"SearchType\":\"Basic\",\"Schedule_Date\":\"2026-12-16\"}}";
            Assert.Contains("\"Data\":[[\"" + app + "\",\"Demo\",\"" + Ms(2026, 12, 16, 14) + "\",\"" + Ms(2026, 12, 16, 15, 30) + "\"]]", Batch(s, day));

            Assert.Contains("\"Data\":[[\"" + app + "\",\"Demo\"]]", Batch(s, "{\"Type\":\"EditAppointment\",\"Key\":\"" + app + "\",\"AppointmentFields\":[\"Key\",\"TextCol\"]}"));
            Assert.Contains("\"Data\":[\"" + app + "\",\"Demo with prices\"]",
                Batch(s, "{\"Type\":\"ModifyAppointment\",\"Key\":\"" + app + "\",\"TextCol\":\"Demo with prices\",\"Fields\":[\"Key\",\"TextCol\"]}"));

            // JSMITH is free before and after it
            Assert.Contains("\"Data\":[[\"A\",\"" + Ms(2026, 12, 16, 8) + "\",\"" + Ms(2026, 12, 16, 14) + "\"],[\"A\",\"" + Ms(2026, 12, 16, 15, 30) + "\",\"" + Ms(2026, 12, 16, 18) + "\"]]",
                Batch(s, "{\"Type\":\"FreeTimeSearch\",\"StartDate\":\"2026-12-16 08:00\",\"EndDate\":\"2026-12-16 18:00\",\"Users\":[\"JSMITH\"]}"));

            Assert.DoesNotContain("\"Error\"", Batch(s, "{\"Type\":\"DeleteAppointment\",\"Key\":\"" + app + "\"}"));
            Assert.DoesNotContain(app, Batch(s, day));
        }

        [Fact]
        public void AppointmentNoticeIsMadeFromTheLogAndLoggedOnTheLinkedEntries()
        {
            string s = Master();
            string request = "{\"Type\":\"InsertAppointment\",\"Links\":[\"Contact:2\"],\"TextCol\":\"Anvil test\",\"Description\":\"Bring the catalogue\",\"App_Date\":\""
                + Ms(2026, 12, 17, 14) + "\",\"End_Date\":\"" + Ms(2026, 12, 17, 15) + "\",\"Users\":[\"MASTER\",\"JSMITH\"],\"Fields\":[\"Key\"]";
            Assert.Contains("{\"Type\":\"InsertAppointment\",\"NotificationInfo\":{\"Subject\":\"Appointment Requested: Anvil test\",\"Body\":\"Appointment Requested\\n\\nSubject: Anvil test\\n"
                + "Start: 2026-12-17 14:00 [GMT+0]\\nEnd: 2026-12-17 15:00 [GMT+0]\\n\\nAttendee(s):\\nMaster User <master@example.com>\\nJohn Smith <jsmith@example.com>\\n\\n"
                + "(Please RSVP by replying to this email or by setting your appointment response status in the appointment dialog box.)\\n\\nNote:\\nBring the catalogue\","
                + "\"Emails\":[\"jsmith@example.com\",\"wile@acme.example\"]}", Batch(s, request + ",\"EmailNotify\":\"1\"}"));
            Assert.Equal("{\"Responses\":[{\"Type\":\"InsertAppointmentLogNote\"}]}", Batch(s, "{\"Type\":\"InsertAppointmentLogNote\",\"TextCol\":\"Anvil test notice sent\"}"));
            Assert.Contains("\"Anvil test notice sent\"]", Batch(s, "{\"Type\":\"NoteSearch\",\"Fields\":[\"Key\",\"TextCol\"],\"Criteria\":{\"SearchType\":\"Basic\",\"ParentKey\":\"Contact:2\"}}"));
            Assert.DoesNotContain("NotificationInfo", Batch(s, request + "}"));
        }

        [Fact]
        public void ActivitiesListTheClientsEmailsWithTheirDescriptions()
        {
            string inserted = Batch(Master(), "{\"Type\":\"InsertTask\",\"ParentKey\":\"Individual:4\",\"TextCol\":\"Mail Jane\",\"Fields\":[\"Key\",\"Email\"]}");
            Batch(Master(), "{\"Type\":\"DeleteTask\",\"Key\":\"" + Key(inserted) + "\"}");
            Assert.Contains("[{\"Desc\":\"Work\",\"Address\":\"jane.doe@example.com\"},{\"Desc\":\"Home\",\"Address\":\"jane@home.example\"},{\"Desc\":\"Other\",\"Address\":\"jd3@example.net\"}]", inserted);
        }

        [Fact]
        public void AlarmSearchListsTheAppointmentsAlarm()
        {
            Assert.Contains("\"Data\":[[\"A\",\"Appointment:990\",\"Quarterly review\",\"" + Ms(2026, 12, 21, 9, 45) + "\"]]",
                Batch(Master(), "{\"Type\":\"AlarmSearch\",\"SearchUntilDate\":\"2026-12-31\",\"Fields\":[\"Type\",\"Key\",\"TextCol\",\"LeadDate\"]}"));
            Assert.Contains("\"Data\":\"\"", Batch(Master(), "{\"Type\":\"AlarmSearch\",\"SearchUntilDate\":\"2026-12-20\",\"Fields\":[\"Key\"]}"));
        }

        [Fact]
        public void PrioritiesUsersAndLocationsAreListed()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"TaskPriorityList\",\"Priorities\":[\"High\",\"Normal\",\"Low\"]},"
                + "{\"Type\":\"HotlistUsers\",\"Fields\":[\"UserID\",\"DisplayName\"],\"ReadData\":[\"JSMITH\",\"John Smith\"]},"
                + "{\"Type\":\"AppointmentUsers\",\"Fields\":[\"UserID\",\"DisplayName\"],\"ReadData\":[\"JSMITH\",\"John Smith\",\"MASTER\",\"Master User\"]},"
                + "{\"Type\":\"AppointmentLocations\",\"Fields\":[\"ID\",\"Name\"],\"Data\":[[\"L1\",\"Board room\"],[\"L2\",\"Cafeteria\"]]}]}",
                Batch(Master(), "{\"Type\":\"TaskPriorityList\"},{\"Type\":\"HotlistUsers\"},{\"Type\":\"AppointmentUsers\"},{\"Type\":\"AppointmentLocations\"}"));
        }

        [Fact]
        public void MonthlyDaysFollowTheUsersTimeOffset()
        {
            // the 10:00 appointment on the 21st is on the 22nd for a user 16 hours ahead: noon there, in UTC
            string ahead = SignedIn("AB:Sales", "MASTER", "master", 16.0);
            string answer = Batch(ahead, "{\"Type\":\"MonthlyAppointments\",\"StartDate\":\"2026-12-21\",\"EndDate\":\"2026-12-21\"}");
            Assert.Contains(Ms(2026, 12, 21, 20), answer);
            Assert.DoesNotContain(Ms(2026, 12, 21, 12), answer);
            Assert.Contains(Ms(2026, 12, 21, 12), Batch(Master(), "{\"Type\":\"MonthlyAppointments\",\"StartDate\":\"2026-12-21\",\"EndDate\":\"2026-12-21\"}"));
        }
    }
}
