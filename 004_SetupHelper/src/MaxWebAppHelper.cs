/*
 * Turns portal web applications on or off after setup by copying flags from an INI file into each
 * portal's web.config. EnableWebApps reads five *Enabled keys from the INI and maps each to a
 * fixed web.config path under the install directory. It hands a true/false decision for each to
 * EnableWebApplication, which rewrites the appSettings "Enabled" entry of that file. Nothing is
 * changed when the INI file does not exist.
 */
using System;
using System.IO;
using System.Configuration;
using System.ServiceProcess;
using System.DirectoryServices;

namespace SetupHelper
{
    class MaxWebAppHelper
    {
        /// <summary>
        /// INI key names; EnableWebApps reads the five *Enabled keys, one per portal folder.
        /// </summary>
        public const string Para_WebAccessName = "WebAccessName";
        public const string Para_WebAccessEnabled = "WebAccessEnabled";
        public const string Para_AdminName = "AdminName";
        public const string Para_AdminEnabled = "AdminEnabled";
        public const string Para_CustomerName = "CustomerName";
        public const string Para_CustomerEnabled = "CustomerEnabled";
        public const string Para_PartnerName = "PartnerName";
        public const string Para_PartnerEnabled = "PartnerEnabled";
        public const string Para_WirelessName = "WirelessName";
        public const string Para_WirelessEnabled = "WirelessEnabled";
        public const string Para_ReporterName = "ReporterName";

        public const string Para_Action = "Action";
        public const string Para_WebsiteId = "WebsiteId";
        public const string Para_WebsiteDesc = "WebsiteDesc";
        public const string Para_WebsiteType = "WebsiteType";
        public const string Para_WebsiteIP = "WebsiteIP";
        public const string Para_WebsitePort = "WebsitePort";
        public const string Para_WebsiteHostHeader = "WebsiteHostHeader";

        public const string Protocol_Http = "http";
        public const string Protocol_Https = "https";

        public static void EnableWebApps(string maxInstallDir, string webAppIniFile)
        {
            Log.LogEntry(string.Format("EnableWebApps(\"{0}\", \"{1}\")",maxInstallDir, webAppIniFile));

            if (!File.Exists(webAppIniFile))
                return;

            string val = INIHelper.GetPageParameter(Para_WebAccessEnabled, webAppIniFile);
            // Only a value equal to True, ignoring case, enables the portal, so "yes", "1" or a
            // missing value all give false and disable it. The same test repeats for each portal
            // below.
            EnableWebApplication(maxInstallDir + @"\Portals\Employee\web.config", String.Compare(val, "True", true) == 0);

            val = INIHelper.GetPageParameter(Para_AdminEnabled, webAppIniFile);
            EnableWebApplication(maxInstallDir + @"\Portals\ValrariaAdmin\web.config", String.Compare(val, "True", true) == 0);

            val = INIHelper.GetPageParameter(Para_CustomerEnabled, webAppIniFile);
            EnableWebApplication(maxInstallDir + @"\Portals\Customer\web.config", String.Compare(val, "True", true) == 0);

            val = INIHelper.GetPageParameter(Para_PartnerEnabled, webAppIniFile);
            EnableWebApplication(maxInstallDir + @"\Portals\Partner\web.config", String.Compare(val, "True", true) == 0);

            val = INIHelper.GetPageParameter(Para_WirelessEnabled, webAppIniFile);
            EnableWebApplication(maxInstallDir + @"\Portals\Wireless\web.config", String.Compare(val, "True", true) == 0);
        }

        public static void EnableWebApplication(string webConfigFile, bool enabled)
        {
            ExeConfigurationFileMap configFileMap = new ExeConfigurationFileMap();
            configFileMap.ExeConfigFilename = webConfigFile;

            // Maps the web.config as if it were an executable's config file, so the standard
            // Configuration API can edit its appSettings outside a web host.
            System.Configuration.Configuration config = ConfigurationManager.OpenMappedExeConfiguration(configFileMap, ConfigurationUserLevel.None);
            // Only an existing Enabled key is updated. A web.config without one is left untouched
            // and not saved, so the key is never added here.
            if (config.AppSettings.Settings["Enabled"] != null)
            {
                config.AppSettings.Settings["Enabled"].Value = enabled ? "true" : "false";
                config.Save();
            }
        }

    }
}
