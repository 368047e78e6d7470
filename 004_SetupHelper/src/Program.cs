using System;
using System.IO;
using System.Linq;

namespace SetupHelper
{
    // Runs one setup helper: SetupHelper.exe <action> <arguments>; a numeric result becomes the exit code
    public class Program
    {
        // Holds what one run leaves for a later one, such as the services it stopped
        public static string RunningINIFile = Path.Combine(Path.GetTempPath(), "SetupHelperRunning.ini");

        private const string PendingSection = "PendingFileRenameOperations";

        [STAThread]
        public static int Main(string[] args)
        {
            string action = args.Length > 0 ? args[0] : "";
            bool showProgress = args.Contains("/progress", StringComparer.OrdinalIgnoreCase);
            switch (action.ToLowerInvariant())
            {
                case "stopservices":        // <setup ini> <section> <key> [/progress]
                    ServiceHelper.StopWindowsServices(args[1], args[2], args[3], showProgress);
                    return 0;
                case "resumeservices":      // <key> [/progress]
                    ServiceHelper.ResumeWindowsServices(args[1], showProgress);
                    return 0;
                case "enablewebapps":       // <install dir> <web app ini>
                    MaxWebAppHelper.EnableWebApps(args[1], args[2]);
                    return 0;
                case "convertportallocations":  // <locations xml> <locations ini>
                    return PortalLocFileHelper.Convert(args[1], args[2]);
                case "checkpendingrenames":
                    return PendingOprCheckHelper.CheckPendingFileRenameOperations();
                case "removependingrenames":
                    // The old value is kept in the running INI until it is restored
                    string[] old = PendingOprCheckHelper.RemovePendingFileRenameRegistry() as string[];
                    if (old == null)
                        return 1;
                    INIHelper.WriteProfileString(PendingSection, "Values", string.Join("|", old), RunningINIFile);
                    return 0;
                case "restorependingrenames":
                    string saved = INIHelper.GetProfileString(PendingSection, "Values", RunningINIFile);
                    if (saved == "")
                        return 1;
                    PendingOprCheckHelper.SetPendingFileRenameRegistry(saved.Split('|'));
                    return 0;
                case "sqlsetupargs":        // /NAME=value ...
                    Console.WriteLine(string.Join(" ", args.Skip(1).Select(SQLPara.GetParameter).Where(p => p != null)));
                    return 0;
                default:
                    Console.Error.WriteLine("Usage: SetupHelper.exe StopServices|ResumeServices|EnableWebApps|ConvertPortalLocations|CheckPendingRenames|RemovePendingRenames|RestorePendingRenames|SqlSetupArgs <arguments>");
                    return 2;
            }
        }
    }
}
