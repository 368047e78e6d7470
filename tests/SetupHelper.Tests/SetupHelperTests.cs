using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using Xunit;

namespace SetupHelper.Tests
{
    // The jobs, run through Program.Main as the README's commands do (one class: they share the running INI and the process environment)
    public class SetupHelperJobs : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "setuphelper-test-" + Guid.NewGuid().ToString("N"));

        public SetupHelperJobs()
        {
            Directory.CreateDirectory(dir);
            File.Delete(Program.RunningINIFile);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        string Write(string name, string text)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        static void RunExe(string servicesFile, params string[] args)
        {
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardError = true };
            start.EnvironmentVariables["SETUPHELPER_SERVICES"] = servicesFile;
            using (Process p = Process.Start(start))
            {
                string errors = p.StandardError.ReadToEnd();
                Assert.True(p.WaitForExit(60000));
                Assert.True(p.ExitCode == 0, errors);
            }
        }

        [Fact]
        public void StopsListedServicesWithDependentsFirstAndResumesThem()
        {
            string services = Write("services.txt", "Db|Database|Running|Web\nWeb|Web site|Running|\nMail|Mail|Stopped|\nIdx|Indexer|Running|\n");
            string setupIni = Write("setup.ini", "[Setup]\nServices=Db, Mail ,Idx\n");

            RunExe(services, "StopServices", setupIni, "Setup", "Services", "/progress");
            string[] stopped = INIHelper.GetProfileString("StoppedServices", "Services", Program.RunningINIFile).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[] { "Db", "Idx", "Web" }, stopped.OrderBy(s => s));
            Assert.True(Array.IndexOf(stopped, "Web") < Array.IndexOf(stopped, "Db"));
            Assert.All(File.ReadAllLines(services), l => Assert.Contains("|Stopped|", l));

            RunExe(services, "ResumeServices", "Services", "/progress");
            Assert.Equal(new[] { "Db|Database|Running|Web", "Web|Web site|Running|", "Mail|Mail|Stopped|", "Idx|Indexer|Running|" }, File.ReadAllLines(services));
        }

        [Fact]
        public void EnablesWebAppsByTheIniFlags()
        {
            string config = "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings><add key=\"Enabled\" value=\"{0}\" /></appSettings></configuration>";
            string employee = Write("Portals/Employee/web.config", string.Format(config, "false"));
            string customer = Write("Portals/Customer/web.config", string.Format(config, "true"));
            string wireless = Write("Portals/Wireless/web.config", string.Format(config, "false"));
            string partner = Write("Portals/Partner/web.config", "<?xml version=\"1.0\" encoding=\"utf-8\"?><configuration><appSettings /></configuration>");
            string partnerBefore = File.ReadAllText(partner);

            Assert.Equal(0, Program.Main(new[] { "EnableWebApps", dir, Path.Combine(dir, "missing.ini") }));
            Assert.Contains("value=\"false\"", File.ReadAllText(employee));

            string ini = Write("webapps.ini", "[Portals]\nWebAccessEnabled=True\nCustomerEnabled=yes\nWirelessEnabled=true\nPartnerEnabled=True\n");
            Assert.Equal(0, Program.Main(new[] { "EnableWebApps", dir, ini }));
            Assert.Contains("value=\"true\"", File.ReadAllText(employee));
            Assert.Contains("value=\"false\"", File.ReadAllText(customer));
            Assert.Contains("value=\"true\"", File.ReadAllText(wireless));
            Assert.Equal(partnerBefore, File.ReadAllText(partner));
        }

        [Fact]
        public void ConvertsPortalLocations()
        {
            string ini = Path.Combine(dir, "locations.ini");
            string xml = Write("Portals/locations.xml", "<Portals><!-- each portal's context and folder -->" +
                "<Portal><Context>MA_CUSTOMER</Context><Location>C:\\A</Location></Portal>" +
                "<Portal><Context>ma_customer</Context><Location>C:\\B</Location></Portal>" +
                "<Portal><Context>MA_PARTNER</Context><Location>C:\\P</Location></Portal>" +
                "<Portal><Context>MA_EMPLOYEE</Context><Location>C:\\E</Location></Portal>" +
                "<Portal><Context>MA_WIRELESS</Context><Location>C:\\W</Location></Portal>" +
                "<Portal><Context>MA_VALRARIAADMIN</Context><Location>C:\\V</Location></Portal></Portals>");
            Assert.Equal(0, Program.Main(new[] { "ConvertPortalLocations", xml, ini }));
            Assert.Equal(new[] { "[Employee]", "PortalLocs=C:\\E", "[Wireless]", "PortalLocs=C:\\W", "[Partner]", "PortalLocs=C:\\P",
                "[Customer]", "PortalLocs=C:\\A|C:\\B", "[ValrariaAdmin]", "PortalLocs=C:\\V" }, File.ReadAllLines(ini));

            File.Delete(xml);
            Directory.CreateDirectory(Path.Combine(dir, "Portals/Employee"));
            Assert.Equal(0, Program.Main(new[] { "ConvertPortalLocations", xml, ini }));
            Assert.Equal(Path.Combine(dir, "Portals") + "\\Employee", INIHelper.GetProfileString("Employee", "PortalLocs", ini));
            Assert.Equal("", INIHelper.GetProfileString("Customer", "PortalLocs", ini));

            Write("Portals/locations.xml", "<Portals><Portal><Context>MA_CUSTOMER</Context></Portal>");
            Assert.Equal(-1, Program.Main(new[] { "ConvertPortalLocations", xml, ini }));
        }

        [Fact]
        public void ChecksRemovesAndRestoresPendingFileRenames()
        {
            RegistryKey key = Registry.LocalMachine.CreateSubKey(@"System\CurrentControlSet\Control\Session Manager");
            key.DeleteValue("PendingFileRenameOperations", false);
            Assert.Equal(0, Program.Main(new[] { "CheckPendingRenames" }));

            string[][] cases = { new[] { "a", "" }, new[] { "a", "b" }, new[] { "a", "", "c", "d" } };
            for (int expected = 1; expected <= 3; expected++)
            {
                key.SetValue("PendingFileRenameOperations", cases[expected - 1], RegistryValueKind.MultiString);
                Assert.Equal(expected, Program.Main(new[] { "CheckPendingRenames" }));
            }

            Assert.Equal(0, Program.Main(new[] { "RemovePendingRenames" }));
            Assert.Equal(0, Program.Main(new[] { "CheckPendingRenames" }));
            Assert.Equal(0, Program.Main(new[] { "RestorePendingRenames" }));
            Assert.Equal(cases[2], (string[])key.GetValue("PendingFileRenameOperations"));
        }

        [Fact]
        public void TurnsSqlSetupArgumentsIntoTheCommandLine()
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try
            {
                Assert.Equal(0, Program.Main(new[] { "SqlSetupArgs", "/INSTANCENAME=X", "/SAPWD=\"p\"", "/FEATURES=SQLEngine,Bogus,Tools", "/Q", "/NOSUCH=1", "/SAPWD" }));
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.Equal("/INSTANCENAME=\"X\" /SAPWD=\"p\" /FEATURES=\"SQLEngine,Tools\" /Q /SAPWD=\"<SA_PASSWORD>\"", output.ToString().Trim());
        }

        [Fact]
        public void ServiceLevelCountsTheDeepestDependentChain()
        {
            string services = Path.GetTempFileName();
            File.WriteAllText(services, "A|A|Running|B,X\nB|B|Running|C\nC|C|Running|\nX|X|Running|\n");
            Environment.SetEnvironmentVariable("SETUPHELPER_SERVICES", services);
            ServiceController a = ServiceController.GetServices().First(s => s.ServiceName == "A");

            var level = new ServiceLevel(a);
            Assert.Equal(2, level.Level);
            var all = new System.Collections.Generic.Dictionary<string, ServiceLevel>();
            ServiceLevel.PopulateServiceLevelDictionary(all, level);
            var ordered = all.Values.ToList();
            ordered.Sort(ServiceLevel.Compare);
            Assert.Equal(new[] { 0, 0, 1, 2 }, ordered.Select(l => l.Level));
            Assert.Equal("A", ordered.Last().ServiceController.ServiceName);
            Assert.True(ServiceLevel.Compare(null, level) < 0);
            File.Delete(services);
        }
    }

    public class SetupHelperRules
    {
        [Fact]
        public void ParaValueAndNameParsing()
        {
            Assert.Equal("", SQLPara.GetParaValue(SQLParaDef.Q, "/q"));
            Assert.Equal("x y", SQLPara.GetParaValue(SQLParaDef.SAPWD, "/sapwd=\"x y\""));
            Assert.Null(SQLPara.GetParaValue(SQLParaDef.SAPWD, "/SAPWDX=1"));
            Assert.Equal("FEATURES", SQLPara.GetParaName("/FEATURES=A,B"));
            Assert.Equal("Q", SQLPara.GetParaName("/Q"));
            Assert.Null(SQLPara.GetParameter("/ACTION=Install"));
        }

        [Fact]
        public void IniMissingKeySectionOrFileAnswersEmpty()
        {
            string ini = Path.GetTempFileName();
            File.WriteAllText(ini, "[One]\nKey=1\n[Two]\nOther=2\n");
            Assert.Equal("1", INIHelper.GetProfileString("one", "KEY", ini));
            Assert.Equal("", INIHelper.GetProfileString("Two", "Key", ini));
            Assert.Equal("", INIHelper.GetProfileString("Three", "Key", ini));
            Assert.Equal("", INIHelper.GetProfileString("One", "Key", ini + ".missing"));
            File.Delete(ini);
        }
    }
}
