/*
 * Serves the mobile client's Customer Service case requests. Each public method takes the session
 * and a JSON request, checks the user's rights where it does so, and returns a JSON object holding
 * a "Type" entry plus either data or an "Error" string. Searches, the default entry and the
 * new-case template all run through ExecuteCaseSearch, which builds a search string, reads cases,
 * wraps them as CSCaseData, sorts, pages and caches any overflow. Insert and modify apply request
 * values through ApplyCaseChanges or PerformCaseAction, run mandatory-field checks, save, then
 * re-read the case to answer. Accessors passed by ref are created on first need and handed back so
 * that later calls reuse them.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using Valraria.Data;
using System.Globalization;

namespace MaxMobileDataService
{
    //------------------------------------------------------------

    public class MaxCSCase
    {
        /// <summary>
        /// Builds the list of system UDF type ids that ReadListFull loads with each case. With
        /// needValues true the list holds the categories and products/services ids; with false it
        /// is empty. Every call in this class passes true, so every full case read here carries
        /// those two system fields, which InsertCase and ModifyCase then inspect by OptionListId.
        /// </summary>
        private static ArrayList GetSystemUdfTypeIds(bool needValues)
        {
            ArrayList ids = new ArrayList();

            if (needValues)
            {
                ids.Add((int)SYSTEM_TYPEID_GENERAL.CATEGORIES);
                ids.Add((int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES);
            }
            return ids;
        }

        /// <summary>
        /// Reads the logged-in user's default case entry and returns it as a one-item list, or as
        /// an empty list when the user has none. User UDF definitions with a Field are copied onto
        /// the entry's FieldList. A definition without a Field that is both mandatory and
        /// modifiable sets bMandatoryUdfs, so the caller can report that required input is still
        /// missing. System UDFs only contribute fields and never set the flag. Both UDF accessors
        /// are created on first need and written back through ref for the caller to keep.
        /// </summary>
        private static CSCaseList ReadDefaultEntryAsList(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, CSCaseAccess csAccess, out bool bMandatoryUdfs)
        {
            CSCaseList list = new CSCaseList();
            // The user key comes from the same access object, so the entry read always belongs to
            // the login that created ca; a null result leaves the list empty.
            DefaultCSCaseEntry defaultCase = csAccess.ReadDefaultCSCaseEntry(csAccess.GetLoggedInUserKey());
            // Assigned before the null check so that the out value is false on the empty-list path
            // as well.
            bMandatoryUdfs = false;
            if (defaultCase != null)
            {
                if (udfAccess == null)
                {
                    udfAccess = MaxUdf.GetUdfAccess(userSession);
                }
                // Definitions are read for the default entry's own key, so the values found belong
                // to that entry and not to any stored case.
                UdfDefinitionList udfDefList = udfAccess.ReadUdfDefinitionAndUdfList(defaultCase.Key, false);
                foreach (UdfDefinition udfDef in udfDefList)
                {
                    if (udfDef.Field != null)
                    {
                        defaultCase.FieldList.Add(udfDef.Field);
                    }
                    else if (udfDef.Mandatory && udfDef.Modifiable)
                    {
                        bMandatoryUdfs = true;
                    }
                }
                if (sysUdfAccess == null)
                {
                    sysUdfAccess = MaxUdf.GetSysUdfAccess(userSession);
                }
                // System UDFs are read for the same key through the separate system accessor, and
                // their fields are appended after the user UDF fields.
                UdfDefinitionList sysUdfDefList = sysUdfAccess.ReadUdfDefinitionAndUdfList(defaultCase.Key, false);
                foreach (UdfDefinition udfDef in sysUdfDefList)
                {
                    if (udfDef.Field != null)
                    {
                        defaultCase.FieldList.Add(udfDef.Field);
                    }
                }
                list.Add(defaultCase);
                // ModifyCase asks MaxDefaultEntryTracker.IsDefaultEntryKey for the same session
                // before it chooses between SetDefaultCSCaseEntry and Update, so this registration
                // is what ties a later modify of this key to the default-entry path.
                MaxDefaultEntryTracker.AddDefaultEntryKey(userSession, defaultCase.Key);
            }
            return list;
        }

        /// <summary>
        /// Returns the option list that CaseStatusList also reads under the same numeric id, here
        /// with null filter arguments. When optionAccess is null it is built from the session's
        /// address book master and login string and written back through ref. A session without the
        /// address book master throws once CreateOptionAccess is called on the null reference.
        /// </summary>
        internal static OptionList GetCaseStatusOptionList(Session userSession, ref OptionAccess optionAccess)
        {
            if (optionAccess == null)
            {
                AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String Login = (String)userSession["SYS_LoginString"];
                optionAccess = common1.CreateOptionAccess(Login);
            }
            OptionList statusList = optionAccess.ReadList(82013, null, null, 0);

            return statusList;
        }

        /// <summary>
        /// Shared engine behind CaseSearch, CaseDefaultEntry and NewCase. It fills searchResult
        /// with Fields, Data and Total, adds Page and RequestID when results exceed one page, and
        /// returns null or an error message. bDefaultCase replaces the search with the user's
        /// default entry. maximumEntries caps the read, and unless userSetMaximumEntries is true,
        /// reaching that cap is reported as an error. bMandatoryUdfs reports whether required UDFs
        /// still lack values.
        /// </summary>
        private static string ExecuteCaseSearch(Session userSession, JsonNode searchRequest,
            ref Dictionary<string, JsonNode> searchResult,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref UserAccess userAccess,
            bool bSortAscending,
            int pageSize,
            List<string> sortFields,
            bool bDefaultCase,
            bool bNewCase,
            int maximumEntries,
            bool userSetMaximumEntries,
            out bool bMandatoryUdfs)
        {
            string error_ = null;
            bMandatoryUdfs = false;

            string catalogKey = JsonNode.getJsonString(searchRequest, "SearchCatalogKey");
            string favoriteKey = JsonNode.getJsonString(searchRequest, "SearchFavoriteKey");

            // A RequestID is handed straight to MaxSearchableData.PagedResponse under the same
            // "CaseSearch" tag that CacheSearch uses at the end of this method, so a request for a
            // further page runs no new query and skips every check below.
            if (searchRequest["RequestID"] != null)
            {
                error_ = MaxSearchableData.PagedResponse("CaseSearch", userSession, searchRequest, ref searchResult);
            }
            else
            {
                bool bHideResolved = false;
                if (searchRequest["StatusFilter"] == null) // if both HideResolved and StatusFilter passed, StatusFilter wins
                {
                    String sHideResolved = JsonNode.getJsonString(searchRequest, "HideResolved");
                    if (sHideResolved != null)
                    {
                        // Only the exact string "1" turns HideResolved on. "true", "yes" or "0"
                        // all leave it off.
                        bHideResolved = (sHideResolved == "1");
                    }
                }

                if (error_ == null)
                {
                    // Both session entries are needed to create the case access object. Without
                    // either one, the method returns "Unable to access user session" and adds
                    // nothing to searchResult.
                    if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                    {
                        AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        String Login = (String)userSession["SYS_LoginString"];

                        // Passing userAccess by ref lets this call populate the shared accessor
                        // that the CSCaseData constructors receive below; the returned user is not
                        // kept.
                        MaxUser.getCurrentUser(userSession, ref userAccess);

                        List<MaxSearchableData> results = new List<MaxSearchableData>();

                        CSCaseAccess ca = common1.CreateCSCaseAccess(Login);
                        // Searches leave field labels off, whereas ModifyCase sets
                        // PopulateFieldLabels to true before it reads.
                        ca.PopulateFieldLabels = false;
                        //-----compose search string-----

                        string search = null;
                        bool bMandatorySearchFieldsOK = true;
                        if (searchRequest["Criteria"] != null)
                        {
                            // A blank CSCase is created only so its Key can be passed to
                            // MakeSearchString. That call may clear bMandatorySearchFieldsOK and
                            // may set error_, and the flag later reaches every CSCaseData built
                            // from the results.
                            CSCase dummy = new CSCase();
                            search = MaxSearchString.MakeSearchString(searchRequest["Criteria"], CSCaseData.SearchFields(), userSession, ref error_, ref udfAccess, ref sysUdfAccess, ref userAccess, dummy.Key, ref bMandatorySearchFieldsOK, false, false, false);
                        }


                        //To execute saved search (catalog)
                        if ((catalogKey != null) && (catalogKey.Length > 0))
                        {
                            try
                            {
                                // The saved search is reached through its own access object, and
                                // the catalog key is turned into a KEY search to find it.
                                SearchCatalogAccess searchAccess = common1.CreateSearchCatalogAccess(Login);
                                SearchCatalogList sclSearchList = searchAccess.ReadList(MxSearchString.MakeKEY(catalogKey));
                                // The stored search replaces the criteria string only when exactly
                                // one catalog matches. Zero or several matches leave the criteria
                                // search in force without any error.
                                if (sclSearchList.Count == 1)
                                {
                                    SearchCatalog sc = sclSearchList[0];
                                    // A positive record limit stored in the saved search overrides
                                    // the caller's maximum and marks it user-set, which suppresses
                                    // the too-many-records error later. For example, a catalog
                                    // limit of 50 reads at most 50 cases and returns them without
                                    // "#ERROR00".
                                    if (sc.MaximumNumberOfRecords.Value > 0)
                                    {
                                        maximumEntries = sc.MaximumNumberOfRecords.Value;
                                        userSetMaximumEntries = true;
                                    }
                                    //lookup the full search string by catalog key
                                    search = searchAccess.ReadFullSearchString(catalogKey);
                                }
                            }
                            catch
                            {
                                // Any exception while reading the catalog ends the search with
                                // this message. The status filter and the case read are skipped
                                // because they test error_.
                                error_ = "Unable to read the saved search.";
                            }
                        }

                        if ((favoriteKey != null) && (favoriteKey.Length > 0))
                        {
                            // A favourite key replaces whatever the criteria or the catalog
                            // produced, so the order of precedence is favourite, then catalog,
                            // then criteria. For example, Criteria plus SearchFavoriteKey "K1"
                            // searches only FLIST(K1).
                            search = "FLIST(" + favoriteKey + ")";
                        }



                        // HideResolved and StatusFilter are alternatives. bHideResolved was only
                        // read when no StatusFilter was sent, and the else branch runs only when
                        // HideResolved is off.
                        if (error_ == null && bHideResolved != false)
                        {
                            // CurrentCaseStatusFilter may return null, in which case the search is
                            // left exactly as it was.
                            string sFilter = MaxSearchString.CurrentCaseStatusFilter(ca);
                            if (sFilter != null)
                            {
                                // AND with the existing search string
                                if (search == null)
                                {
                                    search = sFilter;
                                }
                                else
                                {
                                    search = MxSearchString.MakeAND(search, sFilter);
                                }
                            }
                        }
                        else if (error_ == null)
                        {
                            JsonNode filter = searchRequest["StatusFilter"];
                            // An empty StatusFilter array adds no restriction. Because its mere
                            // presence also disabled HideResolved, such a request searches cases
                            // of every status.
                            if (filter != null && filter.Count > 0)
                            {
                                // have a list of 1 or more statuses; using case insensitive equals
                                string[] statusOrders = new string[filter.Count];
                                for (int i = 0; i < filter.Count; i++)
                                {
                                    string statusName = filter[i].stringValue;
                                    // Each requested status name becomes an equality clause on
                                    // Status, and the clauses are ORed. ["Open","Pending"] yields
                                    // one term matching either name, which is then ANDed with any
                                    // existing search.
                                    statusOrders[i] = MxSearchString.MakeEQ("Status", statusName);
                                }
                                string combinedSearch = MxSearchString.MakeOR(statusOrders);

                                // AND with the existing search string
                                if (search == null)
                                {
                                    search = combinedSearch;
                                }
                                else
                                {
                                    search = MxSearchString.MakeAND(search, combinedSearch);
                                }
                            }
                        }

                        if (error_ == null)
                        {
                            try
                            {
                                CSCaseList cl = null;
                                if (bDefaultCase)
                                {
                                    // For the default entry the search string is not used, and
                                    // bMandatorySearchFieldsOK is forced back to true before it
                                    // reaches CSCaseData.
                                    bMandatorySearchFieldsOK = true;
                                    cl = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, ca, out bMandatoryUdfs);
                                }
                                else
                                {
                                    ArrayList ids = GetSystemUdfTypeIds(true);
                                    if (search != null)
                                    {
                                        cl = ca.ReadListFull(search, ids, maximumEntries);
                                    }
                                    else
                                    {
                                        // With no criteria, catalog, favourite or status filter,
                                        // the empty string is passed as the search, and the read
                                        // is still limited by maximumEntries.
                                        cl = ca.ReadListFull("", ids, maximumEntries);
                                    }
                                }

                                if (cl.Count > 0)
                                {
                                    foreach (CSCase c in cl)
                                    {
                                        // Every case is wrapped with the shared accessors.
                                        // bMandatoryUdfs is passed by ref, so the constructor for
                                        // any case can change the flag that the caller reports.
                                        CSCaseData a = new CSCaseData(c, ca, userSession, ref userAccess, ref resAccess, ref optionAccess, ref udfAccess, ref sysUdfAccess, bMandatorySearchFieldsOK, bNewCase, ref bMandatoryUdfs);

                                        // ParentKey is read from the request again for every case;
                                        // when it is present, contact information for that parent
                                        // is added to each wrapped case.
                                        string parentKey = JsonNode.getJsonString(searchRequest, "ParentKey");
                                        if (parentKey != null && parentKey.Length > 0)
                                        {
                                            CSCaseData.AddContactInfoForNewCase(userSession, a, parentKey);
                                        }
                                        results.Add(a);
                                    }
                                }
                            }
                            catch
                            {
                                // Any failure while reading or wrapping cases replaces the detail
                                // with this message. results may already hold some cases, but with
                                // error_ set nothing is written to searchResult.
                                error_ = "Error reading cases";
                            }

                        }

                        // The read is capped at maximumEntries, so reaching the cap means more
                        // matches may exist. Unless the limit came from the client or a saved
                        // catalog, this is reported as "#ERROR00". With a limit of 500, reading
                        // 500 cases gives the error and 499 does not. CaseDefaultEntry and NewCase
                        // pass 1 with the flag true, so their single entry never triggers it.
                        if (results.Count >= maximumEntries && !userSetMaximumEntries)
                        {
                            error_ = "#ERROR00"; //ERROR -- too many records
                        }

                        // Everything's OK, so convert the results into JSON format
                        if (error_ == null)
                        {
                            //sort results
                            int total = results.Count;
                            // Sorting needs at least two results and a sort field list, and
                            // MaxSorter receives the first result. The sort runs before paging, so
                            // the first page holds the top of the whole ordered list.
                            if (total > 1 && sortFields != null)
                            {
                                MaxSorter sorter = new MaxSorter(sortFields, bSortAscending, results[0]);
                                results.Sort(sorter);
                            }

                            //have list of 0 or more cases
                            List<string> fields = null;
                            if (searchRequest["Fields"] != null)
                            {
                                // The client may name the columns it wants; otherwise the default
                                // CSCaseData column set is used. The same list fixes the order of
                                // values inside every record row.
                                fields = SearchField.InitFields(searchRequest["Fields"]);
                            }
                            else
                            {
                                fields = CSCaseData.InitFields();
                            }

                            searchResult.Add("Fields", new JsonNode(fields));

                            if (results.Count > 0)
                            {
                                // Address, phone and email details are added across the whole
                                // results list before that list is handed to CachedSearch, not
                                // only to the page emitted below.
                                CSCaseData.AddAddressPhoneEmail(userSession, results);
                            }

                            List<JsonNode> listData = new List<JsonNode>();
                            // Only the first page is emitted. With pageSize 20 and 45 results,
                            // rows 0 to 19 are returned while Total reports 45.
                            for (int i = 0; i < pageSize && i < total; i++)
                            {
                                CSCaseData a = (CSCaseData)results[i];

                                List<JsonNode> record = new List<JsonNode>();
                                foreach (String field in fields)
                                {
                                    record.Add(a[field]);
                                }
                                listData.Add(new JsonNode(record));
                            }

                            searchResult.Add("Data", new JsonNode(listData));
                            searchResult.Add("Total", new JsonNode(total.ToString()));
                            // When results overflow one page, the full list is cached with page 0
                            // marked as sent, and the returned RequestID lets the client fetch
                            // later pages through the RequestID branch at the top. A result that
                            // exactly fills one page (total equal to pageSize) is not cached.
                            if (total > pageSize)
                            {
                                searchResult.Add("Page", new JsonNode("0"));
                                String requestID = CachedSearch.CacheSearch(userSession, new CachedSearch(results, pageSize, 0, fields), "CaseSearch");
                                searchResult.Add("RequestID", new JsonNode(requestID));
                            }

                        }

                    }
                    else
                    {
                        error_ = "Unable to access user session";
                    }
                }
            }

            return error_;
        }

        /// <summary>
        /// Applies an integer request value to a case field. A null value or a non-modifiable field
        /// leaves the field untouched, and an empty string sets 0. A numeric string sets that
        /// number, while an unparseable string such as "abc" or "3.5" is swallowed and the old
        /// value stays. Parsing uses the current culture.
        /// </summary>
        private static void UpdateIntField(MxInteger f, String value)
        {
            if (value != null && f.Modifiable)
            {
                if (value.Length > 0)
                {
                    int n = 0;
                    try
                    {
                        n = int.Parse(value);
                        f.Value = n;
                    }
                    catch { }
                }
                else
                {
                    f.Value = 0;
                }
            }
        }

        /// <summary>
        /// Applies a decimal request value. Unlike the integer helper, an empty string is ignored
        /// rather than clearing the field to 0. Parsing uses the invariant culture, so "12.50"
        /// means twelve and a half on any server locale. A parse failure is swallowed and leaves
        /// the field unchanged.
        /// </summary>
        private static void UpdateDoubleField(MxDouble f, String value)
        {
            if (value != null && value.Length > 0 && f.Modifiable)
            {
                double n = 0.0;
                try
                {
                    n = double.Parse(value, CultureInfo.InvariantCulture);
                    f.Value = n;
                }
                catch { }
            }
        }

        /// <summary>
        /// Copies the value whenever one is sent and the field is modifiable. An empty string is
        /// stored as is, so the client can clear Subject or Description by sending "".
        /// </summary>
        private static void UpdateStringField(MxString f, String value)
        {
            if (value != null && f.Modifiable)
            {
                f.Value = value;
            }
        }

        /// <summary>
        /// Resolves a client user id to a user key before storing it. Null means the id was not
        /// sent and nothing changes, an empty id clears the field, and an id that resolves to no
        /// key leaves the field unchanged. Unlike the other helpers, this one does not test
        /// Modifiable.
        /// </summary>
        private static void UpdateUserField(MxString f, String userId, Session userSession, ref UserAccess userAccess)
        {
            if (userId != null)
            {
                if (userId.Length == 0)
                {
                    f.Value = (""); // this is clearing the value as userid is passed as empty string ""
                    return;
                }
                String key = MaxUser.GetUserKey(userId, userSession, ref userAccess);
                if (key != null && key.Length > 0)
                {
                    f.Value = (key);
                }
            }
        }

        /// <summary>
        /// Converts a numeric date string through FormatUtility using the given offset. The special
        /// value "0" clears the date, and an empty or null value leaves it alone. A non-modifiable
        /// field is never touched.
        /// </summary>
        private static void UpdateDateField(MxDateTime f, String value, Double offset)
        {
            if (value != null && value.Length > 0 && f.Modifiable)
            {
                if (value == "0")
                {
                    f.Value = "";
                    return;
                }
                f.Value = FormatUtility.NumericDateToDateTimeString(value, offset);
            }
        }

        /// <summary>
        /// Copies every case field the request names onto c in memory, using the helpers above so
        /// that absent keys leave fields unchanged. It does not save anything; InsertCase and
        /// ModifyCase persist c only when this returns null. Any exception from a helper becomes a
        /// format error carrying the exception message, and fields set before the failing one stay
        /// changed on c.
        /// </summary>
        private static String ApplyCaseChanges(Session userSession, ref UserAccess userAccess, CSCase c, JsonNode request)
        {
            String error = null;
            // The session's time offset is unboxed to Double before the try block, so a session
            // without it throws out of this method instead of producing the format error; both
            // callers catch that in their own handlers.
            Double offset = (Double)userSession["SYS_TimeOffset"];

            String sStatus = JsonNode.getJsonString(request, "Status_Code");
            String sPriority = JsonNode.getJsonString(request, "Priority");
            String sSeverity = JsonNode.getJsonString(request, "Severity");
            String sType = JsonNode.getJsonString(request, "Type_Code");
            String sReason = JsonNode.getJsonString(request, "Reason_Code");
            String sOrigin = JsonNode.getJsonString(request, "Origin_Code");
            String sQueueCode = JsonNode.getJsonString(request, "Queue_Code");

            String sFee = JsonNode.getJsonString(request, "Fee");
            String sRate = JsonNode.getJsonString(request, "BillRate");
            String sTime = JsonNode.getJsonString(request, "BillableTime");
            String sFeeType = JsonNode.getJsonString(request, "Fee_Type_Code");

            String sAssignedTo = JsonNode.getJsonString(request, "Assigned_To");
            String sDeadlineDate = JsonNode.getJsonString(request, "Deadline_Date");
            String sCreateDate = JsonNode.getJsonString(request, "Create_Date");
            String sModifyDate = JsonNode.getJsonString(request, "Last_Modify_Date");

            String sSubject = JsonNode.getJsonString(request, "Subject");
            String sResolvedBy = JsonNode.getJsonString(request, "Case_Resolved_By");
            String sResolvedDate = JsonNode.getJsonString(request, "Case_Resolved_Date");
            String sCaseOwner = JsonNode.getJsonString(request, "Case_Owner_Id");

            String sDescription = JsonNode.getJsonString(request, "Description");

            try
            {
                // Status, priority, severity, type, reason, origin and queue are all integer
                // codes, each sent under its own request key.
                UpdateIntField(c.Status, sStatus);
                UpdateIntField(c.Priority, sPriority);
                UpdateIntField(c.Severity, sSeverity);
                UpdateIntField(c.Type, sType);
                UpdateIntField(c.Reason, sReason);
                UpdateIntField(c.Origin, sOrigin);
                UpdateIntField(c.Queue, sQueueCode);

                UpdateDoubleField(c.Fee, sFee);
                UpdateDoubleField(c.BillingRate, sRate);
                UpdateDoubleField(c.BillableTime, sTime);
                UpdateIntField(c.FeeType, sFeeType);

                UpdateUserField(c.AssignedTo, sAssignedTo, userSession, ref userAccess);
                // The deadline is converted with offset 0, while the creation, modify and resolved
                // dates use the session offset, so only the deadline is stored without the user's
                // time shift.
                UpdateDateField(c.DeadlineDate, sDeadlineDate, 0); // no offset
                UpdateDateField(c.CreationDate, sCreateDate, offset);
                UpdateDateField(c.LastModifyDate, sModifyDate, offset);

                UpdateStringField(c.Subject, sSubject);
                UpdateUserField(c.ResolvedBy, sResolvedBy, userSession, ref userAccess);
                UpdateDateField(c.ResolvedDate, sResolvedDate, offset);
                UpdateUserField(c.CaseOwner, sCaseOwner, userSession, ref userAccess);

                UpdateStringField(c.Description, sDescription);

            }
            catch (Exception e)
            {
                error = "Value of a field is not in the correct format. " + e.Message;
            }
            return error;
        }

        /// <summary>
        /// Runs one workflow action on an existing case instead of a field edit. The action must be
        /// exactly "Assign", "Escalate" or "Resolve", compared with case sensitivity. Each action
        /// needs a non-zero Status_Code and an Assigned_To user id. Assign and escalate share a
        /// single Assign call. Resolve also parses billing values, checks mandatory fields and
        /// stores the note. Failures come back as messages.
        /// </summary>
        private static String PerformCaseAction(Session userSession, ref UserAccess userAccess,
            ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess,
            CSCaseAccess ca, CSCase c,
            String sSolutionNote, JsonNode request,
            String sAction)
        {
            String error = null;

            bool bAssignAction = (sAction == "Assign");
            bool bEscalateAction = (sAction == "Escalate");
            bool bResolveAction = (sAction == "Resolve");

            if (!bAssignAction && !bEscalateAction && !bResolveAction)
            {
                error = "Action must be Assign, Escalate, or Resolve";
            }
            else
            {
                if (sSolutionNote == null)
                {
                    // A missing note becomes "", so that Resolve and SetSolutionNote always
                    // receive a string and the Length test further down cannot meet null.
                    sSolutionNote = "";
                }

                String sAssignedTo = JsonNode.getJsonString(request, "Assigned_To");
                String sStatus = JsonNode.getJsonString(request, "Status_Code");

                String sbEmailAbEntry = JsonNode.getJsonString(request, "EmailAbEntry");
                String sbEmailAssignedUser = JsonNode.getJsonString(request, "EmailAssignedUser");
                String sbEmailCaseOwner = JsonNode.getJsonString(request, "EmailCaseOwner");
                String sbCreateHotlistTask = JsonNode.getJsonString(request, "CreateHotlistTask");

                // Each notification flag is on only for the exact string "1"; "true", "yes" or an
                // absent key leave it off.
                bool bEmailAbEntry = sbEmailAbEntry != null && sbEmailAbEntry == "1";
                bool bEmailAssignedUser = sbEmailAssignedUser != null && sbEmailAssignedUser == "1";
                bool bEmailCaseOwner = sbEmailCaseOwner != null && sbEmailCaseOwner == "1";
                bool bCreateHotlistTask = sbCreateHotlistTask != null && sbCreateHotlistTask == "1";

                // A missing or unparseable Status_Code leaves nStatus at 0, which the
                // required-field checks treat the same as no status. "abc", for example, gives the
                // missing-fields message rather than a format error.
                int nStatus = 0;
                try
                {
                    if (sStatus != null)
                    {
                        nStatus = int.Parse(sStatus);
                    }
                }
                catch { }

                if (bAssignAction || bEscalateAction)
                {
                    if (nStatus == 0 || sAssignedTo == null || sAssignedTo.Length == 0 || sSolutionNote == null)
                    {
                        error = "Status_Code, Assigned_To, and SolutionNote are required for assigning or escalating a case.";
                    }
                    else
                    {
                        try
                        {
                            // The assignee id is turned into a user key at call time.
                            // bEscalateAction is the only argument that differs between assigning
                            // and escalating; the three email flags and the hotlist flag are
                            // forwarded as parsed.
                            ca.Assign(c, bEscalateAction, nStatus, MaxUser.GetUserKey(sAssignedTo, userSession, ref userAccess), sSolutionNote, bEmailAssignedUser, bEmailCaseOwner, bEmailAbEntry, bCreateHotlistTask);
                        }
                        catch
                        {
                            error = "Error attempting to assign or escalate a case.";
                        }
                    }
                }
                else if (bResolveAction)
                {
                    if (nStatus == 0 || sAssignedTo == null || sAssignedTo.Length == 0 || sSolutionNote == null)
                    {
                        error = "Status_Code, Assigned_To, and SolutionNote are required for resolving a case.";
                    }
                    else
                    {
                        try
                        {
                            String sFee = JsonNode.getJsonString(request, "Fee");
                            String sRate = JsonNode.getJsonString(request, "BillRate");
                            String sTime = JsonNode.getJsonString(request, "BillableTime");
                            String sFeeType = JsonNode.getJsonString(request, "Fee_Type_Code");

                            double nFee = 0;
                            double nRate = 0;
                            double nTime = 0;
                            int nFeeType = 0;

                            // Billing values are optional, and empty or absent ones stay 0. They
                            // parse with the invariant culture, and any parse failure falls to the
                            // catch, so the caller gets the generic resolve error without the name
                            // of the bad field.
                            if (sFee != null && sFee.Length > 0)
                            {
                                nFee = double.Parse(sFee, CultureInfo.InvariantCulture);
                            }

                            if (sRate != null && sRate.Length > 0)
                            {
                                nRate = double.Parse(sRate, CultureInfo.InvariantCulture);
                            }

                            if (sTime != null && sTime.Length > 0)
                            {
                                nTime = double.Parse(sTime, CultureInfo.InvariantCulture);
                            }

                            if (sFeeType != null && sFeeType.Length > 0)
                            {
                                nFeeType = int.Parse(sFeeType);
                            }

                            //check for resolve mandatory fields
                            HashSet<int> listOfTableIDs = new HashSet<int>();
                            // Only values actually supplied are offered to the mandatory-field
                            // check. A non-zero fee type adds the billing type id and a non-empty
                            // note adds the solution note id, so resolving with fee type 2 and
                            // note "done" passes both ids.
                            if (nFeeType != 0)
                            {
                                listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_BILLING_TYPE);
                            }
                            if (sSolutionNote.Length > 0)
                            {
                                listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE);
                            }
                            // A non-null message from the checker stops the resolve, and in that
                            // case nothing is written to the case.
                            error = MandatoryFieldChecker.CheckMandatoryFieldsForCaseResolve(userSession, ref udfAccess, ref sysUdfAccess, listOfTableIDs);
                            if (error == null)
                            {
                                ca.Resolve(c, nStatus, MaxUser.GetUserKey(sAssignedTo, userSession, ref userAccess), nFeeType, nFee, nRate, nTime, "", sSolutionNote, false, bEmailAssignedUser, bEmailCaseOwner, bEmailAbEntry);
                                // The note already went to Resolve, and it is also stored through
                                // SetSolutionNote, the same call InsertCase and ModifyCase use to
                                // save notes.
                                ca.SetSolutionNote(c, sSolutionNote);
                            }
                        }
                        catch
                        {
                            error = "Error attempting to resolve a case.";
                        }
                    }
                }
            }
            return error;
        }

        /// <summary>
        /// Tells whether the case's current status is one of the statuses offered for the resolve
        /// action. The integer status is compared as a string with each option's FieldValue, so
        /// status 5 matches an option whose FieldValue is "5". InsertCase and ModifyCase combine
        /// the result with SolutionTabOpened to form the last argument of CheckMandatoryFields.
        /// </summary>
        private static bool CaseHasResolvedStatus(CSCase c, CSCaseAccess ca)
        {
            String sStatusCode = c.Status.Value.ToString();
            OptionList statusList = ca.ReadStatusOptionListForResolve();
            foreach (Option item in statusList)
            {
                if (item.FieldValue == sStatusCode)
                {
                    return true;
                }
            }
            return false;
        }


        //------------------------------------------------------------

        public static JsonNode CaseDefaultEntry(
            Session userSession,
            JsonNode searchRequest,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref UserAccess userAccess)
        {
            // Returns the user's default case entry in the search-result shape after a read-rights
            // check. ExecuteCaseSearch is asked for the default entry with a page of 20, no sort
            // fields and a user-set limit of 1, so the single entry never triggers the
            // too-many-records error. Reading the entry also registers its key for later
            // ModifyCase calls in this session.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseDefaultEntry"));

            string error = null;
            bool bMandatoryUdfs;


            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            // Without read rights the search is skipped entirely, and only Type and the localized
            // Error are returned.
            if (!currentUser.Rights.CustomerServiceRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Customer Service cases.");
            }


            else
            {
                error = ExecuteCaseSearch(userSession, searchRequest, ref result, ref udfAccess, ref sysUdfAccess, ref resAccess, ref optionAccess, ref userAccess, true, 20, null, true, false, /*max rec:*/ 1, true, out bMandatoryUdfs);
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode NewCase(
            Session userSession,
            JsonNode request,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref UserAccess userAccess)
        {

            // Produces the template for a new case. It runs the default-entry read with bNewCase
            // true, which the CSCaseData constructor receives, and then reports MandatoryUdfs as
            // "1" or "0" so the client knows whether required UDFs still need values. Insert
            // rights, not read rights, are required here.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("NewCase"));

            string error = null;
            bool bMandatoryUdfs = false;

            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!currentUser.Rights.CustomerServiceInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }

            if (error == null)
            {
                error = ExecuteCaseSearch(userSession, request, ref result, ref udfAccess, ref sysUdfAccess, ref resAccess, ref optionAccess, ref userAccess, false, 20, null, true, true, /*max rec:*/ 1, true, out bMandatoryUdfs);
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            else
            {
                // MandatoryUdfs is added only on success. It is "1" when the default entry has a
                // mandatory, modifiable UDF without a value, or when any CSCaseData constructor
                // set the flag.
                result.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode InsertCase(
            Session userSession,
            JsonNode request,
            ref UserAccess userAccess,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref string insertionKey)
        {
            // Creates a case under Parent_Key from the request's field and UDF values, enforces
            // mandatory fields, inserts the case, saves its note and UDFs, and answers with the
            // requested fields of the stored case. insertionKey receives the new key on success
            // and is left untouched otherwise. Fields defaults to just "Key", which is answered
            // from memory without a re-read.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("InsertCase"));

            string error = null;

            string sParentKey = JsonNode.getJsonString(request, "Parent_Key");
            string sSolutionNote = JsonNode.getJsonString(request, "SolutionNote");
            JsonNode udfValues = request["UdfValues"];
            bool bUdfsLoaded = false;
            String sUdfsLoaded = JsonNode.getJsonString(request, "UDFsLoaded");
            if (sUdfsLoaded != null)
            {
                // "0" means not loaded
                bUdfsLoaded = (sUdfsLoaded == "0");
            }
            bool bSolutionOpened = false;
            // SolutionTabOpened is on only for "1". Combined with a resolved status, it forms the
            // last argument of the mandatory-field check.
            String sSolutionOpened = JsonNode.getJsonString(request, "SolutionTabOpened");
            if (sSolutionOpened != null)
            {
                // "1" means opened
                bSolutionOpened = (sSolutionOpened == "1");
            }

            List<String> fieldList = new List<String>();

            // Entries whose stringValue is null are skipped, so only named fields reach the
            // response column list.
            if (request["Fields"] != null)
            {
                JsonNode fieldArray = request["Fields"];
                if (fieldArray != null)
                {
                    int fieldCount = fieldArray.Count;
                    for (int i = 0; i < fieldCount; i++)
                    {
                        String field = fieldArray[i].stringValue;
                        if (field != null)
                        {
                            fieldList.Add(field);
                        }
                    }
                }
            }
            else
            {
                fieldList.Add("Key");
            }

            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!currentUser.Rights.CustomerServiceInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }

            // This check runs after the rights check and overwrites its message, so a caller who
            // lacks rights and also omits Parent_Key sees only "Parent_Key must be specified".
            if (sParentKey == null || sParentKey.Length == 0)
            {
                error = "Parent_Key must be specified";
            }

            if (error == null)
            {
                if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                {
                    try
                    {
                        AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        String Login = (String)userSession["SYS_LoginString"];
                        // The address book key from the session is used as the language key for
                        // field labels, which are set just before the mandatory-field check.
                        string languageKey = (string)userSession["SYS_AddressBookKey"];
                        CSCaseAccess ca = common1.CreateCSCaseAccess(Login);

                        // The new case exists only in memory under the parent key; nothing reaches
                        // storage until ca.Insert below.
                        CSCase c = new CSCase(sParentKey);

                        error = ApplyCaseChanges(userSession, ref userAccess, c, request);

                        String sContactKey = JsonNode.getJsonString(request, "Contact_Key");
                        // The contact key is set only when it is non-empty and the field is
                        // modifiable, so an empty value leaves the new case without a contact.
                        if (sContactKey != null && sContactKey.Length > 0 && c.ContactKey.Modifiable)
                        {
                            c.ContactKey.Value = (sContactKey);
                        }

                        if (error == null)
                        {
                            Dictionary<int, object> foundUdfModAboutToBeInserted = new Dictionary<int, object>();

                            //check for read-only fields
                            if (udfValues != null)
                            {
                                // UDF values sent by the client are gathered into an int-keyed
                                // map, which the default-entry step below tests against each
                                // field's OptionListId.
                                MaxUdf.PopulateUdfsFromJson(ref foundUdfModAboutToBeInserted, udfValues);
                            }

                            bool dummybool;
                            // The default entry is read so that the new case can inherit its
                            // categories and products/services values. Each of those two system
                            // fields that the client did not supply is added from the default
                            // entry, so client values win. For example, a request with categories
                            // but no products gets the default entry's products. The read also
                            // registers the default key in the session.
                            CSCaseList ol = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, ca, out dummybool);
                            if (ol.Count > 0)
                            {
                                CSCase defaultEntry = ol[0];

                                foreach (MxField field in defaultEntry.FieldList)
                                {
                                    int OptionListId = field.OptionListId;
                                    if (!foundUdfModAboutToBeInserted.ContainsKey(OptionListId))
                                    {
                                        if (OptionListId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES ||
                                            OptionListId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES)
                                        {
                                            MaxUdf.AddUdfValue(foundUdfModAboutToBeInserted, field, userSession);
                                        }
                                    }
                                }
                            }

                            //fills in listOfTableIDs with all table IDs that need updating
                            HashSet<Int32> listOfTableIDs = new HashSet<Int32>();
                            // AddIfTableSet decides from the filled map whether each table id
                            // joins listOfTableIDs, so inherited default values count the same as
                            // client values. Billing type and solution note are added by the same
                            // rules that resolve uses.
                            MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES, foundUdfModAboutToBeInserted, listOfTableIDs);
                            MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_GENERAL.CATEGORIES, foundUdfModAboutToBeInserted, listOfTableIDs);
                            if (c.FeeType.Value != 0)
                            {
                                listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_BILLING_TYPE);
                            }
                            if (sSolutionNote != null && sSolutionNote.Length > 0)
                            {
                                listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE);
                            }

                            // Labels are set before the case checks its own mandatory fields.
                            // MandatoryFieldChecker then receives the supplied table ids, true on
                            // this insert path where ModifyCase passes false, and whether the
                            // solution tab is open on a resolved status.
                            c.SetFieldLabels(languageKey);
                            c.CheckMandatoryFields();
                            error = MandatoryFieldChecker.CheckMandatoryFields(userSession, c, listOfTableIDs, ref udfAccess, ref sysUdfAccess, true, (bSolutionOpened && CaseHasResolvedStatus(c, ca)));

                            if (error == null)
                            {
                                // Insert runs before the note and UDFs are saved because both are
                                // written against c.Key. If a later call throws, the case already
                                // exists, but the response carries the exception error and
                                // insertionKey is not set.
                                ca.Insert(c);

                                // A note is saved whenever the key was sent, even when it is an
                                // empty string.
                                if (sSolutionNote != null)
                                {
                                    ca.SetSolutionNote(c, sSolutionNote);
                                }

                                if (bUdfsLoaded)
                                {
                                    MaxUdf.AddDefaultEntryUdfValues(userSession, foundUdfModAboutToBeInserted, ref udfAccess, c.Key);
                                }

                                // The final true marks this save as an insert; ModifyCase passes
                                // false to the same call.
                                MaxUdf.SaveUdfValues(c.Key, foundUdfModAboutToBeInserted, userSession, ref udfAccess, ref sysUdfAccess, true);

                                insertionKey = c.Key;

                                result.Add("Fields", new JsonNode(fieldList));

                                List<JsonNode> record = new List<JsonNode>();

                                // A bare ["Key"] field list is answered from memory. Any other
                                // list re-reads the case by key with its system UDFs, so that
                                // CSCaseData reports stored values and AddAddressPhoneEmail can
                                // fill the derived columns.
                                if (fieldList.Count == 1 && fieldList[0] == "Key")
                                {
                                    record.Add(new JsonNode(c.Key));
                                }
                                else
                                {

                                    CSCaseList cl = ca.ReadListFull(MxSearchString.MakeKEY(c.Key), GetSystemUdfTypeIds(true), 1);
                                    // If the re-read finds nothing, Data is an empty row while
                                    // Fields still lists the requested names.
                                    if (cl.Count > 0)
                                    {
                                        c = cl[0];

                                        CSCaseData amData = new CSCaseData(c, ca, userSession, ref userAccess, ref resAccess, ref optionAccess, ref udfAccess, ref sysUdfAccess, true, false, ref dummybool);
                                        List<MaxSearchableData> foundCases = new List<MaxSearchableData>();
                                        foundCases.Add(amData);
                                        CSCaseData.AddAddressPhoneEmail(userSession, foundCases); // generate description

                                        foreach (string field in fieldList)
                                        {
                                            record.Add(amData[field]);
                                        }
                                    }
                                }

                                result.Add("Data", new JsonNode(record));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception inside the session block, including the time offset
                        // unboxing in ApplyCaseChanges and the storage calls, is reported with its
                        // message.
                        error = "Exception inserting Customer Service case: " + ex.Message;
                    }

                }
                else
                {
                    error = "Unable to access the user session";
                }
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode ModifyCase(
            Session userSession,
            JsonNode request,
            ref UserAccess userAccess,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess)
        {
            // Updates an existing case, or the user's default entry, identified by Key. With an
            // Action it delegates to PerformCaseAction; otherwise it applies field and UDF
            // changes, runs mandatory checks for ordinary cases, saves, and stores the note. Both
            // paths end by answering with the requested fields, re-read from storage unless only
            // Key was asked for.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("ModifyCase"));

            string error = null;

            String sKey = JsonNode.getJsonString(request, "Key");
            String sSolutionNote = JsonNode.getJsonString(request, "SolutionNote");
            String sAction = JsonNode.getJsonString(request, "Action");
            JsonNode udfValues = request["UdfValues"];
            bool bSolutionOpened = false;
            String sSolutionOpened = JsonNode.getJsonString(request, "SolutionTabOpened");
            if (sSolutionOpened != null)
            {
                // "1" means opened
                bSolutionOpened = (sSolutionOpened == "1");
            }


            List<String> fieldList = new List<String>();

            if (request["Fields"] != null)
            {
                JsonNode fieldArray = request["Fields"];
                if (fieldArray != null)
                {
                    int fieldCount = fieldArray.Count;
                    for (int i = 0; i < fieldCount; i++)
                    {
                        String field = fieldArray[i].stringValue;
                        if (field != null)
                        {
                            fieldList.Add(field);
                        }
                    }
                }
            }
            else
            {
                fieldList.Add("Key");
            }

            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!currentUser.Rights.CustomerServiceModify.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
            }

            // As in InsertCase, the missing-key message replaces any rights message.
            if (sKey == null || sKey.Length == 0)
            {
                error = "Key must be specified";
            }
            if (error == null)
            {
                if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                {
                    try
                    {
                        AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        String login = (String)userSession["SYS_LoginString"];
                        CSCaseAccess ca = common1.CreateCSCaseAccess(login);

                        //make sure languages are populated
                        ca.PopulateFieldLabels = true;

                        // A key registered by ReadDefaultEntryAsList in this session is treated as
                        // the default entry. It is read again through the default-entry path
                        // instead of by key, and it can later be saved through
                        // SetDefaultCSCaseEntry.
                        bool isDefaultEntry = MaxDefaultEntryTracker.IsDefaultEntryKey(userSession, sKey);
                        CSCaseList cl = null;
                        bool dummybool;
                        if (isDefaultEntry)
                        {
                            cl = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, ca, out dummybool);
                        }
                        else
                        {
                            cl = ca.ReadListFull(MxSearchString.MakeKEY(sKey), GetSystemUdfTypeIds(true), 1);
                        }

                        // Exactly one case must come back; zero or several matches fall through to
                        // the deleted-by-another-user message.
                        if (cl.Count == 1)
                        {
                            CSCase c = cl[0];

                            // The action path never runs ApplyCaseChanges, the UDF save or the
                            // insert-style mandatory check. Only the values that PerformCaseAction
                            // reads from the request take effect.
                            if (sAction != null && sAction.Length > 0)
                            {
                                error = PerformCaseAction(userSession, ref userAccess, ref udfAccess, ref sysUdfAccess,
                                    ca, c, sSolutionNote, request, sAction);
                            }
                            else
                            {
                                error = ApplyCaseChanges(userSession, ref userAccess, c, request);
                                if (error == null)
                                {
                                    Dictionary<int, object> foundUdfMod = new Dictionary<int, object>();

                                    //check for read-only fields
                                    if (udfValues != null)
                                    {
                                        MaxUdf.PopulateUdfsFromJson(ref foundUdfMod, udfValues);
                                    }

                                    //fills in listOfTableIDs with all table IDs that need updating
                                    HashSet<Int32> listOfTableIDs = new HashSet<Int32>();
                                    bool bFoundProductsUdf = false;
                                    bool bFoundCategoriesUdf = false;
                                    // Scanning the loaded case's FieldList records whether it
                                    // already carries the products/services and categories system
                                    // fields. Those flags go to AddIfTableSet as a fourth
                                    // argument, a form that InsertCase does not use.
                                    foreach (MxField field in c.FieldList)
                                    {
                                        int OptionListId = field.OptionListId;
                                        if (OptionListId == (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES)
                                        {
                                            bFoundProductsUdf = true;
                                        }
                                        if (OptionListId == (int)SYSTEM_TYPEID_GENERAL.CATEGORIES)
                                        {
                                            bFoundCategoriesUdf = true;
                                        }

                                    }
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES, foundUdfMod, listOfTableIDs, bFoundProductsUdf);
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_GENERAL.CATEGORIES, foundUdfMod, listOfTableIDs, bFoundCategoriesUdf);

                                    // The default entry skips the billing, solution-note and
                                    // mandatory-field checks; only ordinary cases are validated
                                    // before saving.
                                    if (!isDefaultEntry)
                                    {
                                        if (c.FeeType.Value != 0)
                                        {
                                            listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_BILLING_TYPE);
                                        }
                                        if (sSolutionNote != null && sSolutionNote.Length > 0)
                                        {
                                            listOfTableIDs.Add((int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE);
                                        }

                                        //gets any newly added mandatory fields that this user isn't allowed to fill out
                                        c.CheckMandatoryFields();
                                        error = MandatoryFieldChecker.CheckMandatoryFields(userSession, c, listOfTableIDs, ref udfAccess, ref sysUdfAccess, false, (bSolutionOpened && CaseHasResolvedStatus(c, ca)));
                                    }

                                    if (error == null)
                                    {
                                        // Saving branches on both the tracker result and the
                                        // runtime type. Only a DefaultCSCaseEntry goes through
                                        // SetDefaultCSCaseEntry for the logged-in user; every
                                        // other case is a normal Update.
                                        if (isDefaultEntry && c is DefaultCSCaseEntry)
                                        {
                                            ca.SetDefaultCSCaseEntry((DefaultCSCaseEntry)c, ca.GetLoggedInUserKey());
                                        }
                                        else
                                        {
                                            ca.Update(c);
                                        }

                                        if (sSolutionNote != null)
                                        {
                                            ca.SetSolutionNote(c, sSolutionNote);
                                        }
                                        // UDF changes are saved after the case itself, with false
                                        // marking the call as a modify.
                                        MaxUdf.SaveUdfValues(c.Key, foundUdfMod, userSession, ref udfAccess, ref sysUdfAccess, false);
                                    }
                                }
                            }

                            // Reached after either path. An action or save that returned an error
                            // skips the response row.
                            if (error == null)
                            {
                                result.Add("Fields", new JsonNode(fieldList));

                                List<JsonNode> record = new List<JsonNode>();

                                if (fieldList.Count == 1 && fieldList[0] == "Key")
                                {
                                    record.Add(new JsonNode(c.Key));
                                }
                                else
                                {
                                    // The response re-reads through the same route used to load
                                    // the case, so the default entry is rebuilt from its
                                    // definitions and an ordinary case from storage.
                                    cl = null;
                                    if (isDefaultEntry)
                                    {
                                        cl = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, ca, out dummybool);
                                    }
                                    else
                                    {
                                        cl = ca.ReadListFull(MxSearchString.MakeKEY(c.Key), GetSystemUdfTypeIds(true), 1);
                                    }

                                    if (cl.Count > 0)
                                    {
                                        c = cl[0];
                                        // Needed for definite assignment. On the key-read path
                                        // dummybool was never set, and a ref argument must be
                                        // assigned before the call.
                                        dummybool = false;
                                        CSCaseData csData = new CSCaseData(c, ca, userSession, ref userAccess, ref resAccess, ref optionAccess, ref udfAccess, ref sysUdfAccess, true, false, ref dummybool);
                                        foreach (string field in fieldList)
                                        {
                                            record.Add(csData[field]);
                                        }
                                    }
                                }
                                result.Add("Data", new JsonNode(record));
                            }
                        }
                        else
                        {
                            // Zero or several matches both land here, including a tracked default
                            // key whose user no longer has a default entry.
                            error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                        }

                    }
                    catch (Exception ex)
                    {
                        error = "Exception modifying Customer Service case: " + ex.Message;
                    }

                }
                else
                {
                    error = "Unable to access the user session";
                }
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode DeleteCase(
            Session userSession,
            JsonNode request,
            ref UserAccess userAccess)
        {
            // Deletes one case by key after a delete-rights check. The case is read with ReadList
            // and deleted only when exactly one matches. When nothing matches, no Error is added,
            // so the response looks the same as a successful delete.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("DeleteCase"));

            string error = null;

            String sKey = JsonNode.getJsonString(request, "Key");

            if (sKey == null || sKey.Length == 0)
            {
                error = "Key is missing";
            }

            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            // The rights check runs even when Key is missing, and its message replaces "Key is
            // missing".
            if (!currentUser.Rights.CustomerServiceDelete.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to delete this record.");
            }


            if (error == null)
            {
                // The outer catch covers creating the case access from session values, so a
                // session without the address book master reports the session message. Failures of
                // the read or the delete itself are reported with the exception text by the inner
                // catch.
                try
                {
                    AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    String Login = (String)userSession["SYS_LoginString"];
                    CSCaseAccess ca = common1.CreateCSCaseAccess(Login);

                    try
                    {
                        CSCaseList cl = ca.ReadList(MxSearchString.MakeKEY(sKey));
                        if (cl.Count == 1)
                        {
                            ca.Delete(cl[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "Exception deleting case: " + ex.Message;
                    }

                }
                catch
                {
                    error = "Unable to access the user's session";
                }
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseEmailNotification(
            Session userSession,
            JsonNode request,
            ref UdfAccess udfAccess)
        {
            // Looks up a case by key and returns an address-book email address for it. The
            // contact's best address is tried first, and when that yields an empty string the
            // parent entry's address is tried. udfAccess is created on first need and written back
            // through ref.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseEmailNotification"));

            string error = null;

            String sKey = JsonNode.getJsonString(request, "Key");

            if (sKey == null || sKey.Length == 0)
            {
                error = "Key is missing";
            }

            if (error == null)
            {
                try
                {
                    AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    String Login = (String)userSession["SYS_LoginString"];
                    CSCaseAccess ca = common1.CreateCSCaseAccess(Login);

                    try
                    {
                        CSCaseList cl = ca.ReadList(MxSearchString.MakeKEY(sKey));
                        if (cl.Count == 1)
                        {
                            CSCase c = cl[0];

                            string sAbEmail = "";
                            string sCaseOwnerEmail = "";
                            string sEmailBody = "";

                            if (udfAccess == null)
                            {
                                udfAccess = MaxUdf.GetUdfAccess(userSession);
                            }

                            if (c.ContactKey.Value.Length > 0)
                            {
                                sAbEmail = udfAccess.GetBestEmailAddress(c.ContactKey.Value, true, false);
                            }
                            // A case with no usable address on the contact falls back to the
                            // parent key; with neither, AbEmail is returned as "".
                            if (sAbEmail.Length == 0 && c.ParentKey.Length > 0)
                            {
                                sAbEmail = udfAccess.GetBestEmailAddress(c.ParentKey, true, false);
                            }


                            result.Add("AbEmail", new JsonNode(sAbEmail));
                            result.Add("CaseOwnerEmail", new JsonNode(sCaseOwnerEmail));
                            result.Add("EmailBody", new JsonNode(sEmailBody));
                        }
                        else
                        {
                            // A key that does not match exactly one case reports the
                            // deleted-by-another-user message instead of the email fields.
                            error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "Exception reading case: " + ex.Message;
                    }

                }
                catch
                {
                    error = "Unable to access the user's session";
                }
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseSearch(
            Session userSession,
            JsonNode searchRequest,
            ref ResourceAccess resAccess,
            ref OptionAccess optionAccess,
            ref UdfAccess udfAccess,
            ref UdfAccess sysUdfAccess,
            ref UserAccess userAccess)
        {
            // Entry point for client case searches. After a read-rights check, GetSearchHeaders
            // may override the defaults: ascending order, no sort fields, a page of 20 and the
            // application's MaximumRecords. It also records whether the client set the limit.
            // ExecuteCaseSearch then runs the search, or serves a later page when RequestID is
            // present, and MandatoryUdfs is added on success.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseSearch"));

            string error = null;

            //--- parse out the common headers ---
            bool isAscending = true;
            List<string> sortFields = null;
            int pageSize = 20;
            // The application-wide limit applies unless the request headers replace it. Only a
            // client-set limit suppresses the too-many-records error.
            int maxRecords = ApplicationSettings.instance.MaximumRecords;
            bool userSetMaxRecords = false;

            //check user rights
            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!currentUser.Rights.CustomerServiceRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Customer Service cases.");
            }
            else
            {
                error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref isAscending, ref pageSize, ref maxRecords, ref userSetMaxRecords);
            }
            //--------------------------------
            if (error == null)
            {
                bool bMandatoryUdfs = false;
                // bDefaultCase and bNewCase are both false, so this path always reads cases by
                // search string.
                error = ExecuteCaseSearch(userSession, searchRequest, ref result, ref udfAccess, ref sysUdfAccess, ref resAccess, ref optionAccess, ref userAccess, isAscending, pageSize, sortFields, false, false, maxRecords, userSetMaxRecords, out bMandatoryUdfs);
                if (error == null)
                {
                    result.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
                }
            }
            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseStatusList(
            Session userSession,
            JsonNode request,
            ref OptionAccess optionAccess,
            ref UserAccess userAccess)
        {
            // Returns case statuses as code/name pairs. With no Action, an empty one or
            // "CSStatusFilter", the full status list is read through optionAccess. "Assign",
            // "Resolve" and "Escalate" read the action-specific lists from the case access and
            // also return the current user's display name. Any other action returns an empty Data
            // list but still adds UserDisplayName.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseStatusList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList statusList = new OptionList();
            String sAction = JsonNode.getJsonString(request, "Action");

            if (sAction == null || sAction.Length == 0 || sAction.Equals("CSStatusFilter"))
            {
                // The full list is read with empty strings as filters, where
                // GetCaseStatusOptionList passes null for the same id.
                statusList = optionAccess.ReadList(82013, "", "", 0);
            }
            else
            {
                AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String Login = (String)userSession["SYS_LoginString"];
                CSCaseAccess ca = common1.CreateCSCaseAccess(Login);

                if (sAction == "Assign")
                {
                    statusList = ca.ReadStatusOptionListForAssign();
                }
                else if (sAction == "Resolve")
                {
                    statusList = ca.ReadStatusOptionListForResolve();
                }
                else if (sAction == "Escalate")
                {
                    statusList = ca.ReadStatusOptionListForEscalate();
                }

                // The display name is added only on the action branch, so the filter form of this
                // request never carries it.
                User tempUser = MaxUser.getCurrentUser(userSession, ref userAccess);
                result.Add("UserDisplayName", new JsonNode(tempUser.DisplayName));
            }
            // Data is built from whichever list the branches produced, which is still the empty
            // OptionList when the action matched none.
            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(statusList, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseTypeList(
            Session userSession,
            ref OptionAccess optionAccess)
        {
            // Returns the option list with this numeric id as code/name pairs under the same
            // Fields header as the other list requests. optionAccess is created from the session
            // on first need and handed back for reuse.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseTypeList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList list = optionAccess.ReadList(82014, "", "", 0);

            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(list, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseReasonList(
            Session userSession,
            ref OptionAccess optionAccess)
        {
            // Same shape as CaseTypeList, reading a different numeric option list id and tagging
            // the response CaseReasonList.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseReasonList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList list = optionAccess.ReadList(82015, "", "", 0);

            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(list, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseOriginList(
            Session userSession,
            ref OptionAccess optionAccess)
        {
            // Same shape as CaseTypeList, reading a different numeric option list id and tagging
            // the response CaseOriginList.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseOriginList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList list = optionAccess.ReadList(82016, "", "", 0);

            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(list, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseQueueList(
            Session userSession,
            ref OptionAccess optionAccess)
        {
            // Same shape as CaseTypeList, reading a different numeric option list id and tagging
            // the response CaseQueueList.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseQueueList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList list = optionAccess.ReadList(82017, "", "", 0);

            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(list, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseFeeTypeList(
            Session userSession,
            ref OptionAccess optionAccess)
        {
            // Same shape as CaseTypeList, reading a different numeric option list id and tagging
            // the response CaseFeeTypeList.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseFeeTypeList"));
            result.Add("Fields", FormatUtility.CodeNameFields());

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }

            OptionList list = optionAccess.ReadList(82020, "", "", 0);

            result.Add("Data", FormatUtility.CodeNamePairDataFromOptionList(list, userSession));

            return new JsonNode(result);
        }

        //------------------------------------------------------------

        public static JsonNode CaseNotificationOptions(
            Session userSession,
            ref OptionAccess optionAccess,
            JsonNode request)
        {
            // Tells the client which notification checkboxes to enable for a case action, with
            // three flags returned as "1" or "0". EmailAbEntryEnabled needs a recognised action
            // with a customer notification template plus an email on the contact or parent entry.
            // EmailAssignedUserEnabled needs only a recognised action. EmailCaseOwnerEnabled needs
            // a recognised action and bAssignedUserEmailEnabled. Any exception gives a single
            // error and none of the flags.
            Dictionary<string, JsonNode> result = new Dictionary<string, JsonNode>();
            result.Add("Type", new JsonNode("CaseNotificationOptions"));

            string error = null;

            bool bAssignedUserEmailEnabled = true;
            bool bAbEmailEnabled = false;
            bool bCaseOwnerEmailEnabled = false;
            bool bCustomerNotificationFormNameSpecified = false;

            //fields supplied by the client
            String caseKey = JsonNode.getJsonString(request, "Key");
            String action = JsonNode.getJsonString(request, "Action");

            try
            {
                AddressBookMaster common1 = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String Login = (String)userSession["SYS_LoginString"];
                CSCaseAccess ca = common1.CreateCSCaseAccess(Login);

                ca.PopulateFieldLabels = false;

                //fill in default values based on the assigned user and case owner

                if (caseKey != null && caseKey.Length > 0)
                {
                    CSCaseList ol = ca.ReadList(MxSearchString.MakeKEY(caseKey));
                    // Once a key is given, this flag starts false and turns true only when the
                    // user stored in CaseOwner has an email address in the sorted user list. A key
                    // that matches no case leaves it false. Without a key it stays true, so no Key
                    // with Action "Assign" yields "0", "1", "1".
                    bAssignedUserEmailEnabled = false;
                    if (ol.Count == 1)
                    {
                        CSCase c = ol[0];

                        //default for AssignedUserEmail
                        String assignedToKey = c.CaseOwner.Value;
                        if (assignedToKey.Length > 0)
                        {
                            if (optionAccess == null)
                            {
                                optionAccess = MaxUser.GetOptionAccess(userSession);
                            }
                            ArrayList users = optionAccess.GetSortedUserList();
                            foreach (OptionListUser user in users)
                            {
                                if (user.sUserKey == assignedToKey && user.sEmailAddress.Length > 0)
                                {
                                    bAssignedUserEmailEnabled = true;
                                }
                            }
                        }

                        // Default for bAbEmailEnabled
                        // Note: this only sets bAbEmailEnabled = TRUE if an Ab exists and has an email

                        AbEntryAccess abAccess = common1.CreateAbEntryAccess(Login);
                        abAccess.PopulateFieldLabels = false;

                        List<String> keys = new List<string>();
                        // Only one key is searched: the contact when the case has one, otherwise
                        // the parent entry.
                        if (c.ContactKey.Value.Length > 0)
                        {
                            keys.Add(MxSearchString.MakeKEY(c.ContactKey.Value));
                        }
                        else if (c.ParentKey.Length > 0)
                        {
                            keys.Add(MxSearchString.MakeKEY(c.ParentKey));
                        }

                        ArrayList emailFieldList = new ArrayList();
                        emailFieldList.Add(SYSTEM_TYPEID_AB.EMAIL1);
                        emailFieldList.Add(SYSTEM_TYPEID_AB.EMAIL2);
                        emailFieldList.Add(SYSTEM_TYPEID_AB.EMAIL3);

                        // The read requests the three email fields with 0 as the limit, and any
                        // non-empty value among them enables the address-book email.
                        AbEntryList entries = abAccess.ReadListFull(MxSearchString.MakeOR(keys.ToArray()), emailFieldList, 0 /*all matching records*/);

                        if (entries.Count > 0)
                        {
                            foreach (AbEntry e in entries)
                            {
                                foreach (MxField f in e.FieldList)
                                {
                                    int id = f.OptionListId;
                                    if (id == (int)SYSTEM_TYPEID_AB.EMAIL1 || id == (int)SYSTEM_TYPEID_AB.EMAIL2 || id == (int)SYSTEM_TYPEID_AB.EMAIL3)
                                    {
                                        String email = f.ToString();
                                        if (email.Length > 0)
                                        {
                                            bAbEmailEnabled = true;
                                        }
                                    }
                                }
                            }
                        }

                    }
                }

                // Action matching is exact. An unknown or missing action leaves the case-owner and
                // template flags false, which turns all three results to "0".
                if (action != null)
                {
                    if (action == "Assign")
                    {
                        bCaseOwnerEmailEnabled = true;
                        bCustomerNotificationFormNameSpecified = ca.IsCustomerNotificationTemplateDefinedForCSCaseAssign();
                    }
                    if (action == "Escalate")
                    {
                        bCaseOwnerEmailEnabled = true;
                        bCustomerNotificationFormNameSpecified = ca.IsCustomerNotificationTemplateDefinedForCSCaseEscalate();
                    }
                    if (action == "Resolve")
                    {
                        bCaseOwnerEmailEnabled = true;
                        bCustomerNotificationFormNameSpecified = ca.IsCustomerNotificationTemplateDefinedForCSCaseResolve();
                    }
                }

                String EmailAbEntryEnabled = (bCustomerNotificationFormNameSpecified && bAbEmailEnabled) ? "1" : "0";
                String EmailAssignedUserEnabled = bCaseOwnerEmailEnabled ? "1" : "0";
                String EmailCaseOwnerEnabled = (bCaseOwnerEmailEnabled && bAssignedUserEmailEnabled) ? "1" : "0";
                result.Add("EmailAbEntryEnabled", new JsonNode(EmailAbEntryEnabled));
                result.Add("EmailAssignedUserEnabled", new JsonNode(EmailAssignedUserEnabled));
                result.Add("EmailCaseOwnerEnabled", new JsonNode(EmailCaseOwnerEnabled));

            }
            catch
            {
                // Failures while reading the case, the users, the address book entries or the
                // templates all collapse into this one message.
                error = "Error reading case or templates";
            }

            if (error != null)
            {
                result.Add("Error", new JsonNode(error));
            }
            return new JsonNode(result);
        }

        //------------------------------------------------------------

    }

    //------------------------------------------------------------
}
