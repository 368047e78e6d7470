using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using Xunit;

namespace BridaTixSite.Tests
{
    // Serves the site as the README's command does (serve.sh: nginx and mono-fastcgi-server4 on 127.0.0.1)
    public class SiteServer : IDisposable
    {
        public const string Site = "http://127.0.0.1:18080/";
        readonly Process server;

        public SiteServer()
        {
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../003_BridaTix/serve.sh"));
            var start = new ProcessStartInfo("bash", "\"" + script + "\"") { UseShellExecute = false };
            start.EnvironmentVariables["PORT"] = "18080";
            start.EnvironmentVariables["FCGI_PORT"] = "19080";
            server = Process.Start(start);
            for (int i = 0; i < 300 && Send(WebRequest.Create(Site + "bb.aspx")) == null; i++)
                Thread.Sleep(200);
        }

        public void Dispose()
        {
            // serve.sh stops nginx and the fastcgi server on SIGTERM
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            server.WaitForExit(10000);
        }

        // The redirect target, or the answer's text when it doesn't redirect; null when nothing answers
        public static string Send(WebRequest request)
        {
            ((HttpWebRequest)request).AllowAutoRedirect = false;
            request.Timeout = 60000;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                    return response.StatusCode == HttpStatusCode.Found ? response.Headers["Location"]
                        : new StreamReader(response.GetResponseStream()).ReadToEnd();
            }
            catch (WebException e)
            {
                return e.Response == null ? null : new StreamReader(e.Response.GetResponseStream()).ReadToEnd();
            }
        }
    }

    [CollectionDefinition("site")]
    public class SiteCollection : ICollectionFixture<SiteServer> { }

    // The web methods, called with SOAP POSTs
    [Collection("site")]
    public class SignInTests
    {
        static XmlDocument Soap(string method, string parameters)
        {
            var request = WebRequest.Create(SiteServer.Site + "MaxMobileSync.asmx");
            request.Method = "POST";
            request.ContentType = "text/xml; charset=utf-8";
            request.Headers["SOAPAction"] = "\"http://mobilesync.example/" + method + "\"";
            byte[] body = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                + method + " xmlns=\"http://mobilesync.example/\">" + parameters + "</" + method + "></soap:Body></soap:Envelope>");
            using (Stream s = request.GetRequestStream())
                s.Write(body, 0, body.Length);
            var answer = new XmlDocument();
            answer.LoadXml(SiteServer.Send(request));
            return answer;
        }

        static string[] Values(XmlDocument answer, string name)
        {
            return answer.GetElementsByTagName(name).Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        static string[] Items(XmlDocument answer, string name)
        {
            return answer.GetElementsByTagName(name)[0].ChildNodes.Cast<XmlNode>().Select(n => n.InnerText).ToArray();
        }

        static string Value(XmlDocument answer, string name)
        {
            return Values(answer, name).Single();
        }

        [Fact]
        public void WorkspaceListHasTheSqlServerWorkspacesWithTheirNames()
        {
            XmlDocument answer = Soap("WorkspaceList", "");
            // Sales: friendly name; Service: type in other case, no friendly name; Legacy: another DB_SYS_TYPE
            Assert.Equal(new[] { "Sales", "Service" }, Items(answer, "sWorkspaces"));
            Assert.Equal(new[] { "Sales Team", "Service" }, Items(answer, "sNames"));
        }

        [Fact]
        public void AuthenticateIsRefusedByTheLicenceCheck()
        {
            string device = "<sDeviceId>dev-" + Guid.NewGuid() + "</sDeviceId>";
            XmlDocument answer = Soap("Authenticate", "<nVersion>3</nVersion>" + device + "<nDatabaseId>0</nDatabaseId><sWorkspace>Sales</sWorkspace>"
                + "<sUserId>MASTER</sUserId><sPassword>master</sPassword><bNeedRefresh>false</bNeedRefresh><sLockKey></sLockKey>");
            Assert.Equal("false", Value(answer, "AuthenticateResult"));

            answer = Soap("LastError", device);
            Assert.Equal("eTrialExpired", Value(answer, "LastErrorResult"));
            Assert.Equal("Synchronization server trial version is expired.", Value(answer, "sErrorDescription"));
        }

        [Fact]
        public void DeviceNotSignedInIsNotAuthenticated()
        {
            string device = "<sDeviceId>dev-" + Guid.NewGuid() + "</sDeviceId>";
            XmlDocument answer = Soap("LastError", device);
            Assert.Equal("eNotAuthenticated", Value(answer, "LastErrorResult"));
            Assert.Equal("Synchronization request from not authenticated party.", Value(answer, "sErrorDescription"));

            Assert.Equal("", Value(Soap("GetProperty", device + "<sName>security</sName>"), "GetPropertyResult"));
            Assert.Equal("", Value(Soap("LastRequestedTable", device), "LastRequestedTableResult"));
            Assert.Equal("eNotAuthenticated", Value(Soap("LastError", device), "LastErrorResult"));

            // each job refuses it, and says why
            var calls = new[]
            {
                new[] { "Synchronize", "<DataXml></DataXml><bNeedRefresh>false</bNeedRefresh><bFinal>true</bFinal><nMaxRowCount>0</nMaxRowCount>", "false" },
                new[] { "SynchronizeAsync", "<DataXml></DataXml><bNeedRefresh>false</bNeedRefresh>", "false" },
                new[] { "GetNextDataChunk", "<sNextDataChunkId>x</sNextDataChunkId>", "false" },
                new[] { "TableStatus", "<sTable>Notes</sTable><nMaxRowCount>0</nMaxRowCount>", "eMeciUnknown" },
                new[] { "Commit", "<DataXML></DataXML><bFinal>true</bFinal>", "false" },
                new[] { "DocumentUpload", "<nDocumentId>1</nDocumentId><DocumentBody>AQI=</DocumentBody>", "false" },
                new[] { "DocumentDownload", "<nDocumentId>1</nDocumentId><nPosition>0</nPosition><nSize>10</nSize>", "false" },
            };
            foreach (string[] call in calls)
            {
                Assert.Equal(call[2], Value(Soap(call[0], device + call[1]), call[0] + "Result"));
                Assert.Equal("eNotAuthenticated", Value(Soap("LastError", device), "LastErrorResult"));
            }
            string id = Regex.Match(device, ">(.*)<").Groups[1].Value;
            Assert.Equal("eNotAuthenticated", SiteServer.Send(WebRequest.Create(SiteServer.Site + "FeatureConfig.ashx?DeviceId=" + id)));
            Assert.Equal("eNotAuthenticated", SiteServer.Send(WebRequest.Create(SiteServer.Site + "InterfaceCustomization.ashx?DeviceId=" + id + "&Type=MaxMobile-BlackBerry")));
        }
    }

    // The download pages, asked for with device user agents
    [Collection("site")]
    public class DownloadPageTests
    {
        static string Get(string page, string userAgent)
        {
            var request = (HttpWebRequest)WebRequest.Create(SiteServer.Site + page);
            request.UserAgent = userAgent;
            return SiteServer.Send(request);
        }

        [Theory]
        [InlineData("MaxMobileDownload/Download.aspx")]
        [InlineData("bb.aspx")]
        public void AgentsGetTheirDownload(string page)
        {
            string folder = "/MaxMobileDownload/";
            Assert.EndsWith(folder + "4.2.1_to_4.3.x/maxmobile_420.jad", Get(page, "BlackBerry8100/4.2.1 Profile/MIDP-2.0 Configuration/CLDC-1.1"));
            Assert.EndsWith(folder + "4.2.1_to_4.3.x/maxmobile_420.jad", Get(page, "BlackBerry8800/4.4.0.90 Profile/MIDP-2.0"));
            Assert.EndsWith(folder + "4.5.0_to_4.6.x/maxmobile_450.jad", Get(page, "BlackBerry8300/4.5.0.44 Profile/MIDP-2.0"));
            Assert.EndsWith(folder + "4.5.0_to_4.6.x/maxmobile_450.jad", Get(page, "BlackBerry9000/4.6.0.167 Profile/MIDP-2.0"));
            Assert.EndsWith(folder + "4.7.x/maxmobile_470.jad", Get(page, "BlackBerry9530/4.7.0.75 Profile/MIDP-2.0"));
            Assert.EndsWith(folder + "4.7.x/maxmobile_470.jad", Get(page, "Mozilla/5.0 (BlackBerry; U; BlackBerry 9800; en) AppleWebKit/534.1+ (KHTML, like Gecko) Version/6.0.0.141 Mobile Safari/534.1+"));
            Assert.Contains("Only RIM device software versions 4.2.1 and higher are supported.", Get(page, "BlackBerry8700/4.1.0 Profile/MIDP-2.0"));
            Assert.EndsWith(folder + "WMDownloadOptions.html", Get(page, "Mozilla/4.0 (compatible; MSIE 4.01; Windows CE; PPC; 240x320)"));
            Assert.Contains("Change emulation mode", Get(page, "Mozilla/5.0 (X11; Linux x86_64) Firefox/120.0"));
        }
    }
}
