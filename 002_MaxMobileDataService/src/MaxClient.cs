/*
 * Turns JSON requests into address book operations: searching clients, finding likely duplicates,
 * logging a note against clients matched by phone or email, serving default-entry templates for
 * new records, and inserting, modifying and deleting entries. Each public handler starts a result
 * dictionary with a "Type" key, checks the user's rights, hands the work to a private Execute
 * method or does it inline, adds "Error" when the error string is set, and wraps the dictionary in
 * a JsonNode. The handlers share state through the Session, which must already hold the address
 * book master and login string. They also share the ref access objects, which are created on first
 * use and handed back to the caller for reuse. Search results return only the first page; longer
 * lists are cached under a RequestID, and a later request carrying that ID is answered from the
 * cache instead of searching again.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// Holds only static members and has no fields of its own. Every piece of state a handler needs
    /// arrives through the Session, the request node or the ref access parameters, which any
    /// handler may fill in when they are null.
    /// </summary>
    public class MaxClient
    {
        /// <summary>
        /// Builds the system field type ID list that the search reads pass to ReadListFull with the
        /// search string. When needValues is true the list holds every SYSTEM_TYPEID_AB value cast
        /// to int, in the order Enum.GetValues returns them. When it is false the list is empty.
        /// Callers set the flag from the requested fields, or always pass true when they need udf
        /// values.
        /// </summary>
        internal static ArrayList GetSystemUdfTypeIds(bool needValues)
        {
            // A non-generic ArrayList, so each enum value is stored as a boxed int. This type
            // matches the parameter ReadListFull takes.
            ArrayList types = new ArrayList();
            if (needValues)
            {
                // we need the values for some non-searchable field calculations
                foreach (SYSTEM_TYPEID_AB sysTypeAb in Enum.GetValues(typeof(SYSTEM_TYPEID_AB)))
                {
                    types.Add((int)sysTypeAb);
                }
            }
            // The list returned is always a new one and is never null, even when empty.
            return types;
        }
        /// <summary>
        /// Passes an empty entry type to the full overload. An empty string matches none of the
        /// Company, Contact or Individual branches, so every user udf definition is kept.
        /// InsertClient and ModifyClient use this form because they want the default entry with all
        /// of its udfs.
        /// </summary>
        static private AbEntryList ReadDefaultEntryAsList(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, AbEntryAccess abAccess, out bool bMandatoryUdfs)
        {
            // The out flag is forwarded so that it is still assigned on every return path.
            return ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, abAccess, out bMandatoryUdfs, "");
        }
        /// <summary>
        /// Returns a list holding the logged-in user's default entry with its udf fields attached,
        /// or an empty list when the user has none. User udf definitions are filtered by
        /// defaultEntryType, while system udfs are always added. The method creates either udf
        /// access object on first use, and because they are ref parameters the caller keeps them.
        /// It also records the entry's key in MaxDefaultEntryTracker, and ModifyClient depends on
        /// that record to spot default-entry edits later in the same session.
        /// </summary>
        static private AbEntryList ReadDefaultEntryAsList(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, AbEntryAccess abAccess, out bool bMandatoryUdfs, String defaultEntryType)
        {
            // Starts empty, so a user without a default entry gets a zero-count list rather than
            // null.
            AbEntryList results = new AbEntryList();
            // Reads the entry keyed by the logged-in user, so the result depends on who is signed
            // in and not on the request.
            DefaultEntry oDefaultEntry = abAccess.ReadDefaultEntry(abAccess.GetLoggedInUserKey());

            // Assigned before the null check because an out parameter must be set on every path,
            // including the case with no default entry.
            bMandatoryUdfs = false;
            if (oDefaultEntry != null)
            {
                // Converted to the address book key form once and used for both udf reads below.
                // The same conversion is repeated before the key is recorded in the tracker.
                String abEntryKey = AbEntry.ToAbEntryKey(oDefaultEntry.Key);
                // Created only on first use. The new object is written back through the ref
                // parameter, so later handlers in the same request chain reuse it.
                if (udfAccess == null)
                {
                    udfAccess = MaxUdf.GetUdfAccess(userSession);
                }

                // Reads the user udf definitions together with their values for this entry, and
                // the loop below copies those values onto the default entry.
                UdfDefinitionList udfs = udfAccess.ReadUdfDefinitionAndUdfList(abEntryKey, false);
                bool bInclude;
                foreach (UdfDefinition udf in udfs)
                {
                    // Reset for each definition. When defaultEntryType is none of the three names
                    // below, for example "" or "DefaultEntry", it stays true and the definition is
                    // kept.
                    bInclude = true;

                    // Each type keeps only the definitions that AbEntryAccess says apply to that
                    // kind of record. For example, with "Contact", a definition that applies only
                    // to companies is skipped entirely and cannot raise the mandatory flag.
                    if (defaultEntryType == "Company")
                    {
                        bInclude = AbEntryAccess.UdfDefinitionAppliesToCompany(udf);
                    }
                    else if (defaultEntryType == "Contact")
                    {
                        bInclude = AbEntryAccess.UdfDefinitionAppliesToContact(udf);
                    }
                    else if (defaultEntryType == "Individual")
                    {
                        bInclude = AbEntryAccess.UdfDefinitionAppliesToIndividual(udf);
                    }
                    if (bInclude)
                    {
                        // A definition that carries a Field is added to the entry's FieldList.
                        // InsertClient later walks that list to fill in udf values the request
                        // left out.
                        if (udf.Field != null)
                        {
                            oDefaultEntry.FieldList.Add(udf.Field);
                        }
                        else if (udf.Mandatory && udf.Modifiable)
                        {
                            bMandatoryUdfs = true;
                        }
                    }
                }
                // System udfs are created on first use in the same way, and they are not filtered
                // by entry type.
                if (sysUdfAccess == null)
                {
                    sysUdfAccess = MaxUdf.GetSysUdfAccess(userSession);
                }
                UdfDefinitionList sysUdfs = sysUdfAccess.ReadUdfDefinitionAndUdfList(abEntryKey, false);
                // Only system definitions that carry a Field are added. System definitions never
                // set the mandatory flag.
                foreach (UdfDefinition sysUdf in sysUdfs)
                {
                    if (sysUdf.Field != null)
                    {
                        oDefaultEntry.FieldList.Add(sysUdf.Field);
                    }
                }

                // The entry goes into the list only after all udf fields are attached, so callers
                // see it complete.
                results.Add(oDefaultEntry);

                String sUserOptionKey = AbEntry.ToAbEntryKey(oDefaultEntry.Key);
                // Records the key in the session so that ModifyClient can later recognise an edit
                // to this default entry and save it with SetDefaultEntry instead of Update.
                MaxDefaultEntryTracker.AddDefaultEntryKey(userSession, sUserOptionKey);
            }
            return results;
        }
        /// <summary>
        /// Core search shared by ClientSearch, ClientDefaultEntry and the New handlers. It reads
        /// entries either as the default entry (when defaultEntryType is set) or by search string,
        /// filters them by ReportsToKey and by recent phone, wraps each in MaxClientData, sorts,
        /// writes the first page into searchResult and caches the rest. Failures are reported only
        /// through the ref error string. Because searchResult is filled with Dictionary.Add,
        /// callers must not already hold the keys "Fields", "Data", "Total", "Page" or "RequestID",
        /// or Add will throw.
        /// </summary>
        static private void ExecuteClientSearch(Session userSession, JsonNode searchRequest, ref Dictionary<String, JsonNode> searchResult, String sSearchString, String defaultEntryType, List<string> sortFields,
ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bSortAscending, int pageSize, ref String error, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess, bool bSearchingByKey, out bool bMandatoryUdfs, int maximumEntries, bool userSetMaximumEntries, bool bRecentPhoneSearch)
        {
            // The raw search string is logged before any session check, so it is logged even when
            // the session turns out to be unusable.
            Logging.Write(userSession, "Search String: " + sSearchString);
            // Set before the session check because the else branch returns without touching it,
            // and out parameters must be assigned on every path.
            bMandatoryUdfs = false;
            // Both session values are required. If either is missing, no read happens and the
            // "Unable to access user session" error is set.
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];

                List<MaxSearchableData> listResults = new List<MaxSearchableData>();
                // ParentKey is passed to every MaxClientData built below as its criteria key.
                String sCriteriaKey = JsonNode.getJsonString(searchRequest, "ParentKey");
                String module = JsonNode.getJsonString(searchRequest, "Module");
                // When ReportsToKey is present, the child filter further down drops the entry with
                // that key and any entry whose ContactNumber is zero.
                String reportsToKey = JsonNode.getJsonString(searchRequest, "ReportsToKey");

                // Uses the requested column list if one was sent, otherwise the default list from
                // MaxClientData. The same list decides what is read and the column order of every
                // row.
                List<String> fields = null;
                if (searchRequest["Fields"] != null)
                {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                }
                else
                {
                    fields = MaxClientData.InitFields();
                }

                bool bReadOnly = false;

                bool bUdfValues = false;
                // Scans the requested fields for the two that change how entries are read. For
                // example, ["Key","Email_1"] sets bUdfValues, so the read asks for every system
                // type ID. ["Key","ReadOnly"] leaves bUdfValues false but enables the rights
                // lookup when exactly one entry is found.
                foreach (String field in fields)
                {
                    switch (field)
                    {
                        case "ReadOnly":
                            bReadOnly = true;
                            break;
                        case "Email_1":
                        case "Email_2":
                        case "Email_3":
                        case "Web_Site":
                        case "UdfValues":
                            bUdfValues = true;
                            break;
                    }
                }
                // Empty unless one of the udf-backed columns was requested.
                ArrayList types = GetSystemUdfTypeIds(bUdfValues);
                try
                {
                    // A new AbEntryAccess is created for each call from the session's login
                    // string.
                    AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                    // Labels are left unpopulated for search reads. ModifyClient turns them on for
                    // its single-entry read.
                    abAccess.PopulateFieldLabels = false;
                    AbEntryList abEntries = null;
                    // An entry type takes priority over any search string. ClientDefaultEntry and
                    // the New handlers pass a type and a null search string, so they always get
                    // the user's default entry, filtered for that type.
                    if (defaultEntryType != null)
                    {
                        abEntries = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, abAccess, out bMandatoryUdfs, defaultEntryType);
                    }
                    else
                    if (sSearchString != null)
                    {
                        // The read is capped at maximumEntries. Reaching that cap is what the
                        // "#ERROR00" check after the try block looks for.
                        abEntries = abAccess.ReadListFull(sSearchString, types, maximumEntries);
                    }
                    else
                    {
                        // A null search string is sent as an empty one, with the same type list
                        // and cap.
                        abEntries = abAccess.ReadListFull("", types, maximumEntries);
                    }
                    if (abEntries.Count > 0)
                    {
                        EntityRightsAccess erAccess = null;
                        // An EntityRightsAccess is created only when exactly one entry came back
                        // and "ReadOnly" was requested. In every other case MaxClientData gets
                        // null for it.
                        if (abEntries.Count == 1)
                        {
                            if (bReadOnly)
                            {
                                erAccess = addressBookMaster.CreateEntityRightsAccess(loginString);
                            }
                        }

                        string phoneNumber = null;
                        // For a recent-phone search the phone is taken from the "Basic" criteria
                        // and simplified once, outside the loop. If the criteria are another type
                        // or carry no Phone, phoneNumber stays null and every entry passes the
                        // phone filter.
                        if (bRecentPhoneSearch)
                        {
                            var criteria = searchRequest["Criteria"];
                            String searchType = JsonNode.getJsonString(criteria, "SearchType");
                            if (searchType == "Basic")
                            {
                                String criteriaPhone = JsonNode.getJsonString(criteria, "Phone");
                                if (criteriaPhone != null)
                                {
                                    phoneNumber = MaxSearchString.SimplifyPhoneNumberMaxMobile(criteriaPhone);
                                }
                            }
                        }

                        foreach (AbEntry abEntry in abEntries)
                        {
                            // With no ReportsToKey, every entry counts as a child. With
                            // ReportsToKey "K1", the entry keyed K1 is dropped, an entry K2 with
                            // ContactNumber 0 is dropped, and an entry K3 with ContactNumber 2 is
                            // kept.
                            bool isChild = reportsToKey == null || reportsToKey.Length == 0 || (AbEntry.ToAbEntryKey(abEntry.Key) != reportsToKey && abEntry.ContactNumber.Value != 0);
                            // For a recent phone search, only the entries that match the phone number are kept
                            bool singlePhoneMatch = phoneNumber == null || CheckSinglePhoneMatch(abEntry, phoneNumber);
                            if (singlePhoneMatch)
                            {
                                if (isChild)
                                {
                                    // bMandatoryUdfs is passed by ref, so any entry's construction
                                    // may change the flag that the caller reports.
                                    listResults.Add(new MaxClientData(abEntry, userSession, erAccess, ref resAccess, ref optionAccess, ref userAccess, bSearchingByKey, abAccess, ref udfAccess, ref sysUdfAccess, defaultEntryType, sCriteriaKey, bSortAscending, ref bMandatoryUdfs));
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any exception during the read or the wrapping is replaced by one generic
                    // message. Entries already added stay in listResults, but the output block
                    // below is skipped because error is now set.
                    error = "Error reading Address Book entries";
                }
                // When the result count reaches the cap and the cap came from settings rather than
                // from the user or a saved search, "#ERROR00" replaces any earlier error. For
                // example, with a cap of 500 and 500 results, no rows are returned. Exactly
                // reaching the cap counts.
                if (listResults.Count >= maximumEntries && !userSetMaximumEntries)
                {
                    error = "#ERROR00";
                }
                else if (listResults.Count == 0 && reportsToKey != null && reportsToKey.Length > 0)
                {
                    error = Message.GetMessage(userSession, "There are no other contacts available.");
                }
                if (error == null)
                {
                    // do the final sort
                    int resultCount = listResults.Count;
                    // Sorting is skipped for zero or one result and when no sort fields were
                    // given. The sorter is given the first item, presumably to inspect how the
                    // fields are laid out.
                    if (resultCount > 1 && sortFields != null)
                    {
                        MaxSorter maxSorter = new MaxSorter(sortFields, bSortAscending, listResults[0]);
                        listResults.Sort(maxSorter);
                    }

                    // The column list is echoed so the client can map each row's values, which are
                    // added in the same order.
                    searchResult.Add("Fields", new JsonNode(fields));
                    List<JsonNode> dataList = new List<JsonNode>();

                    // Only the first page is serialised. For example, with pageSize 20 and 45
                    // results, rows 0 to 19 are sent, "Total" is "45" and the full list is cached.
                    // With 12 results, all 12 are sent and nothing is cached.
                    for (int i = 0; i < pageSize && i < resultCount; i++)
                    {
                        // Every item added above is a MaxClientData, so the cast holds for this
                        // list.
                        MaxClientData item = (MaxClientData)listResults[i];
                        List<JsonNode> itemList = new List<JsonNode>();
                        foreach (String field in fields)
                        {
                            // The indexer returns one JsonNode per requested field, which keeps
                            // each row aligned with "Fields".
                            itemList.Add(item[field]);
                        }
                        dataList.Add(new JsonNode(itemList));
                    }
                    searchResult.Add("Data", new JsonNode(dataList));
                    // The count is sent as a string, like every other value in this result.
                    searchResult.Add("Total", new JsonNode(resultCount.ToString()));
                    // Paging state is only created when there is more than one page. "Page" is "0"
                    // because the first page was just sent.
                    if (resultCount > pageSize)
                    {
                        searchResult.Add("Page", new JsonNode("0"));
                        // The whole sorted list is cached together with the page size and page 0,
                        // keyed by the returned request ID. It is cached under the "ClientSearch"
                        // category with the request's Module value.
                        String requestId = CachedSearch.CacheSearch(userSession, new CachedSearch(listResults, pageSize, 0, fields), "ClientSearch", module);
                        searchResult.Add("RequestID", new JsonNode(requestId));
                    }
                }
            }
            else
            {
                // Reached only when the address book master or login string is missing from the
                // session.
                error = "Unable to access user session";
            }
        }

        /// <summary>
        /// Duplicate detection. Reads a broad set of entries by search string, sorts each one into
        /// exact or partial matches with MaxSearchString.CheckPartialExactMatch, and returns the
        /// exact matches if there are any, otherwise the partial ones. An "ExactMatch" flag tells
        /// the client which list it got. Paging and caching work as in ExecuteClientSearch.
        /// </summary>
        static private void ExecuteClientMatchingSearch(Session userSession, JsonNode searchRequest, ref Dictionary<String, JsonNode> searchResult, String sSearchString, List<string> sortFields,
            ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bSortAscending, int pageSize, ref String error, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess,
            int maximumEntries, bool userSetMaximumEntries)
        {
            Logging.Write(userSession, "Search String: " + sSearchString);

            // Needs the same two session values as the other searches, or no read happens.
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];
                List<MaxSearchableData> partialMatches = new List<MaxSearchableData>();
                List<MaxSearchableData> exactMatches = new List<MaxSearchableData>();

                // Used only as the module name when the result list is cached.
                string module = "CLIENT_MATCHING";

                // Fields come from the request or the MaxClientData defaults, and "ReadOnly" gets
                // no special handling here.
                List<String> fields = null;
                if (searchRequest["Fields"] != null)
                {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                }
                else
                {
                    fields = MaxClientData.InitFields();
                }

                // Unlike ExecuteClientSearch, udf values are always requested here, whatever
                // fields were asked for.
                bool bUdfValues = true;
                ArrayList types = GetSystemUdfTypeIds(bUdfValues);
                try
                {
                    AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                    abAccess.PopulateFieldLabels = false;
                    AbEntryList abEntries = null;

                    // we need to make sure that we search ALL of the contacts, so search with a higher limit
                    int searchLimit = maximumEntries;
                    // The read limit never drops below 1000. For example, a maximumEntries of 0,
                    // which SearchMatchingClients starts with, becomes 1000, and 2500 stays 2500.
                    // The number of matches kept is capped separately inside the loop.
                    if (searchLimit < 1000)
                    {
                        searchLimit = 1000;
                    }

                    if (sSearchString != null)
                    {
                        abEntries = abAccess.ReadListFull(sSearchString, types, searchLimit);
                    }
                    else
                    {
                        abEntries = abAccess.ReadListFull("", types, searchLimit);
                    }

                    if (abEntries.Count > 0)
                    {
                        // Stays null, so matched entries are wrapped without rights information.
                        EntityRightsAccess erAccess = null;

                        String firstName = JsonNode.getJsonString(searchRequest, "FirstName");
                        String lastName = JsonNode.getJsonString(searchRequest, "LastName");
                        String companyName = JsonNode.getJsonString(searchRequest, "CompanyName");
                        String keyToIgnore = JsonNode.getJsonString(searchRequest, "KeyToIgnore");
                        // An entry whose key equals KeyToIgnore is never counted as a match. An
                        // empty or missing value turns this exclusion off.
                        bool ignoreKey = keyToIgnore != null && keyToIgnore.Length > 0;
                        if (ignoreKey)
                        {
                            // Normalised with the same ToAbEntryKey conversion that is applied to
                            // each entry's key, so the two sides compare in the same form.
                            keyToIgnore = AbEntry.ToAbEntryKey(keyToIgnore);
                        }
                        JsonNode phones = searchRequest["Phones"];
                        JsonNode emails = searchRequest["Emails"];
                        String matchOnPhoneStr = JsonNode.getJsonString(searchRequest, "MatchOnPhone");
                        String matchOnEmailStr = JsonNode.getJsonString(searchRequest, "MatchOnEmail");
                        String searchCreateNewStr = JsonNode.getJsonString(searchRequest, "SearchCreateNew");
                        // Each option is on only when the request sends exactly "1". Any other
                        // value, or no value, turns it off.
                        bool matchOnPhone = matchOnPhoneStr != null && matchOnPhoneStr == "1";
                        bool matchOnEmail = matchOnEmailStr != null && matchOnEmailStr == "1";
                        bool searchCreateNew = searchCreateNewStr != null && searchCreateNewStr == "1";

                        // The name inputs are lowercased with the invariant culture once, before
                        // the loop, rather than once for each entry.
                        if (firstName != null)
                        {
                            firstName = firstName.ToLowerInvariant();
                        }
                        if (lastName != null)
                        {
                            lastName = lastName.ToLowerInvariant();
                        }
                        if (companyName != null)
                        {
                            companyName = companyName.ToLowerInvariant();
                        }

                        foreach (AbEntry abEntry in abEntries)
                        {
                            if (!ignoreKey || keyToIgnore != AbEntry.ToAbEntryKey(abEntry.Key))
                            {
                                // A maximumEntries of 0 means there is no cap on matches.
                                // Otherwise matching stops once the two lists together reach it.
                                // For example, with a cap of 5, after 3 exact and 2 partial
                                // matches the remaining entries are skipped, although the loop
                                // still runs through them.
                                if (maximumEntries == 0 || (exactMatches.Count + partialMatches.Count) < maximumEntries)
                                {
                                    // CheckPhoneMatch returns true when no phones were sent, so in
                                    // that case the phone does not narrow the match.
                                    bool phoneMatch = CheckPhoneMatch(abEntry, phones);

                                    //Exact matching logic is in MaxSearchString so we can share with Mobile (web service) logic.
                                    bool isExactMatch;
                                    bool isPartialMatch;
                                    MaxSearchString.CheckPartialExactMatch(abEntry, firstName, lastName, companyName, phones, emails, phoneMatch, matchOnPhone, matchOnEmail, searchCreateNew,
                                        out isExactMatch, out isPartialMatch);

                                    // A throwaway flag, because the matching search does not
                                    // report mandatory udfs.
                                    bool bMandatoryUdfs = false;
                                    // Exact takes precedence, so each entry lands in at most one
                                    // list.
                                    if (isExactMatch)
                                    {
                                        // Wrapped with no rights access, not as a key search, with
                                        // no default entry type and with no criteria key.
                                        exactMatches.Add(new MaxClientData(abEntry, userSession, erAccess, ref resAccess, ref optionAccess, ref userAccess, false, abAccess, ref udfAccess, ref sysUdfAccess, null, null, bSortAscending, ref bMandatoryUdfs));
                                    }
                                    else if (isPartialMatch)
                                    {
                                        partialMatches.Add(new MaxClientData(abEntry, userSession, erAccess, ref resAccess, ref optionAccess, ref userAccess, false, abAccess, ref udfAccess, ref sysUdfAccess, null, null, bSortAscending, ref bMandatoryUdfs));
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    // Any read or matching exception becomes this one message, and the output
                    // block below is skipped.
                    error = "Error reading Address Book entries";
                }
                String requestId;
                if (error == null)
                {
                    List<MaxSearchableData> listResults = null;

                    // Exact matches win outright. For example, with 2 exact and 7 partial matches,
                    // only the 2 exact ones are returned and "ExactMatch" is "1". With 0 exact and
                    // 7 partial, the 7 partial ones are returned and the flag is "0".
                    if (exactMatches.Count > 0)
                    {
                        listResults = exactMatches;
                    }
                    else
                    {
                        listResults = partialMatches;
                    }

                    // To be consistent with earlier versions of Max Mobile,
                    // Exact matches are Duplicates, Partial matches are not
                    searchResult.Add("ExactMatch", new JsonNode(exactMatches.Count > 0 ? "1" : "0"));

                    // do the final sort
                    int resultCount = listResults.Count;
                    // The same sort and first-page logic as ExecuteClientSearch, applied to
                    // whichever list was chosen.
                    if (resultCount > 1 && sortFields != null)
                    {
                        MaxSorter maxSorter = new MaxSorter(sortFields, bSortAscending, listResults[0]);
                        listResults.Sort(maxSorter);
                    }
                    searchResult.Add("Fields", new JsonNode(fields));
                    List<JsonNode> dataList = new List<JsonNode>();

                    // Rows are limited to pageSize, and each row follows the field order echoed in
                    // "Fields".
                    for (int i = 0; i < pageSize && i < resultCount; i++)
                    {
                        MaxClientData item = (MaxClientData)listResults[i];
                        List<JsonNode> itemList = new List<JsonNode>();
                        foreach (String field in fields)
                        {
                            itemList.Add(item[field]);
                        }
                        dataList.Add(new JsonNode(itemList));
                    }
                    searchResult.Add("Data", new JsonNode(dataList));
                    searchResult.Add("Total", new JsonNode(resultCount.ToString()));
                    // Remaining pages are cached under the "ClientSearch" category with module
                    // "CLIENT_MATCHING". That lets a follow-up request with a RequestID reach them
                    // through PagedResponse("ClientSearch").
                    if (resultCount > pageSize)
                    {
                        searchResult.Add("Page", new JsonNode("0"));
                        requestId = CachedSearch.CacheSearch(userSession, new CachedSearch(listResults, pageSize, 0, fields), "ClientSearch", module);
                        searchResult.Add("RequestID", new JsonNode(requestId));
                    }
                }
            }
            else
            {
                error = "Unable to access user session";
            }
        }
      
        // Logging Search
        // This is the search that is called when a phone number is clicked
        // (either through the date search or client detail screen)
        static private void ExecuteClientLoggingSearch(Session userSession, JsonNode searchRequest, ref Dictionary<String, JsonNode> searchResult, String sSearchString, List<string> sortFields,
            ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bSortAscending, int pageSize, ref String error, ref ResourceAccess resAccess, ref OptionAccess optionAccess,
            ref UserAccess userAccess, int maximumEntries, bool userSetMaximumEntries)
        {
            // Keeps the entries whose phones match the request, counts how many of them share each
            // requested phone or email, and then either inserts a note on each kept entry or
            // returns the entries that share a contact point as duplicates. Duplicate handling
            // applies only when exactly one phone or email is shared by two or more entries. A
            // SelectedKey from the request settles that case by keeping the chosen entry and
            // dropping the others that share the value.
            Logging.Write(userSession, "Search String: " + sSearchString);

            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];
                List<MaxSearchableData> searchResults = new List<MaxSearchableData>();
                // Used only as the module name if a duplicates list is cached.
                string module = "CLIENT_LOGGING";

                List<String> fields = null;
                if (searchRequest["Fields"] != null)
                {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                }
                else
                {
                    fields = MaxClientData.InitFields();
                }
                bool bUdfValues = true;

                ArrayList types = GetSystemUdfTypeIds(bUdfValues);
                // TextCol is the note body, Date an optional numeric date, SMS a flag, and
                // SelectedKey the entry the user picked from an earlier duplicates list.
                String textCol = JsonNode.getJsonString(searchRequest, "TextCol");
                String sDate = JsonNode.getJsonString(searchRequest, "Date");
                String SMS = JsonNode.getJsonString(searchRequest, "SMS");
                String sSelectedKey = JsonNode.getJsonString(searchRequest, "SelectedKey");
                JsonNode Phones = searchRequest["Phones"];
                JsonNode Emails = searchRequest["Emails"];
                // If we have phones, we match on phones, otherwise we match on Emails
                bool matchOnPhone = Phones != null && Phones.Count > 0;
                bool matchOnEmail = !matchOnPhone;
                // Only the exact value "1" marks the note as an SMS.
                bool isSMS = SMS != null && SMS == "1";

                // An empty note body is rejected before any read. This is the only input check in
                // the method that happens before reading.
                if (textCol == null || textCol.Length == 0)
                {
                    error = "TextCol must not be empty";
                }

                if (error == null)
                {
                    try
                    {
                        AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                        abAccess.PopulateFieldLabels = false;
                        AbEntryList abEntries = null;
                        if (sSearchString != null)
                        {
                            // The cap comes from GetSearchHeaders. InsertNoteToMatchingClients
                            // starts it at 0 and passes it on unchanged unless a header sets it.
                            abEntries = abAccess.ReadListFull(sSearchString, types, maximumEntries);
                        }
                        else
                        {
                            abEntries = abAccess.ReadListFull("", types, maximumEntries);
                        } 
                        if (abEntries.Count > 0)
                        {
                            EntityRightsAccess erAccess = null;
                            foreach (AbEntry abEntry in abEntries)
                            {
                                // Here we have to check phone match.  We've already checked for sSearch string (that they're searching
                                // for the clients phone number, but now we have to check for an exact match)
                                if (CheckPhoneMatch(abEntry, Phones))
                                {
                                    bool bMandatoryUdfs = false;
                                    // Wrapped without rights access and not as a key search. The
                                    // mandatory-udf result is discarded.
                                    searchResults.Add(new MaxClientData(abEntry, userSession, erAccess, ref resAccess, ref optionAccess, ref userAccess, false, abAccess, ref udfAccess, ref sysUdfAccess, null, null, bSortAscending, ref bMandatoryUdfs));
                                }
                            }
                        }
                    }
                    catch
                    {
                        // Any read exception becomes this one message, and no note is written.
                        error = "Error reading Address Book entries";
                    }
                }
                String requestId;
                if (error == null)
                {
                    // If there is only one client with that phone number, the note is logged to it
                    // and the duplicate screen is not displayed.
                    bool bMatchFound = searchResults.Count > 0;

                    // Keep track of whether or not we're displaying the duplicates dialog
                    bool bDuplicatesFound = false;
                    // Filled only in the duplicates case, where it holds the entries shown to the
                    // user.
                    List<MaxSearchableData> finalResults = new List<MaxSearchableData>();
                    if (bMatchFound)
                    {
                        // Now go through the records that match the search string and determine
                        // if there is more than one match to the phone number or e-mail
                        Dictionary<string, int> phoneEmailMatches = new Dictionary<string, int>();
                        List<string> searchStrings = new List<string>();
                        if (matchOnPhone)
                        {
                            for (int i = 0; i < Phones.Count; i++)
                            {
                                // Request phones are simplified with the
                                // SimplifyPhoneNumberMaxMobile variant, while stored phones use
                                // SimplifyPhoneNumber. Values that simplify to the same string
                                // collapse into one key, and empty results are skipped.
                                String phone = MaxSearchString.SimplifyPhoneNumberMaxMobile(Phones[i].stringValue);
                                if (phone.Length > 0 && !phoneEmailMatches.ContainsKey(phone))
                                {
                                    phoneEmailMatches.Add(phone, 0);
                                }
                            }
                            // The keys are copied into searchStrings, and the counting loop
                            // iterates that copy while it writes counts into the dictionary. This
                            // avoids enumerating the same dictionary that is being modified.
                            foreach (String key in phoneEmailMatches.Keys)
                            {
                                searchStrings.Add(key);
                            }
                            // so now go through searchResults, and count
                            foreach (MaxSearchableData result in searchResults)
                            {
                                MaxClientData clientData = (MaxClientData)result;
                                String phone1 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone1);
                                String phone2 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone2);
                                String phone3 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone3);
                                String phone4 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone4);
                                String ext1 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone1ext);
                                String ext2 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone2ext);
                                String ext3 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone3ext);
                                String ext4 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone4ext);

                                foreach (String currentString in searchStrings)
                                {
                                    if (CheckSinglePhoneMatch(currentString, phone1, phone2, phone3, phone4, ext1, ext2, ext3, ext4))
                                    {
                                        //increment
                                        phoneEmailMatches[currentString]++;
                                    }
                                }
                            }
                        }
                        else if (matchOnEmail)
                        {
                            for (int i = 0; i < Emails.Count; i++)
                            {
                                // Request emails are lowercased with the invariant culture, so
                                // matching ignores case. Stored emails are lowercased the same
                                // way.
                                String email = Emails[i].stringValue.ToLowerInvariant();
                                if (email.Length > 0 && !phoneEmailMatches.ContainsKey(email))
                                {
                                    phoneEmailMatches.Add(email, 0);
                                }
                            }
                            // Now go through all the results, and count the matches
                            foreach (MaxSearchableData result in searchResults)
                            {
                                MaxClientData clientData = (MaxClientData)result;
                                String email1 = clientData.m_email1.ToLowerInvariant();
                                String email2 = clientData.m_email2.ToLowerInvariant();
                                String email3 = clientData.m_email3.ToLowerInvariant();

                                // Each stored email slot is checked on its own, and only non-empty
                                // values that were requested are counted.
                                if (email1.Length > 0 && phoneEmailMatches.ContainsKey(email1))
                                {
                                    phoneEmailMatches[email1]++;
                                }
                                if (email2.Length > 0 && phoneEmailMatches.ContainsKey(email2))
                                {
                                    phoneEmailMatches[email2]++;
                                }
                                if (email3.Length > 0 && phoneEmailMatches.ContainsKey(email3))
                                {
                                    phoneEmailMatches[email3]++;
                                }
                            }
                        }

                        // Counts the keys shared by more than one entry and remembers the last
                        // such key seen. For example, counts {A:2, B:1} give one shared key, A,
                        // and trigger duplicate handling. Counts {A:2, B:3} give two, so notes go
                        // to every entry.
                        int numberOfMultiMatches = 0;
                        String keyWithMultimatches = null;
                        foreach (String key in phoneEmailMatches.Keys)
                        {
                            if (phoneEmailMatches[key] > 1)
                            {
                                numberOfMultiMatches++;
                                keyWithMultimatches = key;
                            }
                        }
                        // There is A MULTIPLE MATCH
                        if (numberOfMultiMatches == 1)
                        {
                            // Go through all the clients, and determine if they match the phone number,
                            // Only add an entry to the result list if they do
                            List<MaxSearchableData> resultsMatchingPhone = new List<MaxSearchableData>();
                            // Without a SelectedKey the user must choose, so the duplicates flag
                            // is raised and no note is inserted. With one, the choice is applied
                            // below and notes are written.
                            bool hasSelectedKey = sSelectedKey != null && sSelectedKey.Length > 0;
                            bDuplicatesFound = !hasSelectedKey;
                            foreach (MaxSearchableData result in searchResults)
                            {
                                MaxClientData clientData = (MaxClientData)result;
                                // Here phoneMatch means the entry carries the shared key, whether
                                // that key is a phone or an email.
                                bool phoneMatch = false;
                                if (matchOnPhone)
                                {
                                    String phone1 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone1);
                                    String phone2 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone2);
                                    String phone3 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone3);
                                    String phone4 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone4);
                                    String ext1 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone1ext);
                                    String ext2 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone2ext);
                                    String ext3 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone3ext);
                                    String ext4 = MaxSearchString.SimplifyPhoneNumber(clientData.m_phone4ext);
                                    // Tested against the single shared key only, not against every
                                    // requested phone.
                                    phoneMatch = CheckSinglePhoneMatch(keyWithMultimatches, phone1, phone2, phone3, phone4, ext1, ext2, ext3, ext4);
                                }
                                else if (matchOnEmail)
                                {
                                    String email1 = clientData.m_email1.ToLowerInvariant();
                                    String email2 = clientData.m_email2.ToLowerInvariant();
                                    String email3 = clientData.m_email3.ToLowerInvariant();
                                    // The key was lowercased when it was counted, so it is
                                    // compared with the lowercased stored emails.
                                    if (keyWithMultimatches == email1 || keyWithMultimatches == email2 || keyWithMultimatches == email3)
                                    {
                                        phoneMatch = true;
                                    }
                                }
                                // With a selection, entries that do not carry the shared key are
                                // kept, along with the selected one among those that do. For
                                // example, if X and Y share a phone, Z does not, and Y is
                                // selected, then notes go to Y and Z.
                                if (hasSelectedKey)
                                {
                                    if (!phoneMatch)
                                    {
                                        resultsMatchingPhone.Add(result);
                                    }
                                    else if (clientData.m_key == sSelectedKey)
                                    {
                                        resultsMatchingPhone.Add(result);
                                    }
                                }
                                else if (phoneMatch)
                                {
                                    // Without a selection, only the entries that share the key are
                                    // collected for the duplicates list.
                                    finalResults.Add(result);
                                }
                            }
                            // Now we possibly have a new list of searchResults
                            if (hasSelectedKey)
                            {
                                // Replaces the list that the note loop below iterates.
                                searchResults = resultsMatchingPhone;
                            }
                        }
                        // Notes are written whenever no duplicates list is being returned. That
                        // includes the cases with no shared key and with more than one shared key.
                        if (!bDuplicatesFound)
                        {
                            // Created once and used for every note insert below.
                            NoteAccess noteAccess = addressBookMaster.CreateNoteAccess(loginString);
                            foreach (MaxSearchableData searchableData in searchResults)
                            {
                                // Each insert has its own empty catch, so a failure on one entry
                                // does not stop the others and is not reported.
                                try
                                {
                                    MaxClientData data = (MaxClientData)searchableData;
                                    Note newNote = new Note(data.m_key);
                                    // Email and SMS notes store the raw text with type 7. Phone
                                    // notes use type 2 and prefix the text with "Phone Call: ",
                                    // the entry's name and a CRLF line break.
                                    if (matchOnEmail || isSMS)
                                    {
                                        newNote.Text.Value = textCol;
                                        newNote.Type.Value = 7;
                                    }
                                    else if (matchOnPhone)
                                    {
                                        String noteStart = "Phone Call: " + data.m_name + "\r\n";
                                        newNote.Text.Value = noteStart + textCol;
                                        newNote.Type.Value = 2;
                                    }
                                    // Unboxed as a double from the session. If the value is
                                    // missing or of another type, the cast throws, and the
                                    // per-note catch skips that note.
                                    double timeOffset = (double)userSession["SYS_TimeOffset"];
                                    // sDate is filled only once, when it is null, so every note
                                    // inserted in this loop gets the same timestamp.
                                    if (sDate == null)
                                    {
                                        // for added Call notes, use the current time
                                        DateTime now = DateTime.Now;
                                        sDate = FormatUtility.DateTimeToNumericDateTime(now);
                                    }
                                    // Converts the numeric date to a date-time string using the
                                    // session's time offset.
                                    newNote.DateTime.Value = FormatUtility.NumericDateToDateTimeString(sDate, timeOffset);
                                    noteAccess.Insert(newNote);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    // Both flags are always sent, as "1" or "0", whenever there was no error.
                    searchResult.Add("DuplicatesFound", new JsonNode(bDuplicatesFound ? "1" : "0"));
                    searchResult.Add("MatchFound", new JsonNode(bMatchFound ? "1" : "0"));
                    // Rows are returned only for the duplicates case. A logged note returns just
                    // the two flags.
                    if (bDuplicatesFound)
                    {
                        // do the final sort
                        int resultCount = finalResults.Count;
                        // The same sort and first-page logic as the other searches, applied to the
                        // shared-key entries.
                        if (resultCount > 1 && sortFields != null)
                        {
                            MaxSorter maxSorter = new MaxSorter(sortFields, bSortAscending, finalResults[0]);
                            finalResults.Sort(maxSorter);
                        }
                        searchResult.Add("Fields", new JsonNode(fields));
                        List<JsonNode> dataList = new List<JsonNode>();

                        // Rows are limited to pageSize, and each row follows the field order in
                        // "Fields".
                        for (int i = 0; i < pageSize && i < resultCount; i++)
                        {
                            MaxClientData item = (MaxClientData)finalResults[i];
                            List<JsonNode> itemList = new List<JsonNode>();
                            foreach (String field in fields)
                            {
                                itemList.Add(item[field]);
                            }
                            dataList.Add(new JsonNode(itemList));
                        }
                        searchResult.Add("Data", new JsonNode(dataList));
                        searchResult.Add("Total", new JsonNode(resultCount.ToString()));
                        // Remaining duplicates are cached under "ClientSearch" with module
                        // "CLIENT_LOGGING", so they can be paged through PagedResponse.
                        if (resultCount > pageSize)
                        {
                            searchResult.Add("Page", new JsonNode("0"));
                            requestId = CachedSearch.CacheSearch(userSession, new CachedSearch(finalResults, pageSize, 0, fields), "ClientSearch", module);
                            searchResult.Add("RequestID", new JsonNode(requestId));
                        }
                    }
                }
            }
            else
            {
                error = "Unable to access user session";
            }
        }
        /// <summary>
        /// Returns true if any requested phone matches any of the entry's four phones. A missing or
        /// empty phone list counts as a match. The loop stops at the first match.
        /// </summary>
        static private bool CheckPhoneMatch(AbEntry abEntry, JsonNode Phones)
        {
            bool bFound = false;
            if (Phones != null && Phones.Count > 0)
            {
                // The stored phones and extensions are simplified once and then reused for every
                // requested phone.
                String phone1 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone1.Value);
                String phone2 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone2.Value);
                String phone3 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone3.Value);
                String phone4 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone4.Value);
                String ext1 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone1Extension.Value);
                String ext2 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone2Extension.Value);
                String ext3 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone3Extension.Value);
                String ext4 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone4Extension.Value);
                for(int i = 0; i < Phones.Count && !bFound; i++) {
                    // Each requested value is simplified with the variant used for request input.
                    // It may carry a pipe-delimited extension, which CheckSinglePhoneMatch splits
                    // off.
                    var maxMobileValue = Phones[i].stringValue;
                    maxMobileValue = MaxSearchString.SimplifyPhoneNumberMaxMobile(maxMobileValue);
                    bFound = CheckSinglePhoneMatch(maxMobileValue, phone1, phone2, phone3, phone4, ext1, ext2, ext3, ext4);
                }
            }
            else
            {
                // if there are no phones, then we consider this a match
                bFound = true;
            }
            return bFound;
        }
        /// <summary>
        /// Simplifies the entry's four phones and four extensions, then compares them with one
        /// already-simplified number. Unlike CheckPhoneMatch, there is no treatment of an empty
        /// list here, and the number must not be null.
        /// </summary>
        static private bool CheckSinglePhoneMatch(AbEntry abEntry, string phoneNumber)
        {
            String phone1 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone1.Value);
            String phone2 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone2.Value);
            String phone3 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone3.Value);
            String phone4 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone4.Value);
            String ext1 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone1Extension.Value);
            String ext2 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone2Extension.Value);
            String ext3 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone3Extension.Value);
            String ext4 = MaxSearchString.SimplifyPhoneNumber(abEntry.Phone4Extension.Value);
            return CheckSinglePhoneMatch(phoneNumber, phone1, phone2, phone3, phone4, ext1, ext2, ext3, ext4);
        }
        /// <summary>
        /// Compares one search number with up to four stored phones, each with its own extension.
        /// All four are checked with no early exit, and the result is true if any of them matches.
        /// Stored phones that are empty are skipped.
        /// </summary>
        static private bool CheckSinglePhoneMatch(string phoneNumber, string phone1, string phone2, string phone3, string phone4, string ext1, string ext2, string ext3, string ext4)
        {
            bool bPhoneMatch = false;

            // If there is an extension (indicated by using a pipe as the delimiter), it is
            // split off and compared with the phone's extension
            int extensionStart = phoneNumber.IndexOf("|");
            // Stays null when the number has no pipe, or when the pipe is its last character.
            String extension = null;
            // Splits at the first pipe. For example, "5551234|22" becomes the number "5551234" and
            // the extension "22". "5551234|" becomes "5551234" with no extension.
            if (extensionStart >= 0)
            {
                if (extensionStart < phoneNumber.Length - 1)
                {
                    extension = phoneNumber.Substring(extensionStart + 1);
                }
                phoneNumber = phoneNumber.Substring(0, extensionStart);
            }

            if (phone1.Length > 0)
            {
                // Check to see if either one contains the other
                if (phone1.Contains(phoneNumber) || phoneNumber.Contains(phone1))
                {
                    // The extension only blocks a match when both sides have one and they differ.
                    // For example, a stored extension "22" with a search for "|23" fails, while a
                    // search with no extension passes.
                    if (ext1.Length == 0 || extension == null || extension == ext1)
                    {
                        bPhoneMatch = true;
                    }
                }
            }
            if (phone2.Length > 0)
            {
                // The second phone slot follows the same containment and extension rules as the
                // first.
                if (phone2.Contains(phoneNumber) || phoneNumber.Contains(phone2))
                {
                    if (ext2.Length == 0 || extension == null || extension == ext2)
                    {
                        bPhoneMatch = true;
                    }
                }
            }
            if (phone3.Length > 0)
            {
                // The third phone slot follows the same rules.
                if (phone3.Contains(phoneNumber) || phoneNumber.Contains(phone3))
                {
                    if (ext3.Length == 0 || extension == null || extension == ext3)
                    {
                        bPhoneMatch = true;
                    }
                }
            }
            if (phone4.Length > 0)
            {
                // The fourth phone slot follows the same rules.
                if (phone4.Contains(phoneNumber) || phoneNumber.Contains(phone4))
                {
                    if (ext4.Length == 0 || extension == null || extension == ext4)
                    {
                        bPhoneMatch = true;
                    }
                }
            }
            return bPhoneMatch;
        }                 
        /// <summary>
        /// Returns the names of the address book category udf items, sorted. The udf access is
        /// created on first use and handed back through ref. On any exception the result has an
        /// "Error" key and no "Categories" key.
        /// </summary>
        static public JsonNode ClientCategories(Session userSession, ref UdfAccess udfAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("ClientCategories"));

            List<String> names = new List<string>();
            try
            {
                if (udfAccess == null)
                {
                    udfAccess = MaxUdf.GetUdfAccess(userSession);
                }

                // The setup object is cast to UdfSetupTable, and a different runtime type would
                // throw into the catch below.
                UdfSetupTable abEntryCategories = (UdfSetupTable)udfAccess.ReadAbEntryCategoryUdfSetup();
                foreach (UdfSetupTableItem category in abEntryCategories.Items)
                {
                    names.Add(category.Name.Value);
                }
                // List.Sort with no comparer uses the default string comparer, which is
                // culture-sensitive.
                names.Sort();
                // Added only after the whole read succeeds, so a failure part-way never sends a
                // partial list.
                searchResult.Add("Categories", new JsonNode(names));
            }
            catch
            {
                searchResult.Add("Error", new JsonNode("Unable to read Udf list"));
            }
            return new JsonNode(searchResult);
        }

        /// <summary>
        /// Returns the logged-in user's default entry, with all user udfs included, in the same row
        /// format as a search.
        /// </summary>
        static public JsonNode ClientDefaultEntry(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("ClientDefaultEntry"));

            String error = null;
            bool bMandatoryUdfs;
            // "DefaultEntry" matches none of the type filters in ReadDefaultEntryAsList, so every
            // user udf is kept. The other arguments set a null search string, no sort, ascending
            // order, page size 20, key-search mode, a cap of 1 marked as user-set (so "#ERROR00"
            // cannot fire) and no recent-phone filter.
            ExecuteClientSearch(userSession, searchRequest, ref searchResult, null, "DefaultEntry", null, ref udfAccess, ref sysUdfAccess, true, 20, ref error, ref resAccess, ref optionAccess, ref userAccess, true, out bMandatoryUdfs, 1, true, false);
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Returns the default entry as a template for a new company. Only udfs that apply to
        /// companies are included, and the mandatory-udf flag is reported. Insert rights are
        /// required.
        /// </summary>
        static public JsonNode NewCompany(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("NewCompany"));

            String error = null;
            bool bMandatoryUdfs = false;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            // Without insert rights the search is skipped and only the error is returned.
            if (!user.Rights.AbEntryInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }
            if (error == null)
            {
                // Passing "Company" filters the default entry's udfs with
                // UdfDefinitionAppliesToCompany. The remaining arguments match
                // ClientDefaultEntry's: page size 20, a cap of 1 marked as user-set, and
                // key-search mode.
                ExecuteClientSearch(userSession, searchRequest, ref searchResult, null, "Company", null, ref udfAccess, ref sysUdfAccess, true, 20, ref error, ref resAccess, ref optionAccess, ref userAccess, true, out bMandatoryUdfs, 1, true, false);
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            else
            {
                // "MandatoryUdfs" is sent only on success. It is "1" when an applicable udf is
                // mandatory and modifiable but has no value on the default entry.
                searchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Returns the default entry as a template for a new contact, keeping only udfs that apply
        /// to contacts. It reports the mandatory-udf flag and requires insert rights.
        /// </summary>
        static public JsonNode NewContact(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("NewContact"));

            String error = null;
            bool bMandatoryUdfs = false;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }

            if (error == null)
            {
                // "Contact" filters the udfs with UdfDefinitionAppliesToContact. Otherwise the
                // call is identical to the company and individual versions.
                ExecuteClientSearch(userSession, searchRequest, ref searchResult, null, "Contact", null, ref udfAccess, ref sysUdfAccess, true, 20, ref error, ref resAccess, ref optionAccess, ref userAccess, true, out bMandatoryUdfs, 1, true, false);
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            else
            {
                searchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Returns the default entry as a template for a new individual, keeping only udfs that
        /// apply to individuals. It reports the mandatory-udf flag and requires insert rights.
        /// </summary>
        static public JsonNode NewIndividual(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("NewIndividual"));

            String error = null;
            bool bMandatoryUdfs = false;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }
            if (error == null)
            {
                // "Individual" filters the udfs with UdfDefinitionAppliesToIndividual before the
                // flag is computed.
                ExecuteClientSearch(userSession, searchRequest, ref searchResult, null, "Individual", null, ref udfAccess, ref sysUdfAccess, true, 20, ref error, ref resAccess, ref optionAccess, ref userAccess, true, out bMandatoryUdfs, 1, true, false);
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            else
            {
                searchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
            }
            return new JsonNode(searchResult);
        }

        /// <summary>
        /// Main client search. It requires read rights and answers paging requests from the cache.
        /// Otherwise it builds one search string from the criteria and the type, lead, partner and
        /// relationship filters, which a saved search or favourites list can replace entirely, and
        /// then runs ExecuteClientSearch.
        /// </summary>
        static public JsonNode ClientSearch(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("ClientSearch"));
            
            String error = null;
            bool bMandatoryUdfs = false;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Address Book entries.");
            }
            else
            {
                // A RequestID means the client wants another page of an earlier cached result, so
                // no new search is run.
                if (searchRequest["RequestID"] != null)
                {
                    error = MaxSearchableData.PagedResponse("ClientSearch", userSession, searchRequest, ref searchResult);
                }
                else
                {
                    bool bSortAscending = true;
                    List<string> sortFields = null;
                    int pageSize = 20;
                    // Starts from the application-wide maximum. GetSearchHeaders may override it
                    // and mark it as user-set, which turns off the "#ERROR00" limit error.
                    int maxResults = ApplicationSettings.instance.MaximumRecords;
                    bool bUserSetMaximumEntries = false;

                    // Relationship Key - for adding a new meeting or attendee to the client
                    String relatedKey = JsonNode.getJsonString(searchRequest, "RelatedKey");
                    // Reports to key - really for contact/individual searches
                    // searches for all of the contacts of the client
                    String reportsToKey = JsonNode.getJsonString(searchRequest, "ReportsToKey");
                    string searchCatalogKey = JsonNode.getJsonString(searchRequest, "SearchCatalogKey");
                    string favoriteCatalogKey = JsonNode.getJsonString(searchRequest, "SearchFavoriteKey");
                    String partnerFilter = JsonNode.getJsonString(searchRequest, "PartnerFilter");

                    // Reads sort fields, direction, page size and limits from the request. Its
                    // error is only checked after the filter strings below have been built.
                    error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref bSortAscending, ref pageSize, ref maxResults, ref bUserSetMaximumEntries);

                    // Each TypeFilter value becomes an AbEntryType equality clause, and the
                    // clauses are ORed together. For example, ["1","3"] becomes
                    // OR(EQ(AbEntryType,1), EQ(AbEntryType,3)). Null values are skipped.
                    String sSearchTypeFilter = null;
                    if (searchRequest["TypeFilter"] != null)
                    {
                        JsonNode typeFilterNode = searchRequest["TypeFilter"];
                        if (typeFilterNode != null)
                        {
                            int count = typeFilterNode.Count;
                            for (int i = 0; i < count; i++)
                            {
                                String s = typeFilterNode[i].stringValue;
                                if (s != null)
                                {
                                    String searchString = MxSearchString.MakeEQ("AbEntryType", s);
                                    if (sSearchTypeFilter == null)
                                    {
                                        sSearchTypeFilter = searchString;
                                    }
                                    else
                                    {
                                        sSearchTypeFilter = MxSearchString.MakeOR(sSearchTypeFilter, searchString);
                                    }
                                }
                            }
                        }
                    }
                    // LeadFilter values are ORed into LeadStatus equality clauses in the same way.
                    String sSearchLeadFilter = null;
                    if (searchRequest["LeadFilter"] != null)
                    {
                        JsonNode typeFilterNode = searchRequest["LeadFilter"];
                        if (typeFilterNode != null)
                        {
                            int count = typeFilterNode.Count;
                            for (int i = 0; i < count; i++)
                            {
                                String s = typeFilterNode[i].stringValue;
                                if (s != null)
                                {
                                    String searchString = MxSearchString.MakeEQ("LeadStatus", s);
                                    if (sSearchLeadFilter == null)
                                    {
                                        sSearchLeadFilter = searchString;
                                    }
                                    else
                                    {
                                        sSearchLeadFilter = MxSearchString.MakeOR(sSearchLeadFilter, searchString);
                                    }
                                }
                            }
                        }
                    }
                    String sSearchPartner = null;
                    // Only the value "1" adds a Category clause for the partner category name,
                    // which MaxUdf resolves through the system udf access.
                    if (partnerFilter != null && partnerFilter == "1")
                    {
                        sSearchPartner = MxSearchString.MakeEQ("Category", MaxUdf.PartnerCategoryName(ref userSession, ref sysUdfAccess));
                    }
                    // RelatedKey and ReportsToKey both become an AllContactsKey clause. When both
                    // are sent, ReportsToKey wins because it is assigned second.
                    String sSearchReportsTo = null;
                    if (relatedKey != null)
                    {
                        sSearchReportsTo = MxSearchString.MakeEQ("AllContactsKey", relatedKey);
                    }
                    if (reportsToKey != null)
                    {
                        sSearchReportsTo = MxSearchString.MakeEQ("AllContactsKey", reportsToKey);
                    }

                    if (error == null)
                    {
                        // Only "1" turns on the recent-phone filter. The filter is also passed
                        // into MakeSearchString and ExecuteClientSearch.
                        String sPhone = JsonNode.getJsonString(searchRequest, "RecentPhone");
                        bool bRecentPhoneSearch = false;
                        if (sPhone != null)
                        {
                            bRecentPhoneSearch = sPhone == "1";
                        }
                        String searchString = null;
                        // The criteria become a search string over MaxClientData's searchable
                        // fields. The call may set error and bMandatoryUdfs, and it is given the
                        // key of a fresh AbEntry.
                        if (searchRequest["Criteria"] != null)
                        {
                            AbEntry tempEntry = new AbEntry();
                            searchString = MaxSearchString.MakeSearchString(searchRequest["Criteria"], MaxClientData.SearchFields(), userSession, ref error
                                , ref udfAccess, ref sysUdfAccess, ref userAccess
                                , tempEntry.Key, ref bMandatoryUdfs, false, true, bRecentPhoneSearch);
                        }
                        // Each filter is ANDed onto the string built so far, in the order type,
                        // lead, partner, then relationship, and the first non-null part becomes
                        // the base. For example, criteria C with TypeFilter T and ReportsToKey R
                        // gives AND(AND(C, T), R).
                        if (sSearchTypeFilter != null)
                        {
                            if (searchString == null)
                            {
                                searchString = sSearchTypeFilter;
                            }
                            else
                            {
                                searchString = MxSearchString.MakeAND(searchString, sSearchTypeFilter);
                            }
                        }
                        if (sSearchLeadFilter != null)
                        {
                            if (searchString == null)
                            {
                                searchString = sSearchLeadFilter;
                            }
                            else
                            {
                                searchString = MxSearchString.MakeAND(searchString, sSearchLeadFilter);
                            }
                        }
                        if (sSearchPartner != null)
                        {
                            if (searchString == null)
                            {
                                searchString = sSearchPartner;
                            }
                            else
                            {
                                searchString = MxSearchString.MakeAND(searchString, sSearchPartner);
                            }
                        }
                        if (sSearchReportsTo != null)
                        {
                            if (searchString == null)
                            {
                                searchString = sSearchReportsTo;
                            }
                            else
                            {
                                searchString = MxSearchString.MakeAND(searchString, sSearchReportsTo);
                            }
                        }

                        // If we have a search catalog key, use it
                        if (searchCatalogKey != null && searchCatalogKey.Length > 0)
                        {
                            try
                            {
                                // These session values are cast without the null check the Execute
                                // methods do, so a missing value throws into the catch below.
                                AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                                String loginString = (String)userSession["SYS_LoginString"];
                                SearchCatalogAccess searchCatalogAccess = addressBookMaster.CreateSearchCatalogAccess(loginString);
                                SearchCatalogList searchList = searchCatalogAccess.ReadList(MxSearchString.MakeKEY(searchCatalogKey));
                                if (searchList.Count == 1)
                                {
                                    SearchCatalog sc = searchList[0];
                                    if (sc.MaximumNumberOfRecords.Value > 0)
                                    {
                                        maxResults = sc.MaximumNumberOfRecords.Value;
                                        bUserSetMaximumEntries = true;
                                    }
                                    searchString = searchCatalogAccess.ReadFullSearchString(searchCatalogKey);
                                }
                            }
                            catch
                            {
                                error = "Unable to read the saved search.";
                            }
                        }
                        // A favourites key overrides everything, including a saved search, with an
                        // FLIST of that key.
                        if (favoriteCatalogKey != null && favoriteCatalogKey.Length > 0)
                        {
                            searchString = "FLIST(" + favoriteCatalogKey + ")";
                        }
                        if (error == null)
                        {
                            // A null entry type makes ExecuteClientSearch read by search string
                            // rather than by default entry.
                            ExecuteClientSearch(userSession, searchRequest, ref searchResult, searchString, null, sortFields, ref udfAccess, ref sysUdfAccess, bSortAscending, pageSize, ref error, ref resAccess, ref optionAccess, ref userAccess, bMandatoryUdfs, out bMandatoryUdfs, maxResults, bUserSetMaximumEntries, bRecentPhoneSearch);
                            if (error == null)
                            {
                                // Reported only when the search succeeded. The flag may have been
                                // raised by MakeSearchString or by the entries read.
                                searchResult.Add("MandatoryUdfs", new JsonNode(bMandatoryUdfs ? "1" : "0"));
                            }
                        }
                    }
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Duplicate check for a record being entered. It requires read rights, serves cached
        /// pages, and otherwise builds a matching search string and runs
        /// ExecuteClientMatchingSearch.
        /// </summary>
        static public JsonNode SearchMatchingClients(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("SearchMatchingClients"));

            String error = null;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Address Book entries.");
            }
            else
            {
                if (searchRequest["RequestID"] != null)
                {
                    error = MaxSearchableData.PagedResponse("ClientSearch", userSession, searchRequest, ref searchResult);
                }
                else
                {
                    bool bSortAscending = true;
                    List<string> sortFields = null;
                    int pageSize = 20;
                    // Starts at 0, which means no cap on matches and a read limit of 1000 unless
                    // GetSearchHeaders sets a value.
                    int maxResults = 0;
                    bool bUserSetMaximumEntries = false;

                    error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref bSortAscending, ref pageSize, ref maxResults, ref bUserSetMaximumEntries);
                    if (error == null)
                    {
                        // The search string comes from the request's match inputs. A non-null
                        // error here stops the search.
                        String searchString = MaxSearchString.MakeClientMatchSearchString(userSession, searchRequest, ref error);
                        if (error == null)
                        {
                            ExecuteClientMatchingSearch(userSession, searchRequest, ref searchResult, searchString, sortFields, ref udfAccess, ref sysUdfAccess, bSortAscending, pageSize, ref error, ref resAccess, ref optionAccess, ref userAccess, maxResults, bUserSetMaximumEntries);
                        }
                    }
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Logs a note against the clients whose phone or email matches the request, or returns
        /// duplicates for the user to choose from. It requires read rights and serves cached pages
        /// of an earlier duplicates list.
        /// </summary>
        static public JsonNode InsertNoteToMatchingClients(Session userSession, JsonNode searchRequest, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("InsertNoteToMatchingClients"));

            String error = null;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryRead.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Address Book entries.");
            }
            else
            {
                if (searchRequest["RequestID"] != null)
                {
                    error = MaxSearchableData.PagedResponse("ClientSearch", userSession, searchRequest, ref searchResult);
                }
                else
                {
                    bool bSortAscending = true;
                    List<string> sortFields = null;
                    int pageSize = 20;
                    // Starts at 0 and is passed unchanged to ExecuteClientLoggingSearch, which
                    // uses it as the read limit, unless a header sets it.
                    int maxResults = 0;
                    bool bUserSetMaximumEntries = false;

                    error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref bSortAscending, ref pageSize, ref maxResults, ref bUserSetMaximumEntries);

                    if (error == null)
                    {
                        // Builds a search string from the request's phones and emails, and
                        // ExecuteClientLoggingSearch then checks the returned entries against
                        // them.
                        String searchString = MaxSearchString.MakePhoneEmailSearchString(userSession, searchRequest, ref error);
                        if (error == null)
                        {
                            ExecuteClientLoggingSearch(userSession, searchRequest, ref searchResult, searchString, sortFields, ref udfAccess, ref sysUdfAccess, bSortAscending, pageSize, ref error, ref resAccess, ref optionAccess, ref userAccess, maxResults, bUserSetMaximumEntries);
                        }
                    }
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Reads the option list for a field and returns an empty OptionList on any exception, so
        /// callers never see the failure.
        /// </summary>
        public static OptionList ReadOptionList(OptionAccess oOptionAccess, MxField oField)
        {
            OptionList oList = new OptionList();
            try
            {
                oList = oOptionAccess.ReadList(oField);
            }
            catch
            {
                // The exception is discarded, and the result is the same as for a field with no
                // options.
                return new OptionList();
            }

            return oList;
        }
        /// <summary>
        /// Creates a Company, Contact or Individual from the request. It requires insert rights and
        /// a ParentKey for contacts. Only values present in the request are set. Account managers
        /// and territory come from the user's default entry. Udf values are merged with the default
        /// entry's, and access rights are derived from the parent or default entry. After the
        /// mandatory-field checks pass, the entry is inserted, and its partner link and udfs are
        /// saved. The new key is handed back through insertionKey only on success.
        /// </summary>
        static public JsonNode InsertClient(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess, ref String insertionKey)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("InsertClient"));

            String error = null;
            bool bMandatoryUdfs = false;
            // "UDFsLoaded" = "0" means the client never loaded the udfs, so the default entry's
            // udf values are added after the insert.
            string loadedUdfs = JsonNode.getJsonString(request, "UDFsLoaded");
            if (loadedUdfs != null && loadedUdfs == "0")
            {
                bMandatoryUdfs = true;
            }
            // Requested columns for the reply. Null names are dropped, and when none are sent the
            // reply is just the key.
            List<String> fields = new List<string>();
            if (request["Fields"] != null)
            {
                JsonNode fieldsNode = request["Fields"];
                if (fieldsNode != null)
                {
                    int count = fieldsNode.Count;
                    for (int i = 0; i < count; i++)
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
                fields.Add("Key");
            }

            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryInsert.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
            }
            // Read even when a rights error is already set. It is checked against the three
            // allowed types only when there is no error.
            String clientType = JsonNode.getJsonString(request, "ClientType");
            if (error == null)
            {
                if (clientType == "Company" || clientType == "Contact" || clientType == "Individual")
                {
                    if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                    {
                        try
                        {
                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            String loginString = (String)userSession["SYS_LoginString"];
                            // The address book key is used later to set the field labels before
                            // the mandatory checks.
                            String abGroup = (String)userSession["SYS_AddressBookKey"];
                            AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                            EntityRightsAccess erAccess = addressBookMaster.CreateEntityRightsAccess(loginString);

                            String parentKey = JsonNode.getJsonString(request, "ParentKey");
                            // Companies and individuals need no parent. A contact without a
                            // non-empty ParentKey falls through to the "ParentKey is required"
                            // error.
                            if (clientType != "Contact" || (parentKey != null && parentKey.Length > 0))
                            {
                                // get all the params
                                // Client parameters
                                String Company = JsonNode.getJsonString(request, "Company");
                                String Name = JsonNode.getJsonString(request, "Name");
                                // Contact parameters
                                String MrMs = JsonNode.getJsonString(request, "MrMs");
                                String First_Name = JsonNode.getJsonString(request, "First_Name");
                                String Initial = JsonNode.getJsonString(request, "Initial");
                                String Last_Name = JsonNode.getJsonString(request, "Last_Name");
                                String Department = JsonNode.getJsonString(request, "Department");
                                String Division = JsonNode.getJsonString(request, "Division");
                                String Title = JsonNode.getJsonString(request, "Title");
                                String Salutation = JsonNode.getJsonString(request, "Salutation");
                                // Address
                                String Address_Line_1 = JsonNode.getJsonString(request, "Address_Line_1");
                                String Address_Line_2 = JsonNode.getJsonString(request, "Address_Line_2");
                                String City = JsonNode.getJsonString(request, "City");
                                String State_Province = JsonNode.getJsonString(request, "State_Province");
                                String Zip_Code = JsonNode.getJsonString(request, "Zip_Code");
                                String Country = JsonNode.getJsonString(request, "Country");
                                // Phones
                                String Phone_1_Desc = JsonNode.getJsonString(request, "Phone_1_Desc");
                                String Phone_1 = JsonNode.getJsonString(request, "Phone_1");
                                String Phone_1_Extension = JsonNode.getJsonString(request, "Phone_1_Extension");
                                String Phone_2_Desc = JsonNode.getJsonString(request, "Phone_2_Desc");
                                String Phone_2 = JsonNode.getJsonString(request, "Phone_2");
                                String Phone_2_Extension = JsonNode.getJsonString(request, "Phone_2_Extension");
                                String Phone_3_Desc = JsonNode.getJsonString(request, "Phone_3_Desc");
                                String Phone_3 = JsonNode.getJsonString(request, "Phone_3");
                                String Phone_3_Extension = JsonNode.getJsonString(request, "Phone_3_Extension");
                                String Phone_4_Desc = JsonNode.getJsonString(request, "Phone_4_Desc");
                                String Phone_4 = JsonNode.getJsonString(request, "Phone_4");
                                String Phone_4_Extension = JsonNode.getJsonString(request, "Phone_4_Extension");
                                // Emails
                                String Email_1_Desc = JsonNode.getJsonString(request, "Email_1_Desc");
                                String Email_2_Desc = JsonNode.getJsonString(request, "Email_2_Desc");
                                String Email_3_Desc = JsonNode.getJsonString(request, "Email_3_Desc");
                                // Other
                                String Assigned_To = JsonNode.getJsonString(request, "Assigned_To");
                                String partnerKey = JsonNode.getJsonString(request, "PartnerKey");
                                String reportsToKey = JsonNode.getJsonString(request, "ReportsToKey");
                                String leadStatus = JsonNode.getJsonString(request, "Lead_Status");
                                // Old Udfs
                                String Email_1 = JsonNode.getJsonString(request, "Email_1");
                                String Email_2 = JsonNode.getJsonString(request, "Email_2");
                                String Email_3 = JsonNode.getJsonString(request, "Email_3");
                                String Web_Site = JsonNode.getJsonString(request, "Web_Site");
                                // Udfs
                                JsonNode UdfValues = request["UdfValues"];

                                // Set the parameters
                                AbEntry abEntry = null;
                                // A contact is created under its parent key. Only the fields the
                                // request sends are assigned on each type.
                                if (clientType == "Contact")
                                {
                                    Contact contact = new Contact(parentKey);
                                    abEntry = contact;

                                    if (MrMs != null) { contact.MrMs.Value = MrMs; }
                                    if (First_Name != null) { contact.FirstName.Value = First_Name; }
                                    if (Initial != null) { contact.MiddleName.Value = Initial; }
                                    if (Last_Name != null) { contact.LastName.Value = Last_Name; }
                                    if (Title != null) { contact.Position.Value = Title; }
                                    if (Salutation != null) { contact.Salutation.Value = Salutation; }
                                    // ReportsTo is handled only when the request sends it and the
                                    // field is modifiable. An empty value clears it. Any other
                                    // value is looked up by key and stored as that entry's raw
                                    // Key. If the key is not found, the field is left as it is.
                                    if (reportsToKey != null && contact.ReportsTo.Modifiable)
                                    {
                                        if (reportsToKey.Length == 0)
                                        {
                                            contact.ReportsTo.Value = "";
                                        }
                                        else
                                        {
                                            AbEntryList abEntries = abAccess.ReadList(MxSearchString.MakeKEY(reportsToKey), 1);
                                            if (abEntries.Count > 0)
                                            {
                                                contact.ReportsTo.Value = abEntries[0].Key;
                                            }
                                        }
                                    }
                                }
                                else if (clientType == "Company")
                                {
                                    Company company = new Company();
                                    abEntry = company;

                                    if (Name != null) { company.CompanyName.Value = Name; }
                                }
                                else if (clientType == "Individual")
                                {
                                    Individual individual = new Individual();
                                    abEntry = individual;

                                    if (Company != null) { individual.CompanyName.Value = Company; }
                                    if(MrMs != null) { individual.MrMs.Value = MrMs; }
                                    if(First_Name != null) { individual.FirstName.Value = First_Name; }
                                    if(Initial != null) { individual.MiddleName.Value = Initial; }
                                    if(Last_Name != null) { individual.LastName.Value = Last_Name; }
                                    if(Title != null) { individual.Position.Value = Title; }
                                    if(Salutation != null) { individual.Salutation.Value = Salutation; }
                                }

                                // Address
                                if (Department != null) { abEntry.Department.Value = Department; }
                                if (Division != null) { abEntry.Division.Value = Division; }
                                if (Address_Line_1 != null) { abEntry.CurrentAddress.AddressLine1.Value = Address_Line_1; }
                                if (Address_Line_2 != null) { abEntry.CurrentAddress.AddressLine2.Value = Address_Line_2; }
                                if (City != null) { abEntry.CurrentAddress.City.Value = City; }
                                if (State_Province != null) { abEntry.CurrentAddress.StateProvince.Value = State_Province; }
                                if (Zip_Code != null) { abEntry.CurrentAddress.ZipCode.Value = Zip_Code; }
                                if (Country != null) { abEntry.CurrentAddress.Country.Value = Country; }
                                // Phones
                                if (Phone_1 != null) { abEntry.Phone1.Value = Phone_1; }
                                if (Phone_1_Desc != null) { abEntry.Phone1Description.Value = Phone_1_Desc; }
                                if (Phone_1_Extension != null) { abEntry.Phone1Extension.Value = Phone_1_Extension; }
                                if (Phone_2 != null) { abEntry.Phone2.Value = Phone_2; }
                                if (Phone_2_Desc != null) { abEntry.Phone2Description.Value = Phone_2_Desc; }
                                if (Phone_2_Extension != null) { abEntry.Phone2Extension.Value = Phone_2_Extension; }
                                if (Phone_3 != null) { abEntry.Phone3.Value = Phone_3; }
                                if (Phone_3_Desc != null) { abEntry.Phone3Description.Value = Phone_3_Desc; }
                                if (Phone_3_Extension != null) { abEntry.Phone3Extension.Value = Phone_3_Extension; }
                                if (Phone_4 != null) { abEntry.Phone4.Value = Phone_4; }
                                if (Phone_4_Desc != null) { abEntry.Phone4Description.Value = Phone_4_Desc; }
                                if (Phone_4_Extension != null) { abEntry.Phone4Extension.Value = Phone_4_Extension; }
                                // Emails
                                if (Email_1_Desc != null) { abEntry.EmailAddress1Description.Value = Email_1_Desc; }
                                if (Email_2_Desc != null) { abEntry.EmailAddress2Description.Value = Email_2_Desc; }
                                if (Email_3_Desc != null) { abEntry.EmailAddress3Description.Value = Email_3_Desc; }
                                // Other fields
                                if (leadStatus != null)
                                {
                                    // "1" stores 1, and any other value that is sent stores 0.
                                    abEntry.LeadStatus.Value = leadStatus == "1" ? 1 : 0;
                                }

                                bool bMandatoryUdfsDummy;
                                // Reads the default entry with all of its udf fields and takes the
                                // first item. That also records its key in the session tracker.
                                // Territory, account managers, udf defaults and access rights all
                                // come from this entry.
                                AbEntryList defaults = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, abAccess, out bMandatoryUdfsDummy);
                                DefaultEntry oDefaultEntry = (DefaultEntry)defaults[0];

                                // A second access object is used only to read the default entry's
                                // account managers.
                                AbEntryAccess defaultAb = addressBookMaster.CreateAbEntryAccess(loginString);

                                // business manager - for companies and individuals
                                List<String> accountManagerList = new List<string>();
                                // Contacts get an empty account manager list, and the same list is
                                // written back with UpdateAccountManagers after the insert.
                                if (clientType != "Contact")
                                {
                                    accountManagerList = defaultAb.ReadAccountManagers(oDefaultEntry);
                                }
                                // Individuals and companies take the account manager value and the
                                // default entry's Territory and TerritoryStatus. Each one is
                                // copied only when that field is modifiable on the new entry.
                                if (abEntry is Individual)
                                {
                                    Individual individual = (Individual)abEntry;
                                    String accountManager = AbEntry.GetAccountManagerValue(accountManagerList);
                                    if (individual.AccountManager.Modifiable)
                                    {
                                        individual.AccountManager.Value = accountManager;
                                    }
                                    if (individual.Territory.Modifiable)
                                    {
                                        individual.Territory.Value = oDefaultEntry.Territory.Value;
                                    }
                                    if (individual.TerritoryStatus.Modifiable)
                                    {
                                        individual.TerritoryStatus.Value = oDefaultEntry.TerritoryStatus.Value;
                                    }
                                }
                                else if (abEntry is Company)
                                {
                                    Company company = (Company)abEntry;
                                    String accountManager = AbEntry.GetAccountManagerValue(accountManagerList);
                                    if (company.AccountManager.Modifiable)
                                    {
                                        company.AccountManager.Value = accountManager;
                                    }
                                    if (company.Territory.Modifiable)
                                    {
                                        company.Territory.Value = oDefaultEntry.Territory.Value;
                                    }
                                    if (company.TerritoryStatus.Modifiable)
                                    {
                                        company.TerritoryStatus.Value = oDefaultEntry.TerritoryStatus.Value;
                                    }
                                }

                                // Udf stuff
                                HashSet<int> udfsToValidate = new HashSet<int>();
                                Dictionary<int, Object> newUdfValues = new Dictionary<int, object>();
                                
                                // The Udf values passed in are stored, along with the default entry's values that weren't passed in
                                if (UdfValues != null)
                                {
                                    MaxUdf.PopulateUdfsFromJson(ref newUdfValues, UdfValues);
                                }
                                MaxUdf.PopulateEmailWebsiteUdfs(ref newUdfValues, Email_1, Email_2, Email_3, Web_Site);
                                foreach(MxField udf in oDefaultEntry.FieldList)
                                {
                                    int optionId = udf.OptionListId;            // the udf id is the option list id
                                    // An OptionListId of 0 is skipped, as is any ID the request
                                    // already supplied.
                                    if (optionId != 0 && !newUdfValues.ContainsKey(optionId))
                                    {
                                        if(optionId >= (int)SYSTEM_TYPEID_BOUNDARIES.USER || optionId == (int)SYSTEM_TYPEID_AB.LEADSTATUS) {
                                            MaxUdf.AddUdfValue(newUdfValues, udf, userSession);
                                        }
                                    }
                                }
                                // Each call is given one system ID, the merged values and the
                                // validation set. Together they decide which of the eight system
                                // udfs CheckMandatoryFields checks.
                                MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL1, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL2, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL3, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.WEBSITE, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.CATEGORY, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.DONOTSOLICIT, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.LEADSTATUS, newUdfValues, udfsToValidate);
                                MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.MAXEXCHANGE, newUdfValues, udfsToValidate);

                                // and now, at last - the Access Rights stuff
                                {
                                    EntityRights entityRights = new EntityRights();
                                    // A contact inherits the rights of its parent, and other types
                                    // start from the default entry's rights.
                                    if (clientType == "Contact")
                                    {
                                        entityRights = erAccess.Read(parentKey);
                                    }
                                    else
                                    {
                                        entityRights = erAccess.Read(oDefaultEntry.Key);
                                    }

                                    String fullAccessUserKeys = entityRights.GetFullAccessMemberListStr();
                                    String readAccessUserKeys = entityRights.GetReadAccessMemberListStr();
                                    // A user who may not create public entries becomes the full
                                    // and read access member wherever the inherited field key is
                                    // empty. A user who may not create private entries, on a
                                    // non-contact, gets the "*" user key as full access and empty
                                    // read access.
                                    if (!user.Rights.AllowPublicEntries.Value)
                                    {
                                        if (entityRights.GetFullAccessFieldKey().Length == 0)
                                        {
                                            fullAccessUserKeys = user.Key;
                                        }
                                        if (entityRights.GetReadAccessFieldKey().Length == 0)
                                        {
                                            readAccessUserKeys = user.Key;
                                        }
                                    }
                                    else if (!user.Rights.AllowPrivateEntries.Value && clientType != "Contact")
                                    {
                                        fullAccessUserKeys = User.GetUserKeyFromId("*");
                                        readAccessUserKeys = "";
                                    }
                                    // The member strings are rebuilt into a rights object, and its
                                    // field keys are written to Owner and ReadAccess before
                                    // validation and insert.
                                    EntityRights entityRights2 = new EntityRights(fullAccessUserKeys, readAccessUserKeys);

                                    abEntry.Owner.Value = entityRights2.GetFullAccessFieldKey();
                                    abEntry.ReadAccess.Value = entityRights2.GetReadAccessFieldKey();

                                    // Set all the mandatory field names
                                    abEntry.SetFieldLabels(abGroup);

                                    // Determine the required udfs
                                    abEntry.CheckMandatoryFields();
                                    // The partner field is not mandatory at the AbObject level
                                    // because we must dynamically determine whether the current user
                                    // is a manager - so here we make sure a partner key was supplied
                                    String partnerLabel = Message.GetMessage(userSession, "Partner");
                                    if (abEntry.IsPartnerFieldMandatory)
                                    {
                                        if (partnerKey == null || partnerKey.Length == 0)
                                        {
                                            error = String.Format(Message.GetMessage(userSession, "{0} is a mandatory field and must be set in order to save."), partnerLabel);
                                        }
                                    }
                                    // Check all mandatory fields
                                    if (error == null)
                                    {                                     
                                        // The final true tells the checker this is an insert.
                                        // ModifyClient passes false.
                                        error = MandatoryFieldChecker.CheckMandatoryFields(userSession, abEntry, udfsToValidate, ref udfAccess, ref sysUdfAccess, true);
                                    }

                                    if (error == null)
                                    {
                                        // The insert overload that takes the rights object is used
                                        // only when either member list has more than one member.
                                        // For example, one full-access member and one read member
                                        // use the plain insert, and two full-access members use
                                        // the rights overload. Otherwise Owner and ReadAccess are
                                        // already set on the entry.
                                        if (entityRights2.ReadAccessMembers.Count > 1 || entityRights2.FullAccessMembers.Count > 1)
                                        {
                                            abAccess.Insert(abEntry, entityRights2);
                                        }
                                        else
                                        {
                                            abAccess.Insert(abEntry);
                                        }
                                        // Every call from here on uses abEntry.Key, so these calls
                                        // run only after Insert.
                                        abAccess.UpdateAccountManagers(abEntry, accountManagerList);
                                        if (partnerKey != null && partnerKey.Length > 0)
                                        {
                                            abAccess.AddPartnerLink(abEntry.Key, partnerKey, false, "");
                                        }
                                        // Runs only when the client reported udfs as not loaded.
                                        // It adds the default entry's udf values to the merged set
                                        // before it is saved.
                                        if (bMandatoryUdfs)
                                        {
                                            MaxUdf.AddDefaultEntryUdfValues(userSession, newUdfValues, ref udfAccess, abEntry.Key);
                                        }
                                        MaxUdf.SaveUdfValues(abEntry.Key, newUdfValues, userSession, ref udfAccess, ref sysUdfAccess, true);
                                        // Set only after the udfs are saved. An error at any
                                        // earlier step leaves the caller's value unchanged.
                                        insertionKey = abEntry.Key;
                                        // send back client data

                                        searchResult.Add("Fields", new JsonNode(fields));
                                        List<JsonNode> dataList = new List<JsonNode>();

                                        // if there is just one entry (the key) then all we need to do is 
                                        // look it up and not read the entire client data, because it's expensive
                                        // and also sometimes not possible for privileged logins
                                        if (fields.Count == 1 && fields[0] == "Key")
                                        {
                                            dataList.Add(new JsonNode(AbEntry.ToAbEntryKey(abEntry.Key)));
                                        }
                                        else
                                        {
                                            // Re-reads the new entry by key with all system type
                                            // IDs, and wraps it with the parent key as criteria
                                            // key to build the requested columns. If the entry is
                                            // not found, "Data" is an empty list.
                                            AbEntryList abEntries = abAccess.ReadListFull(MxSearchString.MakeKEY(abEntry.Key), GetSystemUdfTypeIds(true), 1);
                                            if (abEntries.Count > 0)
                                            {
                                                abEntry = abEntries[0];
                                                MaxClientData item = new MaxClientData(abEntry, userSession, null, ref resAccess, ref optionAccess, ref userAccess, false, abAccess, ref udfAccess, ref sysUdfAccess, null, parentKey, true, ref bMandatoryUdfsDummy);
                                                foreach (String field in fields)
                                                {
                                                    dataList.Add(item[field]);
                                                }
                                            }
                                        }
                                        searchResult.Add("Data", new JsonNode(dataList));
                                    }
                                }
                            }
                            else
                            {
                                error = "ParentKey is required when inserting a contact";
                            }
                        }
                        catch (MxMandatoryFieldException mfe)
                        {
                            error = mfe.ErrorMessage;
                        }
                        catch (Exception ex)
                        {
                            error = "Exception inserting address book entry: " + ex.Message;
                        }
                    }
                    else
                    {
                        error = "Unable to access the user session";
                    }
                }
                else
                {
                    error = "ClientType must be Company, Contact, or Individual";
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
        /// <summary>
        /// Updates an existing entry by key, or the user's default entry when its key was recorded
        /// earlier in this session. Only request values that are present overwrite fields. Udf
        /// values are saved, the partner link is replaced if it changed, and the requested columns
        /// are returned from a fresh read.
        /// </summary>
        static public JsonNode ModifyClient(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("ModifyClient"));

            // Null until a check fails. Later checks may overwrite an earlier message.
            String error = null;
            // In this function, the Key is required

            List<String> fields = new List<string>();
            // Requested reply columns, with the key alone as the default.
            if (request["Fields"] != null)
            {
                JsonNode fieldsNode = request["Fields"];
                if (fieldsNode != null)
                {
                    int count = fieldsNode.Count;
                    for (int i = 0; i < count; i++)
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
                fields.Add("Key");
            }
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryModify.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
            }
            // A missing Key replaces any rights error. For example, a user without modify rights
            // who sends no key gets the key message.
            String nodeKey = JsonNode.getJsonString(request, "Key");
            if (nodeKey == null)
            {
                error = "Key must be specified when modifying a client";
            }
            if (error == null)
            {
                try
                {
                    if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                    {
                        // Full system type IDs, so the entry is read with its udf values. The same
                        // list is reused for the re-read after saving.
                        ArrayList types = GetSystemUdfTypeIds(true);

                        AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        String loginString = (String)userSession["SYS_LoginString"];
                        AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                        // Labels are populated for this read, unlike in the search reads.
                        abAccess.PopulateFieldLabels = true;
                        AbEntryList abEntries = null;
                        
                        // Recognised only if ReadDefaultEntryAsList recorded this key earlier in
                        // the session, for example through ClientDefaultEntry or a New handler.
                        // Otherwise the default entry is treated as an ordinary entry.
                        bool nodeKeyIsDefault = MaxDefaultEntryTracker.IsDefaultEntryKey(userSession, nodeKey);
                        bool dummyBMandatoryUdfs = false;
                        if (nodeKeyIsDefault)
                        {
                            abEntries = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, abAccess, out dummyBMandatoryUdfs);
                        }
                        else
                        {
                            abEntries = abAccess.ReadListFull(MxSearchString.MakeKEY(nodeKey), types, 1);
                        }
                        // An empty result is treated as the record having been deleted by someone
                        // else.
                        if (abEntries.Count == 0)
                        {
                            error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                        }
                        else 
                        {
                            try
                            {
                                // get all the params
                                // Client parameters
                                String Company = JsonNode.getJsonString(request, "Company");
                                String Name = JsonNode.getJsonString(request, "Name");
                                // Contact parameters
                                String MrMs = JsonNode.getJsonString(request, "MrMs");
                                String First_Name = JsonNode.getJsonString(request, "First_Name");
                                String Initial = JsonNode.getJsonString(request, "Initial");
                                String Last_Name = JsonNode.getJsonString(request, "Last_Name");
                                String Department = JsonNode.getJsonString(request, "Department");
                                String Division = JsonNode.getJsonString(request, "Division");
                                String Title = JsonNode.getJsonString(request, "Title");
                                String Salutation = JsonNode.getJsonString(request, "Salutation");
                                // Address
                                String Address_Line_1 = JsonNode.getJsonString(request, "Address_Line_1");
                                String Address_Line_2 = JsonNode.getJsonString(request, "Address_Line_2");
                                String City = JsonNode.getJsonString(request, "City");
                                String State_Province = JsonNode.getJsonString(request, "State_Province");
                                String Zip_Code = JsonNode.getJsonString(request, "Zip_Code");
                                String Country = JsonNode.getJsonString(request, "Country");
                                // Phones
                                String Phone_1_Desc = JsonNode.getJsonString(request, "Phone_1_Desc");
                                String Phone_1 = JsonNode.getJsonString(request, "Phone_1");
                                String Phone_1_Extension = JsonNode.getJsonString(request, "Phone_1_Extension");
                                String Phone_2_Desc = JsonNode.getJsonString(request, "Phone_2_Desc");
                                String Phone_2 = JsonNode.getJsonString(request, "Phone_2");
                                String Phone_2_Extension = JsonNode.getJsonString(request, "Phone_2_Extension");
                                String Phone_3_Desc = JsonNode.getJsonString(request, "Phone_3_Desc");
                                String Phone_3 = JsonNode.getJsonString(request, "Phone_3");
                                String Phone_3_Extension = JsonNode.getJsonString(request, "Phone_3_Extension");
                                String Phone_4_Desc = JsonNode.getJsonString(request, "Phone_4_Desc");
                                String Phone_4 = JsonNode.getJsonString(request, "Phone_4");
                                String Phone_4_Extension = JsonNode.getJsonString(request, "Phone_4_Extension");
                                // Emails
                                String Email_1_Desc = JsonNode.getJsonString(request, "Email_1_Desc");
                                String Email_2_Desc = JsonNode.getJsonString(request, "Email_2_Desc");
                                String Email_3_Desc = JsonNode.getJsonString(request, "Email_3_Desc");
                                // Other
                                String Assigned_To = JsonNode.getJsonString(request, "Assigned_To");
                                String leadStatus = JsonNode.getJsonString(request, "Lead_Status");
                                String partnerKey = JsonNode.getJsonString(request, "PartnerKey");
                                String reportsToKey = JsonNode.getJsonString(request, "ReportsToKey");
                                // Old Udfs
                                String Email_1 = JsonNode.getJsonString(request, "Email_1");
                                String Email_2 = JsonNode.getJsonString(request, "Email_2");
                                String Email_3 = JsonNode.getJsonString(request, "Email_3");
                                String Web_Site = JsonNode.getJsonString(request, "Web_Site");
                                // Udfs
                                JsonNode UdfValues = request["UdfValues"];

                                AbEntry abEntry = abEntries[0];
                                // Type-specific fields are applied by checking the runtime type of
                                // the entry that was read.
                                if (abEntry is Contact)
                                {
                                    Contact contact = (Contact)abEntry;

                                    if (MrMs != null) { contact.MrMs.Value = MrMs; }
                                    if (First_Name != null) { contact.FirstName.Value = First_Name; }
                                    if (Initial != null) { contact.MiddleName.Value = Initial; }
                                    if (Last_Name != null) { contact.LastName.Value = Last_Name; }
                                    if (Title != null) { contact.Position.Value = Title; }
                                    if (Salutation != null) { contact.Salutation.Value = Salutation; }
                                    // ReportsTo changes only when the sent key differs from the
                                    // current one normalised with ToAbEntryKey. An empty value
                                    // clears it, and an unknown key leaves it unchanged.
                                    if (reportsToKey != null && reportsToKey.Length >= 0 && contact.ReportsTo.Modifiable)
                                    {
                                        String oldKey = "";
                                        if (contact.ReportsTo.Value.Length > 0)
                                        {
                                            oldKey = AbEntry.ToAbEntryKey(contact.ReportsTo.Value);
                                        }
                                        if (oldKey != reportsToKey)
                                        {
                                            if (reportsToKey.Length == 0)
                                            {
                                                contact.ReportsTo.Value = "";
                                            }
                                            else
                                            {
                                                AbEntryList abEntries2 = abAccess.ReadList(MxSearchString.MakeKEY(reportsToKey), 1);
                                                if (abEntries2.Count > 0)
                                                {
                                                    contact.ReportsTo.Value = abEntries2[0].Key;
                                                }
                                            }
                                        }
                                    }
                                }
                                else if (abEntry is Company)
                                {
                                    Company company = (Company)abEntry;

                                    if (Name != null) { company.CompanyName.Value = Name; }
                                }
                                else if (abEntry is Individual)
                                {
                                    Individual individual = (Individual)abEntry;

                                    if (Company != null) { individual.CompanyName.Value = Company; }
                                    if (MrMs != null) { individual.MrMs.Value = MrMs; }
                                    if (First_Name != null) { individual.FirstName.Value = First_Name; }
                                    if (Initial != null) { individual.MiddleName.Value = Initial; }
                                    if (Last_Name != null) { individual.LastName.Value = Last_Name; }
                                    if (Title != null) { individual.Position.Value = Title; }
                                    if (Salutation != null) { individual.Salutation.Value = Salutation; }
                                }

                                // Address
                                if (Department != null) { abEntry.Department.Value = Department; }
                                if (Division != null) { abEntry.Division.Value = Division; }
                                if (Address_Line_1 != null) { abEntry.CurrentAddress.AddressLine1.Value = Address_Line_1; }
                                if (Address_Line_2 != null) { abEntry.CurrentAddress.AddressLine2.Value = Address_Line_2; }
                                if (City != null) { abEntry.CurrentAddress.City.Value = City; }
                                if (State_Province != null) { abEntry.CurrentAddress.StateProvince.Value = State_Province; }
                                if (Zip_Code != null) { abEntry.CurrentAddress.ZipCode.Value = Zip_Code; }
                                if (Country != null) { abEntry.CurrentAddress.Country.Value = Country; }
                                // Phones
                                if (Phone_1 != null) { abEntry.Phone1.Value = Phone_1; }
                                if (Phone_1_Desc != null) { abEntry.Phone1Description.Value = Phone_1_Desc; }
                                if (Phone_1_Extension != null) { abEntry.Phone1Extension.Value = Phone_1_Extension; }
                                if (Phone_2 != null) { abEntry.Phone2.Value = Phone_2; }
                                if (Phone_2_Desc != null) { abEntry.Phone2Description.Value = Phone_2_Desc; }
                                if (Phone_2_Extension != null) { abEntry.Phone2Extension.Value = Phone_2_Extension; }
                                if (Phone_3 != null) { abEntry.Phone3.Value = Phone_3; }
                                if (Phone_3_Desc != null) { abEntry.Phone3Description.Value = Phone_3_Desc; }
                                if (Phone_3_Extension != null) { abEntry.Phone3Extension.Value = Phone_3_Extension; }
                                if (Phone_4 != null) { abEntry.Phone4.Value = Phone_4; }
                                if (Phone_4_Desc != null) { abEntry.Phone4Description.Value = Phone_4_Desc; }
                                if (Phone_4_Extension != null) { abEntry.Phone4Extension.Value = Phone_4_Extension; }
                                // Emails
                                if (Email_1_Desc != null) { abEntry.EmailAddress1Description.Value = Email_1_Desc; }
                                if (Email_2_Desc != null) { abEntry.EmailAddress2Description.Value = Email_2_Desc; }
                                if (Email_3_Desc != null) { abEntry.EmailAddress3Description.Value = Email_3_Desc; }
                                // Other fields
                                if (leadStatus != null)
                                {
                                    // "1" stores 1, and any other value that is sent stores 0.
                                    abEntry.LeadStatus.Value = leadStatus == "1" ? 1 : 0;
                                }

                                // now all the Udf values
                                Dictionary<int, Object> newUdfValues = new Dictionary<int, object>();
                                if (UdfValues != null)
                                {
                                    MaxUdf.PopulateUdfsFromJson(ref newUdfValues, UdfValues);
                                }
                                MaxUdf.PopulateEmailWebsiteUdfs(ref newUdfValues, Email_1, Email_2, Email_3, Web_Site);

                                // required now, checked before anything is saved.
                                if (error == null && abEntry.IsPartnerFieldMandatory)
                                {
                                    if (partnerKey == null || partnerKey.Length == 0)
                                    {
                                        String partnerLabel = "Partner";
                                        error = String.Format(Message.GetMessage(userSession, "The following mandatory fields must be set in order to save: {0}."), partnerLabel);
                                    }
                                }
                                // Setup here to save special udfs if this is the default entry
                                if(error == null && nodeKeyIsDefault && abEntry is DefaultEntry) {
                                    abAccess.SetDefaultEntry((DefaultEntry)abEntry, abAccess.GetLoggedInUserKey());
                                }
                                else if (error == null) {
                                    // For ordinary entries, the validation set is built from the
                                    // merged values. Each system udf call is also told whether the
                                    // entry's field list already contains that ID.
                                    HashSet<int> udfsToValidate = new HashSet<int>();

                                    // and the special ones...
                                    bool hasEmail1 = false;
                                    bool hasEmail2 = false;
                                    bool hasEmail3 = false;
                                    bool hasWebsite = false;
                                    bool hasCategory = false;
                                    bool hasDoNotSolicit = false;
                                    bool hasLeadStatus = false;
                                    bool hasMaxExchange = false;
                                    // Records which of the eight system udf IDs appear in the
                                    // entry's current field list.
                                    foreach (MxField field in abEntry.FieldList)
                                    {
                                        int optionId = field.OptionListId;
                                        switch (optionId)
                                        {
                                            case (int)SYSTEM_TYPEID_AB.EMAIL1: hasEmail1 = true; break;
                                            case (int)SYSTEM_TYPEID_AB.EMAIL2: hasEmail2 = true; break;
                                            case (int)SYSTEM_TYPEID_AB.EMAIL3: hasEmail3 = true; break;
                                            case (int)SYSTEM_TYPEID_AB.WEBSITE: hasWebsite = true; break;
                                            case (int)SYSTEM_TYPEID_AB.CATEGORY: hasCategory = true; break;
                                            case (int)SYSTEM_TYPEID_AB.DONOTSOLICIT: hasDoNotSolicit = true; break;
                                            case (int)SYSTEM_TYPEID_AB.LEADSTATUS: hasLeadStatus = true; break;
                                            case (int)SYSTEM_TYPEID_AB.MAXEXCHANGE: hasMaxExchange = true; break;
                                        }
                                    }
                                    MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL1, newUdfValues, udfsToValidate, hasEmail1);
                                    MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL2, newUdfValues, udfsToValidate, hasEmail2);
                                    MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.EMAIL3, newUdfValues, udfsToValidate, hasEmail3);
                                    MaxUdf.AddIfStringSet((int)SYSTEM_TYPEID_AB.WEBSITE, newUdfValues, udfsToValidate, hasWebsite);
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.CATEGORY, newUdfValues, udfsToValidate, hasCategory);
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.DONOTSOLICIT, newUdfValues, udfsToValidate, hasDoNotSolicit);
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.LEADSTATUS, newUdfValues, udfsToValidate, hasLeadStatus);
                                    MaxUdf.AddIfTableSet((int)SYSTEM_TYPEID_AB.MAXEXCHANGE, newUdfValues, udfsToValidate, hasMaxExchange);

                                    // The false marks this as a modify. The entry is updated only
                                    // when no mandatory-field error is returned.
                                    error = MandatoryFieldChecker.CheckMandatoryFields(userSession, abEntry, udfsToValidate, ref udfAccess, ref sysUdfAccess, false);
                                    if (error == null)
                                    {
                                        abAccess.Update(abEntry);
                                    }
                                }
                                if (error == null)
                                {
                                    // Udf values are saved on both the default-entry path and the
                                    // ordinary path.
                                    MaxUdf.SaveUdfValues(abEntry.Key, newUdfValues, userSession, ref udfAccess, ref sysUdfAccess, false);
                                    // The partner link changes only when a PartnerKey is sent. The
                                    // old partner is the first one read, in key form. When the two
                                    // differ, the old link is deleted if it exists and the new one
                                    // is added if it is non-empty. For example, an old "P1" with a
                                    // new "" removes P1 and adds nothing.
                                    if (partnerKey != null)
                                    {
                                        Hashtable partners = new Hashtable();
                                        AbEntryList partnerList = abAccess.ReadPartnerList(abEntry, ref partners);
                                        String oldPartnerKey = "";

                                        if (partnerList.Count > 0)
                                        {
                                            oldPartnerKey = AbEntry.ToAbEntryKey(partnerList[0].Key);
                                        }
                                        if (oldPartnerKey != partnerKey)
                                        {
                                            if (oldPartnerKey.Length > 0)
                                            {
                                                abAccess.DeletePartnerLink(abEntry.Key, oldPartnerKey);
                                            }
                                            if (partnerKey.Length > 0)
                                            {
                                                abAccess.AddPartnerLink(abEntry.Key, partnerKey, false, "");
                                            }
                                        }
                                    }
                                    searchResult.Add("Fields", new JsonNode(fields));
                                    List<JsonNode> dataList = new List<JsonNode>();

                                    // If only the key was requested, it is returned without
                                    // re-reading the entry.
                                    if (fields.Count == 1 && fields[0] == "Key")
                                    {
                                        dataList.Add(new JsonNode(AbEntry.ToAbEntryKey(abEntry.Key)));
                                    }
                                    else
                                    {
                                        AbEntryList abEntries2 = null;
                                        // The re-read uses the same path as the first read, so a
                                        // default entry comes back with its udfs attached.
                                        if (nodeKeyIsDefault)
                                        {
                                            abEntries2 = ReadDefaultEntryAsList(userSession, ref udfAccess, ref sysUdfAccess, abAccess, out dummyBMandatoryUdfs);
                                        }
                                        else
                                        {
                                            abEntries2 = abAccess.ReadListFull(MxSearchString.MakeKEY(abEntry.Key), types, 1);
                                        }
                                        if (abEntries2.Count > 0)
                                        {
                                            abEntry = abEntries2[0];
                                            dummyBMandatoryUdfs = false;
                                            // The flag is reset before construction and is not
                                            // sent in the reply.
                                            MaxClientData item = new MaxClientData(abEntry, userSession, null, ref resAccess, ref optionAccess, ref userAccess, false, abAccess, ref udfAccess, ref sysUdfAccess, null, null, true, ref dummyBMandatoryUdfs);

                                            foreach (String field in fields)
                                            {
                                                dataList.Add(item[field]);
                                            }
                                        }
                                    }
                                    searchResult.Add("Data", new JsonNode(dataList));
                                }
                            }
                            catch (Exception ex)
                            {
                                // Errors while applying or saving the changes are reported with
                                // the exception message.
                                error = "Exception modifying the address book entry: " + ex.Message;
                            }
                        }
                    }
                    else
                    {
                        error = "Unable to access user session";
                    }
                }
                catch
                {
                    // Any exception outside the inner try, such as one thrown by the read by key,
                    // is reported as an invalid key.
                    error = "The address book entry key is not valid";
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }

        /// <summary>
        /// Deletes an entry by key and reports which keys the client should remove from its lists.
        /// For a top-level entry (ContactNumber 0), the keys of its child entries are collected
        /// before the delete. When the request names a cached search, children not yet sent are
        /// removed from the cache instead of being reported.
        /// </summary>
        static public JsonNode DeleteClient(Session userSession, JsonNode request, ref UdfAccess udfAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> searchResult = new Dictionary<string, JsonNode>();
            searchResult.Add("Type", new JsonNode("DeleteClient"));

            String error = null;
            User user = MaxUser.getCurrentUser(userSession, ref userAccess);

            if (!user.Rights.AbEntryDelete.Value)
            {
                error = Message.GetMessage(userSession, "You do not have sufficient rights to delete this record.");
            }
            // Read even when a rights error is set, but used only when there is no error.
            String nodeKey = JsonNode.getJsonString(request, "Key");
            if (error == null)
            {
                if (nodeKey != null)
                {
                    try
                    {
                        if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                        {
                            AddressBookMaster addressBookMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                            String loginString = (String)userSession["SYS_LoginString"];
                            AbEntryAccess abAccess = addressBookMaster.CreateAbEntryAccess(loginString);
                            // Reads at most one entry by key. If none is found, nothing is deleted
                            // and no error is raised, but the reply still lists the request key.
                            AbEntryList abEntries = abAccess.ReadList(MxSearchString.MakeKEY(nodeKey), 1);
                            HashSet<string> deletedKeys = new HashSet<string>();
                            
                            if (abEntries.Count != 0)
                            {
                                try
                                {
                                    // Only a top-level entry, one with ContactNumber 0, has its
                                    // children gathered. The children are entries with the same
                                    // ClientId and a nonzero ContactNumber, up to 500 of them.
                                    if (abEntries[0].ContactNumber.Value == 0)
                                    {
                                        string searchString = MxSearchString.MakeAND(MxSearchString.MakeEQ("ClientId", abEntries[0].ClientId.Value), MxSearchString.MakeNEQ("ContactNumber", abEntries[0].ContactNumber.Value.ToString()));
                                        AbEntryList childEntries = abAccess.ReadList(searchString, 500);
                                        String childKey;
                                        foreach (AbEntry childAbEntry in childEntries)
                                        {
                                            // Child keys are normalised to match the key form
                                            // stored in cached MaxClientData items.
                                            childKey = AbEntry.ToAbEntryKey(childAbEntry.Key);
                                            deletedKeys.Add(childKey);
                                        }
                                    }

                                    // Called after the child keys are gathered, because reading
                                    // them after the delete may no longer find the parent's
                                    // children.
                                    abAccess.Delete(abEntries[0]);
                                }
                                catch (Exception ex)
                                {
                                    error = "Exception deleting the address book entry: " + ex.Message;
                                }
                            }

                            // go through the cached search, and remove the deleted child keys
                            // that are beyond the pages already sent
                            if (error == null)
                            {
                                // Always starts with the key exactly as the request sent it.
                                List<string> results = new List<string>();
                                results.Add(nodeKey);
                                int removed = 0;
                                String requestId = JsonNode.getJsonString(request, "RequestID");
                                if (requestId != null && requestId.Length > 0)
                                {
                                    CachedSearch cachedSearch = CachedSearch.GetCachedSearch(userSession, requestId);
                                    if (cachedSearch != null)
                                    {
                                        // The items counted as already sent are all pages up to
                                        // the last one served. For example, a pageSize of 20 and a
                                        // lastPage of 1 count 40 items. A child at index 10 is
                                        // reported, and one at index 55 is removed from the cache.
                                        int lastPage = cachedSearch.m_lastPage;
                                        int resultCount = cachedSearch.m_searchList.Count;
                                        // the number of results already sent
                                        int totalResults = (lastPage + 1) * cachedSearch.m_pageSize;

                                        for (int i = 0; i < resultCount; i++)
                                        {
                                            MaxSearchableData maxData = cachedSearch.m_searchList[i];
                                            String key = ((MaxClientData)maxData).m_key;
                                            if (deletedKeys.Contains(key))
                                            {
                                                if (i < totalResults)
                                                {
                                                    results.Add(key);
                                                }
                                                else
                                                {
                                                    // After RemoveAt shifts the following items left, i
                                                    // and the count are both decremented so the next
                                                    // item is not skipped.
                                                    cachedSearch.m_searchList.RemoveAt(i);
                                                    i--;
                                                    resultCount--;
                                                    removed++;
                                                }
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Without a cached search every child key is reported, because
                                    // nothing is known about what the client has already received.
                                    foreach (String key in deletedKeys)
                                    {
                                        results.Add(key);
                                    }        
                                }
                                searchResult.Add("DeletedKeys", new JsonNode(results));
                                // Tells the client how many unsent items were dropped from the
                                // cached list, so it can adjust its totals.
                                searchResult.Add("Removed", new JsonNode(removed.ToString()));
                            }
                        }
                        else
                        {
                            error = "Unable to access user session";
                        }
                    }
                    catch
                    {
                        error = "The address book entry key is not valid";
                    }
                }
                else
                {
                    // Reached when no Key was sent and there was no rights error.
                    error = "Key must be specified when deleting a client";
                }
            }
            if (error != null)
            {
                searchResult.Add("Error", new JsonNode(error));
            }
            return new JsonNode(searchResult);
        }
    }
}
