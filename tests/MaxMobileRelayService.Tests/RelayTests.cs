using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.ServiceModel;
using System.Text;
using System.Threading;
using MaxMobileDataService;
using MaxMobileRelayService;
using Xunit;

namespace MaxMobileRelayService.Tests
{
    //Starts the relay as its README command does, with the addresses of its App.config
    public class RelayProcess : IDisposable
    {
        public const string RelayUrl = "http://localhost:19500/Req/";
        public const string RegistrationUrl = "net.tcp://localhost:19501/RegistrationService";
        readonly Process process;

        public RelayProcess()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            string config = new DirectoryInfo(bin.TrimEnd('/')).Parent.Name;
            string exe = Path.GetFullPath(Path.Combine(bin, "../../../../../001_MaxMobileRelayService/bin", config, "net48/MaxMobileRelayService.exe"));
            process = Process.Start(new ProcessStartInfo("mono", "\"" + exe + "\"") { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) });
            for (int i = 0; i < 100; i++)
            {
                try { Post("ping"); return; }
                catch (Exception) { Thread.Sleep(200); }
            }
        }

        public static string Post(string body, byte[] append = null)
        {
            return Encoding.UTF8.GetString(PostBytes(body, append));
        }

        // The answer to a body and its append data (the bytes, their 4-byte length, then 0)
        public static byte[] PostBytes(string body, byte[] append = null)
        {
            byte[] data = Encoding.UTF8.GetBytes(body);
            if (append != null)
                data = data.Concat(append).Concat(BitConverter.GetBytes(append.Length)).Concat(new byte[] { 0 }).ToArray();
            var content = new ByteArrayContent(data);
            content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
            using (var http = new HttpClient())
                return http.PostAsync(RelayUrl, content).Result.Content.ReadAsByteArrayAsync().Result;
        }

        public void Dispose()
        {
            if (!process.HasExited) process.Kill();
        }
    }

    public class RelayTests : IClassFixture<RelayProcess>
    {
        [Fact]
        public void MalformedOrUnknownRequestsAreAnswered()
        {
            Assert.Equal("cid NOT PRESENT IN REQUEST", RelayProcess.Post("r=GetInfo"));
            Assert.Equal("cid VALUE IS EMPTY IN REQUEST", RelayProcess.Post("CID=x"));
            Assert.Equal("NOT FOUND", RelayProcess.Post("CID=&r=GetInfo"));
            Assert.Equal("NOT FOUND", RelayProcess.Post("CID=nobody&r=GetInfo"));
        }

        // The data service's relay mode, as its Main starts it with a company id and the relay's address
        [Fact]
        public void DataServiceAnswersRelayedRequests()
        {
            var dataService = new MaxMobileDataAsClient();
            dataService.Open("acme", RelayProcess.RegistrationUrl);
            Assert.Equal("\0{\"Responses\":[{\"Type\":\"ListAddressBooks\",\"Fields\":[\"DisplayName\",\"ABKey\",\"Workspace\",\"AuthType\",\"Security\"],"
                + "\"Data\":[[\"Sales Team\",\"AB:Sales\",\"Sales\",\"SQL\",\"1\"],[\"Service Desk\",\"AB:Service\",\"Service\",\"SQL\",\"0\"]]}]}",
                RelayProcess.Post("CID=acme&r={\"Requests\":[{\"Type\":\"ListAddressBooks\"}]}"));

            // a document uploaded as append data comes back whole: every byte value, as the binary answer
            Session session = SessionManager.instance.getNewSession();
            var master = new Valraria.Data.AddressBookMaster("AB:Sales");
            session["SYS_AddressBookMaster"] = master;
            session["SYS_LoginString"] = master.LoginMaxMobile("MASTER", "master");
            session["SYS_TimeOffset"] = 0.0;
            byte[] body = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
            string inserted = RelayProcess.Post("CID=acme&r={\"SessionID\":\"" + session.SessionID + "\",\"Requests\":[{\"Type\":\"InsertDocument\",\"ParentKey\":\"Company:1\","
                + "\"Description\":\"Relayed\",\"Base_Type\":\"bin\",\"Fields\":[\"Key\"]}]}", body);
            string key = System.Text.RegularExpressions.Regex.Match(inserted, "Document:\\d+").Value;
            Assert.Equal(new byte[] { 0 }.Concat(body), RelayProcess.PostBytes("CID=acme&r={\"SessionID\":\"" + session.SessionID + "\",\"Requests\":[{\"Type\":\"DocumentSearch\","
                + "\"Download\":\"1\",\"Criteria\":{\"SearchType\":\"Basic\",\"Key\":\"" + key + "\"}}]}"));

            var second = new MaxMobileDataAsClient();
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                second.Open("acme", RelayProcess.RegistrationUrl);
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Contains("Registration failed with error: IN USE", log.ToString());

            dataService.Dispose();
            Assert.Equal("NOT FOUND", RelayProcess.Post("CID=acme&r={\"Requests\":[]}"));
        }

        [Fact]
        public void GoneDataServerIsNotResponding()
        {
            var factory = new DuplexChannelFactory<IRegistrationService>(new InstanceContext(new MaxMobileDataAsClient()),
                new NetTcpBinding(SecurityMode.None) { SendTimeout = TimeSpan.FromSeconds(20) }, new EndpointAddress(RelayProcess.RegistrationUrl));
            // a registration without a company id fails, and the map stays open to the next one
            Assert.ThrowsAny<Exception>(() => factory.CreateChannel().Register(null));
            var server = factory.CreateChannel();
            Assert.Equal("SUCCESS", server.Register("gone"));
            Assert.Equal(1, server.KA("gone"));
            Assert.Equal(0, server.KA("other"));
            Assert.Equal("NOT REGISTERD", server.Unregister("other"));
            ((ICommunicationObject)server).Abort();
            Assert.Equal("NOT RESPONDING", RelayProcess.Post("CID=gone&r=GetInfo"));
        }
    }

    public class GetRequestTests
    {
        [Fact]
        public void TextOnlyHasNoAppendData()
        {
            byte[] append = null;
            Assert.Equal("CID=a&r=x", Util.GetRequest(Encoding.UTF8.GetBytes("CID=a&r=x"), ref append));
            Assert.Null(append);
        }

        [Fact]
        public void AppendDataIsSplitOffByItsTrailer()
        {
            byte[] append = null;
            byte[] full = Encoding.UTF8.GetBytes("CID=a&r=x").Concat(new byte[] { 7, 8, 9 }).Concat(new byte[] { 3, 0, 0, 0, 0 }).ToArray();
            Assert.Equal("CID=a&r=x", Util.GetRequest(full, ref append));
            Assert.Equal(new byte[] { 7, 8, 9 }, append);
        }

        [Fact]
        public void TrailerLengthThatDoesNotFitKeepsAllAsText()
        {
            byte[] append = null;
            byte[] full = Encoding.UTF8.GetBytes("abc").Concat(new byte[] { 200, 0, 0, 0, 0 }).ToArray();
            Assert.Equal(8, Util.GetRequest(full, ref append).Length);
            Assert.Null(append);
        }
    }
}
