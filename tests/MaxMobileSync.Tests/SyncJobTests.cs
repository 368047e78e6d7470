using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml;
using MobileSync;
using Valraria.Mobile.Compression;
using Xunit;

namespace BridaTixSite.Tests
{
    // The web methods of the real MaxMobileSync, in this process, for a device signed in as MaxMobileSync's sign-in
    // leaves it (an authenticated SyncSessionInfo in the ASP.NET cache under the device id) behind the licence check
    public class SyncJobTests
    {
        static SyncJobTests()
        {
            // what the ASP.NET host gives a site's domain: its folders, so that Mono reads the site's web.config
            string site = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../003_BridaTix/site/"));
            foreach (var data in new[] { new[] { ".appDomain", "*" }, new[] { ".appPath", site }, new[] { ".appVPath", "/" }, new[] { ".appId", "tests" },
                new[] { ".domainId", "tests" }, new[] { ".hostingVirtualPath", "/" }, new[] { ".hostingInstallDir", Path.GetDirectoryName(typeof(object).Assembly.Location) } })
                AppDomain.CurrentDomain.SetData(data[0], data[1]);
        }

        // A request's context, as the site gives the service and the handlers
        internal static HttpContext Context(string page, string query, TextWriter output)
        {
            return HttpContext.Current = new HttpContext(new HttpRequest(page, "http://127.0.0.1/" + page, query), new HttpResponse(output));
        }

        internal static MaxMobileSync Service()
        {
            Context("MaxMobileSync.asmx", "", TextWriter.Null);
            return new MaxMobileSync();
        }

        internal static SyncSessionInfo SignIn(string device)
        {
            Context("MaxMobileSync.asmx", "", TextWriter.Null);
            var session = new SyncSessionInfo(device, HttpContext.Current.Request.UserHostAddress) { Authenticated = true, MaxUserId = "MASTER", MaxUserPassword = "master", ValrariaDbDSN = "DSN=Sales" };
            HttpRuntime.Cache.Remove(device);
            HttpRuntime.Cache.Insert(device, session);
            return session;
        }

        static byte[] Xml(string tables)
        {
            return DeflateCompression.CompressString("<MaxMobile>" + tables + "</MaxMobile>");
        }

        static XmlDocument Answer(byte[] data)
        {
            var answer = new XmlDocument();
            answer.LoadXml(DeflateCompression.DecompressString(data));
            return answer;
        }

        static string Rows(string name, int count, int textLength = 1)
        {
            return "<" + name + ">" + String.Concat(Enumerable.Range(1, count).Select(i => "<Row Id=\"" + i + "\" Text=\"" + new string('x', textLength) + "\" />")) + "</" + name + ">";
        }

        // A device with no session yet: the sync engine makes it, the table statuses are kept under it
        [Fact]
        public void SynchronizeContactsAndNotes()
        {
            SignIn("device-7");
            byte[] answer;
            string chunk;
            Assert.True(Service().Synchronize("device-7", Xml(Rows("Contacts_2", 2) + Rows("Notes", 1)), false, true, 0, out answer, out chunk));
            XmlDocument tables = Answer(answer);
            XmlElement contacts = (XmlElement)tables.DocumentElement.ChildNodes[0], notes = (XmlElement)tables.SelectSingleNode("/MaxMobile/Notes");
            Assert.Equal(new[] { "Contacts_2", "2", "2" }, new[] { contacts.Name, contacts.GetAttribute("Inserted"), contacts.ChildNodes.Count.ToString() });
            Assert.Equal(new[] { "1", "1" }, new[] { notes.GetAttribute("Inserted"), notes.ChildNodes.Count.ToString() });
            Assert.Equal("", chunk);

            byte[] status;
            Assert.Equal(enTableSyncStatus.eMeciSucceed, Service().TableStatus("device-7", "Contacts_2", 0, out status, out chunk));
            Assert.Equal(2, Answer(status).GetElementsByTagName("Row").Count);
            Assert.Equal(enTableSyncStatus.eMeciSucceed, Service().TableStatus("device-7", "Notes", 0, out status, out chunk));
            Assert.Equal(1, Answer(status).GetElementsByTagName("Row").Count);
            Assert.Equal("Notes", Service().LastRequestedTable("device-7"));
            Assert.True(Service().Commit("device-7", Xml(""), true));
            SignIn("device-7");
            Assert.Equal(enTableSyncStatus.eCommitted, Service().TableStatus("device-7", "Notes", 0, out status, out chunk));
        }

