using System;
using System.Data;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// Class which holds Opportunity related queries, requests and commands.
    /// </summary>
    public class MaxOpportunity
    {
        // Opportunity queries
        public const String OPPORTUNITY_SEARCH = "OpportunitySearch";
        public const String OPPORTUNITY_DEFAULT_ENTRY = "OpportunityDefaultEntry";
        public const String OPPORTUNITY_STATUS_LIST = "OpportunityStatusList";
        public const String OPPORTUNITY_REASON_LIST = "OpportunityReasonList";
        public const String OPPORTUNITY_NEXTACTION_LIST = "OpportunityNextActionList";
        public const String OPPORTUNITY_STAGE_LIST = "OpportunityStageList";

        public const String OPPORTUNITY_INSERT = "InsertOpportunity";
        public const String OPPORTUNITY_MODIFY = "ModifyOpportunity";
        public const String OPPORTUNITY_DELETE = "DeleteOpportunity";

        public const String OPPORTUNITY_NEW = "NewOpportunity";

        public const String OPPORTUNITY_CURRENCY_LIST = "CurrencyList";

        public const String OPPORTUNITY_OPP_COMPETITORS = "OpportunityCompetitors";

        private const String OPPORTUNITY_REASON_LIST_TYPE = "ReasonType";
        private const String OPPORTUNITY_REASON_LIST_WIN = "Win";
        private const String OPPORTUNITY_REASON_LIST_LOSE = "Lose";
        private const String OPPORTUNITY_REASON_LIST_ABANDON = "Abandon";
        private const String OPPORTUNITY_REASON_LIST_SUSPEND = "Suspend";

        private static ArrayList GetSystemUdfTypeIds(Boolean needValues)
        {
            ArrayList arrayList = new ArrayList();
            if (needValues)
            {
                foreach (SYSTEM_TYPEID_OPP typeID in Enum.GetValues(typeof(SYSTEM_TYPEID_OPP)))
                {
                    arrayList.Add((int)typeID);
                }
                //need it for mandatory check for UDF at least
                arrayList.Add((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_LOST_CONTACT);
                arrayList.Add((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_COMPETITOR);
            }
            return arrayList;
        }

        /// <summary>
        /// Process the OpportunitySearch query, which returns the capable search form for Opportunity, and Opportunity data as a JsonNode object.
        /// </summary>
        /// <param name="userSession">current user session</param>
        /// <param name="searchRequest">JSON object containg the Opportunity request.</param>
        /// <returns>JsonNode containing the result.</returns>
        public static JsonNode OpportunitySearch(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_SEARCH));

            String error = null;
            string sSearchCatalogKey = JsonNode.getJsonString(searchRequest, "SearchCatalogKey");
            string sSearchFavoriteKey = JsonNode.getJsonString(searchRequest, "SearchFavoriteKey");

            User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!currUser.Rights.OpportunityRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Opportunities.");
            }
            else if (searchRequest["RequestID"] != null)
            {
                error = MaxSearchableData.PagedResponse(OPPORTUNITY_SEARCH, userSession, searchRequest, ref dictionarySearchResult);
            }
            else
            {
                // defaults
                bool bSortAscending = true;
                List<String> sortFields = null;
                int pageSize = 20;
                int maximumEntries = ApplicationSettings.instance.MaximumRecords;
                bool userSetMaximumEntries = false;

                if (!Int32.TryParse(JsonNode.getJsonString(searchRequest, "PageSize"), out pageSize) || pageSize < 1)
                {
                    pageSize = 20;
                }

                if (Int32.TryParse(JsonNode.getJsonString(searchRequest, "MaxEntries"), out maximumEntries) && maximumEntries > 0)
                {
                    userSetMaximumEntries = true;
                }

                if (maximumEntries == 0)
                {
                    maximumEntries = ApplicationSettings.instance.MaximumRecords;
                }

                string jsonValue = JsonNode.getJsonString(searchRequest, "SortOrder");
                if (jsonValue != null)
                {
                    if (jsonValue == "D")
                    {
                        bSortAscending = false;
                    }
                    else if (jsonValue != "A")
                    {
                        error = "SortOrder value is invalid.";
                    }
                }

                if (searchRequest["Sort"] != null)
                {
                    sortFields = new List<String>();
                    JsonNode sortFieldsNode = searchRequest["Sort"];
                    if (sortFieldsNode != null)
                    {
                        int count = sortFieldsNode.Count;
                        for (int i = 0; i < count; ++i)
                        {
                            String s = sortFieldsNode[i].stringValue;
                            if (s != null)
                            {
                                sortFields.Add(s);
                            }
                        }
                    }
                }

                if (error == null)
                {
                    bool bSearchStringTruncated = false;
                    string sSearchString = null;
                    if (searchRequest["Criteria"] != null)
                    {
                        Opportunity opp = new Opportunity();
                        sSearchString = MaxSearchString.MakeSearchString(searchRequest["Criteria"], MaxOpportunityData.SearchFields(), userSession, ref error, ref udfAccess, ref sysUdfAccess, ref userAccess, opp.Key, ref bSearchStringTruncated, false, false, false);
                    }

                    if (sSearchCatalogKey != null && sSearchCatalogKey.Length > 0)
                    {
                        try
                        {
                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            string loginString = (string)userSession["SYS_LoginString"];
                            SearchCatalogAccess searchCatalogAccess = addressBookMaster.CreateSearchCatalogAccess(loginString);
                            SearchCatalogList searchCatalogList = searchCatalogAccess.ReadList(MxSearchString.MakeKEY(sSearchCatalogKey));
                            if (searchCatalogList.Count == 1)
                            {
                                SearchCatalog searchCatalog = searchCatalogList[0];
                                if (searchCatalog.MaximumNumberOfRecords.Value > 0)
                                {
                                    maximumEntries = searchCatalog.MaximumNumberOfRecords.Value;
                                    userSetMaximumEntries = true;
                                }

                                sSearchString = searchCatalogAccess.ReadFullSearchString(sSearchCatalogKey);
                            }
                        }
                        catch
                        {
                            error = "Unable to read the saved search.";
                        }
                    }

                    if (sSearchFavoriteKey != null && sSearchFavoriteKey.Length > 0)
                    {
                        sSearchString = "FLIST(" + sSearchFavoriteKey + ")";
                    }

                    if (error == null)
                    {
                        Boolean bMandatoryUdfs;
                        ExecuteOpportunitySearch(userSession, searchRequest, ref dictionarySearchResult, sSearchString, false, sortFields, ref udfAccess, ref sysUdfAccess, bSortAscending, pageSize, ref error, ref resAccess, ref optionAccess, ref userAccess, maximumEntries, userSetMaximumEntries, bSearchStringTruncated, out bMandatoryUdfs);
                        if (error == null)
                        {
                            dictionarySearchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
                        }
                    }
                }
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif

            return rootNode;
        }

        public static JsonNode OpportunityDefaultEntry(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_DEFAULT_ENTRY));

            String error = null;

            Boolean bMandatoryUdfs;
            User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!currUser.Rights.OpportunityRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Opportunities.");
            }
            else
            {
                ExecuteOpportunitySearch( userSession, searchRequest, ref dictionarySearchResult
                                        , null // search string
                                        , true // default entry
                                        , null // sort fields
                                        , ref udfAccess, ref sysUdfAccess, true   // ascending
                                        , 20  // page size
                                        , ref error
                                        , ref resAccess, ref optionAccess, ref userAccess
                                        , 1    // maximum entries
                                        , true // user set maximum entries
                                        , true // searching by key
                                        , out bMandatoryUdfs
                                        );
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif


            return rootNode;
        }


        /// <summary>
        /// Retrieve the default Opportunity and sets it in a list
        /// </summary>
        /// <param name="userSession">current user session</param>
        /// <param name="udfAccess">udf access</param>
        /// <param name="sysUdfAccess">system udf access</param>
        /// <param name="oppAccess">Opportunity Access</param>
        /// <param name="bMandatoryUdfs">Returns if there are mandatory visible udf fields</param>
        /// <returns>default opportunity</returns>
        private static OpportunityList ReadDefaultEntryAsList(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, OpportunityAccess oppAccess, out Boolean bMandatoryUdfs, Boolean bForEdit, ref UserAccess userAccess)
        {
            OpportunityList oppList = new OpportunityList();
            
            User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

            DefaultOpportunityEntry oppDefaultEntry = oppAccess.ReadDefaultOpportunityEntry(currUser.Key, bForEdit);
            bMandatoryUdfs = false;

            if (oppDefaultEntry != null)
            {
                //default udfs
                if (udfAccess == null)
                    udfAccess = MaxUdf.GetUdfAccess(userSession);

                UdfDefinitionList udfDefList = udfAccess.ReadUdfDefinitionAndUdfList(oppDefaultEntry.Key, false);
                foreach (UdfDefinition udfDef in udfDefList)
                {
                    if (udfDef.Field != null)
                        oppDefaultEntry.FieldList.Add(udfDef.Field);
                    else if (udfDef.Mandatory && udfDef.Modifiable)
                        bMandatoryUdfs = true;
                }

                //default sys udfs
                if (sysUdfAccess == null)
                    sysUdfAccess = MaxUdf.GetSysUdfAccess(userSession);

                UdfDefinitionList sysUdfDefList = sysUdfAccess.ReadUdfDefinitionAndUdfList(oppDefaultEntry.Key, false);
                foreach (UdfDefinition udfDef in sysUdfDefList)
                {
                    if (udfDef.Field != null)
                        oppDefaultEntry.FieldList.Add(udfDef.Field);
                }

                //set default Opportunity
                oppList.Add(oppDefaultEntry);
                MaxDefaultEntryTracker.AddDefaultEntryKey(userSession, oppDefaultEntry.Key);
            }

            return oppList;
        }

        private static void ExecuteOpportunitySearch( Session userSession, JsonNode searchRequest, ref Dictionary<String, JsonNode> searchResult, string sSearchString, bool bDefaultEntry, List<String> sortFields
                                                    , ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bSortAscending, int pageSize, ref string error, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess
                                                    , Int32 maximumEntries, Boolean userSetMaximumEntries, Boolean searchingByKey, out Boolean bMandatoryUdfs
                                                    )
        {

            Logging.Write(userSession, "Search String: " + sSearchString);

            bMandatoryUdfs = false;
            
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];

                List<MaxSearchableData> searchableDataList = new List<MaxSearchableData>();

                List<String> fields = null;
                if (searchRequest["Fields"] != null)
                {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                }
                else
                {
                    fields = MaxOpportunityData.InitFields();
                }

                // If not specified, the default is to include the SYS UDF ids.
                ArrayList systemFieldsTypeIds = GetSystemUdfTypeIds(MaxOpportunityData.IsFieldWanted(fields, "UdfValues"));

                // Do a search
                try
                {
                    OpportunityList theList = null;
                    OpportunityAccess oppAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                    oppAccess.PopulateFieldLabels = false;
                    AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                    abEntryAccess.PopulateFieldLabels = false;
                    CurrencyAccess currencyAccess = addressBookMaster.CreateCurrencyAccess(loginString);
                    currencyAccess.PopulateFieldLabels = false;
                    string sParentType = null;

                    if (bDefaultEntry)
                    {
                        theList = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, oppAccess, out bMandatoryUdfs, false, ref userAccess);
                        sParentType = JsonNode.getJsonString(searchRequest, "ParentKey");
                    }
                    else if (sSearchString != null)
                    {
                        theList = oppAccess.ReadListFull(sSearchString, systemFieldsTypeIds, maximumEntries);                        
                    }
                    else
                    {
                        theList = oppAccess.ReadListFull("", systemFieldsTypeIds, maximumEntries);
                    }

                    if (theList.Count > 0)
                    {
                        foreach (Opportunity opp in theList)
                        {
                            searchableDataList.Add(new MaxOpportunityData(fields, opp, userSession, oppAccess, abEntryAccess, currencyAccess, ref resAccess, ref userAccess, ref udfAccess, ref sysUdfAccess, searchingByKey, sParentType, ref bMandatoryUdfs) as MaxSearchableData);
                        }
					}
                }
                catch( Valraria.Data.MxMandatoryFieldException mandatoryException )
                {
                    error = mandatoryException.ErrorMessage;
				}
				catch( Exception ex )
				{
                    error = "Exception reading Opportunity: " + ex.Message;
				}

                if (searchableDataList.Count >= maximumEntries && !userSetMaximumEntries)
                {
                    error = "#ERROR00";
                }

                if (error == null)
                {
                    int count = searchableDataList.Count;
                    //
                    //  Sort as required.
                    //
                    if (count > 1 && sortFields != null)
                    {
                        MaxSorter sortComparer = new MaxSorter(sortFields, bSortAscending, searchableDataList[0]);
                        searchableDataList.Sort(sortComparer);
                    }

                    searchResult.Add("Fields", new JsonNode(fields));

                    List<JsonNode> dataList = new List<JsonNode>();
                    int countToUse = count;

                    for (int i = 0; i < pageSize && i < countToUse; ++i)
                    {
                        MaxOpportunityData mandata = (MaxOpportunityData)searchableDataList[i];
                        List<JsonNode> rowList = new List<JsonNode>();
                        foreach (String field in fields)
                        {
                            rowList.Add(mandata[field]);
                        }

                        dataList.Add(new JsonNode(rowList));
                    }

                    searchResult.Add("Data", new JsonNode(dataList));
                    searchResult.Add("Total", new JsonNode(count.ToString()));

                    if (count > pageSize)
                    {
                        searchResult.Add("Page", new JsonNode("0"));
                        string requestID = CachedSearch.CacheSearch(userSession, new CachedSearch(searchableDataList, pageSize, 0, fields), MaxOpportunity.OPPORTUNITY_SEARCH);
                        searchResult.Add("RequestID", new JsonNode(requestID));
                    }
                }
            }
            else
            {
                error = "Unable to access user session";
            }
        }

        /// <summary>
        /// Returns the values of an Opportunity option list.
        /// </summary>
        /// <param name="userSession">current user session</param>
        /// <param name="optionId">option list to read</param>
        /// <param name="sListName">type name written in the result</param>
        /// <param name="nListType">list type passed to the option read</param>
        /// <param name="bString">true to return display values only</param>
        /// <returns>JsonNode containing the result.</returns>
        public static JsonNode OpportunityOptionList(Session userSession, ref OptionAccess optionAccess, OptionListID optionId, String sListName, int nListType, bool bString)
        {
            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList optionList = optionAccess.ReadList((int)optionId, "", "", nListType);
            List<JsonNode> items = new List<JsonNode>();
            List<String> listValues = new List<String>();
            foreach (Option option in optionList)
            {
                if (option.FieldValue.Length > 0)
                {
                    if (bString)
                    {
                        listValues.Add(option.DisplayValue);
                    }
                    else
                    {
                        items.Add(new UdfItem(option.FieldValue, option.DisplayValue).ToJson());
                    }
                }
            }

            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(sListName));
            dictionarySearchResult.Add("List", bString ? new JsonNode(listValues) : new JsonNode(items));
            return new JsonNode(dictionarySearchResult);
        }

        /// <summary>
        /// Retrieve win/lose/abandon/suspend reasons
        /// </summary>
        /// <param name="code">reason code</param>
        /// <param name="status">win=3,lose=4,abandon=5,suspend=6</param>
        public static String ConvertReasonCode(Session userSession, String code, Int32 status)
        {
            String rtn = "";
            Int32 reasonType = 0;

            switch (status)
            {
                case 3: reasonType = 10; break;
                case 4: reasonType = 11; break;
                case 5: reasonType = 12; break;
                case 6: reasonType = 16; break;
            }

            OptionAccess oa = MaxUser.GetOptionAccess(userSession);

            // read the reason list for the Opp status
            OptionList optionList = oa.ReadList((int)OptionListID.OPPORTUNITY_CLOSED_COMMENTS, "", "", reasonType);
            foreach (Option option in optionList)
            {
                if (option.FieldValue.Length > 0 && option.FieldValue.Equals(code))
                {
                    rtn = option.DisplayValue;
                    break;
                }
            }

            return rtn;
        }

        public static JsonNode OpportunityReasonList(Session userSession, JsonNode request, ref OptionAccess optionAccess)
        {
            String reasonType = JsonNode.getJsonString(request, OPPORTUNITY_REASON_LIST_TYPE);
            int type = 0;
            switch (reasonType)
            {
                case OPPORTUNITY_REASON_LIST_WIN: type = 10; break;
                case OPPORTUNITY_REASON_LIST_LOSE: type = 11; break;
                case OPPORTUNITY_REASON_LIST_ABANDON: type = 12; break;
                case OPPORTUNITY_REASON_LIST_SUSPEND: type = 16; break;
            }
            if (type == 0)
            {
                Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
                dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_REASON_LIST));
                dictionarySearchResult.Add("Error", new JsonNode(String.Format("Parameter {0} is not provided or invalid: {1}", OPPORTUNITY_REASON_LIST_TYPE, reasonType)));
                return new JsonNode(dictionarySearchResult);
            }
            else
            {
                return OpportunityOptionList(userSession, ref optionAccess,
                                     OptionListID.OPPORTUNITY_CLOSED_COMMENTS, MaxOpportunity.OPPORTUNITY_REASON_LIST,
                                     type, false);
            }
        }

        /// <summary>
        /// Sets the values of the object from the JSON request
        /// </summary>
        /// <param name="userSession">current user session</param>
        /// <param name="o">opportunity object</param>
        /// <param name="request">request from mobile device</param>
        private static void SetOppFields(Session userSession, Opportunity o, JsonNode request)
        {
            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string loginString = (string)userSession["SYS_LoginString"];
            double timeOffset = (double)userSession["SYS_TimeOffset"];
            string status = JsonNode.getJsonString(request, "Status");
            string objective = JsonNode.getJsonString(request, "Objective");
            string reason = JsonNode.getJsonString(request, "Reason_Code");
            string probabilityClosing = JsonNode.getJsonString(request, "Probability_Closing");
            string cost = JsonNode.getJsonString(request, "Cost");
            string forecast_revenue = JsonNode.getJsonString(request, "Forecast_Revenue");
            string start_Date = JsonNode.getJsonString(request, "Start_Date");
            string close_Date = JsonNode.getJsonString(request, "Close_Date");
            string actual_Revenue = JsonNode.getJsonString(request, "Actual_Revenue");
            string revenue_Currency = JsonNode.getJsonString(request, "Revenue_Currency");
            string comment = JsonNode.getJsonString(request, "Comment");
            string completion_comment = JsonNode.getJsonString(request, "Completion_Comment");
            string lostTo = JsonNode.getJsonString(request, "LostCompetitorKey");
            string contactKey = JsonNode.getJsonString(request, "ContactKey");
            string nextAction = JsonNode.getJsonString(request, "NextAction");

            if (!String.IsNullOrEmpty(status))
            {
                o.Status.Value = Int32.Parse(status);
            }

            if (objective != null)
            {
                o.Objective.Value = objective;
            }

            if (!String.IsNullOrEmpty(reason))
            {
                o.Reason.Value = Int32.Parse(reason);
            }

            if (!String.IsNullOrEmpty(probabilityClosing))
            {
                o.ProbabilityClosing.Value= Int32.Parse(probabilityClosing);
            }

            if (!String.IsNullOrEmpty(cost) && o.Cost.Modifiable)
            {
                o.Cost.Value= Double.Parse(cost, System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!String.IsNullOrEmpty(forecast_revenue) && o.ForecastRevenue.Modifiable)
            {
                o.ForecastRevenue.Value = Double.Parse(forecast_revenue, System.Globalization.CultureInfo.InvariantCulture);
            }

            if (!String.IsNullOrEmpty(start_Date) && o.StartDate.Modifiable)
            {
                string startDate = FormatUtility.NumericDateToDateString(start_Date, timeOffset);
                o.StartDate.Value = startDate + " 00:00";
            }

            if (o.CloseDate.Modifiable)
            {
                if (String.IsNullOrEmpty(close_Date))
                {
                    o.CloseDate.Value = "";
                }
                else
                {
                    string closeDate = FormatUtility.NumericDateToDateString(close_Date, timeOffset);
                    o.CloseDate.Value = closeDate + " 00:00";
                }
            }

            // actual revenue is set only if Opp status is Won ("3")
            if (!String.IsNullOrEmpty(actual_Revenue) && !String.IsNullOrEmpty(status) && status.Equals("3")
                && o.ActualRevenue.Modifiable)
            {
                o.ActualRevenue.Value = Double.Parse(actual_Revenue, CultureInfo.InvariantCulture);
            }
            
            if (!String.IsNullOrEmpty(revenue_Currency) && o.RevenueCurrencyKey.Modifiable)
            {
                CurrencyAccess currencyAccess = addressBookMaster.CreateCurrencyAccess(loginString);
                CurrencyList currencyList = currencyAccess.ReadList();
                foreach (Currency currency in currencyList)
                {
                    if (currency.ShortName.Value == revenue_Currency)
                    {
                        o.RevenueCurrencyKey.Value = currency.Key;
                        break;
                    }
                }
            }

            if (comment != null)
            {
                o.Comment.Value = comment;
            }

            if (completion_comment != null)
            {
                o.CompletionComment.Value = completion_comment;
            }

            if (contactKey != null)
            {
                o.ContactKey.Value = contactKey;
            }

            if (nextAction != null)
            {
                o.NextAction.Value = nextAction;
            }

            // careful of reading the competitors at the read of the parent opp
            if (lostTo != null && o.LostTo.Modifiable)
            {
                if (o.Status.Value == 4 && lostTo == "" && o.LostTo.Value.Length > 0)
                {
                    AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                    abAccess.PopulateFieldLabels = false;
                    AbEntryList list = abAccess.ReadList(MxSearchString.MakeKEY(o.LostTo.Value), 1);
                    if (list.Count == 0)
                    {
                        return;
                    }
                }

                o.LostTo.Value = lostTo;
            }
        }

        private static List<String> GetRequestFields(JsonNode request)
        {
            List<String> fields = new List<String>();

            if (request["Fields"] != null)
            {
                JsonNode fieldsNode = request["Fields"];
                if (fieldsNode != null)
                {
                    int count = fieldsNode.Count;
                    for (int i = 0; i < count; ++i)
                    {
                        String s = fieldsNode[i].stringValue;
                        if (s != null)
                        {
                            fields.Add(s);
                        }
                    }
                }
            }
            else
            {
                // default is to return the Key
                fields.Add("Key");
            }

            return fields;
        }


        /// <summary>
        /// New Opportunity request
        /// </summary>
        public static JsonNode NewOpportunity(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_NEW));

            String error = null;
            bool bMandatoryUdfs = false;
            User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!currUser.Rights.OpportunityInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }

            if (error == null)
            {
                ExecuteOpportunitySearch( userSession, request, ref dictionarySearchResult
                                        , null // search string
                                        , true // default entry
                                        , null // sort
                                        , ref udfAccess, ref sysUdfAccess, true
                                        , 20   // page size
                                        , ref error, ref resAccess, ref optionAccess, ref userAccess
                                        , 1    // maximum entries
                                        , true // user set maximum entries
                                        , true // searching by key
                                        , out bMandatoryUdfs);
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }
            else
            {
                dictionarySearchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif
            return rootNode;
        }

        /// <summary>
        /// Insert Opportunity request
        /// </summary>
        public static JsonNode InsertOpportunity(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess, ref String insertionKey)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_INSERT));

            String error = null;

            Boolean bUdfsLoaded = false;

            // version 2013 extra parameter "UDFsLoaded" is "1" if udf is loaded
            string jsonValue = JsonNode.getJsonString(request, "UDFsLoaded");
            if (jsonValue != null && jsonValue == "0")
            {
                bUdfsLoaded = true;
            }

            List<String> fields = GetRequestFields(request);

            if (userSession["SYS_AddressBookMaster"] == null || userSession["SYS_LoginString"] == null)
            {
                error = "Unable to access the user session";
            }
            else
            {
                User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

                if (!currUser.Rights.OpportunityInsert.Value)
                {
                    error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
                }
                else
                {

                    try
                    {
                        // read information for the Opportunity parent entry.
                        AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        string loginString = (string)userSession["SYS_LoginString"];
                        string sAbKey = (string)userSession["SYS_AddressBookKey"];
                        OpportunityAccess oppAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                        oppAccess.PopulateFieldLabels = false;
                        AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                        abEntryAccess.PopulateFieldLabels = false;
                        CurrencyAccess currencyAccess = addressBookMaster.CreateCurrencyAccess(loginString);
                        currencyAccess.PopulateFieldLabels = false;

                        string parentKey = JsonNode.getJsonString(request, "ParentKey");
                        if( parentKey == null || parentKey.Length == 0 )
                        {
                            error = "ParentKey is required when inserting an Opportunity";
                        }
                        else
                        {
                            Opportunity o = new Opportunity(parentKey);

                            SetOppFields(userSession, o, request);

                            // Now reset the default values.
                            Opportunity defaultOpp = null;
                            Boolean bMandatoryUdfs;
                            OpportunityList defaultOppList = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, oppAccess, out bMandatoryUdfs, false, ref userAccess);
                            if (defaultOppList.Count > 0)
                            {
                                defaultOpp = defaultOppList[0];
                                o.Strategy = defaultOpp.Strategy;
                                o.Team = defaultOpp.Team;
                                o.TeamLeader = defaultOpp.TeamLeader;
                            }
                            
                            //::IMPORTANT:: need this for mobile device usability
                            // upon insertion, the open web server will have to set the default UDF value using probably (cannot remember 100%)
                            //  currentOpp.DefaultResetUDF(); --> which will force all UDF to have it's default value
                            // doesn't have to worry the return for default UDF since it's for new opp and UDF will always have default value
                            Dictionary<Int32, Object> udfValues = new Dictionary<Int32, Object>();
                            JsonNode jnUdfValues = request["UdfValues"];

                            if (jnUdfValues != null)
                            {
                                MaxUdf.PopulateUdfsFromJson(ref udfValues, jnUdfValues);
                            }

                            // Add the default fields.
                            if (defaultOpp != null)
                            {
                                foreach (MxField field in defaultOpp.FieldList)
                                {
                                    int optionListId = field.OptionListId;
                                    if (optionListId != 0)
                                    {
                                        if (!udfValues.ContainsKey(optionListId))
                                        {
                                            MaxUdf.AddUdfValue(udfValues, field, userSession);
                                        }
                                    }
                                }
                            }

                            HashSet<Int32> udfTypesForMandatoryCheck = new HashSet<int>();
                            MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_COMPETITOR), udfValues, udfTypesForMandatoryCheck);
                            MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_LOST_CONTACT), udfValues, udfTypesForMandatoryCheck);
                            MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_CONTACT.SYSTEM_TYPEID_CONTACT_ACTIVITY), udfValues, udfTypesForMandatoryCheck);

                            if (o.CompletionComment.Value.Length > 0)
                            {
                                udfTypesForMandatoryCheck.Add((int)MxTableId.Sale);
                            }

                            o.SetFieldLabels(sAbKey);

                            oppAccess.RefreshMandatoryFieldProperty(o);
                            o.CheckMandatoryFields();

                            error = MandatoryFieldChecker.CheckMandatoryFields(userSession, o, udfTypesForMandatoryCheck, ref udfAccess, ref sysUdfAccess, true);

                            if(error!=null)
                            {
                                dictionarySearchResult.Add("Error", new JsonNode(error));
                                return new JsonNode(dictionarySearchResult);
                            }

                            // insert with the new opp object
                            oppAccess.Insert(o);

                            // Add the partners and competitors of the default opp
                            //
                            if (defaultOpp != null)
                            {
                                Hashtable competitorCompetitionDictionary = new Hashtable();
                                AbEntryList toList = oppAccess.ReadFullPartnerList(defaultOpp.Key, ref competitorCompetitionDictionary);
                                foreach (AbEntry ab in toList)
                                {
                                    string competition = "";
                                    if (competitorCompetitionDictionary.ContainsKey(ab.Key))
                                    {
                                        competition = competitorCompetitionDictionary[ab.Key].ToString();
                                    }
                                    oppAccess.AddPartnerLink( o, ab, false, competition );
                                }

                                toList = oppAccess.ReadFullCompetitorList(defaultOpp.Key, ref competitorCompetitionDictionary);

                                foreach (AbEntry ab in toList)
                                {
                                    string competition = "";
                                    if (competitorCompetitionDictionary.ContainsKey(ab.Key))
                                    {
                                        competition = competitorCompetitionDictionary[ab.Key].ToString();
                                    }
                                    oppAccess.AddCompetitorLink(o, ab, false, competition);
                                }
                            }

                            if (bUdfsLoaded)
                            {
                                MaxUdf.AddDefaultEntryUdfValues(userSession, udfValues, ref udfAccess, o.Key);
                            }

                            MaxUdf.SaveUdfValues( o.Key, udfValues, userSession, ref udfAccess, ref sysUdfAccess, true);

                            insertionKey = o.Key;
                            dictionarySearchResult.Add("Fields", new JsonNode(fields));

                            List<JsonNode> dataout = new List<JsonNode>();
                            if (fields.Count == 1 && fields[0] == "Key")
                            {
                                dataout.Add(new JsonNode(o.Key));
                            }
                            else
                            {
                                OpportunityList theList = oppAccess.ReadListFull(MxSearchString.MakeKEY(o.Key), GetSystemUdfTypeIds(true), 1);
                                if (theList.Count > 0)
                                {
                                    MaxOpportunityData opp = new MaxOpportunityData(fields, theList[0], userSession, oppAccess, abEntryAccess, currencyAccess, ref resAccess, ref userAccess, ref udfAccess, ref sysUdfAccess, true, null, ref bMandatoryUdfs);
                                    foreach (string f in fields)
                                    {
                                        dataout.Add(opp[f]);
                                    }
                                }
                            }

                            dictionarySearchResult.Add("Data", new JsonNode(dataout));
                        }
                    }
                    catch (Valraria.Data.MxMandatoryFieldException mandatoryException)
                    {
                        error = mandatoryException.ErrorMessage;
                    }
                    catch (Exception ex)
                    {
                        error = "Exception inserting Opportunity: " + ex.Message;
                    }
                }
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif
            return rootNode;
        }

        /// <summary>
        /// Modify Opportunity request
        /// </summary>
        public static JsonNode ModifyOpportunity(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_MODIFY));

            String error = null;

            List<String> fields = GetRequestFields(request);

            if (userSession["SYS_AddressBookMaster"] == null || userSession["SYS_LoginString"] == null)
            {
                error = "Unable to access the user session";
            }
            else
            {
                User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

                if (!currUser.Rights.OpportunityModify.Value)
                {
                    error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
                }
                else
                {
                    string sKey = JsonNode.getJsonString(request, "Key");

                    if (sKey == null)
                    {
                        error = "Key must be specified when modifying an Opportunity";
                    }
                    else
                    {
                        try
                        {                       // read this opp
                            OpportunityList theList = null;
                            ArrayList arrList = GetSystemUdfTypeIds(true);

                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            string loginString = (string)userSession["SYS_LoginString"];
                            OpportunityAccess oppAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                            oppAccess.PopulateFieldLabels = true;
                            AbEntryAccess abEntryAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                            abEntryAccess.PopulateFieldLabels = false;
                            CurrencyAccess currencyAccess = addressBookMaster.CreateCurrencyAccess(loginString);
                            currencyAccess.PopulateFieldLabels = false;

                            Boolean bIsDefaultEntryKey = MaxDefaultEntryTracker.IsDefaultEntryKey(userSession, sKey);
                            Boolean bMandatoryUdfs = false;

                            if (bIsDefaultEntryKey)
                            {
                                theList = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, oppAccess, out bMandatoryUdfs, true, ref userAccess);
                            }
                            else
                            {
                                theList = oppAccess.ReadListFull(MxSearchString.MakeKEY(sKey), arrList, 1);
                            }

                            if (theList.Count == 0)
                            {
                                error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                            }
                            else
                            {
                                try
                                {
                                    Opportunity o = theList[0];
                                    SetOppFields(userSession, o, request);

                                    // udf fields
                                    Dictionary<Int32, Object> udfValues = new Dictionary<Int32, Object>();
                                    JsonNode jnUdfValues = request["UdfValues"];
                                    if (jnUdfValues != null)
                                    {
                                        MaxUdf.PopulateUdfsFromJson(ref udfValues, jnUdfValues );
                                    }

                                    // modify
                                    if (bIsDefaultEntryKey && o is DefaultOpportunityEntry)
                                    {
                                        oppAccess.SetDefaultOpportunityEntry((DefaultOpportunityEntry)o, oppAccess.GetLoggedInUserKey());
                                    }
                                    else
                                    {
                                        Boolean hasContactActivity;
                                        Boolean hasLostContact;
                                        Boolean hasCompetitor;
                                        HashSet<Int32> udfTypesForMandatoryCheck = new HashSet<Int32>();

                                        hasContactActivity = hasLostContact = hasCompetitor = false;

                                        foreach (MxField field in o.FieldList)
                                        {
                                            int optionListId = field.OptionListId;
                                            if (optionListId == (int)SYSTEM_TYPEID_CONTACT.SYSTEM_TYPEID_CONTACT_ACTIVITY)
                                            {
                                                hasContactActivity = true;
                                            }

                                            if (optionListId == (int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_LOST_CONTACT)
                                            {
                                                hasLostContact = true;
                                            }

                                            if (optionListId == (int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_COMPETITOR)
                                            {
                                                hasCompetitor = true;
                                            }
                                        }

                                        MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_COMPETITOR), udfValues, udfTypesForMandatoryCheck, hasCompetitor);
                                        MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_OPP.SYSTEM_TYPEID_OPP_LOST_CONTACT), udfValues, udfTypesForMandatoryCheck, hasLostContact);
                                        MaxUdf.AddIfTableSet(((int)SYSTEM_TYPEID_CONTACT.SYSTEM_TYPEID_CONTACT_ACTIVITY), udfValues, udfTypesForMandatoryCheck, hasContactActivity);

                                        if( o.Reason.Value>0 )
                                        {
                                            // this won't come up unless it's either win, lose or abandon, and that's all they can be
                                            udfTypesForMandatoryCheck.Add((int)MxTableId.Sale);
                                        }

                                        o.CheckMandatoryFields();

                                        error = MandatoryFieldChecker.CheckMandatoryFields(userSession, o, udfTypesForMandatoryCheck, ref udfAccess, ref sysUdfAccess, false);

                                        if (error != null)
                                        {
                                            dictionarySearchResult.Add("Error", new JsonNode(error));
                                            return new JsonNode(dictionarySearchResult);
                                        }
                                        
                                        oppAccess.Update(o);
                                    }

                                    // udf
                                    if (udfValues.Count > 0)
                                    {
                                        MaxUdf.SaveUdfValues(o.Key, udfValues, userSession, ref udfAccess, ref sysUdfAccess, false);
                                    }

                                    dictionarySearchResult.Add("Fields", new JsonNode(fields));

                                    List<JsonNode> dataout = new List<JsonNode>();
                                    if (fields.Count == 1 && fields[0] == "Key")
                                    {
                                        dataout.Add(new JsonNode(o.Key));
                                    }
                                    else
                                    {
                                        OpportunityList theList2 = null;

                                        if (bIsDefaultEntryKey)
                                            theList2 = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, oppAccess, out bMandatoryUdfs, false, ref userAccess);
                                        else
                                            theList2 = oppAccess.ReadListFull(MxSearchString.MakeKEY(o.Key), GetSystemUdfTypeIds(true), 1);
                                        
                                        if (theList2.Count > 0)
                                        {
                                            MaxOpportunityData opp = new MaxOpportunityData(fields, theList2[0], userSession, oppAccess, abEntryAccess, currencyAccess, ref resAccess, ref userAccess, ref udfAccess, ref sysUdfAccess, true, null, ref bMandatoryUdfs);
                                            foreach (string f in fields)
                                            {
                                                dataout.Add(opp[f]);
                                            }
                                        }
                                    }

                                    dictionarySearchResult.Add("Data", new JsonNode(dataout));
                                }
                                catch (Exception ex)
                                {
                                    error = "Exception modifying the Opportunity: " + ex.Message;
                                }
                            }
                        }
                        catch
                        {
                            error = "The Opportunity key is not valid";
                        }
                    }
                }
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif
            return rootNode;
        }

        /// <summary>
        /// Delete Opportunity request
        /// </summary>
        public static JsonNode DeleteOpportunity(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_DELETE));

            String error = null;

            if (userSession["SYS_AddressBookMaster"] == null || userSession["SYS_LoginString"] == null)
            {
                error = "Unable to access the user session";
            }
            else
            {
                User currUser = MaxUser.getCurrentUser(userSession, ref userAccess);

                if (!currUser.Rights.OpportunityDelete.Value)
                {
                    error = Message.GetMessage(userSession, "You do not have sufficient rights to delete this record.");
                }
                else
                {
                    string sKey = JsonNode.getJsonString(request, "Key");
                    if (String.IsNullOrEmpty(sKey))
                    {
                        error = "Key must be specified when deleting an Opportunity";
                    }
                    else
                    {
                        try
                        {                       // read this opp
                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            string loginString = (string)userSession["SYS_LoginString"];
                            OpportunityAccess oppAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                            oppAccess.PopulateFieldLabels = false;
                            OpportunityList theList = oppAccess.ReadList(MxSearchString.MakeKEY(sKey));
                            if (theList.Count == 0)
                            {
                                // record isn't there, maybe it's been deleted.
                                // response is success since it's deleted anyway
                            }
                            else
                            {
                                try
                                {
                                    oppAccess.Delete(theList[0]);
                                }
                                catch( Exception ex)
                                {
                                    error = "Exception deleting the Opportunity: " + ex.Message;
                                }
                            }
                        }
                        catch
                        {
                            error = "The Opportunity key is not valid";
                        }
                    }
                }
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif
            return rootNode;
        }

        public static JsonNode OpportunityCompetitors(Session userSession, JsonNode request)
        {
            Dictionary<String, JsonNode> responseNode = new Dictionary<String, JsonNode>();
            responseNode.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_OPP_COMPETITORS));

            String error = null;

            string key = JsonNode.getJsonString(request, "Key");
            if (key != null && key.Length > 0)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                OpportunityAccess oppAccess = addressBookMaster.CreateOpportunityAccess(loginString);
                // in a return JsonNode
                List<JsonNode> arrayReturn = new List<JsonNode>();

                Hashtable partnerTable = new Hashtable();
                AbEntryList list = oppAccess.ReadFullCompetitorList(key, ref partnerTable);

                foreach (AbEntry ab in list)
                {
                    List<String> person = new List<String>();
                    person.Add(ab.FullName.Value);
                    person.Add(AbEntry.ToAbEntryKey(ab.Key));
                    // wrap it as one big array
                    arrayReturn.Add(new JsonNode(person));
                }

                List<String> fields = new List<String>();
                fields.Add("Name");
                fields.Add("Key");
                responseNode.Add("Fields", new JsonNode(fields));
                responseNode.Add("Data", new JsonNode(arrayReturn));
            }
            else
            {
                error = "Key must be present in the request";
            }

            if (error != null)
                responseNode.Add("Error", new JsonNode(error));

            return new JsonNode(responseNode);
        }

        /// <summary>
        /// Return a list of currency for Opportunity
        /// </summary>
        /// <param name="userSession">current user session</param>
        /// <returns>a list of currency code, name and symbol</returns>
        public static JsonNode CurrencyList(Session userSession)
        {
            Dictionary<String, JsonNode> dictionarySearchResult = new Dictionary<String, JsonNode>();
            dictionarySearchResult.Add("Type", new JsonNode(MaxOpportunity.OPPORTUNITY_CURRENCY_LIST));

            String error = null;
            try
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                CurrencyAccess currencyAccess = addressBookMaster.CreateCurrencyAccess(loginString);

                // used for writing the corporate currency out
                string sCorp = "";

                CurrencyList currencyList = currencyAccess.ReadList();
                List<JsonNode> arrayReturn = new List<JsonNode>();
                foreach (Currency c in currencyList)
                {
                    List<String> currencyvalues = new List<String>();
                    currencyvalues.Add( c.ShortName.Value );
                    currencyvalues.Add( c.Name.Value );
                    currencyvalues.Add( c.Prefix.Value );
                    arrayReturn.Add( new JsonNode( currencyvalues ) );
                    if (c.IsCorporateCurrency)
                    {
                        sCorp = c.ShortName.Value;
                    }
                }

                dictionarySearchResult.Add("CorporateCode", new JsonNode(sCorp));
                List<String> fields = new List<String>();
                
                fields.Add("Code");
                fields.Add("Description");
                fields.Add("Symbol");

                dictionarySearchResult.Add("Fields", new JsonNode(fields));
                dictionarySearchResult.Add("Data", new JsonNode(arrayReturn));
            }
            catch
            {
                error = "Exception reading currency list";
            }

            if (error != null)
            {
                dictionarySearchResult.Add("Error", new JsonNode(error));
            }

            JsonNode rootNode = new JsonNode(dictionarySearchResult);
#if DEBUG
            Logging.Write(userSession, rootNode.JsonStringify());
#endif
            return rootNode;
        }

    }
}
