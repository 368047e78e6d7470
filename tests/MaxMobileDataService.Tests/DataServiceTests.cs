using System;
using System.IO;
using System.Linq;
using System.Text;
using MaxMobileDataService;
using Valraria.Data;
using Xunit;

// SessionManager.instance makes its one manager on first use without a lock: test classes run one at a time, so that
// the first requests of two classes don't each make a manager and lose the other's sessions
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MaxMobileDataService.Tests
{
    // Requests sent as the web host sends them: through MaxMobileDataAsServer.Req, body r=<json>
    public class DataServiceTests
    {
        // The reply's first byte, and its text
        internal static Tuple<byte, string> Send(string json, string prefix = "r=")
        {
            byte[] data = SendBytes(Encoding.UTF8.GetBytes(prefix + json));
            return Tuple.Create(data[0], Encoding.UTF8.GetString(data, 1, data.Length - 1));
        }

        // The whole reply to a body of the request and its append data (the bytes, their 4-byte length, then 0)
        internal static byte[] SendBytes(byte[] body, byte[] append = null)
        {
            if (append != null)
                body = body.Concat(append).Concat(BitConverter.GetBytes(append.Length)).Concat(new byte[] { 0 }).ToArray();
            Stream reply = new MaxMobileDataAsServer().Req(new MemoryStream(body));
            using (var buffer = new MemoryStream())
            {
                reply.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        internal static string Answer(string json)
        {
            return Send(json).Item2;
        }

        // The answer to requests of a session's batch
        internal static string Batch(string session, string requests)
        {
            return Answer("{\"SessionID\":\"" + session + "\",\"Requests\":[" + requests + "]}");
        }

        internal static string Master()
        {
            return SignedIn("AB:Sales", "MASTER", "master");
        }

        // The first value of an answer's Data: the key of what a request inserted
        internal static string Key(string answer)
        {
            return System.Text.RegularExpressions.Regex.Match(answer, "\"Data\":\\[\"([^\"]+)\"").Groups[1].Value;
        }

        // A session made as MaxAuthenticate makes it after its licence check
        internal static string SignedIn(string abKey, string user, string password, double timeOffset = 0.0)
        {
            Session session = SessionManager.instance.getNewSession();
            var master = new AddressBookMaster(abKey);
            session["SYS_AddressBookMaster"] = master;
            session["SYS_LoginString"] = master.LoginMaxMobile(user, password);
            session["SYS_TimeOffset"] = timeOffset;
            return session.SessionID;
        }

        [Fact]
        public void ListAddressBooksListsTheSeededBooks()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"ListAddressBooks\",\"Fields\":[\"DisplayName\",\"ABKey\",\"Workspace\",\"AuthType\",\"Security\"],"
                + "\"Data\":[[\"Sales Team\",\"AB:Sales\",\"Sales\",\"SQL\",\"1\"],[\"Service Desk\",\"AB:Service\",\"Service\",\"SQL\",\"0\"]]}]}",
                Answer("{\"Requests\":[{\"Type\":\"ListAddressBooks\"}]}"));
            // a repeated key keeps its last value
            Assert.Contains("\"Data\":[[\"Sales Team\"", Answer("{\"Requests\":[{\"Type\":\"Teleport\",\"Type\":\"ListAddressBooks\"}]}"));
        }

        [Fact]
        public void SingleAddressBookNeedsItsWorkspace()
        {
            ApplicationSettings.instance.bSingleAddressBook = true;
            try
            {
                Assert.Contains("\"Error\":\"" + DataModelResources.GetDataResponse(null, "ERROR.SingleABDeployment") + "\"",
                    Answer("{\"Requests\":[{\"Type\":\"ListAddressBooks\",\"DefaultWorkspace\":\"\"}]}"));
                string one = Answer("{\"Requests\":[{\"Type\":\"ListAddressBooks\",\"DefaultWorkspace\":\"service\"}]}");
                Assert.Contains("\"Data\":[[\"Service Desk\",\"AB:Service\",\"Service\",\"SQL\",\"0\"]],\"SingleAB\":\"1\"", one);
                Assert.Contains(DataModelResources.GetDataResponse(null, "ERROR.SingleABNotFound"),
                    Answer("{\"Requests\":[{\"Type\":\"ListAddressBooks\",\"DefaultWorkspace\":\"Archive\"}]}"));
            }
            finally
            {
                ApplicationSettings.instance.bSingleAddressBook = false;
            }
        }

        [Fact]
        public void AuthenticateIsRefusedByTheLicenceCheck()
        {
            Assert.Equal("{\"Responses\":[{\"Type\":\"Authenticate\",\"Error\":\"#ERROR01\"},{\"Type\":\"CurrentUserInfo\",\"Error\":\""
                + DataModelResources.GetDataResponse(null, "ERROR.AuthError") + "\"}]}",
                Answer("{\"Requests\":[{\"Type\":\"Authenticate\",\"ABKey\":\"AB:Sales\",\"UserID\":\"MASTER\",\"Password\":\"master\",\"Version\":\"99.0.0.0\"},{\"Type\":\"CurrentUserInfo\"}]}"));
        }

        [Fact]
        public void SignedInUserGetsItsInfoAndRights()
        {
            string session = SignedIn("AB:Sales", "jsmith", "smith");
            string answer = Answer("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"},{\"Type\":\"CurrentUserRights\"}]}");
            Assert.Equal("{\"Responses\":[{\"Type\":\"CurrentUserInfo\",\"Name\":\"John Smith\",\"UserID\":\"JSMITH\"},"
                + "{\"Type\":\"CurrentUserRights\",\"Fields\":[\"Type\",\"Read\",\"Insert\",\"Modify\",\"Delete\"],"
                + "\"Data\":[\"AddressBook\",\"1\",\"1\",\"0\",\"0\",\"UDFValues\",\"1\",\"0\",\"0\",\"0\",\"Notes\",\"1\",\"1\",\"0\",\"0\"]}]}", answer);
        }

        [Fact]
        public void UnknownTypeIsUnsupported()
        {
            string session = SignedIn("AB:Sales", "MASTER", "master");
            Assert.Equal("{\"Responses\":[{\"Type\":\"Teleport\",\"Error\":\"" + DataModelResources.GetDataResponse(null, "ERROR.TypeUnsupported") + "\"}]}",
                Answer("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"Teleport\"},{\"Type\":\"CurrentUserInfo\"}]}"));
        }

        [Fact]
        public void UnknownSessionHasTimedOut()
        {
            var reply = Send("{\"SessionID\":\"no-such-session\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"}]}");
            Assert.Equal(1, reply.Item1);
            Assert.Equal("{\"Responses\":[{\"Type\":\"CurrentUserInfo\",\"Error\":\"" + DataModelResources.GetDataResponse(null, "ERROR.SessionTimeout") + "\"}]}", reply.Item2);
        }

        [Fact]
        public void CloseSessionEndsTheSession()
        {
            string session = SignedIn("AB:Sales", "MASTER", "master");
            Assert.Equal(0, Send("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"CloseSession\"}]}").Item1);
            Assert.Equal(1, Send("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"}]}").Item1);
        }

        [Fact]
        public void RepeatedSequenceGetsTheSameAnswer()
        {
            string session = SignedIn("AB:Sales", "MASTER", "master");
            string first = Answer("{\"SessionID\":\"" + session + "\",\"Sequence\":\"7\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"}]}");
            Assert.Contains("Master User", first);
            // the repeat is answered from the first request, so its CloseSession isn't carried out
            Assert.Equal(first, Answer("{\"SessionID\":\"" + session + "\",\"Sequence\":\"7\",\"Requests\":[{\"Type\":\"CloseSession\"}]}"));
            Assert.Contains("Master User", Answer("{\"SessionID\":\"" + session + "\",\"Sequence\":\"8\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"}]}"));

            // a repeat that waits for the first request still running gets the first's answer once it is done
            Session userSession = SessionManager.instance[session];
            var held = new System.Threading.ManualResetEvent(false);
            var done = new System.Threading.ManualResetEvent(false);
            var first9 = new System.Threading.Thread(() =>
            {
                var requestLock = new System.Threading.Mutex(true);
                userSession["SYS_LastResponseLock"] = requestLock;
                userSession["SYS_LastSequence"] = "9";
                userSession["SYS_LastResponse"] = null;
                held.Set();
                done.WaitOne();
                userSession["SYS_LastResponse"] = "first answer";
                requestLock.ReleaseMutex();
            });
            first9.Start();
            held.WaitOne();
            string repeat = null;
            var repeat9 = new System.Threading.Thread(() => repeat = Answer("{\"SessionID\":\"" + session + "\",\"Sequence\":\"9\",\"Requests\":[{\"Type\":\"CloseSession\"}]}"));
            repeat9.Start();
            System.Threading.Thread.Sleep(300);
            done.Set();
            repeat9.Join();
            first9.Join();
            Assert.Equal("first answer", repeat);
            Assert.Contains("Master User", Answer("{\"SessionID\":\"" + session + "\",\"Sequence\":\"10\",\"Requests\":[{\"Type\":\"CurrentUserInfo\"}]}"));
        }

        [Fact]
        public void EscapedLineBreaksSurviveAndEscapedBackslashesStay()
        {
            string session = SignedIn("AB:Sales", "MASTER", "master");
            Assert.Contains("\"Type\":\"Line\\nBreak\"", Answer("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"Line\\nBreak\"}]}"));
            Assert.Contains("\"Type\":\"Back\\\\nslash\"", Answer("{\"SessionID\":\"" + session + "\",\"Requests\":[{\"Type\":\"Back\\\\nslash\"}]}"));
        }

        [Fact]
        public void BodyWithoutRIsRefused()
        {
            Assert.Equal("PARAMETER 'r' EXPECTED", Send("{}", "q=").Item2);
        }
    }

    // The search strings that the data service builds, read back by the data layer's filter
    public class SearchStringTests
    {
        static string[] UsersMatching(string search)
        {
            var master = new AddressBookMaster("AB:Sales");
            return master.CreateUserAccess(master.LoginMaxMobile("MASTER", "master")).ReadListLight(search).Select(u => u.UserId.Value).ToArray();
        }

        [Fact]
        public void BuildersRoundTripThroughTheFilter()
        {
            Assert.Equal(new[] { "JSMITH" }, UsersMatching(MxSearchString.MakeEQ("UserId", "jsmith")));
            Assert.Equal(new[] { "MASTER" }, UsersMatching(MxSearchString.MakeKEY("User:MASTER")));
            Assert.Equal(new[] { "MASTER", "JSMITH" }, UsersMatching(MxSearchString.MakeLIKE("EmailAddress", "%@example.com")));
            Assert.Equal(new[] { "JSMITH" }, UsersMatching(MxSearchString.MakeLIKE("DisplayName", "J_hn%")));
            Assert.Equal(new[] { "MASTER", "WEBUSER" }, UsersMatching(MxSearchString.MakeRANGE("UserId", "M", "X")));
            Assert.Equal(new[] { "MASTER", "JSMITH" }, UsersMatching(MxSearchString.MakeAND(MxSearchString.MakeLIKE("UserId", "%S%"), MxSearchString.MakeNEQ("UserId", "webuser"))));
            Assert.Equal(new[] { "MASTER", "WEBUSER" }, UsersMatching(MxSearchString.MakeOR(MxSearchString.MakeEQ("UserId", "WEBUSER"), MxSearchString.MakeKEY("User:MASTER"))));
        }
    }
}