        // The sign-in's continuation of an interrupted sync (after its licence check): the key that holds the lock continues it
        [Fact]
        public void InterruptedSessionContinuesWithItsLockKey()
        {
            SyncSessionInfo session = SignIn("device-resume");
            byte[] answer;
            string chunk, error;
            Assert.True(Service().Synchronize("device-resume", Xml(Rows("Notes", 1)), false, true, 0, out answer, out chunk));
            MaxMobileSync service = Service();
            var flags = System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            typeof(MaxMobileSync).GetMethod("ServiceInit", flags).Invoke(service, new object[] { "device-resume", "127.0.0.1" });
            var canContinue = typeof(MaxMobileSync).GetMethod("CanContinueInterruptedSession", flags);
            Assert.True((bool)canContinue.Invoke(service, new object[] { session.SessionKey }));
            Assert.False((bool)canContinue.Invoke(service, new object[] { "another key" }));
            Assert.Equal(enSyncError.eSessionLocked, Service().LastError("device-resume", out error));
            Assert.True(Service().Commit("device-resume", Xml(""), true));
        }

        // A sign-in holds for the address that made it, and a failed sign-in ends it
        [Fact]
        public void SignInHoldsForItsAddressUntilASignInFails()
        {
            byte[] answer;
            string chunk, error, lockKey = "";
            int databaseId = 0;
            SignIn("device-moved").IP = "127.0.0.2";
            Assert.False(Service().Synchronize("device-moved", Xml(Rows("Notes", 1)), false, true, 0, out answer, out chunk));
            Assert.Equal(enSyncError.eNotAuthenticated, Service().LastError("device-moved", out error));
            Assert.Equal(403, Entry(new FeatureConfigEntry(), "FeatureConfig.ashx", "DeviceId=device-moved").Item1);

            SignIn("device-refused");
            Assert.False(Service().Authenticate(3, "device-refused", ref databaseId, "Sales", "MASTER", "master", false, ref lockKey));
            Assert.False(Service().Synchronize("device-refused", Xml(Rows("Notes", 1)), false, true, 0, out answer, out chunk));
            Assert.Equal(enSyncError.eNotAuthenticated, Service().LastError("device-refused", out error));
        }

        [Fact]
        public void LargeAnswerComesInChunks()
        {
            SignIn("device-chunks");
            byte[] answer;
            string chunk;
            // 35 notes of 5000 characters: a chunk ends at the first tenth row past 100000 characters, the 20th
            Assert.True(Service().Synchronize("device-chunks", Xml(Rows("Notes", 35, 5000)), false, true, 1, out answer, out chunk));
            Assert.Equal(20, Answer(answer).GetElementsByTagName("Row").Count);
            Assert.NotEqual("", chunk);
            Assert.True(Service().GetNextDataChunk("device-chunks", ref chunk, out answer));
            Assert.Equal(15, Answer(answer).GetElementsByTagName("Row").Count);
            Assert.Equal("", chunk);

            string error;
            Assert.False(Service().GetNextDataChunk("device-chunks", ref chunk, out answer));
            Assert.Equal(enSyncError.eNoMoreData, Service().LastError("device-chunks", out error));
            Assert.True(Service().Commit("device-chunks", Xml(""), true));
        }

        [Fact]
        public void SynchronizeAsyncHandsOutItsChunks()
        {
            SyncSessionInfo session = SignIn("device-async");
            string chunk;
            Assert.True(Service().SynchronizeAsync("device-async", Xml(Rows("Contacts_2", 3) + Rows("Notes", 2)), false, out chunk));
            for (int i = 0; i < 100 && !session.AsyncSyncDone; i++)
                Thread.Sleep(100);
            byte[] answer;
            string table = chunk;
            Assert.True(Service().GetNextDataChunk("device-async", ref table, out answer));
            Assert.Equal(3, Answer(answer).SelectNodes("/MaxMobile/Contacts_2/Row").Count);
            Assert.Equal(chunk, table);
            Assert.True(Service().GetNextDataChunk("device-async", ref table, out answer));
            Assert.Equal(2, Answer(answer).SelectNodes("/MaxMobile/Notes/Row").Count);
            Assert.Equal("", table);
            Assert.True(Service().Commit("device-async", Xml(""), true));
        }

