/*
 * Static helpers read, filter, format and save user-defined fields (UDFs) for the mobile JSON
 * service. The Session is the shared state. It holds the address book master and login string that
 * every access object is built from. It also caches the per-module filter strings, the system UDF
 * map and the distribution-field probe result. Incoming JSON values become a Dictionary<int,
 * object> that holds a string or a List<int> of option ids per type id, and SaveUdfValues writes
 * that dictionary back by comparing it with the stored fields. The public entry points each build
 * a result dictionary with a "Type" entry, call one worker and add "Error" when the worker reports
 * one. The ref UdfAccess parameters let one request create each access object lazily and reuse it
 * across calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;

using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// Holds no instance state. Everything that outlives a call lives in the Session under the
    /// "SYS_" and "CACHE_" keys used below.
    /// </summary>
    public class MaxUdf
    {
        /// <summary>
        /// Returns null when either session entry is missing, so callers that dereference the
        /// result straight away get a NullReferenceException, which their own catch blocks turn
        /// into an error message.
        /// </summary>
        public static UdfAccess GetUdfAccess(Session userSession)
        {
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                UdfAccess basicUdfAccess = addressBookMaster.CreateUdfAccess(loginString);
                // Label population is switched off on this access. GetSysUdfAccess does the same
                // for the detail-field access, so both kinds of access handed out by this class
                // behave alike.
                basicUdfAccess.PopulateFieldLabels = false;
                return basicUdfAccess;
            }
            return null;
        }

        /// <summary>
        /// Same session checks as GetUdfAccess, but it builds the detail-field access. The class
        /// reads system type ids at or above the USER boundary through this access, for example
        /// categories, products/services and the distribution field.
        /// </summary>
        public static UdfAccess GetSysUdfAccess(Session userSession)
        {
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                UdfAccess sysUdfAccess = addressBookMaster.CreateDetailFieldAccess(loginString);
                sysUdfAccess.PopulateFieldLabels = false;
                return sysUdfAccess;
            }
            return null;
        }

        /// <summary>
        /// The result is cached in the session under a key for each module, so that each module
        /// keeps its own filter.
        /// </summary>
        public static string GetUdfFilterString(Session userSession, string modulename, ref UserAccess userAccess)
        {
            // The cache key is the prefix plus the module name, for example
            // "CACHE_UdfFilterAddressBook". A cached empty string is still non-null, so a user
            // with no saved setting costs only one config read per session.
            if (userSession["CACHE_UdfFilter" + modulename] != null)
            {
                return (string)userSession["CACHE_UdfFilter" + modulename];
            }
            else
            {
                string filterString = null;

                // Load Filter String from ConfigSetting.
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                // The current user supplies the owner part of the config-setting lookup. The same
                // four-part key (application, user, "UdfFilter", module) is what SetUdfFilter
                // writes.
                User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);

                ConfigSettingAccess configSettingAccess = addressBookMaster.CreateConfigSettingAccess(loginString);
                // The subkey is the module name, so each of the three modules keeps an independent
                // filter for the same user.
                ConfigSetting setting = configSettingAccess.GetConfigSetting("MAXMOBILE", currentUser.Id, "UdfFilter", modulename);
                if (setting != null)
                {
                    filterString = setting.StringValue.Value;
                }
                else
                {
                    // A missing setting is cached as an empty string rather than null, so the next
                    // call hits the cache. GetTypeIdFilter reads an empty string as "no filter".
                    filterString = "";
                }

                // The value is stored before returning, so later calls in the same session never
                // reach the config store again unless SetUdfFilter replaces the cached value.
                userSession["CACHE_UdfFilter" + modulename] = filterString;

                return filterString;
            }
        }

        /// <summary>
        /// Turns the cached comma-separated filter into a dictionary used as a set, where every
        /// value is 0. A null result means no filtering. A non-empty string whose tokens are all
        /// invalid yields an empty dictionary, which filters every definition out.
        /// </summary>
        public static Dictionary<int, int> GetTypeIdFilter(Session userSession, string modulename, ref UserAccess userAccess)
        {
            Dictionary<int, int> filter = null;

            string filterString = GetUdfFilterString(userSession, modulename, ref userAccess);
            // Both null and "" return null, so "show everything" is the outcome both for an unset
            // filter and for a saved empty selection.
            if (filterString != null && filterString.Length > 0)
            {
                filter = new Dictionary<int, int>();

                char[] commaDelimiter = { ',' };
                // For "10, 12,,x,10", RemoveEmptyEntries gives "10", " 12", "x", "10". int.Parse
                // accepts the surrounding whitespace by default, "x" is skipped by the catch, and
                // the repeated 10 is ignored, so the set is {10, 12}.
                string[] ids = filterString.Split(commaDelimiter, StringSplitOptions.RemoveEmptyEntries);
                foreach (string id in ids)
                {
                    // Unparsable tokens are swallowed one by one, so a single bad id does not
                    // discard the rest of the filter.
                    try
                    {
                        int typeid = (int)int.Parse(id);
                        if (!filter.ContainsKey(typeid))
                        {
                            filter.Add(typeid, 0);
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return filter;
        }

        /// <summary>
        /// Lists the user-defined type ids (below the USER boundary) defined for sampleKey. When a
        /// filter is given it keeps only the ids in that filter. The result follows the definition
        /// list's order and does not remove repeats.
        /// </summary>
        public static List<int> GetTypeIdList(Session userSession, string sampleKey, ref UdfAccess udfAccess, Dictionary<int, int> filter)
        {
            // Creating the access through the ref parameter leaves it in the caller's variable, so
            // later calls in the same request reuse it.
            if (udfAccess == null)
            {
                udfAccess = GetUdfAccess(userSession);
            }

            List<int> result = new List<int>();
            UdfDefinitionList udfDefinitionList = null;

            udfDefinitionList = udfAccess.ReadUdfDefinitionList(sampleKey);

            // An empty definition list simply returns an empty list.
            if (udfDefinitionList.Count > 0)
            {
                if (filter == null)
                {
                    foreach (UdfDefinition definition in udfDefinitionList)
                    {
                        // Ids at or above the USER boundary are system fields and are never
                        // returned here, whether or not a filter is given.
                        if (definition.TypeId < (int)SYSTEM_TYPEID_BOUNDARIES.USER)
                        {
                            result.Add(definition.TypeId);
                        }
                    }
                }
                else
                {
                    foreach (UdfDefinition definition in udfDefinitionList)
                    {
                        if (definition.TypeId < (int)SYSTEM_TYPEID_BOUNDARIES.USER && filter.ContainsKey(definition.TypeId))
                        {
                            result.Add(definition.TypeId);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Builds, once per session, a map from system type id to SystemUdf, which holds the field
        /// name and the per-owner mandatory flags. It reads three definition lists whitelisted by
        /// type id, adds three fixed entries, and then marks mandatory flags from the
        /// mandatory-fields configuration. Later calls return the cached dictionary without
        /// touching the access parameters.
        /// </summary>
        public static Dictionary<int, SystemUdf> GetSystemUdfs(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess)
        {
            Dictionary<int, SystemUdf> systemUdfs = null;

            // The whole build runs only when the cache key is empty. A cached map is returned as
            // is, even if definitions change later in the session.
            if (userSession["CACHE_SystemUDFs"] == null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];


                // The ref access objects are filled only on the first, uncached call, so callers
                // must not assume they are non-null after a cached call.
                if (udfAccess == null)
                {
                    udfAccess = GetUdfAccess(userSession);
                }

                if (sysUdfAccess == null)
                {
                    sysUdfAccess = GetSysUdfAccess(userSession);
                }

                systemUdfs = new Dictionary<int, SystemUdf>();

                UdfDefinitionList udfDefinitionList;

                // These objects are created only to obtain their Key values for the definition
                // reads. None of their other data is used.
                AbEntry abEntry = new AbEntry();
                Opportunity opportunity = new Opportunity();

                // Type ids relevant to AbEntry:
                udfDefinitionList = udfAccess.ReadUdfDefinitionList(abEntry.Key);
                // Only the listed address book type ids are kept. The ContainsKey guard means the
                // first definition seen for an id supplies its name.
                foreach (UdfDefinition definition in udfDefinitionList)
                {
                    switch (definition.TypeId)
                    {
                        case (int)SYSTEM_TYPEID_AB.LEADSTATUS:
                        case (int)SYSTEM_TYPEID_AB.EMAIL1:
                        case (int)SYSTEM_TYPEID_AB.WEBSITE:
                        case (int)SYSTEM_TYPEID_AB.EMAIL2:
                        case (int)SYSTEM_TYPEID_AB.EMAIL3:
                            if (!systemUdfs.ContainsKey(definition.TypeId))
                            {
                                systemUdfs.Add(definition.TypeId, new SystemUdf(definition.TypeId, definition.FieldName));
                            }
                            break;

                        default:
                            break;
                    }
                }

                // The distribution, category and do-not-solicit fields come from the detail field
                // access, not the plain user field access, even though they use the same address
                // book key.
                udfDefinitionList = sysUdfAccess.ReadUdfDefinitionList(abEntry.Key);
                // Same first-seen rule as above. An id already added from the basic list keeps its
                // earlier name.
                foreach (UdfDefinition definition in udfDefinitionList)
                {
                    switch (definition.TypeId)
                    {
                        case (int)SYSTEM_TYPEID_AB.MAXEXCHANGE:
                        case (int)SYSTEM_TYPEID_AB.CATEGORY:
                        case (int)SYSTEM_TYPEID_AB.DONOTSOLICIT:
                            if (!systemUdfs.ContainsKey(definition.TypeId))
                            {
                                systemUdfs.Add(definition.TypeId, new SystemUdf(definition.TypeId, definition.FieldName));
                            }
                            break;

                        default:
                            break;
                    }
                }

                // Type ids relevant to Opportunity:
                udfDefinitionList = sysUdfAccess.ReadUdfDefinitionList(opportunity.Key);
                foreach (UdfDefinition definition in udfDefinitionList)
                {
                    switch (definition.TypeId)
                    {
                        case (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES:
                        case (int)SYSTEM_TYPEID_GENERAL.CATEGORIES:
                        case (int)SYSTEM_TYPEID_OPP.CONFIDENCE_RATING:
                            if (!systemUdfs.ContainsKey(definition.TypeId))
                            {
                                systemUdfs.Add(definition.TypeId, new SystemUdf(definition.TypeId, definition.FieldName));
                            }
                            break;
                        default:
                            break;
                    }
                }

                // These three entries get fixed names because no definition list supplies them.
                // Dictionary.Add throws on an existing key, so these ids must differ from every id
                // the switches above can add.
                systemUdfs.Add((int)MANDATORY_FIELD_ID.COMPLETION_REASON, new SystemUdf((int)MANDATORY_FIELD_ID.COMPLETION_REASON, "Completion Reason"));
                systemUdfs.Add((int)MANDATORY_FIELD_ID.CS_BILLING_TYPE, new SystemUdf((int)MANDATORY_FIELD_ID.CS_BILLING_TYPE, "Billing Type"));
                systemUdfs.Add((int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE, new SystemUdf((int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE, "Solution Note"));

                //
                // Add Mandatory information to the system udfs list.
                //
                MandatoryFieldsAccess mandatoryAccess = addressBookMaster.CreateMandatoryFieldsAccess(loginString);
                // Each MandatoryFields entry groups the fields of one owner, identified by
                // OwnerName, for example "Company" or "Customer Service".
                List<MandatoryFields> mandatoryFieldsList = mandatoryAccess.ReadList();
                foreach (MandatoryFields mandatoryFields in mandatoryFieldsList)
                {
                    foreach (MandatoryFieldDef fieldDef in mandatoryFields.Fields)
                    {
                        // Both Required and Optional values go through the mapping below. Any
                        // other value leaves the field untouched.
                        if (fieldDef.Value == MandatoryDefinition.Required || fieldDef.Value == MandatoryDefinition.Optional)
                        {
                            // This field is mandatory. Might not be enabled.
                            int codeid = 0;

                            // The three address book owners share one index-to-type-id mapping.
                            // The owner name only decides which flag is set further down.
                            if (mandatoryFields.OwnerName == "Company" || mandatoryFields.OwnerName == "Contact" || mandatoryFields.OwnerName == "Individual")
                            {
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_Email1)
                                {// Email 1
                                    codeid = (int)SYSTEM_TYPEID_AB.EMAIL1;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_Email2)
                                {// Email 2
                                    codeid = (int)SYSTEM_TYPEID_AB.EMAIL2;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_Email3)
                                {// Email 3
                                    codeid = (int)SYSTEM_TYPEID_AB.EMAIL3;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_Website)
                                {// Website
                                    codeid = (int)SYSTEM_TYPEID_AB.WEBSITE;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_DoNotSolicitBy)
                                {// Do Not Solicit
                                    codeid = (int)SYSTEM_TYPEID_AB.DONOTSOLICIT;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_LeadStatus)
                                {// Lead Status
                                    codeid = (int)SYSTEM_TYPEID_AB.LEADSTATUS;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_MaxExchDist)
                                {// Distribution
                                    codeid = (int)SYSTEM_TYPEID_AB.MAXEXCHANGE;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_AB.eBF_TypeOfEntry)
                                {// Category
                                    codeid = (int)SYSTEM_TYPEID_AB.CATEGORY;
                                }
                            }
                            else if (mandatoryFields.OwnerName == "Customer Service")
                            {
                                // Billing Type and Solution Note resolve to the fixed entries
                                // added above, so they can carry mandatory flags even though no
                                // definition list contributes them.
                                if (fieldDef.Index == (int)FIELD_ID_CS.eBF_CS_Product)
                                {// Product
                                    codeid = (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_CS.eBF_CS_Category)
                                {// Category
                                    codeid = (int)SYSTEM_TYPEID_GENERAL.CATEGORIES;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_CS.eBF_CS_FeeType)
                                {// Billing Type
                                    codeid = (int)MANDATORY_FIELD_ID.CS_BILLING_TYPE;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_CS.eBF_CS_Solution)
                                {// Solution Note
                                    codeid = (int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE;
                                }
                            }
                            else if (mandatoryFields.OwnerName == "Opportunity")
                            {
                                // Completion Reason likewise maps to a fixed entry. Product,
                                // Category and Stage map to ids that exist only if the opportunity
                                // definition read found them.
                                if (fieldDef.Index == (int)FIELD_ID_OPP.eBF_OPP_Product)
                                {// Product
                                    codeid = (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_OPP.eBF_OPP_Category)
                                {// Category
                                    codeid = (int)SYSTEM_TYPEID_GENERAL.CATEGORIES;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_OPP.eBF_OPP_Confidence_Rating)
                                {// Stage
                                    codeid = (int)SYSTEM_TYPEID_OPP.CONFIDENCE_RATING;
                                }
                                if (fieldDef.Index == (int)FIELD_ID_OPP.eBF_OPP_Completion_Reason)
                                {// Completion Reason
                                    codeid = (int)MANDATORY_FIELD_ID.COMPLETION_REASON;
                                }
                            }

                            // A mandatory field whose type id never made it into the map is
                            // dropped silently. For example, a required Website with no website
                            // definition marks nothing.
                            if (systemUdfs.ContainsKey(codeid))
                            {// This type id has been identified.
                                // Exactly one flag is set per owner group. A required Email 1 for
                                // both "Company" and "Contact" therefore sets m_bMandatoryCompany
                                // and m_bMandatoryContact on the same entry.
                                SystemUdf udf = systemUdfs[codeid];
                                if (mandatoryFields.OwnerName == "Company")
                                {
                                    udf.m_bMandatoryCompany = true;
                                }
                                else if (mandatoryFields.OwnerName == "Contact")
                                {
                                    udf.m_bMandatoryContact = true;
                                }
                                else if (mandatoryFields.OwnerName == "Individual")
                                {
                                    udf.m_bMandatoryIndividual = true;
                                }
                                else if (mandatoryFields.OwnerName == "Customer Service")
                                {
                                    udf.m_bMandatoryCase = true;
                                }
                                else if (mandatoryFields.OwnerName == "Opportunity")
                                {
                                    udf.m_bMandatoryOpportunity = true;
                                }
                            }
                        }
                    }
                }

                // The same dictionary instance is handed out to every later caller in the session,
                // so any change a caller makes to it persists.
                userSession["CACHE_SystemUDFs"] = systemUdfs;
            }
            else
            {
                systemUdfs = (Dictionary<int, SystemUdf>)userSession["CACHE_SystemUDFs"];
            }

            return systemUdfs;
        }

        /// <summary>
        /// Returns the cached system name for typeId, or "" when the id is not in the map. The
        /// first call in a session triggers the full GetSystemUdfs build.
        /// </summary>
        public static string GetSystemUdfName(int typeId, Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess)
        {
            Dictionary<int, SystemUdf> systemUdfs = GetSystemUdfs(userSession, ref udfAccess, ref sysUdfAccess);
            if (systemUdfs.ContainsKey(typeId))
            {
                SystemUdf udf = systemUdfs[typeId];
                return udf.m_name;
            }
            return "";
        }

        /// <summary>
        /// Fills listResult with "Fields" and "Data" for the user-defined definitions of sampleKey,
        /// or with "Error". The request flags work like this: UseFilterSetting "0" turns the saved
        /// module filter off; ShowHidden must be "0" or "1"; ShowEncrypted "0" hides encrypted and
        /// annually recurring fields. Sort defaults to "Description".
        /// </summary>
        public static void UdfDefinitionsResponse(Session userSession, JsonNode searchRequest, ref Dictionary<string, JsonNode> listResult, string sampleKey, string modulename, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            string error = null;

            try
            {
                if (udfAccess == null)
                {
                    udfAccess = GetUdfAccess(userSession);
                }

                List<MaxSearchableData> dataList = new List<MaxSearchableData>();

                bool useFilterSetting = true;
                bool showHidden = false;
                bool showEncrypted = true;

                string sUseFilterSettingValue = JsonNode.getJsonString(searchRequest, "UseFilterSetting");
                string sShowHiddenValue = JsonNode.getJsonString(searchRequest, "ShowHidden");
                string sShowEncryptedValue = JsonNode.getJsonString(searchRequest, "ShowEncrypted");

                // Only the exact string "0" disables the saved filter. Any other value, such as
                // "false", leaves it on.
                if (sUseFilterSettingValue != null && sUseFilterSettingValue == "0")
                {
                    useFilterSetting = false;
                }

                if (sShowHiddenValue != null)
                {
                    if (sShowHiddenValue == "1")
                    {
                        showHidden = true;
                    }
                    else if (sShowHiddenValue != "0")
                    {
                        // Processing continues after this error, but because error is non-null the
                        // output block is skipped and only "Error" ends up in listResult.
                        error = "ShowHidden value must be 0 or 1";
                    }
                }

                // Like UseFilterSetting, any value other than "0" keeps the default, which here
                // includes encrypted fields.
                if (sShowEncryptedValue != null && sShowEncryptedValue == "0")
                {
                    showEncrypted = false;
                }

                List<String> sortList = null;
                sortList = new List<String>();
                // Sort entries without a string value are skipped. A Sort array whose entries are
                // all skipped leaves sortList empty rather than falling back to "Description".
                JsonNode sortNode = searchRequest["Sort"];
                if (sortNode != null)
                {
                    int max = sortNode.Count;
                    for (int i = 0; i < max; i++)
                    {
                        string s = sortNode[i].stringValue;
                        if (s != null)
                        {
                            sortList.Add(s);
                        }
                    }
                }
                else
                {
                    sortList.Add("Description");
                }

                List<String> fields = null;
                // The requested field names decide both the "Fields" header and the order of
                // values in every row.
                if (searchRequest["Fields"] != null)
                {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                }
                else
                {
                    fields = UdfDefinitionData.InitFields();
                }

                Dictionary<int, int> filter = null;
                if (useFilterSetting)
                {
                    // A null filter, meaning no saved setting or an empty one, lets every
                    // definition through the check below.
                    filter = GetTypeIdFilter(userSession, modulename, ref userAccess);
                }

                UdfDefinitionList udfDefinitionList = null;

                // If GetUdfAccess returned null, this call throws, and the catch at the end
                // reports "Unable to read Udf list".
                udfDefinitionList = udfAccess.ReadUdfDefinitionList(sampleKey);

                if (udfDefinitionList.Count > 0)
                {
                    foreach (UdfDefinition definition in udfDefinitionList)
                    {
                        // The four nested checks must all pass. The id is user-defined, it is in
                        // the filter when a filter exists, it is active unless ShowHidden is "1",
                        // and it is not encrypted or annually recurring unless encrypted fields
                        // are wanted.
                        if (definition.TypeId < (int)SYSTEM_TYPEID_BOUNDARIES.USER)
                        {
                            if (filter == null || filter.ContainsKey(definition.TypeId))
                            {
                                if (showHidden || definition.Inactive == false)
                                {
                                    // When ShowEncrypted is "0", both annually recurring kinds are
                                    // hidden as well as encrypted fields.
                                    if (showEncrypted || ((definition.Encrypted == false) && (definition.AnnuallyRecurringNoYear == false) && (definition.AnnuallyRecurringWithYear == false)))
                                    {
                                        dataList.Add(new UdfDefinitionData(definition));
                                    }
                                }
                            }
                        }
                    }
                }

                if (error == null)
                {
                    int n = dataList.Count;
                    // dataList[0] is handed to the sorter, which is why the sort is skipped for an
                    // empty list. A single row needs no sort.
                    if (n > 1 && sortList != null)
                    {
                        // The true argument matches the ascending case in GetUdfList, where a
                        // SortOrder of "A" passes true.
                        MaxSorter sorter = new MaxSorter(sortList, true, dataList[0]);
                        dataList.Sort(sorter);
                    }

                    // Fields are written before the rows. If a row throws during formatting,
                    // listResult keeps "Fields" together with the "Error" added below.
                    listResult.Add("Fields", new JsonNode(fields));

                    List<JsonNode> entries = new List<JsonNode>();
                    foreach (MaxSearchableData data in dataList)
                    {
                        List<JsonNode> fieldValues = new List<JsonNode>();
                        // Each row is a positional array in the same order as "Fields". Two
                        // requested fields give two-element rows, for example.
                        foreach (string f in fields)
                        {
                            fieldValues.Add(data[f]);
                        }

                        entries.Add(new JsonNode(fieldValues));
                    }

                    listResult.Add("Data", new JsonNode(entries));
                }
            }
            catch
            {
                // This message replaces any earlier validation error, so a bad ShowHidden plus a
                // read failure reports only the read failure.
                error = "Unable to read Udf list";
            }

            if (error != null)
            {
                // Dictionary.Add throws if "Error" is already present. Every caller passes a fresh
                // dictionary that holds only "Type".
                listResult.Add("Error", new JsonNode(error));
            }
        }

        /// <summary>
        /// Adds the definition's default options as a List&lt;int&gt; of option ids. Options whose
        /// FieldValue does not parse are skipped, and an empty list is still added. Add throws if
        /// the type id is already present, so callers check ContainsKey first.
        /// </summary>
        public static void AddDefaultUdfValue(Dictionary<int, object> udfs, UdfDefinition definition)
        {
            List<int> lst = new List<int>();
            foreach (Option o in definition.Items)
            {
                if (o.Default)
                {
                    try
                    {
                        int i = (int)int.Parse(o.FieldValue);
                        lst.Add(i);
                    }
                    catch
                    {
                    }
                }
            }
            udfs.Add(definition.TypeId, lst);
        }

        /// <summary>
        /// Converts one stored field into the form SaveUdfValues accepts, keyed by the field's
        /// OptionListId. MxString becomes its string, MxTable a List&lt;int&gt; of parsed option
        /// ids, MxDouble the string from FormatUtility.FormatDouble, and MxDateTime a numeric date
        /// string. Any other field type adds nothing.
        /// </summary>
        public static void AddUdfValue(Dictionary<int, object> udfs, MxField f, Session userSession)
        {
            int typeid = f.OptionListId;

            if (f is MxString)
            {
                MxString s = (MxString)f;
                udfs.Add(typeid, s.Value);

            }
            else if (f is MxTable)
            {
                MxTable t = (MxTable)f;
                List<int> lst = new List<int>();

                // Option values that are not integers are dropped, so a table with only unparsable
                // options yields an empty list.
                foreach (Option o in t.Items)
                {
                    try
                    {
                        int i = (int)int.Parse(o.FieldValue);
                        lst.Add(i);
                    }
                    catch
                    {
                    }
                }

                udfs.Add(typeid, lst);
            }
            else if (f is MxDouble)
            {
                MxDouble d = (MxDouble)f;

                udfs.Add(typeid, FormatUtility.FormatDouble(d));
            }
            else if (f is MxDateTime)
            {
                MxDateTime d = (MxDateTime)f;

                // SYS_TimeOffset must hold a boxed double, otherwise the unboxing cast throws. The
                // offset is in hours and is subtracted, so a value of 14:00 with an offset of 2.0
                // becomes 12:00 before formatting.
                double offset = (double)userSession["SYS_TimeOffset"];
                // DateTime.Parse uses the current culture. A stored date it cannot read throws
                // here, before the guarded shift, and the exception reaches the caller.
                DateTime date = DateTime.Parse(d.DateValue);
                try
                {
                    date = date.AddHours(-offset);
                }
                catch
                {
                    // An exception will happen here if for some reason we can not create
                    // a valid date. Then just forget about the time zone stuff and go on with the original date
                }

                // The shifted date is stored in numeric-date form, the same string form that
                // SaveUdfValues later converts back with NumericDateToDateString.
                string gmtDate = FormatUtility.DateToNumericDate(date);

                udfs.Add(typeid, gmtDate);
            }
        }

        /// <summary>
        /// Reads an array of {"Type_Id": "...", "Value": ...} objects into the dictionary. A string
        /// Value becomes a single string; any other Value is read as an array of option id strings.
        /// For example, [{"Type_Id":"12","Value":["3","x","5"]},{"Type_Id":"12","Value":"a"}] gives
        /// {12: [3, 5]}, because the bad option is skipped and the repeated id is ignored.
        /// </summary>
        public static void PopulateUdfsFromJson(ref Dictionary<int, object> udfValueDictionary, JsonNode udfValues)
        {
            for (int i = 0; i < udfValues.Count; i++)
            {
                JsonNode node = udfValues[i];

                string sTypeId = JsonNode.getJsonString(node, "Type_Id");
                JsonNode valNode = node["Value"];

                // An entry missing either Type_Id or Value is ignored rather than treated as an
                // error.
                if (sTypeId != null && valNode != null)
                {
                    int typeId = 0;
                    try
                    {
                        // A failed parse leaves typeId at 0, which the next check rejects along
                        // with negative ids.
                        typeId = int.Parse(sTypeId);
                    }
                    catch
                    {
                    }

                    // The first entry for a type id wins. An id the caller has already put in the
                    // dictionary is also left untouched.
                    if (typeId > 0 && !udfValueDictionary.ContainsKey(typeId))
                    {
                        // A Value of "" is kept as an empty string. SaveUdfValues reads that as
                        // "delete the stored value" for string, number and date fields, and as
                        // "clear all options" for tables.
                        if (valNode.stringValue == null)
                        {
                            // Array of option ids
                            List<int> optionIds = new List<int>();
                            for (int j = 0; j < valNode.Count; j++)
                            {
                                try
                                {
                                    string sOptionId = valNode[j].stringValue;
                                    // A null or non-numeric option value throws inside the try and
                                    // is skipped, so ["", "4"] yields [4].
                                    int optionId = (int)int.Parse(sOptionId);
                                    optionIds.Add(optionId);
                                }
                                catch
                                {
                                }
                            }
                            // An array with no valid ids still adds an empty list, which
                            // SaveUdfValues treats as clearing the table.
                            udfValueDictionary.Add(typeId, optionIds);
                        }
                        else
                        {
                            // Single value
                            udfValueDictionary.Add(typeId, valNode.stringValue);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Adds each non-null argument under its fixed address book type id. Dictionary.Add throws
        /// if the id is already present, so this must run on a dictionary that does not yet hold
        /// these ids. An empty string is added as is and means delete when saved.
        /// </summary>
        public static void PopulateEmailWebsiteUdfs(ref Dictionary<int, object> udfValueDictionary, string sEmail1, string sEmail2, string sEmail3, string sWebsite)
        {
            if (sEmail1 != null)
            {
                udfValueDictionary.Add((int)SYSTEM_TYPEID_AB.EMAIL1, sEmail1); // Email 1
            }

            if (sEmail2 != null)
            {
                udfValueDictionary.Add((int)SYSTEM_TYPEID_AB.EMAIL2, sEmail2); // Email 2
            }

            if (sEmail3 != null)
            {
                udfValueDictionary.Add((int)SYSTEM_TYPEID_AB.EMAIL3, sEmail3); // Email 3
            }

            if (sWebsite != null)
            {
                udfValueDictionary.Add((int)SYSTEM_TYPEID_AB.WEBSITE, sWebsite); // Website
            }
        }

        /// <summary>
        /// Records typeId only when the dictionary holds a non-empty string for it. A "" delete
        /// marker, a List&lt;int&gt; or a missing id adds nothing.
        /// </summary>
        public static void AddIfStringSet(int typeId, Dictionary<int, object> udfs, HashSet<int> udfValuesSet)
        {
            if (udfs.ContainsKey(typeId) && udfs[typeId] is string && ((string)udfs[typeId]).Length > 0)
            {
                udfValuesSet.Add(typeId);
            }
        }

        /// <summary>
        /// Records typeId only for a non-empty List&lt;int&gt;. An empty list, which means the
        /// options were cleared, or a string value adds nothing.
        /// </summary>
        public static void AddIfTableSet(int typeId, Dictionary<int, object> udfs, HashSet<int> udfValuesSet)
        {
            if (udfs.ContainsKey(typeId) && udfs[typeId] is List<int> && ((List<int>)udfs[typeId]).Count > 0)
            {
                udfValuesSet.Add(typeId);
            }
        }

        /// <summary>
        /// If the dictionary holds the id, its value decides, so a "" clears the field and it is
        /// not recorded. If the id is absent, hasExistingValue decides, so a field the request left
        /// alone still counts as set when it already has a stored value.
        /// </summary>
        public static void AddIfStringSet(int typeId, Dictionary<int, object> udfs, HashSet<int> udfValuesSet, bool hasExistingValue)
        {
            if (udfs.ContainsKey(typeId))
            {
                if (udfs[typeId] is string && ((string)udfs[typeId]).Length > 0)
                {
                    udfValuesSet.Add(typeId);
                }
            }
            else if (hasExistingValue)
            {
                udfValuesSet.Add(typeId);
            }
        }

        /// <summary>
        /// Table version of the rule above. An empty list in the dictionary overrides an existing
        /// stored value, and an absent id falls back to hasExistingValue.
        /// </summary>
        public static void AddIfTableSet(int typeId, Dictionary<int, object> udfs, HashSet<int> udfValuesSet, bool hasExistingValue)
        {
            if (udfs.ContainsKey(typeId))
            {
                if (udfs[typeId] is List<int> && ((List<int>)udfs[typeId]).Count > 0)
                {
                    udfValuesSet.Add(typeId);
                }
            }
            else if (hasExistingValue)
            {
                udfValuesSet.Add(typeId);
            }
        }

        /// <summary>
        /// For keys whose GetKeyType result is "C", "O" or "P", copies the record's stored
        /// Categories and Products/Services option ids into the dictionary. Ids the caller already
        /// supplied are not replaced. All exceptions are swallowed, so a failure leaves the
        /// dictionary as it was, or partly filled if the failure came after one id was added.
        /// </summary>
        public static void AddDefaultProductsServicesUdfValues(ref Dictionary<int, object> udfValueDictionary, string sKey, Session userSession, ref UdfAccess sysUdfAccess)
        {
            if (sKey != null && sKey.Length > 0)
            {
                try
                {
                    // Keys of any other type return without reading anything.
                    string sKeyType = MaxActivityData.GetKeyType(sKey);
                    if (sKeyType == "C" || sKeyType == "O" || sKeyType == "P")
                    {
                        if (sysUdfAccess == null)
                        {
                            sysUdfAccess = GetSysUdfAccess(userSession);
                        }

                        // The returned definitions carry the stored value for sKey in their Field
                        // property, which is what the MxTable check below reads.
                        UdfDefinitionList udfDefinitionList = sysUdfAccess.ReadUdfDefinitionAndUdfList(sKey, false);

                        foreach (UdfDefinition definition in udfDefinitionList)
                        {
                            if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES || // Categories
                                definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES) // Products/Services
                            {
                                if (!udfValueDictionary.ContainsKey(definition.TypeId))
                                {
                                    // A definition with no stored table value adds nothing, so the
                                    // id stays absent rather than becoming an empty list.
                                    if (definition.Field != null && definition.Field is MxTable)
                                    {
                                        MxTable field = (MxTable)definition.Field;
                                        List<int> lst = new List<int>();
                                        foreach (Option o in field.Items)
                                        {
                                            try
                                            {
                                                int i = (int)int.Parse(o.FieldValue);
                                                lst.Add(i);
                                            }
                                            catch
                                            {
                                            }
                                        }

                                        // The list can be empty when no stored option parses as an
                                        // integer.
                                        udfValueDictionary.Add(definition.TypeId, lst);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Turns the Categories and Products/Services id lists in the dictionary into sorted,
        /// comma-joined display names, using the Appointment definitions' options as the lookup
        /// table. The ref strings are left untouched when the dictionary is empty or lacks these
        /// ids. For example, products [5, 3] with options 3 → "Beta" and 5 → "Alpha" give "Alpha,
        /// Beta".
        /// </summary>
        public static void GetProductsCategoriesDisplayForLogging(Dictionary<int, object> udfValueDictionary, Session userSession, ref UdfAccess sysUdfAccess, ref string sProducts, ref string sCategories)
        {
            // Returning here also skips creating the detail-field access.
            if (udfValueDictionary.Count == 0)
            {
                return;
            }

            if (sysUdfAccess == null)
            {
                sysUdfAccess = GetSysUdfAccess(userSession);
            }

            string appointmentKey = (new Appointment()).Key;

            UdfDefinitionList udfDefinitionList = sysUdfAccess.ReadUdfDefinitionList(appointmentKey);

            foreach (UdfDefinition definition in udfDefinitionList)
            {
                if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES || // Categories
                    definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES) // Products/Services
                {
                    if (udfValueDictionary.ContainsKey(definition.TypeId))
                    {
                        // The cast expects a List<int>. A string entry, such as the "" delete
                        // marker from PopulateUdfsFromJson, throws InvalidCastException, and the
                        // exception reaches the caller.
                        List<int> xList = (List<int>)udfValueDictionary[definition.TypeId];

                        Dictionary<int, string> xRefF = new Dictionary<int, string>();
                        foreach (Option o in definition.Items)
                        {
                            try
                            {
                                int i = (int)int.Parse(o.FieldValue);
                                // A repeated FieldValue throws on Add and is caught, so the first
                                // display value for an id is kept.
                                xRefF.Add(i, o.DisplayValue);
                            }
                            catch
                            {
                            }
                        }

                        List<String> lst = new List<String>();
                        foreach (int x in xList)
                        {
                            // Ids with no matching option in the Appointment definition are
                            // dropped from the text, not shown as numbers.
                            if (xRefF.ContainsKey(x))
                            {
                                lst.Add(xRefF[x]);
                            }
                        }

                        // The display names are sorted with the default string comparison, so the
                        // output order is alphabetical rather than the order of the ids.
                        lst.Sort();

                        string s = "";
                        foreach (string x in lst)
                        {
                            if (s.Length > 0)
                            {
                                s += ", ";
                            }
                            s += x;
                        }

                        // The same loop fills whichever output matches the definition's id. If the
                        // definition list repeats an id, the later definition's text wins.
                        if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES)
                        {
                            sCategories = s;
                        }
                        else if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES)
                        {
                            sProducts = s;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds a JSON array of {Type_Id, Description, Value} objects for Categories and
        /// Products/Services. Values come from the record's stored table as friendly text when the
        /// key type is "C", "O" or "P". Afterwards each of the two ids that was not emitted is
        /// appended with an empty Value, so both ids appear at least once.
        /// </summary>
        public static JsonNode GetProductsServicesUdfValues(string sKey, Session userSession, ref UdfAccess sysUdfAccess)
        {
            HashSet<int> set = new HashSet<int>();
            List<JsonNode> values = new List<JsonNode>();

            if (sKey != null && sKey.Length > 0)
            {
                try
                {
                    string sKeyType = MaxActivityData.GetKeyType(sKey);
                    if (sKeyType == "C" || sKeyType == "O" || sKeyType == "P")
                    {
                        if (sysUdfAccess == null)
                        {
                            sysUdfAccess = GetSysUdfAccess(userSession);
                        }

                        UdfDefinitionList udfDefinitionList = sysUdfAccess.ReadUdfDefinitionAndUdfList(sKey, false);

                        foreach (UdfDefinition definition in udfDefinitionList)
                        {
                            if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES || // Categories
                                definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES) // Products/Services
                            {
                                // A definition without a stored field emits nothing and leaves its
                                // id out of the set, so the filler loop below adds it with an
                                // empty Value.
                                if (definition.Field != null)
                                {
                                    Dictionary<string, JsonNode> jn = new Dictionary<string, JsonNode>();
                                    jn.Add("Type_Id", new JsonNode(definition.TypeId.ToString()));
                                    // The description comes from
                                    // MaxAppointmentData.GetSystemUdfName, not from this class's
                                    // cached system map.
                                    jn.Add("Description", new JsonNode(MaxAppointmentData.GetSystemUdfName(definition.TypeId)));
                                    JsonNode vNode = null;
                                    if (definition.Field is MxTable)
                                    {
                                        MxTable field = (MxTable)definition.Field;
                                        // Only MxTable values are rendered. Any other field type
                                        // is reported as an empty string.
                                        vNode = new JsonNode(field.ToFriendlyString());
                                    }
                                    else
                                    {
                                        vNode = new JsonNode("");
                                    }
                                    jn.Add("Value", vNode);

                                    values.Add(new JsonNode(jn));

                                    if (!set.Contains(definition.TypeId))
                                    {
                                        set.Add(definition.TypeId);
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                }
            }

            // Stored entries come first in definition order, followed by any fillers in the enum's
            // declared order.
            foreach (SYSTEM_TYPEID_GENERAL typeid in Enum.GetValues(typeof(SYSTEM_TYPEID_GENERAL)))
            {
                if (typeid == SYSTEM_TYPEID_GENERAL.CATEGORIES ||
                    typeid == SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES)
                {
                    int i = (int)typeid;
                    if (!set.Contains(i))
                    {
                        Dictionary<string, JsonNode> jn = new Dictionary<string, JsonNode>();
                        jn.Add("Type_Id", new JsonNode(i.ToString()));
                        jn.Add("Description", new JsonNode(MaxAppointmentData.GetSystemUdfName(i)));
                        jn.Add("Value", new JsonNode(""));

                        values.Add(new JsonNode(jn));
                    }
                }
            }

            return new JsonNode(values);
        }
        
        /// <summary>
        /// Probes once per session whether the distribution UDF setup can be read. A successful
        /// read caches true, and any exception caches false. The boxed bool then answers every
        /// later call without touching the access.
        /// </summary>
        public static bool MaxExchangeUDFExists(Session userSession, ref UdfAccess sysUdfAccess)
        {
            if (userSession["CACHE_MaxExchangeUdfExists"] == null)
            {
                if (sysUdfAccess == null)
                {
                    sysUdfAccess = GetSysUdfAccess(userSession);
                }

                bool fieldExists = false;

                try
                {
                    // Only the success or failure of this call matters. Its return value is not
                    // used.
                    sysUdfAccess.ReadAbEntryMaxExchangeDistributionUdfSetup();
                    fieldExists = true;
                }
                catch { }

                userSession["CACHE_MaxExchangeUdfExists"] = fieldExists;
            }

            return (bool)userSession["CACHE_MaxExchangeUdfExists"];
        }

        /// <summary>
        /// Central write path. It maps type id to definition (basic definitions first, then
        /// whitelisted system ones), maps OptionListId to the stored field, and then compares each
        /// value in udfValues with the stored field and calls Update, Delete or Insert, or does
        /// nothing. Ids without a definition, formula-style definitions and unsupported value/field
        /// pairs are skipped. Each id has its own catch, so one bad value does not stop the others.
        /// </summary>
        public static void SaveUdfValues(string key, Dictionary<int, object> udfValues, Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bForInsert)
        {
            if (udfAccess == null)
            {
                udfAccess = GetUdfAccess(userSession);
            }

            if (sysUdfAccess == null)
            {
                sysUdfAccess = GetSysUdfAccess(userSession);
            }

            Dictionary<int, UdfDefinition> udfDefinitionDictionary = new Dictionary<int, UdfDefinition>();
            // Basic definitions are added first, so they win when a system definition reports the
            // same type id.
            UdfDefinitionList udfDefinitionList = udfAccess.ReadUdfDefinitionList(key);
            foreach (UdfDefinition definition in udfDefinitionList)
            {
                if (!udfDefinitionDictionary.ContainsKey(definition.TypeId))
                {
                    udfDefinitionDictionary.Add(definition.TypeId, definition);
                }
            }

            // Only the listed system ids can be written through here. Any other system id in
            // udfValues has no definition in the map and is ignored.
            udfDefinitionList = sysUdfAccess.ReadUdfDefinitionList(key);
            foreach (UdfDefinition definition in udfDefinitionList)
            {
                switch (definition.TypeId)
                { 
                    case (int)SYSTEM_TYPEID_AB.LEADSTATUS:
                    case (int)SYSTEM_TYPEID_AB.MAXEXCHANGE:
                    case 60022: // Call Hour Ins Desc
                    case 60023: // Call Escalation Total
                    case 60024: // Case Level
                    case (int)SYSTEM_TYPEID_GENERAL.CATEGORIES:
                    case 60027: // Case Region
                    case (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES:
                    case 60029: // Call Hour Day
                    case (int)SYSTEM_TYPEID_AB.CATEGORY:
                    case (int)SYSTEM_TYPEID_AB.DONOTSOLICIT:
                    case 60041: // Case Billing Type
                    case (int)SYSTEM_TYPEID_OPP.CONFIDENCE_RATING:
                        if (!udfDefinitionDictionary.ContainsKey(definition.TypeId))
                        {
                            udfDefinitionDictionary.Add(definition.TypeId, definition);
                        }
                        break;
                    default:
                        break;
                }
            }

            // j maps OptionListId to the field already stored for key. Finding an id here is what
            // switches that value onto the update/delete path.
            Dictionary<int, MxField> j = new Dictionary<int, MxField>();
            {
                MxFieldList fieldList = udfAccess.ReadUdfList(key);
                foreach (MxField field in fieldList)
                {
                    if (!j.ContainsKey(field.OptionListId))
                    {
                        j.Add(field.OptionListId, field);
                    }
                }
            }
            {
                MxFieldList fieldList = sysUdfAccess.ReadUdfList(key);
                foreach (MxField field in fieldList)
                {
                    if (!j.ContainsKey(field.OptionListId))
                    {
                        j.Add(field.OptionListId, field);
                    }
                }
            }

            foreach (int typeId in udfValues.Keys)
            {
                if (udfDefinitionDictionary.ContainsKey(typeId))
                {
                    UdfDefinition definition = udfDefinitionDictionary[typeId];
                    // Formula-style definitions are never written, whatever value the caller sent.
                    if (!definition.FormulaStyle)
                    {
                        MxField field = null;
                        // action means a stored field exists, insert means the value differs and a
                        // write is needed, noData means the value clears the field, and supported
                        // stays true only for the four handled field kinds.
                        bool action = false;
                        bool supported = true;
                        bool noData = false;
                        try
                        {
                            if (j.ContainsKey(typeId))
                            {
                                // Update existing field.
                                field = j[typeId];
                                action = true;
                            }
                            else
                            {
                                // Insert field.
                                field = definition.NewEmptyField(false);
                            }
                            bool insert = false;
                            object udfValue = udfValues[typeId];
                            if (field is MxString && udfValue is string)
                            {
                                MxString m = (MxString)field;
                                string newValue = (string)udfValue;
                                if (newValue.Length == 0)
                                {// A zero length string means delete.
                                    noData = true;
                                    insert = action; // Delete is the same as inserting an existing field.
                                }
                                else
                                {
                                    // For an existing field this compares with the
                                    // culture-sensitive String.CompareTo. For a new field the
                                    // result is computed but not used, because the insert branch
                                    // only checks noData.
                                    insert = (m.Value.CompareTo(newValue) != 0);
                                    m.Value = newValue;
                                }
                            }
                            else if (field is MxDouble && udfValue is string)
                            {
                                MxDouble m = (MxDouble)field;
                                string newValue = (string)udfValue;
                                if (newValue.Length == 0)
                                {// A zero length string means delete.
                                    noData = true;
                                    insert = action; // Delete is the same as inserting an existing field.
                                }
                                else
                                {
                                    // The invariant culture requires "1.5" rather than "1,5". A
                                    // value that fails to parse throws, is caught, and leaves that
                                    // field unsaved.
                                    double newValueD = double.Parse(newValue, CultureInfo.InvariantCulture);
                                    // This is an exact double comparison, so any difference in the
                                    // parsed value triggers an update.
                                    insert = (newValueD != m.Value);
                                    m.Value = newValueD;
                                }
                            }
                            else if (field is MxDateTime && udfValue is string)
                            {
                                string numDateString = (string)udfValue;
                                if (numDateString.Length == 0)
                                {// A zero length string means delete.
                                    noData = true;
                                    insert = action; // Delete is the same as inserting an existing field.
                                }
                                else
                                {
                                    MxDateTime m = (MxDateTime)field;

                                    double offset = (double)userSession["SYS_TimeOffset"];
                                    // The incoming numeric date is converted with the session
                                    // offset and compared as a string, so the stored date must
                                    // format the same way through DateToString for an unchanged
                                    // date to be skipped.
                                    string gmtDate = FormatUtility.NumericDateToDateString(numDateString, 12.0 + offset);

                                    // New fields skip the comparison, because they are inserted
                                    // whenever noData is false.
                                    if (action)
                                    {
                                        DateTime date = DateTime.Parse(m.DateValue);
                                        string dateString = FormatUtility.DateToString(date);
                                        insert = (dateString.CompareTo(gmtDate) != 0);
                                    }

                                    m.DateValue = gmtDate;
                                }
                            }
                            else if (field is MxTable && (udfValue is List<int> || udfValue is string))
                            {
                                MxTable m = (MxTable)field;

                                List<int> udfList = null;

                                if (udfValue is List<int>)
                                {
                                    udfList = (List<int>)udfValue;
                                }
                                else
                                {
                                    udfList = new List<int>(); // string.Empty case. Delete all.
                                }

                                if (udfList.Count == 0)
                                {
                                    noData = true;
                                }

                                // A new field with data is written, an existing field with no data
                                // is deleted, and a changed count forces a write. For example,
                                // stored [3,5] against new [3,7] has equal counts and no forced
                                // write, so the membership check below decides.
                                insert = (!action && !noData) || (action && noData) || (udfList.Count != m.Items.Count);

                                // Continuing the example, stored option 5 is not in {3, 7}, so
                                // insert becomes true. Stored [3,5] against new [5,3] finds every
                                // option and skips the write, because order is ignored.
                                if (!insert)
                                {
                                    Dictionary<int, int> udfSet = new Dictionary<int, int>();
                                    foreach (int i in udfList)
                                    {
                                        if (!udfSet.ContainsKey(i))
                                        {
                                            udfSet.Add(i, 0);
                                        }
                                    }

                                    foreach (Option o in m.Items)
                                    {
                                        try
                                        {
                                            int i = (int)int.Parse(o.FieldValue);
                                            if (!udfSet.ContainsKey(i))
                                            {
                                                insert = true;
                                            }
                                        }
                                        catch
                                        {
                                        }
                                    }
                                }

                                // This jump skips rebuilding the items. A noData value with insert
                                // set still reaches the Delete below, while an unchanged table
                                // reaches no write at all.
                                if (!insert || noData)
                                {
                                    goto end;
                                }

                                // The items are rebuilt from the definition's own Option objects
                                // in the caller's order. Ids unknown to the definition are dropped
                                // silently, so [3, 99] against options {3} stores just [3].
                                m.Items.Clear();

                                Dictionary<string, Option> defnItems = new Dictionary<string, Option>();
                                foreach (Option o in definition.Items)
                                {
                                    // Options are matched by their FieldValue text against
                                    // i.ToString(), so a FieldValue such as "03" never matches the
                                    // id 3.
                                    if (!defnItems.ContainsKey(o.FieldValue))
                                    {
                                        defnItems.Add(o.FieldValue, o);
                                    }
                                }

                                foreach (int i in udfList)
                                {
                                    string codeId = i.ToString();
                                    if (defnItems.ContainsKey(codeId))
                                    {
                                        Option udfItem = defnItems[codeId];
                                        m.Items.Add(udfItem);
                                    }
                                }
                            }
                            else
                            {
                                // Examples that end here are a List<int> sent for a string field,
                                // or a field type outside the four handled kinds. Such values are
                                // skipped.
                                supported = false;
                            }
                        // Outcome table: existing, changed and empty means Delete; existing and
                        // changed means Update; existing and unchanged means nothing; new and
                        // non-empty means Insert; new and empty means nothing.
                        end:

                            if (supported)
                            {
                                if (action)
                                {
                                    if (insert)
                                    {
                                        if (noData)
                                        {
                                            // Delete field.
                                            udfAccess.Delete(field, key);
                                        }
                                        else
                                        {
                                            // Update field.
                                            udfAccess.Update(field, key);
                                        }
                                    }
                                }
                                else if (!noData)
                                {
                                    // Insert field.
                                    udfAccess.Insert(field, key, (bForInsert == false));
                                }
                            }
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Saves the per-module filter. It keeps only the requested keys that are real type ids of
        /// sampleKey's definitions, in definition order, joined by commas. It then updates the
        /// session cache and either updates or inserts the config setting. It returns null on
        /// success or an error message.
        /// </summary>
        private static string SetUdfFilter(Session userSession, JsonNode request, ref Dictionary<string, JsonNode> response, ref UdfAccess udfAccess, ref UserAccess userAccess, string sampleKey, string moduleName)
        {
            string error = null;

            if (request["Keys"] == null)
            {
                error = "The Keys parameter must be set";
            }
            else
            {
                JsonNode keyList = request["Keys"];
                Dictionary<string, int> keySet = new Dictionary<string, int>();
                // Repeated keys are collapsed, so each requested id is matched once.
                for (int i = 0; i < keyList.Count; i++)
                {
                    if (!keySet.ContainsKey(keyList[i].stringValue))
                    {
                        keySet.Add(keyList[i].stringValue, 0);
                    }
                }

                try
                {
                    StringBuilder sbKeys = new StringBuilder();

                    if (udfAccess == null)
                    {
                        udfAccess = GetUdfAccess(userSession);
                    }

                    UdfDefinitionList udfDefinitionList = udfAccess.ReadUdfDefinitionList(sampleKey);
                    foreach (UdfDefinition definition in udfDefinitionList)
                    {
                        // Matching is by string, so a request key "010" does not select type id
                        // 10. Keys ["12","99","10"] against definitions 10, 11, 12 produce
                        // "10,12".
                        if (keySet.ContainsKey(definition.TypeId.ToString()))
                        {
                            if (sbKeys.Length > 0)
                            {
                                sbKeys.Append(',');
                            }
                            sbKeys.Append(definition.TypeId.ToString());
                        }
                    }

                    // If nothing matches, "" is saved, and GetTypeIdFilter reads that as no
                    // filter, so every field is shown again.
                    string sValue = sbKeys.ToString();
                    // The session cache is replaced before the config write. If the write then
                    // fails, this session keeps the new filter while the caller still receives the
                    // error.
                    userSession["CACHE_UdfFilter" + moduleName] = sValue;

                    AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string loginString = (string)userSession["SYS_LoginString"];
                    User user = MaxUser.getCurrentUser(userSession, ref userAccess);

                    ConfigSettingAccess configSettingAccess = addressBookMaster.CreateConfigSettingAccess(loginString);
                    // The lookup uses the same application, key and subkey as GetUdfFilterString,
                    // so the next cold read finds this value.
                    ConfigSetting setting = configSettingAccess.GetConfigSetting("MAXMOBILE", user.UserId.Value, "UdfFilter", moduleName);
                    if (setting != null)
                    {
                        setting.StringValue.Value = sValue;
                        configSettingAccess.Update(setting);
                    }
                    else
                    {
                        setting = new ConfigSetting();
                        setting.ApplicationCode.Value = "MAXMOBILE";
                        setting.TaskCode.Value = user.UserId.Value;
                        setting.KeyCode.Value = "UdfFilter";
                        setting.SubKeyCode.Value = moduleName;
                        setting.StringValue.Value = sValue;
                        configSettingAccess.Insert(setting);
                    }
                }
                catch
                {
                    // Any failure in reading definitions or writing the setting yields this one
                    // message.
                    error = "Unable to access the user's session";
                }
            }

            return error;
        }

        /// <summary>
        /// For a new Company, Individual, Contact, CSCase or Opportunity key, copies the user's
        /// default-entry UDF values into udfs for every user-defined id the caller did not supply.
        /// Lead status is never copied. Address book values are further limited to definitions that
        /// apply to the entry kind. Yes/No fields without a stored default contribute their default
        /// options.
        /// </summary>
        internal static string AddDefaultEntryUdfValues(Session userSession, Dictionary<int, object> udfs, ref UdfAccess udfAccess, string insertionKey)
        {
            string error = null;

            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string loginString = (string)userSession["SYS_LoginString"];

            MxKey key = new MxKey(insertionKey);

            string defaultEntryKey = null;
            if (key.IsForObject("Company") || key.IsForObject("Individual") || key.IsForObject("Contact"))
            {
                AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                DefaultEntry defaultEntry = abEntryAccess.ReadDefaultEntry(abEntryAccess.GetLoggedInUserKey());
                defaultEntryKey = defaultEntry.Key;
                defaultEntryKey = AbEntry.GeneralizeKeyIfDefaultEntry(defaultEntryKey);
            }
            else if (key.IsForObject("CSCase"))
            {
                CSCaseAccess csCaseAccess = addressBookMaster.CreateCSCaseAccess(loginString);
                DefaultCSCaseEntry defaultCSCaseEntry = csCaseAccess.ReadDefaultCSCaseEntry(csCaseAccess.GetLoggedInUserKey());
                defaultEntryKey = defaultCSCaseEntry.Key;
            }
            else if (key.IsForObject("Opportunity"))
            {
                OpportunityAccess opportunityAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                DefaultOpportunityEntry defaultOpportunityEntry = opportunityAccess.ReadDefaultOpportunityEntry(opportunityAccess.GetLoggedInUserKey(), false);
                defaultEntryKey = defaultOpportunityEntry.Key;
            }

            // defaultEntryKey stays null for any other object kind, and nothing is added to udfs.
            if (defaultEntryKey == null)
            {
                error = "Default entry UDF values cannot be read.";
                return error;
            }

            if (udfAccess == null)
            {
                udfAccess = GetUdfAccess(userSession);
            }

            try
            {
                // The default entry's values come back in each definition's Field property.
                UdfDefinitionList udfDefinitionList = udfAccess.ReadUdfDefinitionAndUdfList(defaultEntryKey, true);

                if (udfDefinitionList.Count > 0)
                {
                    // The filter stays NONE for CSCase and Opportunity keys, which makes all three
                    // applies-to checks below pass.
                    ADDRESS_BOOK_FILTER filter = ADDRESS_BOOK_FILTER.NONE;
                    if (key.IsForObject("Company"))
                    {
                        filter = ADDRESS_BOOK_FILTER.COMPANY;
                    }
                    else if (key.IsForObject("Individual"))
                    {
                        filter = ADDRESS_BOOK_FILTER.INDIVIDUAL;
                    }
                    else if (key.IsForObject("Contact"))
                    {
                        filter = ADDRESS_BOOK_FILTER.CONTACT;
                    }

                    foreach (UdfDefinition definition in udfDefinitionList)
                    {
                        // Three conditions must hold: the id is user-defined, it is not lead
                        // status, and the caller has not already supplied it. Caller values
                        // therefore always take precedence over defaults.
                        if (definition.TypeId < (int)SYSTEM_TYPEID_BOUNDARIES.USER && definition.TypeId != (int)SYSTEM_TYPEID_AB.LEADSTATUS && udfs.ContainsKey(definition.TypeId) == false)
                        {
                            // Each nested check passes either when the filter is a different kind
                            // or when the definition applies to that kind.
                            if (filter != ADDRESS_BOOK_FILTER.COMPANY || AbEntryAccess.UdfDefinitionAppliesToCompany(definition))
                            {
                                if (filter != ADDRESS_BOOK_FILTER.INDIVIDUAL || AbEntryAccess.UdfDefinitionAppliesToIndividual(definition))
                                {
                                    if (filter != ADDRESS_BOOK_FILTER.CONTACT || AbEntryAccess.UdfDefinitionAppliesToContact(definition))
                                    {

                                        // A definition without a stored value contributes only
                                        // when it is Yes/No style, in which case its default
                                        // options are used.
                                        if (definition.Field == null)
                                        {
                                            if (definition.YesNoStyle)
                                            {
                                                AddDefaultUdfValue(udfs, definition);
                                            }
                                        }
                                        else
                                        {
                                            // The stored default-entry value is converted by
                                            // AddUdfValue, so field kinds it does not handle add
                                            // nothing.
                                            AddUdfValue(udfs, definition.Field, userSession);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch
            {
                // Values added before a failure stay in udfs. UdfUpdate discards this return value
                // and saves whatever was collected.
                error = "Error reading default entry UDF values.";
            }

            return error;
        }

        /// <summary>
        /// Builds "Fields" and "Data" rows of UdfValueData for one record's UDFs. The key comes
        /// from the request Key (Individual keys are generalized), else insertionKey, else the
        /// user's default entry for the module, which also marks the result as new. SortOrder must
        /// be "A" or "D", and ShowBlank and ShowHidden must be "0" or "1". The rights check and all
        /// the validations run before any read.
        /// </summary>
        private static string GetUdfList(Session userSession, JsonNode request, ref Dictionary<string, JsonNode> response, ref UdfAccess udfAccess, ref UserAccess userAccess, string modulename, string insertionKey, string newAbType)
        {
            string error = null;

            List<string> fields = null;
            List<string> sortList = null;

            string sSortOrder = JsonNode.getJsonString(request, "SortOrder");
            string sShowBlank = JsonNode.getJsonString(request, "ShowBlank");
            string sShowHidden = JsonNode.getJsonString(request, "ShowHidden");

            bool reverseOrder = false;
            bool showBlank = true;
            bool showHidden = false;
            bool bIsNew = false;

            User user = MaxUser.getCurrentUser(userSession, ref userAccess);
            // Each failed check overwrites error, so the message returned is from the last failed
            // check. Any error stops the read.
            if (!user.Rights.UdfRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read User-defined Fields.");
            }

            if (request["Fields"] != null)
            {
                fields = SearchField.InitFields(request["Fields"]);
            }
            else
            {
                fields = UdfValueData.InitFields();
            }

            // As in UdfDefinitionsResponse, Sort entries without a string value are skipped, and
            // "Description" is used only when Sort is absent.
            sortList = new List<string>();
            JsonNode sortNode = request["Sort"];
            if (sortNode != null)
            {
                int max = sortNode.Count;
                for (int i = 0; i < max; i++)
                {
                    string s = sortNode[i].stringValue;
                    if (s != null)
                    {
                        sortList.Add(s);
                    }
                }
            }
            else
            {
                sortList.Add("Description");
            }

            if (sSortOrder != null)
            {
                // "D" reverses the order. It reaches the sorter as !reverseOrder, so ascending is
                // the default.
                if (sSortOrder == "D")
                {
                    reverseOrder = true;
                }
                else if (sSortOrder != "A")
                {
                    error = "SortOrder value must be A or D";
                }
            }

            // ShowBlank defaults to true, so fields with no stored value are listed unless the
            // request sends "0".
            if (sShowBlank != null)
            {
                if (sShowBlank == "0")
                {
                    showBlank = false;
                }
                else if (sShowBlank != "1")
                {
                    error = "ShowBlank value must be 0 or 1";
                }
            }

            if (sShowHidden != null)
            {
                if (sShowHidden == "1")
                {
                    showHidden = true;
                }
                else if (sShowHidden != "0")
                {
                    error = "ShowHidden value must be 0 or 1";
                }
            }

            if (error == null)
            {
                string sKey = JsonNode.getJsonString(request, "Key");
                if (sKey != null && sKey.Length > 0)
                {
                    MxKey key = new MxKey(sKey);
                    if (key.IsForObject("Individual"))
                    {
                        // Only Individual keys are generalized. Other key kinds are used as given.
                        sKey = AbEntry.GeneralizeKeyIfDefaultEntry(sKey);
                    }
                }

                if (sKey == null || sKey.Length == 0)
                {
                    sKey = insertionKey;
                }

                if (sKey == null || sKey.Length == 0)
                {
                    // bIsNew is passed to every UdfValueData and enables Yes/No rows in the row
                    // check below.
                    bIsNew = true;
                    AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string loginString = (string)userSession["SYS_LoginString"];
                    // The module name must match one of the three literals that the list entry
                    // points pass. Any other name leaves sKey empty and yields "Key must be
                    // specified".
                    if (modulename == "AddressBook")
                    {
                        AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                        DefaultEntry defaultEntry = abEntryAccess.ReadDefaultEntry(abEntryAccess.GetLoggedInUserKey());
                        sKey = defaultEntry.Key;
                        sKey = AbEntry.GeneralizeKeyIfDefaultEntry(sKey);
                    }
                    else if (modulename == "CustomerService")
                    {
                        CSCaseAccess csCaseAccess = addressBookMaster.CreateCSCaseAccess(loginString);
                        DefaultCSCaseEntry defaultCSCaseEntry = csCaseAccess.ReadDefaultCSCaseEntry(csCaseAccess.GetLoggedInUserKey());
                        sKey = defaultCSCaseEntry.Key;
                    }
                    else if (modulename == "Opportunity")
                    {
                        OpportunityAccess opportunityAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                        DefaultOpportunityEntry defaultOpportunityEntry = opportunityAccess.ReadDefaultOpportunityEntry(opportunityAccess.GetLoggedInUserKey(), false);
                        sKey = defaultOpportunityEntry.Key;
                    }
                }

                if (sKey == null || sKey.Length == 0)
                {
                    error = "Key must be specified";
                }
                else
                {
                    try
                    {
                        if (udfAccess == null)
                        {
                            udfAccess = GetUdfAccess(userSession);
                        }
                        try
                        {
                            UdfDefinitionList udfDefinitionList = udfAccess.ReadUdfDefinitionAndUdfList(sKey, true);

                            // When hidden items are not wanted, inactive folders are propagated
                            // before filtering, and the row check below tests InInactiveFolder as
                            // well as Inactive.
                            if (showHidden == false)
                            {
                                udfAccess.PropagateInactiveFolders(udfDefinitionList);
                            }

                            // Unlike UdfDefinitionsResponse, the saved filter always applies here,
                            // but mandatory definitions bypass it.
                            Dictionary<int, int> filter = GetTypeIdFilter(userSession, modulename, ref userAccess);
                            List<MaxSearchableData> dataList = new List<MaxSearchableData>();

                            if (udfDefinitionList.Count > 0)
                            {
                                // filter2 restricts rows only when newAbType is exactly "Company",
                                // "Individual" or "Contact". A null or any other value shows all
                                // entry kinds.
                                ADDRESS_BOOK_FILTER filter2 = ADDRESS_BOOK_FILTER.NONE;
                                if (newAbType != null)
                                {
                                    if (newAbType == "Company")
                                    {
                                        filter2 = ADDRESS_BOOK_FILTER.COMPANY;
                                    }
                                    else if (newAbType == "Individual")
                                    {
                                        filter2 = ADDRESS_BOOK_FILTER.INDIVIDUAL;
                                    }
                                    else if (newAbType == "Contact")
                                    {
                                        filter2 = ADDRESS_BOOK_FILTER.CONTACT;
                                    }
                                }

                                foreach (UdfDefinition definition in udfDefinitionList)
                                {
                                    if (definition.TypeId < (int)SYSTEM_TYPEID_BOUNDARIES.USER)
                                    {
                                        if (filter == null || filter.ContainsKey(definition.TypeId) || definition.Mandatory)
                                        {
                                            if (filter2 != ADDRESS_BOOK_FILTER.COMPANY || AbEntryAccess.UdfDefinitionAppliesToCompany(definition))
                                            {
                                                if (filter2 != ADDRESS_BOOK_FILTER.INDIVIDUAL || AbEntryAccess.UdfDefinitionAppliesToIndividual(definition))
                                                {
                                                    if (filter2 != ADDRESS_BOOK_FILTER.CONTACT || AbEntryAccess.UdfDefinitionAppliesToContact(definition))
                                                    {
                                                        // && binds tighter than ||, so this reads (active
                                                        // and not in an inactive folder) or showHidden.
                                                        if (definition.Inactive == false && definition.InInactiveFolder == false || showHidden)
                                                        {
                                                            // A row is emitted when a value is stored, when
                                                            // blanks are wanted, for a Yes/No field on a new
                                                            // record, or for a mandatory modifiable field. With
                                                            // ShowBlank "0" on an existing record, an empty
                                                            // optional field is therefore omitted.
                                                            if (definition.Field != null || showBlank || (definition.YesNoStyle && bIsNew) || ((definition.Mandatory && definition.Modifiable)))
                                                            {
                                                                dataList.Add(new UdfValueData(definition, userSession, ref userAccess, bIsNew));
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }

                            int n = dataList.Count;
                            if (n > 1 && sortList != null)
                            {
                                MaxSorter sorter = new MaxSorter(sortList, !reverseOrder, dataList[0]);
                                dataList.Sort(sorter);
                            }

                            response.Add("Fields", new JsonNode(fields));

                            List<JsonNode> entries = new List<JsonNode>();
                            for (int i = 0; i < n; i++)
                            {
                                // The cast holds because every item added to dataList above is a
                                // UdfValueData.
                                UdfValueData data = (UdfValueData)dataList[i];
                                List<JsonNode> fieldValues = new List<JsonNode>();
                                foreach (string f in fields)
                                {
                                    fieldValues.Add(data[f]);
                                }

                                entries.Add(new JsonNode(fieldValues));
                            }

                            response.Add("Data", new JsonNode(entries));
                        }
                        catch
                        {
                            // The inner catch covers reading, filtering and formatting. If it
                            // fires after "Fields" was added, the response holds both "Fields" and
                            // "Error".
                            error = "Unable to read UDF values for this key";
                        }
                    }
                    catch
                    {
                        // The outer catch covers failures around the inner block, such as creating
                        // the access.
                        error = "Unable to read UDF definitions";
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Returns the display text of option "11" in the first Company CATEGORY definition that
        /// has one, or "Partner" when none is found. The session is taken by ref but never
        /// reassigned.
        /// </summary>
        public static string PartnerCategoryName(ref Session userSession, ref UdfAccess sysUdfAccess)
        {
            if (sysUdfAccess == null)
            {
                sysUdfAccess = GetSysUdfAccess(userSession);
            }

            string companyKey = (new Company()).Key;
            UdfDefinitionList udfDefinitionList = sysUdfAccess.ReadUdfDefinitionList(companyKey);
            foreach (UdfDefinition definition in udfDefinitionList)
            {
                if (definition.TypeId == (int)SYSTEM_TYPEID_AB.CATEGORY)// Partner Category
                {
                    foreach (Option o in definition.Items)
                    {
                        if (o.FieldValue == "11")
                        {// Indirect (Reseller)
                            return o.DisplayValue;
                        }
                    }
                }
            }

            // Cover the case where the codeId="11" item is missing, still has "Partner" value.
            return "Partner";
        }

        /// <summary>
        /// Writes the request's Values to the record named by Key. Without a Key it writes to
        /// insertionKey and fills in default-entry values for ids the request did not send. The
        /// result always carries "Type" and adds "Error" on failure.
        /// </summary>
        public static JsonNode UdfUpdate(Session userSession, JsonNode request, ref UdfAccess basicUdfAccess, ref UdfAccess sysUdfAccess, string insertionKey)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("UdfUpdate"));

            string error = null;

            string key = JsonNode.getJsonString(request, "Key");
            JsonNode values = null;
            bool forInsertion = false;

            // A missing Key switches to insertion mode even when insertionKey is also empty. That
            // case is then rejected by the next check.
            if (key == null || key.Length == 0)
            {
                key = insertionKey;
                forInsertion = true;
            }

            if (key == null || key.Length == 0)
            {
                error = "Key must be specified to update UDFs";
            }
            else if (request["Values"] == null)
            {
                error = "Values must be specified to update UDFs";
            }
            else
            {
                values = request["Values"];
            }

            if (error == null)
            {
                try
                {
                    Dictionary<int, object> udfValueDictionary = new Dictionary<int, object>();

                    // Any exception while reading Values lands in the outer catch, which reports
                    // "Format of Values parameter is not correct".
                    PopulateUdfsFromJson(ref udfValueDictionary, values);

                    if (forInsertion)
                    {
                        // Defaults are added only for ids absent after parsing, so the request's
                        // values always win.
                        AddDefaultEntryUdfValues(userSession, udfValueDictionary, ref basicUdfAccess, key);
                    }

                    try
                    {
                        // bForInsert is always false here, so Insert receives true as its third
                        // argument on both the update and the insertion path.
                        SaveUdfValues(key, udfValueDictionary, userSession, ref basicUdfAccess, ref sysUdfAccess, false);
                    }
                    catch
                    {
                        // SaveUdfValues catches per-field failures itself, so this message appears
                        // only for failures outside those per-field blocks, such as reading
                        // definitions or field lists.
                        error = "Error updating UDF values";
                    }

                }
                catch
                {
                    error = "Format of Values parameter is not correct";
                }
            }

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// Returns the selectable option Items for one Type_Id, the currently selected Values (or
        /// the defaults), the definition's Style, and the echoed Type_Id. Without a Key, the type
        /// id or EntityType selects the default entry (when values are wanted) or a blank object
        /// key. For Categories the items are narrowed by product dependencies.
        /// </summary>
        public static JsonNode UdfItems(Session userSession, JsonNode request, ref UdfAccess basicUdfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("UdfItems"));

            string error = null;

            string key = JsonNode.getJsonString(request, "Key");
            string sTypeId = JsonNode.getJsonString(request, "Type_Id");
            string entityType = JsonNode.getJsonString(request, "EntityType");
            string sGetValues = JsonNode.getJsonString(request, "GetValues");
            JsonNode masterIDs = request["MasterIDs"];
            string style = String.Empty;
            int typeId = 0;
            List<JsonNode> items = new List<JsonNode>();
            List<JsonNode> values = new List<JsonNode>();

            bool addDefaultValue = false;
            bool getValues = true;

            if (sGetValues != null)
            {
                // Any GetValues other than "1", including "0" or "true", turns values off. Values
                // are on when the parameter is absent.
                getValues = (sGetValues == "1");
            }

            if (sTypeId == null)
            {
                error = "Type_Id must be specified";
            }
            else
            {
                try
                {
                    // On a parse failure typeId stays 0 and the error stops all reading.
                    typeId = (int)int.Parse(sTypeId);
                }
                catch
                {
                    error = "Type_Id must be an integer";
                }
            }

            // The rights check applies only when values are requested for the distribution field.
            // Asking for its items alone needs no right.
            if (typeId == (int)SYSTEM_TYPEID_AB.MAXEXCHANGE)// Distribution
            {
                if (getValues)
                {
                    User user = MaxUser.getCurrentUser(userSession, ref userAccess);

                    if (!user.Rights.AllowModifyDistributionField.Value)
                    {
                        error = Message.GetMessage(userSession, "You do not have enough rights to modify this field.");
                    }
                }
            }

            // {C,O,A,P}
            if (entityType == null)
            {
                // "X" matches none of "A", "C", "O" or "P", so without a key only the type ids
                // listed below can resolve one.
                entityType = "X";
            }

            List<string> masterIDList = new List<string>();
            if (masterIDs != null)
            {
                for (int m = 0; m < masterIDs.Count; m++)
                {
                    // Entries without a string value are collected as null. They fail int.Parse
                    // later and fall back to master id 0.
                    masterIDList.Add(masterIDs[m].stringValue);
                }
            }

            if (error == null)
            {
                try
                {
                    // Ids at or above the USER boundary are read through the detail-field access,
                    // and all others through the basic access.
                    bool isSystemUdf = (typeId >= (int)SYSTEM_TYPEID_BOUNDARIES.USER);

                    UdfDefinitionList udfDefinitionList = null;

                    if (key == null || key.Length == 0)
                    {
                        if (getValues)
                        {
                            // Default values are offered only when no record is named and values
                            // were requested.
                            addDefaultValue = true;
                        }

                        //
                        // No particular record in context.
                        // The key should be the default entry/opportunity/csEvent key.
                        //

                        if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                        {
                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            string loginString = (string)userSession["SYS_LoginString"];

                            if (typeId == (int)SYSTEM_TYPEID_AB.CATEGORY || // Partner Category
                                typeId == (int)SYSTEM_TYPEID_AB.DONOTSOLICIT || // Partner Status
                                typeId == (int)SYSTEM_TYPEID_AB.LEADSTATUS || // Home Phone
                                typeId == (int)SYSTEM_TYPEID_AB.MAXEXCHANGE || // Distribution
                                entityType == "A")
                            {
                                if (getValues)
                                {
                                    AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                                    DefaultEntry defaultEntry = abEntryAccess.ReadDefaultEntry(abEntryAccess.GetLoggedInUserKey());
                                    key = AbEntry.ToAbEntryKey(defaultEntry.Key);
                                }
                                else
                                {
                                    AbEntry abEntry = new AbEntry();
                                    key = abEntry.Key;
                                }
                            }
                            else if (typeId == 60041 || // Case Billing Type
                                     typeId == 60024 || // Case Level
                                     typeId == 60027 || // Case Region
                                     typeId == 60023 || // Call Escalation Total
                                     typeId == 60029 || // Call Hour Day
                                     typeId == 60022 || // Call Hour Ins Desc
                                     entityType == "C")
                            {
                                if (getValues)
                                {
                                    CSCaseAccess csCaseAccess = addressBookMaster.CreateCSCaseAccess(loginString);
                                    DefaultCSCaseEntry defaultCSCaseEntry = csCaseAccess.ReadDefaultCSCaseEntry(csCaseAccess.GetLoggedInUserKey());
                                    key = defaultCSCaseEntry.Key;
                                }
                                else
                                {
                                    CSCase csCase = new CSCase();
                                    key = csCase.Key;
                                }
                            }
                            else if (typeId == (int)SYSTEM_TYPEID_OPP.CONFIDENCE_RATING || // Stage
                                     entityType == "O")
                            {
                                if (getValues)
                                {
                                    OpportunityAccess opportunityAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                                    DefaultOpportunityEntry defaultOpportunityEntry = opportunityAccess.ReadDefaultOpportunityEntry(opportunityAccess.GetLoggedInUserKey(), false);
                                    key = defaultOpportunityEntry.Key;
                                }
                                else
                                {
                                    Opportunity opportunity = new Opportunity();
                                    key = opportunity.Key;
                                }
                            }
                            else if (entityType == "P")
                            {
                                Appointment appointment = new Appointment();
                                key = appointment.Key;
                                // Appointments have no default entry here, so "P" always returns
                                // definitions without values.
                                getValues = false;
                            }
                            else
                            {
                                error = "A key or EntityType A, C, O or P must be provided for this Type_Id";
                            }
                        }
                        else
                        {
                            error = "Unable to access the user's session";
                        }
                    }

                    if (error == null)
                    {
                        UdfAccess udfAccess = null;
                        if (isSystemUdf)
                        {
                            if (sysUdfAccess == null)
                            {
                                sysUdfAccess = GetSysUdfAccess(userSession);
                            }
                            udfAccess = sysUdfAccess;
                        }
                        else
                        {
                            if (basicUdfAccess == null)
                            {
                                basicUdfAccess = GetUdfAccess(userSession);
                            }
                            udfAccess = basicUdfAccess;
                        }

                        if (getValues)
                        {
                            // With values requested, each definition's Field holds the record's
                            // stored selection, which the items loop below reads.
                            udfDefinitionList = udfAccess.ReadUdfDefinitionAndUdfList(key, true);
                        }
                        else
                        {
                            udfDefinitionList = udfAccess.ReadUdfDefinitionList(key);
                        }

                        string productsKey = null;
                        // When Categories are requested, the Products/Services definition supplies
                        // the dependency key. If the client sent no MasterIDs, the record's stored
                        // products become the master ids.
                        if (typeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES)// Categories
                        {// Sort the items by the corresponding item at the parent level. Off line.
                            foreach (UdfDefinition definition in udfDefinitionList)
                            {
                                if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES)
                                {// Products (the parent level for categories)
                                    productsKey = definition.Key;
                                    if (masterIDs == null && definition.Field != null && definition.Field is MxTable)
                                    {
                                        MxTable productsField = (MxTable)definition.Field;
                                        foreach (Option pfield in productsField.Items)
                                        {
                                            masterIDList.Add(pfield.FieldValue);
                                        }
                                    }
                                }
                            }
                        }

                        bool success = false;
                        foreach (UdfDefinition definition in udfDefinitionList)
                        {
                            if (definition.TypeId == typeId)
                            {
                                // The style integer from UdfDefinitionData.GetStyle is returned as
                                // a string.
                                int z = UdfDefinitionData.GetStyle(definition);
                                style = z.ToString();

                                // xref collects the items to return, xref2 holds every definition
                                // option by code id, and valuesList holds the selected values.
                                Dictionary<string, UdfItem> xref = new Dictionary<string, UdfItem>();
                                Dictionary<string, UdfItem> xref2 = new Dictionary<string, UdfItem>();
                                List<UdfItem> valuesList = new List<UdfItem>();

                                if (definition.Field != null && definition.Field is MxTable)
                                {
                                    if (getValues)
                                    {
                                        MxTable field = (MxTable)definition.Field;
                                        // Stored selections become Values and also seed xref, so a
                                        // selected category stays offered unless its product is
                                        // later excluded.
                                        foreach (Option option in field.Items)
                                        {
                                            if (!xref.ContainsKey(option.FieldValue))
                                            {
                                                UdfItem itm = new UdfItem(option.FieldValue, option.DisplayValue);
                                                valuesList.Add(itm);
                                                xref.Add(itm.CodeId, itm);
                                            }
                                        }
                                        // The jump skips the Yes/No default block, because a
                                        // stored value already exists.
                                        goto process_items_list;
                                    }
                                }

                                // Default options are used only for a Yes/No field with no stored
                                // value when no record key was given.
                                if (definition.Field == null && definition.YesNoStyle)
                                {
                                    if (addDefaultValue)
                                    {
                                        foreach (Option option in definition.Items)
                                        {
                                            if (option.Default)
                                            {
                                                UdfItem itm = new UdfItem(option.FieldValue, option.DisplayValue);
                                                valuesList.Add(itm);
                                            }
                                        }
                                    }
                                }

                            process_items_list:

                                bool noDependency = true;

                                foreach (Option option in definition.Items)
                                {
                                    if (!xref2.ContainsKey(option.FieldValue))
                                    {
                                        xref2.Add(option.FieldValue, new UdfItem(option.FieldValue, option.DisplayValue));
                                    }
                                }

                                // Dependency narrowing runs only for Categories when a
                                // Products/Services definition was found.
                                if (definition.TypeId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES && productsKey != null)// Categories
                                {
                                    noDependency = false;

                                    // The Hashtable maps product option ids (boxed ints) to the
                                    // OptionList of categories that depend on each product.
                                    Hashtable productDependencies = udfAccess.GetDependencies(productsKey, definition.Key);

                                    // Categories that depend on each master product are added to
                                    // the items, provided they are real options of the category
                                    // definition.
                                    foreach (string sMasterId in masterIDList)
                                    {
                                        int masterId = 0;
                                        try
                                        {
                                            masterId = int.Parse(sMasterId);
                                        }
                                        catch { }
                                        if (productDependencies[masterId] != null)
                                        {
                                            OptionList dependentList = (OptionList)productDependencies[masterId];
                                            foreach (Option option in dependentList)
                                            {
                                                if (!xref.ContainsKey(option.FieldValue) && xref2.ContainsKey(option.FieldValue))
                                                {
                                                    xref.Add(option.FieldValue, xref2[option.FieldValue]);
                                                }
                                            }
                                        }
                                    }

                                    // parentSet collects categories that depend on a considered
                                    // product. With client MasterIDs, categories of products not
                                    // listed are removed from the items, from the option table and
                                    // from the selected values.
                                    HashSet<string> parentSet = new HashSet<string>();
                                    foreach (int i in productDependencies.Keys)
                                    {
                                        if (masterIDs != null)
                                        {
                                            if (masterIDList.Contains(i.ToString()))
                                            {
                                                OptionList dependentList = (OptionList)productDependencies[i];
                                                foreach (Option option in dependentList)
                                                {
                                                    if (!parentSet.Contains(option.FieldValue))
                                                    {
                                                        parentSet.Add(option.FieldValue);
                                                    }
                                                }
                                            }
                                            else
                                            {
                                                OptionList dependentList = (OptionList)productDependencies[i];
                                                foreach (Option option in dependentList)
                                                {
                                                    if (xref.ContainsKey(option.FieldValue))
                                                    {
                                                        xref.Remove(option.FieldValue);
                                                    }
                                                    if (xref2.ContainsKey(option.FieldValue))
                                                    {
                                                        xref2.Remove(option.FieldValue);
                                                    }
                                                    if (valuesList != null && valuesList.Count > 0)
                                                    {
                                                        foreach (UdfItem itm in valuesList)
                                                        {
                                                            if (itm.CodeId == option.FieldValue)
                                                            {
                                                                // The break right after Remove keeps the foreach
                                                                // from continuing over a modified list, which would
                                                                // throw.
                                                                valuesList.Remove(itm);
                                                                break;
                                                            }
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            OptionList dependentList = (OptionList)productDependencies[i];
                                            foreach (Option option in dependentList)
                                            {
                                                if (!parentSet.Contains(option.FieldValue))
                                                {
                                                    parentSet.Add(option.FieldValue);
                                                }
                                            }
                                        }
                                    }

                                    // Categories tied to no considered product are always offered.
                                    // For example, options {1,2,3}, product 10 → [1], product 20 →
                                    // [2] and MasterIDs ["10"] give items {1, 3}.
                                    foreach (string s in xref2.Keys)
                                    {
                                        if (!parentSet.Contains(s))
                                        {
                                            if (!xref.ContainsKey(s))
                                            {
                                                xref.Add(s, xref2[s]);
                                            }
                                        }
                                    }
                                }

                                // For any other type id, or when no products key was found, all
                                // definition options are returned as items.
                                if (noDependency)
                                {
                                    xref = xref2;
                                }

                                // Values and items are each sorted with UdfItem's own comparison.
                                valuesList.Sort();

                                foreach (UdfItem itm in valuesList)
                                {
                                    values.Add(new JsonNode(itm.CodeId));
                                }

                                List<UdfItem> l = new List<UdfItem>();
                                foreach (UdfItem value in xref.Values)
                                {
                                    l.Add(value);
                                }
                                l.Sort();

                                foreach (UdfItem itm in l)
                                {
                                    items.Add(itm.ToJson());
                                }

                                success = true;
                                // Only the first definition with the requested id is used.
                                break;
                            }
                        }

                        if (!success)
                        {
                            // No definition with this id exists under the resolved key.
                            error = "UDF definition not found";
                        }
                    }
                }
                catch
                {
                    error = "Unable to read UDF definitions";
                }
            }

            if (error == null)
            {
                result.Add("Items", new JsonNode(items));
                result.Add("Values", new JsonNode(values));
                // Type_Id echoes the request text, so "007" comes back as "007" even though it
                // parsed as 7.
                result.Add("Type_Id", new JsonNode(sTypeId));
                result.Add("Style", new JsonNode(style));
            }

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// Address book list. ClientType narrows new entries to Company, Individual or Contact
        /// definitions through GetUdfList's newAbType.
        /// </summary>
        public static JsonNode ClientUdfList(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess, string insertionKey)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("ClientUdfList"));

            string error = null;

            string newClientType = JsonNode.getJsonString(request, "ClientType");

            // GetUdfList adds "Fields" and "Data" straight into this result dictionary. Only its
            // error is added here.
            error = GetUdfList(userSession, request, ref result, ref udfAccess, ref userAccess, "AddressBook", insertionKey, newClientType);

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// Opportunity list. No entry-kind narrowing applies.
        /// </summary>
        public static JsonNode OpportunityUdfList(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess, string insertionKey)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("OpportunityUdfList"));
            string error = null;

            error = GetUdfList(userSession, request, ref result, ref udfAccess, ref userAccess, "Opportunity", insertionKey, null);

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// Customer service list. It uses the "CustomerService" module filter and default case
        /// entry.
        /// </summary>
        public static JsonNode CSUdfList(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess, string insertionKey)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CSUdfList"));
            string error = null;

            error = GetUdfList(userSession, request, ref result, ref udfAccess, ref userAccess, "CustomerService", insertionKey, null);

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// A blank AbEntry supplies the sample key, so the saved filter keeps only ids that are
        /// defined for address book entries.
        /// </summary>
        public static JsonNode ClientSetUdfFilter(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("ClientSetUdfFilter"));

            string error = SetUdfFilter(userSession, request, ref result, ref udfAccess, ref userAccess, (new AbEntry()).Key, "AddressBook");

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// The Opportunity sample key and "Opportunity" module name match those used by
        /// OpportunityUdfList and OpportunityUdfDefinitions.
        /// </summary>
        public static JsonNode OpportunitySetUdfFilter(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("OpportunitySetUdfFilter"));

            string error = SetUdfFilter(userSession, request, ref result, ref udfAccess, ref userAccess, (new Opportunity()).Key, "Opportunity");

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);

        }

        /// <summary>
        /// The CSCase sample key and "CustomerService" module name match those used by the customer
        /// service list and definitions.
        /// </summary>
        public static JsonNode CSSetUdfFilter(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CSSetUdfFilter"));

            string error = SetUdfFilter(userSession, request, ref result, ref udfAccess, ref userAccess, (new CSCase()).Key, "CustomerService");

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(result);
        }

        /// <summary>
        /// UdfDefinitionsResponse adds any "Error" itself, so the definitions entry points add
        /// nothing after the call.
        /// </summary>
        public static JsonNode ClientUdfDefinitions(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("ClientUdfDefinitions"));

            UdfDefinitionsResponse(userSession, searchRequest, ref result, (new AbEntry()).Key, "AddressBook", ref udfAccess, ref userAccess);

            return new JsonNode(result);
        }

        /// <summary>
        /// Customer service definitions, filtered by the "CustomerService" module setting unless
        /// UseFilterSetting is "0".
        /// </summary>
        public static JsonNode CSUdfDefinitions(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CSUdfDefinitions"));

            UdfDefinitionsResponse(userSession, searchRequest, ref result, (new CSCase()).Key, "CustomerService", ref udfAccess, ref userAccess);

            return new JsonNode(result);
        }

        /// <summary>
        /// Opportunity definitions, filtered by the "Opportunity" module setting unless
        /// UseFilterSetting is "0".
        /// </summary>
        public static JsonNode OpportunityUdfDefinitions(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("OpportunityUdfDefinitions"));

            UdfDefinitionsResponse(userSession, searchRequest, ref result, (new Opportunity()).Key, "Opportunity", ref udfAccess, ref userAccess);

            return new JsonNode(result);
        }
    }
}
