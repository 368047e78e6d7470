/*
 * Holds the user-facing texts and client status codes the service sends, plus process-wide
 * settings. Message.GetMessage swaps a default text for a per-session customized one from a lookup
 * table keyed by that default text. CustomizableStrings lists the texts that can be customized.
 * ApplicationSettings is a lazily created singleton. Its private constructor runs on the first
 * read of instance, hooks the session timeout handler, and reads app settings with fallback
 * defaults. It also reads the installation type from the local machine registry to set the edition
 * flags.
 */
using System;
using System.Collections.Generic;

using System.ServiceModel;
using System.ServiceModel.Security;
using System.ServiceModel.Web;


using System.Xml.Xsl;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class Message
    {
        /// <summary>
        /// The lookup key is the exact default text, so changing a constant's wording orphans any
        /// customization keyed on the old wording. When no entry matches, the default text is
        /// returned unchanged.
        /// </summary>
        public static string GetMessage(Session userSession, String defaultMessage)
        {
            Dictionary<string, String> lookupTable = Customization.GetLookupTable(userSession);
            if (lookupTable.ContainsKey(defaultMessage))
            {
                return lookupTable[defaultMessage];
            }
            else
            {
                return defaultMessage;
            }
        }
        public const String ERROR_WINDOWS_CREDENTIALS_INVALID = "Windows credentials are not valid.";
        public const String ERROR_TOO_MANY_ENABLED_USERS = "There are more enabled MaxMobile users than the number of installed licenses for MaxMobile server. Please ask your administrator to install the appropriate number of MaxMobile licenses.";
        public const String RIGHTS_NEED_INSERT = "You do not have sufficient rights to insert a new record.";
        public const String RIGHTS_NEED_MODIFY = "You do not have sufficient rights to modify this record.";
        public const String RIGHTS_NEED_DELETE = "You do not have sufficient rights to delete this record.";
        public const String RIGHTS_ADDRESS_BOOK_NEED_READ = "You do not have sufficient rights to read Address Book entries.";
        public const String RIGHTS_OPPORTUNITIES_NEED_READ = "You do not have sufficient rights to read Opportunities.";
        public const String RIGHTS_CS_NEED_READ = "You do not have sufficient rights to read Customer Service cases.";
        public const String RIGHTS_DOCUMENT_NEED_READ = "You do not have sufficient rights to read Documents.";
        public const String RIGHTS_NOTE_NEED_READ = "You do not have sufficient rights to read Notes.";
        public const String RIGHTS_UDF_NEED_READ = "You do not have sufficient rights to read User-defined Fields.";
        public const String RIGHTS_UDF_CANNOT_MODIFY = "You do not have enough rights to modify this field.";
        public const String ERROR_RECORD_NOT_FOUND = "This record may have been deleted by another user.";
        /// <summary>
        /// This text and the next carry a {0} composite-format placeholder. A customized
        /// replacement from GetMessage replaces the whole string, placeholder included.
        /// </summary>
        public const String ERROR_MANDATORY_FIELD_NOT_SET = "{0} is a mandatory field and must be set in order to save.";
        public const String ERROR_MANDATORY_FIELDS_NOT_SET = "The following mandatory fields must be set in order to save: {0}.";
        public const String ERROR_DOWNLOAD_LINKED = "The requested document cannot be saved or opened because it is a linked document.";
        public const String ERROR_DOWNLOAD_NOT_SUPPORTED = "The document you are attempting to open is not supported on this device.";
        public const String ERROR_REQUEST_ID_NOT_FOUND = "Remaining entries are no longer available, most likely due to a cancelled search.  Repeat the last search or perform a new one.";
        public const String ERROR_NO_REPORTS_TO = "There are no other contacts available.";

        /// <summary>
        /// These are short fragments rather than full sentences, and each is still customizable on
        /// its own.
        /// </summary>
        public const String ACTIVITY_FOR = "for";
        public const String ACTIVITY_PERSONAL_APP = "Personal appointment";
        public const String ACTIVITY_WITH = "With";
        public const String ACTIVITY_MULTIPLE_AB = "Multiple Address Book entries";
        public const String ACTIVITY_ACTION_PLAN = "Action Plan";
        public const String ACTIVITY_RECURRING_DESC = "This is a recurring appointment.";
        public const String ACTIVITY_RECURRING_DESC2 = "Changes made to it will only be applied to this occurrence.";

        public const String CSCASE_CASE = "Case";
        public const String CSCASE_REGARDING = "Regarding";
        public const String CSCASE_FOLLOW_UP = "Follow-up by";

        public const String OPPORTUNITY_OPP = "Opportunity";
        public const String OPPORTUNITY_OBJECTIVE = "Objective";
        public const String CAMPAIGN_START_DATE = "Start date";
        public const String COMP_PARTNER = "Partner";

        public const String OPP_NOT_USING_STRATEGY = "(not using a strategy)";

        // #ERROR.. is the prefix for errors used to communicate special statuses back to the client.
        public const String ERROR_TOO_MANY_RECORDS = "#ERROR00";
        /// <summary>
        /// These codes hold no readable text and are not in CustomizableStrings.
        /// </summary>
        public const String ERROR_TRIAL_PERIOD_OVER = "#ERROR01";
        public const String ERROR_WINDOWS_AUTHENTICATION_REQUIRED = "#ERROR02";
        public const String ERROR_RECORD_NOT_FOUND_REMOVE = "#ERROR03";

        /// <summary>
        /// Lists all 34 text constants declared above and none of the four #ERROR status codes.
        /// </summary>
        public static string[] CustomizableStrings =
        { ERROR_WINDOWS_CREDENTIALS_INVALID,
           ERROR_TOO_MANY_ENABLED_USERS,
           RIGHTS_NEED_INSERT,
           RIGHTS_NEED_MODIFY,
           RIGHTS_NEED_DELETE,
           RIGHTS_ADDRESS_BOOK_NEED_READ,
           RIGHTS_OPPORTUNITIES_NEED_READ,
           RIGHTS_CS_NEED_READ,
           RIGHTS_DOCUMENT_NEED_READ,
           RIGHTS_NOTE_NEED_READ,
           RIGHTS_UDF_NEED_READ,
           RIGHTS_UDF_CANNOT_MODIFY,
           ERROR_RECORD_NOT_FOUND,
           ERROR_MANDATORY_FIELD_NOT_SET,
           ERROR_MANDATORY_FIELDS_NOT_SET,
           ERROR_DOWNLOAD_LINKED,
           ERROR_DOWNLOAD_NOT_SUPPORTED,
           ERROR_REQUEST_ID_NOT_FOUND,
           ERROR_NO_REPORTS_TO,
           ACTIVITY_FOR,
           ACTIVITY_PERSONAL_APP,
           ACTIVITY_WITH,
           ACTIVITY_MULTIPLE_AB,
           ACTIVITY_ACTION_PLAN,
           ACTIVITY_RECURRING_DESC,
           ACTIVITY_RECURRING_DESC2,
           CSCASE_CASE,
           CSCASE_REGARDING,
           CSCASE_FOLLOW_UP,
           OPPORTUNITY_OPP,
           OPPORTUNITY_OBJECTIVE,
           CAMPAIGN_START_DATE,
           OPP_NOT_USING_STRATEGY,
           COMP_PARTNER
        };
    }
    /// <summary>
    /// Settings are loaded once per process. A missing or unparsable value falls back to its
    /// default instead of stopping construction.
    /// </summary>
    public class ApplicationSettings
    {
        private static ApplicationSettings m_singleInstance;
        /// <summary>
        /// Holds the configured record limit plus one.
        /// </summary>
        public int MaximumRecords;
        /// <summary>
        /// Stays null when no culture name is configured or the name is not a valid culture.
        /// </summary>
        public System.Globalization.CultureInfo Culture;

        public bool bForceWindowsAuthentication;

        public bool bNoTransform;

        public bool bRetailEdition;
        public bool bTeamEdition;

        public bool bSingleAddressBook;

        /// <summary>
        /// Lazy creation is locked, so two threads arriving at the same time run the constructor
        /// once.
        /// </summary>
        public static ApplicationSettings instance
        {
            get
            {
                // The null check runs inside the lock, so concurrent first accesses cannot both
                // run the constructor.
                lock (typeof(ApplicationSettings))
                {
                    if (m_singleInstance == null)
                    {
                        m_singleInstance = new ApplicationSettings();
                    }
                }
                return m_singleInstance;
            }
        }

        private ApplicationSettings()
        {
            // The timeout handler is subscribed here, so it is attached once per successful
            // construction.
            SessionManager.instance.OnSessionTimeout += new SessionManager.SessionTimeout(SessionVariables.SessionTimeoutHandler);

            // A missing key stays null because Convert.ToString(string) returns its argument, and
            // the default of 20 minutes is kept. An empty or non-numeric value makes int.Parse
            // throw before the assignment, which also keeps 20.
            int sessionTimeoutMinutes = 20;
            try
            {
                String strTimeout = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["SessionTimeoutMinutes"]);
                if (strTimeout != null)
                {
                    sessionTimeoutMinutes = int.Parse(strTimeout);
                }
            }
            catch { }
            // The timeout is set in seconds: the default 20 minutes becomes 1200.
            SessionManager.instance.Timeout = sessionTimeoutMinutes * 60;

            MaximumRecords = 2001;  // By default, the max number of records we want to allow is 2000, plus 1 to test if there are more than 2000
            try
            {
                String strMaximumRecords = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["MaximumRecords"]);
                if (strMaximumRecords != null)
                {
                    // For example, a configured "500" becomes 501, and a non-numeric value keeps
                    // 2001.
                    MaximumRecords = int.Parse(strMaximumRecords) + 1;
                }
            }
            catch { }

            Culture = null;
            try
            {
                String cultureName = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["culture"]);
                if (cultureName != null && cultureName.Length > 0)
                {
                    // An unknown culture name throws here; the exception is caught and Culture
                    // stays null.
                    Culture = new System.Globalization.CultureInfo(cultureName);
                }
            }
            catch { }

            bForceWindowsAuthentication = false;
            try
            {
                String strforceWindowsAuthentication = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["WindowsAuthenticationRequired"]);
                if (strforceWindowsAuthentication != null && strforceWindowsAuthentication.Length > 0)
                {
                    strforceWindowsAuthentication = strforceWindowsAuthentication.ToUpperInvariant();
                    // Matching is case-insensitive after upper-casing: "yes", "True" and "1"
                    // enable the flag, while "on", "0" or any other text disables it.
                    bForceWindowsAuthentication = (strforceWindowsAuthentication == "YES" || strforceWindowsAuthentication == "TRUE" || strforceWindowsAuthentication == "1");
                }
            }
            catch { }

            bSingleAddressBook = false;
            try
            {
                String strSingleAddressBook = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["SingleAddressBook"]);
                if (strSingleAddressBook != null && strSingleAddressBook.Length > 0)
                {
                    strSingleAddressBook = strSingleAddressBook.ToUpperInvariant();
                    // This uses the same YES/TRUE/1 rule as above, and leaves the flag false when
                    // the key is missing or empty.
                    bSingleAddressBook = (strSingleAddressBook == "YES" || strSingleAddressBook == "TRUE" || strSingleAddressBook == "1");
                }
            }
            catch { }

            bNoTransform = false;
            try
            {
                String strAddNoTransform = System.Convert.ToString(System.Configuration.ConfigurationSettings.AppSettings["AddNoTransformHeader"]);
                if (strAddNoTransform != null && strAddNoTransform.Length > 0)
                {
                    strAddNoTransform = strAddNoTransform.ToUpperInvariant();
                    // This uses the same YES/TRUE/1 rule again, and defaults to false.
                    bNoTransform = (strAddNoTransform == "YES" || strAddNoTransform == "TRUE" || strAddNoTransform == "1");
                }
            }
            catch { }

            // These six installation-type codes make the edition non-retail. Only 40 and 41 make
            // it the team edition.
            int INSTALLATION_TYPE_STANDALONE = 60;
            int INSTALLATION_TYPE_FOR_WS_SETUP_STANDALONE = 61;
            int INSTALLATION_TYPE_TEAM = 40;
            int INSTALLATION_TYPE_FOR_TS_SETUP_TEAM = 41;
            int INSTALLATION_TYPE_SM_SUITE = 50;
            int INSTALLATION_TYPE_FOR_WS_SETUP_SM_SUITE = 51;

            String registryKeySoftware = @"SOFTWARE\Valraria Software\Valraria\Settings";
            String registryKeyName = @"Installation Type";
            // The key is opened read-only. When the key or its value is missing, bRetailEdition
            // stays true and bTeamEdition keeps its default of false.
            Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(registryKeySoftware, false);
            bRetailEdition = true;
            if (key != null)
            {
                if (key.GetValue(registryKeyName) != null)
                {
                    int installType = 0;
                    try
                    {
                        // An unparsable value leaves installType at 0, which counts as retail.
                        installType = int.Parse(key.GetValue(registryKeyName).ToString());
                    }
                    catch { }
                    // For example, 41 gives retail false and team true, 50 gives both false, and 0
                    // gives retail true and team false.
                    bRetailEdition = (
                        (installType != INSTALLATION_TYPE_STANDALONE) &&
                        (installType != INSTALLATION_TYPE_FOR_WS_SETUP_STANDALONE) &&
                        (installType != INSTALLATION_TYPE_TEAM) &&
                        (installType != INSTALLATION_TYPE_FOR_TS_SETUP_TEAM) &&
                        (installType != INSTALLATION_TYPE_SM_SUITE) &&
                        (installType != INSTALLATION_TYPE_FOR_WS_SETUP_SM_SUITE));
                    bTeamEdition = (installType == INSTALLATION_TYPE_TEAM || installType == INSTALLATION_TYPE_FOR_TS_SETUP_TEAM);
                }
            }

        }
    }
}