        [Fact]
        public void CommitEndsTheSessionAndAnotherKeyIsLockedOut()
        {
            SignIn("device-commit");
            byte[] answer;
            string chunk, error;
            Assert.True(Service().Synchronize("device-commit", Xml(Rows("Notes", 1)), false, true, 0, out answer, out chunk));

            // the same device under another lock key, while the first one holds the lock
            SyncSessionInfo first = (SyncSessionInfo)HttpRuntime.Cache.Get("device-commit");
            SignIn("device-commit");
            Assert.False(Service().Synchronize("device-commit", Xml(Rows("Notes", 1)), false, true, 0, out answer, out chunk));
            Assert.Equal(enSyncError.eSessionLocked, Service().LastError("device-commit", out error));

            HttpRuntime.Cache.Remove("device-commit");
            HttpRuntime.Cache.Insert("device-commit", first);
            Assert.True(Service().Commit("device-commit", Xml("<Notes><Row Id=\"1\" NewId=\"[1/77]\" /></Notes>"), true));
            Assert.Equal(enSyncError.eNotAuthenticated, Service().LastError("device-commit", out error));
        }

        [Fact]
        public void UploadedDocumentIsStoredAndDownloadedInSlices()
        {
            SignIn("device-docs");
            byte[] body = Encoding.UTF8.GetBytes("Quote: 3 anvils, 1 rocket");
            byte[] compressed = DeflateCompression.CompressBuffer(body);
            int half = compressed.Length / 2;
            Assert.True(Service().DocumentUpload("device-docs", 42, compressed.Take(half).ToArray()));
            Assert.True(Service().DocumentUpload("device-docs", 42, compressed.Skip(half).ToArray()));

            byte[] answer;
            string chunk;
            Assert.True(Service().Synchronize("device-docs", Xml("<Documents><Row Id=\"42\" Name=\"quote.txt\" /></Documents>"), false, true, 0, out answer, out chunk));
            XmlElement data = (XmlElement)Answer(answer).GetElementsByTagName("FileData")[0];
            int record = int.Parse(data.GetAttribute("BodyRecordId"));

            byte[] first, rest;
            Assert.True(Service().DocumentDownload("device-docs", record, 0, 10, out first));
            Assert.True(Service().DocumentDownload("device-docs", record, 10, 10000, out rest));
            Assert.Equal(10, first.Length);
            Assert.Equal(body, DeflateCompression.DecompressBuffer(first.Concat(rest).ToArray()));
            Assert.True(Service().Commit("device-docs", Xml(""), true));
        }

        [Fact]
        public void SecurityPropertyIsTheSystemTables()
        {
            SignIn("device-property");

            Assert.Equal("1", Service().GetProperty("device-property", "security"));
            Assert.Equal("", Service().GetProperty("device-property", "colour"));
        }

        // The criteria of the sync schedule, with the items and fields they name by [machine/sequence] turned into codes and type ids
        [Fact]
        public void NotesDocumentsAndUdfsGetTheirCriteria()
        {
            var server = new SyncServer(SignIn("device-criteria"));
            var criteria = typeof(SyncServer).GetMethod("GetTableCriteria", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            using (var access = new MaAccess("DSN=Sales", "MASTER", "master", false))
            {
                Assert.True(access.Connect());
                Func<string, string[]> of = table => (string[])criteria.Invoke(server, new object[] { access, table, null });
                Assert.Equal(new[] { "Days=30;ABCategories=7,9;" }, of("Notes"));
                Assert.Equal(new[] { "Categories=4;" }, of("Documents"));
                Assert.Equal(new[] { "Owner=MASTER;UdfList=1001,1002;" }, of("UDFs 2"));
                Assert.Equal(new[] { "FavList=0;Parent=1;UseOptionalFields=Yes;", "FavList=0;Parent=2;UseOptionalFields=Yes;" }, of("Contacts 2"));
                Assert.Null(of("Tasks 2"));
            }
        }

        [Fact]
        public void TableNamesMatchWithoutCaseOrUnderscores()
        {
            var server = new SyncServer(new SyncSessionInfo("any", "127.0.0.1"));
            Assert.Equal("Contacts 2", server.MeciTableName(" contacts_2 "));
            Assert.Equal("UDF Defs 2", server.MeciTableName("udf_defs_2"));
            Assert.Null(server.MeciTableName("Contacts"));
            Assert.Equal("IC_Labels", server.MeciTableName("ic_labels"));
        }

        // Split cuts a table at the first tenth row past 100000 characters, the table's counts go with its first part;
        // AddXML puts rows into the table of the same name, or adds the table
        [Fact]
        public void ChunksSplitAndMerge()
        {
            var sync = new XmlSync();
            sync.Load("<MaxMobile>" + Rows("Notes", 25, 5000).Replace("<Notes>", "<Notes Inserted=\"25\">") + Rows("Tasks_2", 2) + "</MaxMobile>");
            var parts = sync.Split(1);
            Assert.Equal(2, parts.Count);
            Assert.Equal(20, parts[0].SelectNodes("/MaxMobile/Notes/Row").Count);
            Assert.Equal("25", ((XmlElement)parts[0].SelectSingleNode("/MaxMobile/Notes")).GetAttribute("Inserted"));
            Assert.Equal(5, parts[1].SelectNodes("/MaxMobile/Notes/Row").Count);
            Assert.Equal("", ((XmlElement)parts[1].SelectSingleNode("/MaxMobile/Notes")).GetAttribute("Inserted"));
            Assert.Equal(2, parts[1].SelectNodes("/MaxMobile/Tasks_2/Row").Count);

            sync.AddXML("<MaxMobile>" + Rows("Notes", 1) + Rows("Documents", 1) + "</MaxMobile>");
            Assert.Equal(26, sync.XmlDocument.SelectNodes("/MaxMobile/Notes/Row").Count);
            Assert.Equal(1, sync.XmlDocument.SelectNodes("/MaxMobile/Documents/Row").Count);
        }

        // What a handler entry of the site answers: its status, and the decompressed XML it sends
        static Tuple<int, string> Entry(IHttpHandler entry, string page, string query)
        {
            var output = new StringWriter();
            HttpContext context = Context(page, query, output);
            var body = new MemoryStream();
            context.Response.Filter = body;
            entry.ProcessRequest(context);
            context.Response.Flush();
            byte[] data = body.ToArray();
            return Tuple.Create(context.Response.StatusCode, data.Length == 0 ? output.ToString() : DeflateCompression.DecompressString(data));
        }

        [Fact]
        public void FeaturesFollowTheEmailServiceSetting()
        {
            SignIn("device-features");
            Assert.Equal(Tuple.Create(200, "<Features><Server><EmailService /></Server></Features>"), Entry(new FeatureConfigEntry(), "FeatureConfig.ashx", "DeviceId=device-features"));
            var config = new BridaTix.Config { Key = "AUTO_EMAIL_RUN" };
            Assert.True(config.Select(1));
            config.Value = "0";
            config.Update();
            try
            {
                Assert.Equal(Tuple.Create(200, "<Features><Server /></Features>"), Entry(new FeatureConfigEntry(), "FeatureConfig.ashx", "DeviceId=device-features"));
            }
            finally
            {
                config.Value = "1";
                config.Update();
            }
        }

        [Fact]
        public void LabelsComeInChunksOfUpTo101()
        {
            SignIn("device-labels");
            string query = "DeviceId=device-labels&Type=MaxMobile-BlackBerry";
            var first = new XmlDocument();
            first.LoadXml(Entry(new InterfaceCustomizationEntry(), "InterfaceCustomization.ashx", query).Item2);
            Assert.Equal(101, first.GetElementsByTagName("String").Count);
            Assert.Equal("Label 103", ((XmlElement)first.GetElementsByTagName("String")[0]).GetAttribute("Text"));
            var second = new XmlDocument();
            second.LoadXml(Entry(new InterfaceCustomizationEntry(), "InterfaceCustomization.ashx", query).Item2);
            Assert.Equal(new[] { "L002", "L001" }, second.GetElementsByTagName("String").Cast<XmlElement>().Select(e => e.GetAttribute("ID")));
            Assert.Equal(204, Entry(new InterfaceCustomizationEntry(), "InterfaceCustomization.ashx", query).Item1);
        }
    }
}
