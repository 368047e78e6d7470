/*
 * Serves a mobile client's task and appointment requests: a combined activity search with paging,
 * creating, changing and deleting tasks and appointments, and lookups for priorities, locations,
 * free time and busy days. Each public handler starts a result dictionary with a Type entry naming
 * the request and reads request values as strings, null when absent. It takes the address-book
 * master and login string from the session, builds access objects from them, and answers with one
 * JsonNode holding Fields and Data lists or an Error entry. ActivitySearch and EditAppointment
 * both run through ExecuteActivitySearch, which merges, sorts and pages the results and caches the
 * remainder under a RequestID.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;
using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// Holds only static request handlers. The one piece of state it keeps itself is the task
    /// search-field table, which is built once and shared by every session. All other state comes
    /// from the Session passed in, under keys such as SYS_AddressBookMaster, SYS_LoginString,
    /// SYS_TimeOffset, CACHE_OptionListUsers and CACHE_AppointmentLogKeys. Access objects passed by
    /// ref may be created inside a handler and then go back to the caller for reuse.
    /// </summary>
    public class MaxActivity
    {
        /// <summary>
        /// Stays null until the first call to SearchTaskFields. After that it holds the finished
        /// table for the life of the process.
        /// </summary>
        private static Dictionary<string, SearchField> m_SearchTaskFields;

        /// <summary>
        /// Maps task criteria names to SearchField descriptors, keyed by each descriptor's m_name.
        /// ActivitySearch passes it to the task search-string builders. The same dictionary
        /// instance is returned on every call, so a change a caller made to it would be seen by
        /// every later search.
        /// </summary>
        private static Dictionary<string, SearchField> SearchTaskFields()
        {
            if( m_SearchTaskFields == null )
            {
                List<SearchField> sfList = new List<SearchField>();
                // Each entry gives the criteria name and, where present, the task column it refers
                // to, followed by its SFTYPE. Key is declared with the name alone, and TextCol
                // passes one extra true flag.
                sfList.Add(new SearchField("Key", SFTYPE.KEY));
                sfList.Add(new SearchField("ParentKey", "HotlistParentKey", SFTYPE.KEY));
                sfList.Add(new SearchField("Schedule_Date", "DateTime", SFTYPE.DATE));
                sfList.Add(new SearchField("Owner", "Owner", SFTYPE.USER));
                sfList.Add(new SearchField("Completed", "Completed", SFTYPE.NUMBER));
                sfList.Add(new SearchField("TextCol", "Text", SFTYPE.STRING, true));

                Dictionary<string, SearchField> fields = new Dictionary<string, SearchField>();
                foreach (SearchField sf in sfList)
                {
                    // Dictionary.Add throws on a repeated key, so every name in sfList must be
                    // distinct or the first search would fail here.
                    fields.Add(sf.m_name, sf);
                }
                // The static field is assigned only after the dictionary is fully filled, so
                // nothing reading m_SearchTaskFields can get a partly built table.
                m_SearchTaskFields = fields;
            }
            return m_SearchTaskFields;
        }

        /// <summary>
        /// Runs a combined task and appointment search, writes the reply entries into searchResult
        /// and returns an error text, or null on success. Tasks are read with sTaskSearchString, or
        /// all tasks when it is null. Appointments are read either by the single key
        /// sAppointmentKey or by criteria decoded from searchRequest. The merged list is checked
        /// against the record limit, given phone and email data, sorted, and its first pageSize
        /// items are projected onto the requested field lists. When more items remain, the whole
        /// list is cached and a RequestID is returned for later pages.
        /// </summary>
        private static string ExecuteActivitySearch( Session userSession, ref UserAccess userAccess, JsonNode searchRequest, ref Dictionary<string, JsonNode> searchResult, string sTaskSearchString, bool taskSearchingByKey, string sAppointmentKey, string sSelectedKey, bool bIncludeTasks, bool bIncludeAppointments, bool bCarryForward, bool bShowContactApp, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess )
        {
            // One error slot is shared by every step below. Each stage runs only while it is still
            // null, so the first failure stops later reads, although later checks can overwrite
            // the text.
            string sError = null;

            List<String> aSort = null;
            // Page length used when the request has no PageSize.
            int pageSize = 20;
            // Cap passed to every task and appointment read. It is replaced by MaxEntries when the
            // request gives a non-zero value that parses.
            int maxRecords = ApplicationSettings.instance.MaximumRecords;
            // Set only when MaxEntries parsed. It turns an over-limit result from an error into a
            // silent trim, as shown in the limit check further down.
            bool bMaxRecordsChanged = false;
            bool bSortOrderAscending = true;
            // Passed to AddWithPhoneEmail; it stays false unless the request sends
            // WithShowMultiple as exactly 1.
            bool bWithShowMultiple = false;

            // Each value is read as a string, and each absent value keeps the default set above.
            string sSortOrder = JsonNode.getJsonString(searchRequest, "SortOrder");
            string sMaxRecords = JsonNode.getJsonString(searchRequest, "MaxEntries");
            string sContext = JsonNode.getJsonString(searchRequest, "Module");
            string sPageSize = JsonNode.getJsonString(searchRequest, "PageSize");
            string sWithShowMultiple = JsonNode.getJsonString(searchRequest, "WithShowMultiple");

            // Sort is a list of field names, and entries whose stringValue is null are skipped.
            // aSort stays null when the key is missing, which later disables sorting entirely.
            if (searchRequest["Sort"] != null) {
                aSort = new List<string>();
                JsonNode jaSort = searchRequest["Sort"];
                if (jaSort != null) {
                    int lenjaSort = jaSort.Count;
                    for (int i = 0; i < lenjaSort; i++) {
                        string val = jaSort[i].stringValue;
                        if (val != null) {
                            aSort.Add(val);                           
                        }
                    }
                } 
            }

            if( sWithShowMultiple != null )
            {
                bWithShowMultiple = sWithShowMultiple == "1";
            }

            // Any value other than A or D records an error, but parsing continues. Tasks and
            // appointments are read only while sError is null, so this error still stops the
            // search.
            if (sSortOrder != null)
            {
                if (sSortOrder == "D")
                {
                    bSortOrderAscending = false;
                }
                else if (sSortOrder != "A")
                {
                    sError = "SortOrder must be A or D";
                }
            }

            // Both an absent MaxEntries and the value 0 keep the application maximum. A value that
            // fails to parse is ignored silently and leaves bMaxRecordsChanged false.
            if (sMaxRecords != null && sMaxRecords != "0")
            {
                try
                {
                    maxRecords = Int32.Parse(sMaxRecords);
                    bMaxRecordsChanged = true;
                }
                catch
                {
                }
            }

            if (sPageSize != null)
            {
                try
                {
                    // PageSize 0 means one page holding up to maxRecords items, and negative
                    // values are raised to 1. For example, MaxEntries 50 with PageSize 0 gives a
                    // page size of 50, while PageSize -3 gives 1. MaxEntries is parsed first so
                    // that maxRecords is already final here.
                    pageSize = Int32.Parse(sPageSize);
                    if (pageSize == 0)
                    {
                        pageSize = maxRecords;
                    }
                    if (pageSize < 1)
                    {
                        pageSize = 1;
                    }
                }
                catch
                {
                    // Unlike MaxEntries, a PageSize that is not an integer is reported to the
                    // caller.
                    sError = "PageSize is not a valid integer";
                }
            }

            // Both session entries must be present. Without them nothing is read and the reply
            // carries only the session error.
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string sLoginString = (string)userSession["SYS_LoginString"];
                MaxUser.getCurrentUser(userSession, ref userAccess);

                // Tasks and appointments share this list in read order: every task comes before
                // every appointment. The final trim and the paging both rely on this order.
                List<MaxSearchableData> activityList = new List<MaxSearchableData>();
                // True when the search targets one record by key. An empty result is then reported
                // as a missing record rather than as an empty list.
                bool bParentSearch = false;

                // Tasks are skipped when an earlier parsing step already set an error.
                if (bIncludeTasks && sError == null)
                {
                    try
                    {
                        TaskAccess taskAccess = abm.CreateTaskAccess(sLoginString);
                        taskAccess.PopulateFieldLabels = false;
                        TaskList tasks = null;
                        if (sTaskSearchString != null)
                        {
                            // The caller's taskSearchingByKey flag is used only when a task search
                            // string was given. A null string always leaves bParentSearch false at
                            // this point.
                            tasks = taskAccess.ReadList(sTaskSearchString, maxRecords);
                            bParentSearch = taskSearchingByKey;
                        }
                        else
                        {
                            // With an empty search string every task is a candidate, still capped
                            // at maxRecords.
                            tasks = taskAccess.ReadList("", maxRecords);
                        }
                        foreach (Task a in tasks)
                        {
                            activityList.Add(new MaxTaskData(a, userSession, ref userAccess, ref resAccess));
                        }
                    }
                    catch
                    {
                        // Any failure during the read, or while wrapping a task, becomes this
                        // fixed text. Tasks already added remain in activityList but are never
                        // returned, because sError is now set.
                        sError = "Error reading Tasks";
                    }
                }

                if (sError == null)
                {
                    if (bIncludeAppointments)
                    {
                        // These are the values used on the single-key path: empty dates and
                        // filter, an empty type list, and bForCurrentUser true. Because
                        // endDateString stays empty, that path never makes the carry-forward read.
                        string searchString = "";
                        string startDateString = "";
                        string endDateString = "";
                        string rangeEndString = "";
                        string filterString = "";
                        List<string> aOwners = null;
                        ArrayList types = new ArrayList();
                        bool bForCurrentUser = true;

                        // A non-empty appointment key bypasses the criteria. The key itself
                        // becomes the search string, and the owner loop runs once with an empty
                        // owner string.
                        if( sAppointmentKey != null && sAppointmentKey.Length > 0 )
                        {
                            searchString = sAppointmentKey;
                            aOwners = new List<string>();
                            aOwners.Add("");
                            bParentSearch = true;
                        }
                        else
                        {
                            // Decodes the Criteria object into search text, owners, types, date
                            // range, text filter and the current-user flag. An error it returns
                            // stops the appointment read. bParentSearch is passed by ref and may
                            // be set here as well.
                            sError = MaxSearchString.GetAppointmentSearchValues(searchRequest["Criteria"], userSession, ref bParentSearch, out searchString, out aOwners, ref types, out startDateString, out endDateString, out rangeEndString, out filterString, out bForCurrentUser, ref userAccess);
                        }

                        if (sError == null)
                        {
                            try
                            {
                                AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                                // The sorted user list is handed to the access object only when
                                // the session has already cached one.
                                if (userSession["CACHE_OptionListUsers"] != null)
                                    appointmentAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);
                                appointmentAccess.PopulateFieldLabels = false;
                                AppointmentList aList = new AppointmentList();
                                // Holds the keys already collected. An appointment returned for
                                // several owners appears once in aList, at the position where it
                                // was first met.
                                HashSet<string> added = new HashSet<string>();
                                foreach (string desiredOwner in aOwners)
                                {
                                    // There is one read per owner, each capped at maxRecords. The
                                    // combined list can therefore reach maxRecords times the owner
                                    // count before the limit check below.
                                    AppointmentList a = appointmentAccess.ReadListSpecial(searchString, startDateString, desiredOwner, types, endDateString, rangeEndString, !bForCurrentUser, bShowContactApp, maxRecords);
                                    // Carry-forward adds a second read spanning from 1900-01-01 to
                                    // one minute before endDateString, with its boolean argument
                                    // set to true. For example, an end of 09:00 gives an upper
                                    // bound of 08:59. DateTime.Parse throws on an unreadable end
                                    // date, and the catch below reports that as an appointment
                                    // read error.
                                    if (bCarryForward && endDateString.Length > 0)
                                    {
                                        DateTime aDateTime = DateTime.Parse(endDateString);
                                        aDateTime = aDateTime.AddMinutes(-1.0);
                                        string aDateTimeString = FormatUtility.DateAndTimeToString(aDateTime);

                                        AppointmentList aCFList = appointmentAccess.ReadListSpecial(searchString, startDateString, desiredOwner, types, "1900-01-01", aDateTimeString, true, bShowContactApp, maxRecords);
                                        foreach (Appointment a1 in aCFList)
                                        {
                                            a.Add(a1);
                                        }
                                    }
                                    // Carried-forward items are appended to the owner's list
                                    // before this loop, so the key check also removes an
                                    // appointment returned by both reads.
                                    foreach (Appointment appt in a)
                                    {
                                        if (!added.Contains(appt.Key))
                                        {
                                            aList.Add(appt);
                                            added.Add(appt.Key);
                                        }
                                    }
                                }

                                foreach (Appointment a in aList)
                                {
                                    // A null filter keeps every appointment. Otherwise the
                                    // appointment text is lower-cased before the containment test.
                                    // With an empty filter, as on the single-key path, Contains
                                    // matches every text.
                                    if (filterString == null || a.Text.Value.ToLowerInvariant().Contains(filterString))
                                    {
                                        // Each wrapper receives bParentSearch and sSelectedKey.
                                        // Appointments that fail the filter never reach
                                        // activityList.
                                        activityList.Add(new MaxAppointmentData(a, userSession, bParentSearch, sSelectedKey, ref appointmentAccess, ref sysUdfAccess));
                                    }
                                }
                            }
                            catch
                            {
                                // Any read or wrap failure becomes this fixed text. activityList
                                // is then never returned, because sError is set.
                                sError = "Error reading Appointments";
                            }
                        }
                    }
                }

                // A key search that found nothing returns a message looked up through
                // Message.GetMessage. The lookup key depends only on whether tasks were part of
                // the request.
                if( bParentSearch && activityList.Count == 0 )
                {
                    if( bIncludeTasks )
                    {
                        sError = Message.GetMessage(userSession, "#ERROR03");
                    }
                    else
                    {
                        sError = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                    }
                }

                // Each read was capped at maxRecords, so reaching that count is treated as a
                // possibly cut result. With an explicit MaxEntries the list is trimmed to exactly
                // maxRecords; with the default limit the whole search fails with the error key.
                // For example, MaxEntries 30 with 25 tasks and 10 appointments gives 35 items, and
                // the last 5 appointments are removed.
                if (activityList.Count >= maxRecords)
                {
                    if (bMaxRecordsChanged)
                    {
                        activityList.RemoveRange(maxRecords, activityList.Count - maxRecords);
                    }
                    else
                    {
                        sError = "#ERROR00";
                    }
                }

                if (sError == null)
                {
                    // Phone and email data is added in one call for the whole list, before sorting
                    // and paging.
                    if (activityList.Count > 0)
                    {
                        MaxActivityData.AddWithPhoneEmail(activityList, userSession, bWithShowMultiple);
                    }
                    int total = activityList.Count;

                    // The sorter is built with the first item. Lists of zero or one item, and
                    // requests without Sort, keep their read order.
                    if (total > 1 && aSort != null)
                    {
                        MaxSorter sorter = new MaxSorter(aSort, bSortOrderAscending, activityList[0]);
                        activityList.Sort(sorter);
                    }

                    List<String> taskFields = null;
                    List<String> appointmentFields = null;
                    // Each included kind gets its own column list: the request's TaskFields or
                    // AppointmentFields when given, otherwise the defaults of the data class. The
                    // list is echoed in the reply so the client can read each Data row by
                    // position.
                    if (bIncludeTasks)
                    {
                        if (searchRequest["TaskFields"] != null)
                        {
                            taskFields = SearchField.InitFields(searchRequest["TaskFields"]);
                        }
                        else
                        {
                            taskFields = MaxTaskData.InitFields();
                        }
                        searchResult.Add("TaskFields", new JsonNode(taskFields));
                    }
                    if (bIncludeAppointments)
                    {
                        if (searchRequest["AppointmentFields"] != null)
                        {
                            appointmentFields = SearchField.InitFields(searchRequest["AppointmentFields"]);
                        }
                        else
                        {
                            appointmentFields = MaxAppointmentData.InitFields();
                        }
                        searchResult.Add("AppointmentFields", new JsonNode(appointmentFields));
                    }


                    // Only the first page is built here; the loop stops at pageSize or at the end
                    // of the list. Each row holds the item's values in the order of the field list
                    // for its kind, so task rows and appointment rows can differ in length.
                    List<JsonNode> dataList = new List<JsonNode>();
                    for (int i = 0; i < pageSize && i < total; i++)
                    {
                        // Tasks are recognised by their type, and every other item is projected
                        // with the appointment field list. This relies on appointmentFields being
                        // set whenever appointments were included.
                        MaxActivityData a = activityList[i] as MaxActivityData;
                        List<JsonNode> entry = new List<JsonNode>();
                        if( a is MaxTaskData )
                        {
                            foreach (string fieldname in taskFields)
                            {
                                entry.Add(a[fieldname]);
                            }
                        }
                        else
                        {
                            foreach (string fieldname in appointmentFields)
                            {
                                entry.Add(a[fieldname]);
                            }
                        }
                        dataList.Add(new JsonNode(entry));
                    }
                    searchResult.Add("Data", new JsonNode(dataList));
                    // Total counts the whole merged list after any trim, not just the page, and is
                    // sent as text.
                    searchResult.Add("Total", new JsonNode(total.ToString()));

                    // Paging starts only when items remain beyond the first page. The cached
                    // search keeps the full list, the page size, page 0 and the field lists;
                    // PagedResponse later serves further pages when the client sends back the
                    // returned RequestID. Which field lists are cached depends on the kinds
                    // included, so a mixed search caches both.
                    if( total > pageSize )
                    {
                        searchResult.Add("Page", new JsonNode("0"));
                        string token = "";
                        if( bIncludeAppointments && !bIncludeTasks )
                        {
                            token = CachedSearch.CacheSearch(userSession, new CachedSearch(activityList, pageSize, 0, appointmentFields, "AppointmentFields"), "ActivitySearch", sContext);
                        }
                        else if (bIncludeTasks && !bIncludeAppointments)
                        {
                            token = CachedSearch.CacheSearch(userSession, new CachedSearch(activityList, pageSize, 0, taskFields, "TaskFields"), "ActivitySearch", sContext);
                        }
                        else
                        {
                            token = CachedSearch.CacheSearch(userSession, new CachedSearch(activityList, pageSize, 0, taskFields, "TaskFields", appointmentFields, "AppointmentFields"), "ActivitySearch", sContext);
                        }
                        searchResult.Add("RequestID", new JsonNode(token));
                    }
                }
            }
            else
            {
                // Reached only when the session lacks the address-book master or the login string.
                sError = "Unable to access user session";
            }

            return sError;
        }

        /// <summary>
        /// Collects the addresses to email about an appointment: first the other users attached to
        /// it, then its linked address-book entries. The current user is always left out of the
        /// user part. For each address-book entry one address is chosen, and the keys of entries
        /// that supplied an address are stored in the session under CACHE_AppointmentLogKeys.
        /// userAccess is created here when null and, being passed by ref, goes back to the caller.
        /// </summary>
        public static List<string> GetEmailListForNotification(Session userSession, ref UserAccess userAccess, Appointment appointment)
        {
            AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string sLoginString = (string)userSession["SYS_LoginString"];

            List<string> emailAddresses = new List<string>();

            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            string userKey = currentUser.Key;
            // Users are looked up only when someone other than the current user is attached,
            // meaning two or more users, or a single user who is not the current one. For example,
            // an appointment held only by the current user skips the user query.
            if ( appointment.Users.Count > 1 ||
                (appointment.Users.Count == 1 && appointment.Users[0].Key != userKey) )
            {
                if (userAccess == null)
                {
                    userAccess = abm.CreateUserAccess(sLoginString);
                }
                userAccess.PopulateFieldLabels = false;

                List<string> searchStringArray = new List<string>();
                foreach (AppMember user in appointment.Users)
                {
                    if (user.Key != userKey)
                    {
                        searchStringArray.Add(Valraria.Data.MxSearchString.MakeKEY(user.Key));
                    }
                }
                // One read covers all other users, joined into a single OR search of their keys.
                // Users whose email address is empty are skipped.
                UserList userList = userAccess.ReadListLight(Valraria.Data.MxSearchString.MakeOR(searchStringArray.ToArray()));
                foreach (User usr in userList)
                {
                    if (usr.Details.EmailAddress.Value.Length > 0)
                    {
                        emailAddresses.Add(usr.Details.EmailAddress.Value);
                    }
                }
            }

            AbEntryAccess abAccess = abm.CreateAbEntryAccess(sLoginString);
            abAccess.PopulateFieldLabels = false;
            // Address-book entries are read only when the appointment has linked keys. Otherwise
            // the session cache entry is left as it was.
            if (appointment.AbEntryKeys.Count > 0)
            {
                List<string> searchStringArray = new List<string>();
                foreach (string abKey in appointment.AbEntryKeys)
                {
                    searchStringArray.Add(Valraria.Data.MxSearchString.MakeKEY(abKey));
                }
                ArrayList fieldsArray = new ArrayList();

                fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL1);
                fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL2);
                fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL3);
                // ReadListFull is asked for the three email field types only, with 0 as its last
                // argument.
                AbEntryList abeList = abAccess.ReadListFull(Valraria.Data.MxSearchString.MakeOR(searchStringArray.ToArray()), fieldsArray, 0);
                List<string> abEntryKeys = new List<string>();
                foreach (AbEntry abe in abeList)
                {
                    string email = "";
                    // Picks one address per entry. Fields that are not one of the three email
                    // types are skipped. Once an address is held, a field whose option list id is
                    // numerically greater than the held one is ignored, and a non-empty field with
                    // an equal or smaller id replaces it. foundLevel starts at EMAIL3's value but
                    // only matters after the first address is found.
                    int foundLevel = (int)SYSTEM_TYPEID_AB.EMAIL3;
                    int fieldCount = abe.FieldList.Count;
                    for (int i = 0; i < fieldCount; i++)
                    {
                        int optionListId = abe.FieldList[i].OptionListId;
                        if (optionListId != (int)SYSTEM_TYPEID_AB.EMAIL1 &&
                            optionListId != (int)SYSTEM_TYPEID_AB.EMAIL2 &&
                            optionListId != (int)SYSTEM_TYPEID_AB.EMAIL3)
                        {
                            continue;
                        }
                        if (optionListId > foundLevel && email.Length > 0)
                        {
                            continue;
                        }
                        string fieldEmail = abe.FieldList[i].ToString();
                        if (fieldEmail.Length > 0)
                        {
                            email = fieldEmail;
                            foundLevel = optionListId;
                        }
                    }
                    // An entry with no email text adds neither an address nor a key. The cached
                    // key list therefore lines up one-to-one with the address-book part of the
                    // result.
                    if (email.Length > 0)
                    {
                        emailAddresses.Add(email);
                        abEntryKeys.Add(abe.Key);
                    }
                }
                // Replaces any earlier key list in the session.
                userSession["CACHE_AppointmentLogKeys"] = abEntryKeys;
            }
            return emailAddresses;
        }

        /// <summary>
        /// Entry point for activity searches. A request with a RequestID returns a later page of a
        /// cached search. Otherwise the type filter and flags are checked, the task criteria become
        /// a task search string, and ExecuteActivitySearch does the rest. Validation errors share
        /// one variable, so when several flags are invalid only the last one checked is reported.
        /// </summary>
        public static JsonNode ActivitySearch(Session userSession, JsonNode searchRequest, ref UserAccess userAccess, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess)
        {
            Dictionary<String, JsonNode> search_result = new Dictionary<String, JsonNode>();
            // Type is the first entry, so every reply names its request even when it only carries
            // an error.
            search_result.Add("Type", new JsonNode("ActivitySearch"));

            string sError = null;

            if (searchRequest["RequestID"] != null)
            {
                // Paged requests ignore every other search setting. PagedResponse serves the
                // cached list that belongs to the RequestID.
                sError = MaxSearchableData.PagedResponse("ActivitySearch", userSession, searchRequest, ref search_result);
            }
            else
            {
                bool bIncludeTasks = true;
                bool bIncludeAppointments = true;
                bool bCarryForward = false;
                bool bShowContactApp = false;

                string sCarryForward = JsonNode.getJsonString(searchRequest, "CarryForward");
                string sTypeFilter = JsonNode.getJsonString(searchRequest, "TypeFilter");
                string sShowContactAppointments = JsonNode.getJsonString(searchRequest, "ShowContactAppointments");

                String sTaskSearchString = null;
                // TypeFilter narrows the search to one kind, and an absent TypeFilter searches
                // both. Any other text is an error.
                if (sTypeFilter != null)
                {
                    if (sTypeFilter == "Tasks")
                    {
                        bIncludeAppointments = false;
                    }
                    else if (sTypeFilter == "Appointments")
                    {
                        bIncludeTasks = false;
                    }
                    else
                    {
                        sError = "TypeFilter value is invalid.";
                    }
                }

                // CarryForward and ShowContactAppointments accept only 0 or 1; any other text
                // becomes an error.
                if (sCarryForward != null)
                {
                    if (sCarryForward == "1")
                    {
                        bCarryForward = true;
                    }
                    else if (sCarryForward != "0")
                    {
                        sError = "CarryForward value is invalid.";
                    }
                }

                if (sShowContactAppointments != null)
                {
                    if (sShowContactAppointments == "1")
                    {
                        bShowContactApp = true;
                    }
                    else if (sShowContactAppointments != "0")
                    {
                        sError = "ShowContactAppointments must be 0 or 1";
                    }
                }

                if (sError == null)
                {
                    // Filled by the string builder through ref and passed on as
                    // taskSearchingByKey, so an empty task result can be reported as a missing
                    // record.
                    bool output = false;
                    // We're getting tasks.  Parse the search query and make the task string
                    try
                    {
                        // Without Criteria no task search string is built, and
                        // ExecuteActivitySearch then reads every task up to the record limit. The
                        // builders can also report errors through sError by ref, which then stops
                        // the search.
                        if (bIncludeTasks && searchRequest["Criteria"] != null)
                        {
                            if (bCarryForward)
                            {
                                sTaskSearchString = MaxSearchString.MakeHotlistCarryForwardSearchString(searchRequest["Criteria"], SearchTaskFields(), userSession, ref sError, ref output, ref udfAccess, ref sysUdfAccess, ref userAccess);
                            }
                            else
                            {
                                sTaskSearchString = MaxSearchString.MakeSearchString(searchRequest["Criteria"], SearchTaskFields(), userSession, ref sError, ref output, ref udfAccess, ref sysUdfAccess, ref userAccess, null);
                            }
                        }
                    }
                    catch
                    {
                        sError = "Unable to construct activity search string";
                    }

                    if (sError == null)
                    {
                        // Empty appointment and selected keys select the criteria path for
                        // appointments in ExecuteActivitySearch.
                        sError = ExecuteActivitySearch(userSession, ref userAccess, searchRequest, ref search_result, sTaskSearchString, output, "", "", bIncludeTasks, bIncludeAppointments, bCarryForward, bShowContactApp, ref sysUdfAccess, ref resAccess);
                    }
                }
            }
            // An Error entry is added only when some step failed.
            if (sError != null)
            {
                search_result.Add("Error", new JsonNode(sError));
            }
            return new JsonNode(search_result);
        }

        /// <summary>
        /// Deletes one task by key and echoes the key in the reply. Before the delete, the task
        /// access is given a logging time zone: the session offset, or StartTimeOffset when that
        /// parses.
        /// </summary>
        public static JsonNode DeleteTask(Session userSession, JsonNode deleteRequest)
        {
            Dictionary<String, JsonNode> delete_result = new Dictionary<String, JsonNode>();
            delete_result.Add("Type", new JsonNode("DeleteTask"));

            String sKey = JsonNode.getJsonString(deleteRequest, "Key");
            string sStartTimeOffset = JsonNode.getJsonString(deleteRequest, "StartTimeOffset");

            // A missing or empty Key is rejected before any access object is created.
            if (sKey != null && sKey.Length > 0)
            {
                try
                {
                    AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string sLoginString = (string)userSession["SYS_LoginString"];

                    TaskAccess taskAccess = abm.CreateTaskAccess(sLoginString);
                    // This unboxing cast requires the session value to be stored as a double. If
                    // it or any later step throws, the exception message becomes the reply's
                    // error.
                    double timeOffset = (double)userSession["SYS_TimeOffset"];
                    if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                    {
                        try
                        {
                            timeOffset = Double.Parse(sStartTimeOffset);
                        }
                        catch (Exception) { } // not using
                    }
                    taskAccess.LoggingTimeZoneOffset = timeOffset;
                    // Builds the zone label from the offset. For example, -5 gives " [GMT-5]"
                    // because the number prints its own minus sign, 5.5 gives " [GMT+5.5]", and 0
                    // gives " [GMT+0]".
                    taskAccess.LoggingTimeZoneDisplay = (timeOffset < 0 ? " [GMT" : " [GMT+") + timeOffset + "]";
                    delete_result.Add("Key", new JsonNode(sKey));

                    // The reply always carries the key. A failed delete is reported as an error.
                    taskAccess.Delete(sKey);
                }
                catch (Exception e) { delete_result.Add("Error", new JsonNode(e.Message)); }
            }
            else
            {
                delete_result.Add("Error", new JsonNode("Key must be specified in the request"));
            }

            return new JsonNode(delete_result);
        }

        /// <summary>
        /// Loads one task by key, changes only the fields present in the request, saves it and
        /// returns the requested fields of the saved task. Fields defaults to Key alone. Errors are
        /// reported as a missing key, a task not found, a format error for failures while reading
        /// or setting fields, or the exception text when the save or the reply building fails.
        /// </summary>
        public static JsonNode ModifyTask(Session userSession, JsonNode modifyRequest, ref UserAccess userAccess, ref ResourceAccess resAccess)
        {
            Dictionary<String, JsonNode> modify_result = new Dictionary<String, JsonNode>();
            modify_result.Add("Type", new JsonNode("ModifyTask"));

            User current_user = MaxUser.getCurrentUser(userSession, ref userAccess);

            // Fields lists which values the Data row carries, in order. Entries whose stringValue
            // is null are dropped, and an empty array gives an empty row.
            List<String> returnFields = new List<String>();
            if (modifyRequest["Fields"] != null)
            {
                JsonNode jntFields = modifyRequest["Fields"];
                if (jntFields != null)
                {
                    int lenFields = jntFields.Count;
                    for (int i = 0; i < lenFields; i++)
                    {
                        string field = jntFields[i].stringValue;
                        if (field != null)
                        {
                            returnFields.Add(field);
                        }
                    }
                }
            }
            else
            {
                returnFields.Add("Key");
            }
            String sKey = JsonNode.getJsonString(modifyRequest, "Key");
            String sOwner = JsonNode.getJsonString(modifyRequest, "Owner");
            String sScheduleDate = JsonNode.getJsonString(modifyRequest, "Schedule_Date");
            String sTimeless = JsonNode.getJsonString(modifyRequest, "Timeless");
            String sAlarm = JsonNode.getJsonString(modifyRequest, "Alarm");
            String sLeadDate = JsonNode.getJsonString(modifyRequest, "Lead_Date");
            String sPriority = JsonNode.getJsonString(modifyRequest, "Priority");
            String sCompleted = JsonNode.getJsonString(modifyRequest, "Completed");
            String sTextCol = JsonNode.getJsonString(modifyRequest, "TextCol");
            String sParentKey = JsonNode.getJsonString(modifyRequest, "ParentKey");
            String sWith = JsonNode.getJsonString(modifyRequest, "With");
            string sStartTimeOffset = JsonNode.getJsonString(modifyRequest, "StartTimeOffset");

            // An empty Owner means the current user, while an absent Owner leaves the owner
            // unchanged.
            if (sOwner != null && sOwner.Length == 0)
            {
                sOwner = current_user.UserId.Value;
            }
            
            if (sKey != null)
            {
                try
                {
                    AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string sLoginString = (string)userSession["SYS_LoginString"];
                    TaskAccess taskAccess = abm.CreateTaskAccess(sLoginString);
                    taskAccess.PopulateFieldLabels = false;

                    // The read is capped at one task, so a count other than 1 here means that no
                    // task has this key.
                    TaskList tasks = taskAccess.ReadList(Valraria.Data.MxSearchString.MakeKEY(sKey), 1);
                    if (tasks.Count == 1)
                    {
                        Task aTask = tasks[0];



                        // Change only the fields that are in the request

                        if (sOwner != null)
                            aTask.Owner.Value = MaxUser.GetUserKey(sOwner, userSession, ref userAccess);


                        // The date changes only when the task allows it. Timeless comes from the
                        // request when given; otherwise the task becomes timeless when the date,
                        // shifted by the session offset, lands exactly on midnight. For example,
                        // 05:00 with offset -5 gives 00:00 and the task becomes timeless, while
                        // 05:30 does not.
                        if (sScheduleDate != null && aTask.DateTime.Modifiable)
                        {
                            DateTime anotherDate = FormatUtility.NumericDateToDateTime(sScheduleDate);
                            double timeOffset = (double)userSession["SYS_TimeOffset"];

                            bool bTimeless = false;
                            if (sTimeless != null)
                            {
                                bTimeless = (sTimeless == "1");
                            }
                            else
                            {
                                try
                                {
                                    // AddHours throws when the result leaves the DateTime range.
                                    // That case is swallowed, and the task stays timed.
                                    DateTime trialDate = anotherDate.AddHours(timeOffset);
                                    if (trialDate.Hour == 0 && trialDate.Minute == 0 && trialDate.Second == 0)
                                    {
                                        bTimeless = true;
                                    }
                                }
                                catch { }
                            }
                            aTask.TimelessOverride(bTimeless);
                            aTask.DateTime.Value = FormatUtility.DateAndTimeToString(anotherDate);
                        }

                        // Only the exact value 1 turns the alarm on; any other value turns it off.
                        if (sAlarm != null)
                        {
                            if (sAlarm == "1")
                            {
                                aTask.Alarm.Value = 1;
                            }
                            else
                            {
                                aTask.Alarm.Value = 0;
                            }
                        }

                        // The lead is stored as minutes before the task's date, using the date
                        // just set if there is one, and the cast drops any fraction. For example,
                        // a 10:00 task with Lead_Date 09:45 gives 15. The lead is skipped while
                        // the alarm is off, including when this request turned it off.
                        if (sLeadDate != null && aTask.Alarm.Value != 0)
                        {
                            DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sLeadDate);
                            DateTime currentDateTime = DateTime.Parse(aTask.DateTime.Value);

                            aTask.LeadMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                        }

                        if (sPriority != null)
                        {
                            aTask.Priority.Value = sPriority;
                        }

                        // Only the exact value 1 marks the task completed; any other value clears
                        // it.
                        if (sCompleted != null)
                        {
                            if (sCompleted == "1")
                            {
                                aTask.Completed.Value = 1;
                            }
                            else
                            {
                                aTask.Completed.Value = 0;
                            }
                        }

                        if (sTextCol != null)
                        {
                            aTask.Text.Value = sTextCol;
                        }

                        // An empty With or an empty ParentKey marks the task as a personal
                        // activity, while a null value does nothing. The parent contact link is
                        // cleared only when switching to personal, and only if that field is
                        // modifiable.
                        if ((sWith != null && sWith.Length == 0) ||
                            (sParentKey != null && sParentKey.Length == 0) ) // This is a personal activity
                        {
                            if (aTask.PersonalActivity.Value != 1)
                            {
                                aTask.PersonalActivity.Value = 1;
                                if( aTask.ParentContactKey.Modifiable )
                                {
                                    aTask.ParentContactKey.Value = "";
                                }
                            }
                        }

                        try
                        {
                            // The request's StartTimeOffset, when it parses, overrides the session
                            // offset for logging only. The timeless test above already used the
                            // session value.
                            double timeOffset = (double)userSession["SYS_TimeOffset"];
                            if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                            {
                                try
                                {
                                    timeOffset = Double.Parse(sStartTimeOffset);
                                }
                                catch (Exception) { } // not using
                            }
                            taskAccess.LoggingTimeZoneOffset = timeOffset;
                            taskAccess.LoggingTimeZoneDisplay = (timeOffset < 0 ? " [GMT" : " [GMT+") + timeOffset + "]";

                            taskAccess.Update(aTask);

                            // Fields is echoed before the reply data is built, so a failure after
                            // the save can leave Fields next to the Error entry.
                            modify_result.Add("Fields", new JsonNode(returnFields));

                            // After the update the task is wrapped, given phone and email data,
                            // and projected onto the requested field names in order.
                            MaxTaskData outTask = new MaxTaskData(aTask, userSession, ref userAccess, ref resAccess);
                            List<MaxSearchableData> searchList = new List<MaxSearchableData>();
                            searchList.Add(outTask);
                            MaxActivityData.AddWithPhoneEmail(searchList, userSession, false);

                            List<JsonNode> outNodes = new List<JsonNode>();
                            foreach (string str in returnFields)
                            {
                                outNodes.Add(outTask[str]);
                            }
                            modify_result.Add("Data", new JsonNode(outNodes));
                        }
                        catch (Exception ex)
                        {
                            modify_result.Add("Error", new JsonNode("Exception modifying task: " + ex.Message));
                        }
                    }
                    else
                    {
                        // Covers both a key that matches nothing and any other count besides one.
                        modify_result.Add("Error", new JsonNode("Task not found"));
                    }
                }
                catch
                {
                    // Catches failures before the save step with one fixed message, including a
                    // failed read, date parsing and the owner lookup.
                    modify_result.Add("Error", new JsonNode("Format of a field value is incorrect"));
                }
            }
            else
            {
                modify_result.Add("Error", new JsonNode("Key is missing"));
            }
            return new JsonNode(modify_result);
        }

        /// <summary>
        /// Returns a blank task template without writing anything. The single row holds type T, the
        /// display name of the entity the task would be linked to, and the current user's display
        /// name. ParentKey is resolved to an address-book entry: a case or opportunity key gives
        /// its contact key, or its parent key when the contact key is empty, and an address-book
        /// key is used directly.
        /// </summary>
        public static JsonNode NewTask(Session userSession, JsonNode request, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> new_task_result = new Dictionary<String, JsonNode>();
            new_task_result.Add("Type", new JsonNode("NewTask"));

            String sError = null;
            String sParentKey = JsonNode.getJsonString(request, "ParentKey");
            List<String> fields = new List<String>();
            fields.Add("Type");
            fields.Add("With");
            fields.Add("OwnerName");

            AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string sLoginString = (string)userSession["SYS_LoginString"];
            string sWithData = "";
            string entityKey = sParentKey;
            if (entityKey != null && entityKey.Length > 0)
            {
                // GetKeyType returns a one-letter kind. Only C, O and A are handled here, and any
                // other kind leaves the With value empty.
                string keyType = MaxActivityData.GetKeyType(entityKey);
                string searchString = Valraria.Data.MxSearchString.MakeKEY(entityKey);

                String abKey = null;
                AbEntry ab = null;
                if (keyType == "C")
                {
                    try
                    {
                        CSCaseAccess ca = abm.CreateCSCaseAccess(sLoginString);
                        ca.PopulateFieldLabels = false;
                        CSCaseList cases = ca.ReadList(searchString);
                        // When several cases match, the last one read wins. Read failures are
                        // swallowed, which leaves the With value empty.
                        foreach (CSCase c in cases)
                        {
                            if (c.ContactKey.Value.Length > 0)
                            {
                                abKey = c.ContactKey.Value;
                            }
                            else
                            {
                                abKey = c.ParentKey;
                            }
                        }
                    }
                    catch { }
                }
                else if (keyType == "O")
                {
                    OpportunityAccess oa = abm.CreateOpportunityAccess(sLoginString);
                    oa.PopulateFieldLabels = false;
                    try
                    {
                        // Same rule as for cases: contact key first, parent key when it is empty,
                        // last match wins, and failures are swallowed.
                        OpportunityList opportunities = oa.ReadList(searchString);
                        foreach (Opportunity o in opportunities)
                        {
                            if (o.ContactKey.Value.Length > 0)
                            {
                                abKey = o.ContactKey.Value;
                            }
                            else
                            {
                                abKey = o.ParentKey;
                            }
                        }
                    }
                    catch { }
                }

                // Reached for an address-book key, or when a case or opportunity supplied a key.
                // The last entry read is the one named.
                if( keyType == "A" || abKey != null )
                {
                    if (keyType == "A")
                    {
                        abKey = entityKey;
                    }
                    string abKeyString = Valraria.Data.MxSearchString.MakeKEY(abKey);
                    AbEntryAccess abAccess = abm.CreateAbEntryAccess(sLoginString);
                    abAccess.PopulateFieldLabels = false;
                    AbEntryList abList = abAccess.ReadList(abKeyString, 0);
                    foreach (AbEntry abEntry in abList)
                    {
                        ab = abEntry;
                    }
                }
                if (ab != null)
                {
                    // With stays an empty string when no entry was found.
                    sWithData = FormatUtility.AbNameFirstMiddleLast(ab, true);
                }
            }

            Valraria.Data.User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
            {
                List<JsonNode> data_array = new List<JsonNode>();
                {
                    List<String> entry = new List<String>();
                    // Values are positional and must follow the order of the fields list: Type,
                    // With, OwnerName.
                    entry.Add("T");
                    entry.Add(sWithData);
                    entry.Add(currentUser.DisplayName);
                    data_array.Add(new JsonNode(entry));

                    new_task_result.Add("TaskFields", new JsonNode(fields));
                    new_task_result.Add("Data", new JsonNode(data_array));
            
                    if (sError != null)
                    {
                        new_task_result.Add("Error", new JsonNode(sError));
                    }

                    return new JsonNode(new_task_result);
                }
            }
        }

        /// <summary>
        /// Creates a task from the request and returns the requested fields of the saved task.
        /// TextCol is required. Other values fall back to defaults: the current user as owner,
        /// today at local midnight as date, alarm off, a 10 minute lead, and not completed. A case
        /// or opportunity parent that has a contact also links that contact.
        /// </summary>
        public static JsonNode InsertTask(Session userSession, JsonNode insertRequest, ref UserAccess userAccess, ref ResourceAccess resAccess)
        {
            Dictionary<String, JsonNode> insert_result = new Dictionary<String, JsonNode>();
            insert_result.Add("Type", new JsonNode("InsertTask"));

            Valraria.Data.User current_user = MaxUser.getCurrentUser(userSession, ref userAccess);

            List<String> returnFields = new List<String>();
            if (insertRequest["Fields"] != null)
            {
                JsonNode jntFields = insertRequest["Fields"];
                if (jntFields != null)
                {
                    int lenFields = jntFields.Count;
                    for (int i = 0; i < lenFields; i++)
                    {
                        string field = jntFields[i].stringValue;
                        if (field != null)
                        {
                            returnFields.Add(field);
                        }
                    }
                }
            }
            else
            {
                returnFields.Add("Key");
            }
            String sOwner = JsonNode.getJsonString(insertRequest, "Owner");
            String sScheduleDate = JsonNode.getJsonString(insertRequest, "Schedule_Date");
            String sTimeless = JsonNode.getJsonString(insertRequest, "Timeless");
            String sAlarm = JsonNode.getJsonString(insertRequest, "Alarm");
            String sLeadDate = JsonNode.getJsonString(insertRequest, "Lead_Date");
            String sPriority = JsonNode.getJsonString(insertRequest, "Priority");
            String sCompleted = JsonNode.getJsonString(insertRequest, "Completed");
            String sTextCol = JsonNode.getJsonString(insertRequest, "TextCol");
            String sParentKey = JsonNode.getJsonString(insertRequest, "ParentKey");
            String sStartTimeOffset = JsonNode.getJsonString(insertRequest, "StartTimeOffset");

            // An empty or absent Owner falls back to the current user's id, so the owner is always
            // resolved through GetUserKey below.
            if (sOwner == null || sOwner.Length == 0)
            {
                sOwner = current_user.UserId.Value;
            }

            // The text is the only required value; without it nothing is read or created.
            if (sTextCol == null || sTextCol.Length < 1)
            {
                insert_result.Add("Error", new JsonNode("TextCol must not be empty"));
            }
            else
            {
                try
                {
                    AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string sLoginString = (string)userSession["SYS_LoginString"];
                    TaskAccess taskAccess = abm.CreateTaskAccess(sLoginString);

                    Task aTask = null;
                    // For a case or opportunity parent the record is read once. Its contact key is
                    // used only when exactly one record matches and the key is non-empty. Other
                    // key kinds create the task with the parent key alone.
                    if (sParentKey != null && sParentKey.Length > 0)
                    {
                        String contactKey = null;
                        string keyType = MaxActivityData.GetKeyType(sParentKey);
                        if (keyType == "C")
                        {
                            CSCaseAccess ca = abm.CreateCSCaseAccess(sLoginString);
                            CSCaseList cases = ca.ReadList(Valraria.Data.MxSearchString.MakeKEY(sParentKey));
                            if (cases.Count == 1)
                            {
                                CSCase theCase = cases[0];
                                if (theCase.ContactKey.Value.Length > 0)
                                {
                                    contactKey = theCase.ContactKey.Value;
                                }
                            }
                        }
                        else if (keyType == "O")
                        {
                            OpportunityAccess oa = abm.CreateOpportunityAccess(sLoginString);
                            OpportunityList opportunities = oa.ReadList(Valraria.Data.MxSearchString.MakeKEY(sParentKey));
                            if (opportunities.Count == 1)
                            {
                                Opportunity opp = opportunities[0];
                                if (opp.ContactKey.Value.Length > 0)
                                {
                                    contactKey = opp.ContactKey.Value;
                                }
                            }
                        }
                        if (contactKey == null)
                        {
                            aTask = new Task(sParentKey);
                        }
                        else
                        {
                            aTask = new Task(sParentKey, contactKey);
                        }

                    }
                    else
                    {
                        aTask = new Task();
                    }


                    if (sOwner == null)
                        aTask.Owner.Value = current_user.Key;
                    else
                        aTask.Owner.Value = MaxUser.GetUserKey(sOwner, userSession, ref userAccess);


                    // The default schedule is today's date at midnight on the server's local
                    // clock, turned into the numeric date form that the parser below reads back.
                    if (sScheduleDate == null)
                    {
                        DateTime currentDateTime = DateTime.Now;
                        DateTime currentDate = new DateTime(currentDateTime.Year, currentDateTime.Month, currentDateTime.Day);
                        sScheduleDate = FormatUtility.DateTimeToNumericDateTime(currentDate);
                    }

                    DateTime scheduleDateTime = FormatUtility.NumericDateToDateTime(sScheduleDate);
                    double localTimeOffset = (double)userSession["SYS_TimeOffset"];

                    // Uses the same timeless rule as ModifyTask: an explicit Timeless wins,
                    // otherwise a midnight result after applying the session offset marks the task
                    // timeless.
                    bool bTimeless = false;
                    if (sTimeless != null)
                    {
                        bTimeless = (sTimeless == "1");
                    }
                    else
                    {
                        try
                        {
                            DateTime trialDate = scheduleDateTime.AddHours(localTimeOffset);
                            if (trialDate.Hour == 0 && trialDate.Minute == 0 && trialDate.Second == 0)
                            {
                                bTimeless = true;
                            }
                        }
                        catch { }
                    }
                    aTask.TimelessOverride(bTimeless);
                    aTask.DateTime.Value = FormatUtility.DateAndTimeToString(scheduleDateTime);

                    // Only the exact value 1 turns the alarm on.
                    if (sAlarm != null && sAlarm == "1")
                    {
                        aTask.Alarm.Value = 1;
                    }
                    else
                    {
                        aTask.Alarm.Value = 0;
                    }

                    // Without a lead date, or with the alarm off, the lead is set to 10 minutes.
                    // For example, a 14:00 task with Lead_Date 13:30 gets 30.
                    if (sLeadDate != null && aTask.Alarm.Value != 0)
                    {
                        DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sLeadDate);
                        DateTime currentDateTime = DateTime.Parse(aTask.DateTime.Value);

                        aTask.LeadMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                    }
                    else
                    {
                        aTask.LeadMinutes.Value = 10;
                    }

                    if (sPriority != null)
                    {
                        aTask.Priority.Value = sPriority;
                    }

                    // An absent value or 0 means not completed; any other value, not just 1, marks
                    // the task completed.
                    if (sCompleted == null || sCompleted == "0")
                    {
                        aTask.Completed.Value = 0;
                    }
                    else
                    {
                        aTask.Completed.Value = 1;
                    }

                    aTask.Text.Value = sTextCol;

                    try
                    {
                        // The request's StartTimeOffset overrides the session offset for logging
                        // only; the timeless test above already used the session value.
                        if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                        {
                            try
                            {
                                localTimeOffset = Double.Parse(sStartTimeOffset);
                            }
                            catch (Exception) { } // not using
                        }
                        taskAccess.LoggingTimeZoneOffset = localTimeOffset;
                        taskAccess.LoggingTimeZoneDisplay = (localTimeOffset < 0 ? " [GMT" : " [GMT+") + localTimeOffset + "]";

                        taskAccess.Insert(aTask);
                        insert_result.Add("Fields", new JsonNode(returnFields));

                        // The inserted task is wrapped, given phone and email data, and projected
                        // onto the requested field names in order, as in ModifyTask.
                        MaxTaskData outTask = new MaxTaskData(aTask, userSession, ref userAccess, ref resAccess);
                        List<MaxSearchableData> searchList = new List<MaxSearchableData>();
                        searchList.Add(outTask);
                        MaxActivityData.AddWithPhoneEmail(searchList, userSession, false);

                        List<JsonNode> outNodes = new List<JsonNode>();
                        foreach (string str in returnFields)
                        {
                            outNodes.Add(outTask[str]);
                        }
                        insert_result.Add("Data", new JsonNode(outNodes));
                    }
                    catch (Exception ex)
                    {
                        // Save and reply failures carry the exception text. Failures from earlier
                        // steps fall through to the fixed format message below.
                        insert_result.Add("Error", new JsonNode("Exception inserting task: " + ex.Message));
                    }
                }
                catch
                {
                    insert_result.Add("Error", new JsonNode("Format of a field value is incorrect"));
                }
            }

            return new JsonNode(insert_result);
        }

        /// <summary>
        /// Lists task priority display names from an option list read by a fixed id. optionAccess
        /// is created from the session when null and goes back through ref for reuse. Options with
        /// an empty display value are left out.
        /// </summary>
        public static JsonNode TaskPriorityList(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<String, JsonNode> priorities_result = new Dictionary<String, JsonNode>();
            priorities_result.Add("Type", new JsonNode("TaskPriorityList"));

            List<String> priorities = new List<String>();

            if (optionAccess == null)
            {
                optionAccess = MaxUser.GetOptionAccess(userSession);
            }
            OptionList ol = optionAccess.ReadList(82027, "", "", 0);
			
            foreach (Option o in ol)
            {
				if(o.DisplayValue!="")
					priorities.Add(o.DisplayValue);
            }

            priorities_result.Add("Priorities", new JsonNode(priorities));

            return new JsonNode(priorities_result);
        }

        /// <summary>
        /// Loads one appointment for editing by running the activity search with the key as the
        /// appointment key: tasks off, appointments on, no carry-forward and no contact
        /// appointments. SelectedKey defaults to empty text and is passed to each appointment
        /// wrapper. Because the key path sets the parent-search flag, an empty result comes back as
        /// the deleted-record message.
        /// </summary>
        public static JsonNode EditAppointment(Session userSession, JsonNode request, ref UserAccess userAccess, ref UdfAccess sysUdfAccess, ref ResourceAccess resAccess)
        {
            Dictionary<String, JsonNode> edit_result = new Dictionary<String, JsonNode>();
            edit_result.Add("Type", new JsonNode("EditAppointment"));

            String error = null;

            String sSelectedKey = JsonNode.getJsonString(request, "SelectedKey");
            String sLinkKey = JsonNode.getJsonString(request, "Key");
            if( sSelectedKey == null || sSelectedKey.Length == 0 )
            {
                sSelectedKey = "";
            }
            if (sLinkKey == null || sLinkKey.Length == 0)
            {
                error = "Key must be specified in the request";
            }
            else
            {
                try
                {
                    // The empty task search string has no effect because tasks are excluded.
                    error = ExecuteActivitySearch(userSession, ref userAccess, request, ref edit_result, "", false, sLinkKey, sSelectedKey, false, true, false, false, ref sysUdfAccess, ref resAccess);
                }
                catch
                {
                    error = "Error creating appointment link";
                }
            }

            if (error != null)
            {
                edit_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(edit_result);
        }

        /// <summary>
        /// Returns a blank appointment template without saving anything. The single row holds type
        /// A, the selected links and product keys for SelectedKey, that key's UDF values, the
        /// appointment resources, and a sub-table with the current user's id and display name. Any
        /// failure gives one fixed error and no data.
        /// </summary>
        public static JsonNode NewAppointment(Session userSession, JsonNode request, ref UserAccess userAccess, ref UdfAccess sysUdfAccess)
        {
            Dictionary<String, JsonNode> new_result = new Dictionary<String, JsonNode>();
            new_result.Add("Type", new JsonNode("NewAppointment"));

            String error = null;

            String sSelectedKey = JsonNode.getJsonString(request, "SelectedKey");

            try
            {
                AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string sLoginString = (string)userSession["SYS_LoginString"];
                AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                appointmentAccess.PopulateFieldLabels = false;

                string prodKeys;
                List<string> fields = new List<string>();
                // The six names describe the six values added below, in the same order. A change
                // to one list needs the same change to the other.
                fields.Add("Type");
                fields.Add("SelectedLinks");
                fields.Add("Contact_Info");
                fields.Add("UdfValues");
                fields.Add("ResourceList");
                fields.Add("Users");

                List<JsonNode> data_array = new List<JsonNode>();
                {
                    List<JsonNode> entry = new List<JsonNode>();
                    {
                        entry.Add(new JsonNode("A"));
                        // GetSelectedLinks also returns the product keys through its out
                        // parameter; they fill the third column.
                        entry.Add(MaxAppointmentData.GetSelectedLinks(userSession, sSelectedKey, out prodKeys));

                        entry.Add(new JsonNode(prodKeys));
                        entry.Add(MaxUdf.GetProductsServicesUdfValues(sSelectedKey, userSession, ref sysUdfAccess));

                        List<JsonNode> locations = new List<JsonNode>();
                        // The resource list is filled into locations by ref and then wrapped as
                        // one value.
                        MaxAppointmentData.PopulateAppointmentResources(ref locations, appointmentAccess);
                        entry.Add(new JsonNode(locations));

                        User current_user = MaxUser.getCurrentUser(userSession, ref userAccess);
                        // The Users value is a nested table with its own Fields and Data, shaped
                        // like the top-level reply.
                        Dictionary<String, JsonNode> user_result = new Dictionary<String, JsonNode>();
                        List<String> user_fields = new List<String>();
                        user_fields.Add("UserID");
                        user_fields.Add("DisplayName");
                        List<JsonNode> user_array = new List<JsonNode>();
                        List<String> user_entry = new List<String>();
                        user_entry.Add(current_user.UserId.Value);
                        user_entry.Add(current_user.DisplayName);
                        user_array.Add(new JsonNode(user_entry));
                        user_result.Add("Fields", new JsonNode(user_fields));
                        user_result.Add("Data", new JsonNode(user_array));
                        entry.Add(new JsonNode(user_result));

                        data_array.Add(new JsonNode(entry));
                    }
                }
                new_result.Add("AppointmentFields", new JsonNode(fields));
                new_result.Add("Data", new JsonNode(data_array));
            }
            catch
            {
                error = "Error creating appointment link";
            }

            if (error != null)
            {
                new_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(new_result);
        }

        /// <summary>
        /// Reports which days hold appointments between StartDate and EndDate for the logged-in
        /// user. Each appointment contributes the day of its start and the day of its end, seen in
        /// the session's time zone; days in between are not added. Each day is returned once, as
        /// noon of that local day shifted back by the offset and formatted as a numeric date.
        /// </summary>
        public static JsonNode MonthlyAppointments(Session userSession, JsonNode request)
        {
            Dictionary<String, JsonNode> monthly_result = new Dictionary<String, JsonNode>();
            monthly_result.Add("Type", new JsonNode("MonthlyAppointments"));

            String error = null;

            String sStartDate = JsonNode.getJsonString(request, "StartDate");
            String sEndDate = JsonNode.getJsonString(request, "EndDate");

            if (sStartDate != null && sStartDate.Length > 0 && sEndDate != null && sEndDate.Length > 0)
            {
                try
                {
                    // A parse failure on either date gives the date error. Failures after parsing
                    // give the read error.
                    DateTime startDate = DateTime.Parse(sStartDate);
                    DateTime endDate = DateTime.Parse(sEndDate);

                    try
                    {
                        AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        string sLoginString = (string)userSession["SYS_LoginString"];
                        AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                        if (userSession["CACHE_OptionListUsers"] != null)
                            appointmentAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);
                        appointmentAccess.PopulateFieldLabels = false;
                        // Reads up to the application maximum for the logged-in user over the
                        // whole range.
                        AppointmentList appointmentList = appointmentAccess.ReadListSpecial("", 
                            appointmentAccess.GetLoggedInUserKey(), "", 
                            FormatUtility.DateAndTimeToString(startDate), 
                            FormatUtility.DateAndTimeToString(endDate), false, ApplicationSettings.instance.MaximumRecords);
                        HashSet<string> dateEntries = new HashSet<string>();

                        double timeOffset = (double)userSession["SYS_TimeOffset"];
                        foreach (Appointment appointment in appointmentList)
                        {
                            DateTime date = DateTime.Parse(appointment.DateTime.Value);
                            try
                            {
                                // The shift to local time can overflow near the DateTime limits;
                                // the date is then used unshifted.
                                date = date.AddHours(timeOffset);
                            }
                            catch { }
                            // Noon is used so that shifting back by the offset keeps the value on
                            // the same calendar day for offsets under 12 hours. For example, 03:00
                            // stored with offset -5 is 22:00 on the previous local day; noon of
                            // that day shifted by +5 gives 17:00 on that same day.
                            DateTime midDate = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0).AddHours(-timeOffset);
                            string dateString = FormatUtility.DateTimeToNumericDateTime(midDate);
                            if (!dateEntries.Contains(dateString))
                            {
                                dateEntries.Add(dateString);
                            }

                            // The end date is handled the same way, so an appointment that spans
                            // midnight marks both days.
                            date = DateTime.Parse(appointment.EndDateTime.Value);
                            try
                            {
                                date = date.AddHours(timeOffset);
                            }
                            catch { }
                            midDate = new DateTime(date.Year, date.Month, date.Day, 12, 0, 0).AddHours(-timeOffset);
                            dateString = FormatUtility.DateTimeToNumericDateTime(midDate);
                            if (!dateEntries.Contains(dateString))
                            {
                                dateEntries.Add(dateString);
                            }
                        }

                        // HashSet enumeration order is not defined, so the Dates list is not
                        // sorted.
                        List<String> monthDays = new List<string>();
                        foreach (string key in dateEntries)
                        {
                            monthDays.Add(key);
                        }

                        monthly_result.Add("Dates", new JsonNode(monthDays));
                    }
                    catch
                    {
                        error = "Unable to read appointments";
                    }
                }
                catch
                {
                    error = "StartDate or EndDate is not a valid date";
                }
            }
            else
            {
                error = "StartDate and EndDate must be specified";
            }

            if (error != null)
            {
                monthly_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(monthly_result);
        }

        /// <summary>
        /// Finds free intervals shared by the requested locations, resources and users between
        /// StartDate and EndDate. Each interval is cut at day boundaries so that no returned piece
        /// spans one. Locations and resources may be named by id or by display name, and users by
        /// user id; unknown names are skipped.
        /// </summary>
        public static JsonNode FreeTimeSearch(Session userSession, JsonNode request, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> times_result = new Dictionary<String, JsonNode>();
            times_result.Add("Type", new JsonNode("FreeTimeSearch"));

            String error = null;

            String sStartDate = JsonNode.getJsonString(request, "StartDate");
            String sEndDate = JsonNode.getJsonString(request, "EndDate");
            JsonNode locationArray = request["Locations"];
            JsonNode resourceArray = request["Resources"];
            JsonNode userArray = request["Users"];

            if (sStartDate != null && sStartDate.Length > 0 && sEndDate != null && sEndDate.Length > 0)
            {
                try
                {
                    DateTime startDate = DateTime.Parse(sStartDate);
                    DateTime endDate = DateTime.Parse(sEndDate);

                    try
                    {
                        AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        string sLoginString = (string)userSession["SYS_LoginString"];
                        AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                        if (userSession["CACHE_OptionListUsers"] != null)
                            appointmentAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);

                        ArrayList locationList = new ArrayList();
                        // The location table is built only when locations were requested.
                        if (locationArray != null && locationArray.Count > 0)
                        {
                            // Both id and display name map to the key. When two members share an
                            // id or a name, the first one read wins.
                            Dictionary<String, String> locationMap = new Dictionary<string, string>();
                            AppMemberList locations = appointmentAccess.GetAllLocations();
                            foreach (object loc in locations)
                            {
                                if (loc is AppMember)
                                {
                                    AppMember one = (AppMember)loc;
                                    if (!locationMap.ContainsKey(one.Id))
                                    {
                                        locationMap.Add(one.Id, one.Key);
                                    }
                                    if (!locationMap.ContainsKey(one.DisplayName))
                                    {
                                        locationMap.Add(one.DisplayName, one.Key);
                                    }
                                }
                            }
                            // Matched location keys go into one list together with the resource
                            // and user keys. The free-time read receives no marker of which key is
                            // which.
                            for (int i = 0; i < locationArray.Count; i++)
                            {
                                string locationID = locationArray[i].stringValue;
                                if (locationMap.ContainsKey(locationID))
                                {
                                    locationList.Add(locationMap[locationID]);
                                }
                            }
                        }
                        if (resourceArray != null && resourceArray.Count > 0)
                        {
                            Dictionary<String, String> resourceMap = new Dictionary<string, string>();
                            AppMemberList resources = appointmentAccess.GetAllResources();
                            foreach (object loc in resources)
                            {
                                if (loc is AppMember)
                                {
                                    AppMember one = (AppMember)loc;
                                    if (!resourceMap.ContainsKey(one.Id))
                                    {
                                        resourceMap.Add(one.Id, one.Key);
                                    }
                                    if (!resourceMap.ContainsKey(one.DisplayName))
                                    {
                                        resourceMap.Add(one.DisplayName, one.Key);
                                    }
                                }
                            }
                            for (int i = 0; i < resourceArray.Count; i++)
                            {
                                string resourceID = resourceArray[i].stringValue;
                                if (resourceMap.ContainsKey(resourceID))
                                {
                                    locationList.Add(resourceMap[resourceID]);
                                }
                            }
                        }
                        if (userArray != null && userArray.Count > 0)
                        {
                            for (int i = 0; i < userArray.Count; i++)
                            {
                                string userID = userArray[i].stringValue;
                                // An empty user id is skipped, and so is a user whose GetUserKey
                                // result is empty.
                                if (userID.Length > 0)
                                {
                                    string key = MaxUser.GetUserKey(userID, userSession, ref userAccess);
                                    if (key.Length > 0)
                                    {
                                        locationList.Add(key);
                                    }
                                }
                            }
                        }

                        // Boundaries start at startDate and step by whole days, so they keep
                        // startDate's time of day. For example, a start of 06:00 on day 1 and an
                        // end of 00:00 on day 3 give 06:00 on days 1, 2 and 3. The last value is
                        // added after the loop even when it lies past endDate.
                        List<DateTime> allDays = new List<DateTime>();
                        DateTime day = startDate;
                        while (day.CompareTo(endDate) < 0)
                        {
                            allDays.Add(day);
                            day = day.AddDays(1);
                        }
                        allDays.Add(day);

                        // Each result row holds the interval start in column 0 and its end in
                        // column 1.
                        DataTable interval = appointmentAccess.ReadFreeTimeIntervals(locationList, FormatUtility.DateAndTimeToString(startDate), FormatUtility.DateAndTimeToString(endDate));

                        List<JsonNode> data_array = new List<JsonNode>();
                        foreach (DataRow theRow in interval.Rows)
                        {
                            string intervalStart = Convert.ToString(theRow[0]);
                            string intervalEnd = Convert.ToString(theRow[1]);

                            // Rows whose values fail to parse are skipped without an error.
                            try
                            {
                                DateTime startInterval = DateTime.Parse(intervalStart);
                                DateTime endInterval = DateTime.Parse(intervalEnd);

                                // A boundary strictly inside the interval closes one piece and
                                // starts the next. For example, free time from 18:00 on day 1 to
                                // 09:00 on day 2 with a midnight boundary gives 18:00 to 00:00,
                                // and then 00:00 to 09:00 from the closing entry below.
                                foreach (DateTime aDay in allDays)
                                {
                                    if (aDay > startInterval && aDay < endInterval)
                                    {
                                        List<string> entry = new List<string>();
                                        entry.Add("A");
                                        entry.Add(FormatUtility.DateTimeToNumericDateTime(startInterval));
                                        entry.Add(FormatUtility.DateTimeToNumericDateTime(aDay));

                                        data_array.Add(new JsonNode(entry));
                                        startInterval = aDay;
                                    }
                                }

                                // Add in existing to end
                                List<string> end_entry = new List<string>();
                                // Every interval ends with this piece, from the last boundary
                                // used, or from the interval start, to the interval end.
                                end_entry.Add("A");
                                end_entry.Add(FormatUtility.DateTimeToNumericDateTime(startInterval));
                                end_entry.Add(FormatUtility.DateTimeToNumericDateTime(endInterval));
                                data_array.Add(new JsonNode(end_entry));
                            }
                            catch { }
                        }

                        // Every row is typed A with a start and an end column, matching these
                        // appointment field names.
                        List<String> fields = new List<string>();
                        fields.Add("Type");
                        fields.Add("App_Date");
                        fields.Add("End_Date");

                        times_result.Add("AppointmentFields", new JsonNode(fields));
                        times_result.Add("Data", new JsonNode(data_array));
                    }
                    catch
                    {
                        error = "Unable to read appointments";
                    }
                }
                catch
                {
                    error = "StartDate or EndDate is not a valid date";
                }
            }
            else
            {
                error = "StartDate and EndDate must be specified";
            }

            if (error != null)
            {
                times_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(times_result);
        }

        /// <summary>
        /// Creates an appointment from the request, saves its UDF values and description, and
        /// returns the requested fields. With EmailNotify 1 it may also return NotificationInfo
        /// holding subject, body and recipients. insertionKey receives the new key after a
        /// successful insert. App_Date and End_Date are required, and most fields are written only
        /// when the new appointment marks them Modifiable.
        /// </summary>
        public static JsonNode InsertAppointment(Session userSession, JsonNode request, 
            ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess,
            ref string insertionKey)
        {
            Dictionary<String, JsonNode> ins_result = new Dictionary<String, JsonNode>();
            ins_result.Add("Type", new JsonNode("InsertAppointment"));

            String error = null;

            User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);

            String sParentKey = JsonNode.getJsonString(request, "ParentKey");
            String sAppDate = JsonNode.getJsonString(request, "App_Date");
            String sEndDate = JsonNode.getJsonString(request, "End_Date");
            String sLeadDate = JsonNode.getJsonString(request, "Lead_Date");
            String sEmailDate = JsonNode.getJsonString(request, "Email_Date");
            String sAlarm = JsonNode.getJsonString(request, "Alarm");
            String sPrivate = JsonNode.getJsonString(request, "Private");
            String sEmailFlag = JsonNode.getJsonString(request, "EmailFlag");
            String sPriority = JsonNode.getJsonString(request, "Priority");
            String sCompleted = JsonNode.getJsonString(request, "Completed");
            String sTextCol = JsonNode.getJsonString(request, "TextCol");
            String sDescription = JsonNode.getJsonString(request, "Description");
            String sNotify = JsonNode.getJsonString(request, "Notify");
            String sEmailNotify = JsonNode.getJsonString(request, "EmailNotify");
            String sRSVP = JsonNode.getJsonString(request, "RSVP");
            String sLocation = JsonNode.getJsonString(request, "Location");
            string sStartTimeOffset = JsonNode.getJsonString(request, "StartTimeOffset");
            JsonNode aResources = request["Resources"];
            JsonNode aUsers = request["Users"];
            JsonNode aUdfValues = request["UdfValues"];
            JsonNode aLinks = request["Links"];
            String sProductsServicesKey = JsonNode.getJsonString(request, "SelectedKey");

            // Notify defaults to true; only an explicit non-empty value other than 1 turns it off.
            // EmailNotify is off unless it is exactly 1.
            bool bNotify = true;
            if (sNotify != null && sNotify.Length > 0)
            {
                bNotify = (sNotify == "1");
            }
            bool bEmailNotify = false;
            if (sEmailNotify != null && sEmailNotify == "1")
            {
                bEmailNotify = true;
            }

            // Fields defaults to Key alone; entries whose stringValue is null are dropped.
            List<String> returnFields = new List<String>();
            if (request["Fields"] != null)
            {
                JsonNode jntFields = request["Fields"];
                if (jntFields != null)
                {
                    int lenFields = jntFields.Count;
                    for (int i = 0; i < lenFields; i++)
                    {
                        string field = jntFields[i].stringValue;
                        if (field != null)
                        {
                            returnFields.Add(field);
                        }
                    }
                }
            }
            else
            {
                returnFields.Add("Key");
            }

            // The current user, when listed, is placed first. Other user ids are then resolved to
            // keys, and unknown ones are dropped. Without Users the current user is the only
            // owner; with Users the current user is added only if listed.
            List<string> owners = new List<string>();
            if (aUsers != null)
            {
                for (int i = 0; i < aUsers.Count; i++)
                {
                    string owner = aUsers[i].stringValue;
                    if (owner == currentUser.UserId.Value)
                    {
                        owners.Add(currentUser.Key);
                    }
                }
                for (int i = 0; i < aUsers.Count; i++)
                {
                    string owner = aUsers[i].stringValue;
                    if (owner != currentUser.UserId.Value)
                    {
                        string key = MaxUser.GetUserKey(owner, userSession, ref userAccess);
                        if (key != null && key.Length > 0)
                        {
                            owners.Add(key);
                        }
                    }
                }
            }
            else
            {
                owners.Add(currentUser.Key);
            }

            // An empty TextCol is rejected, while an absent one passes this check.
            if (sTextCol != null && sTextCol.Length == 0)
            {
                error = "TextCol must not be empty";
            }
            else if (sAppDate == null || sAppDate.Length == 0 || sEndDate == null || sEndDate.Length == 0)
            {
                error = "App_Date and End_Date must be specified";
            }
            else
            {
                AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string sLoginString = (string)userSession["SYS_LoginString"];

                AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);

                // Without ParentKey, the last link of kind C, O or M becomes the parent.
                if (sParentKey == null || sParentKey.Length == 0)
                {
                    if (aLinks != null)
                    {
                        for (int i = 0; i < aLinks.Count; i++)
                        {
                            string link = aLinks[i].stringValue;
                            if (link != null)
                            {
                                string keyType = MaxActivityData.GetKeyType(link);
                                if (keyType == "C" || keyType == "O" || keyType == "M")
                                {
                                    sParentKey = link;
                                }
                            }
                        }
                    }
                }
                Appointment appointment = null;
                if (sParentKey != null && sParentKey.Length > 0)
                {
                    appointment = new Appointment(sParentKey);
                }
                else
                {
                    appointment = new Appointment();
                }
                // logText later holds the description for the email body, and the subject gains
                // the appointment text below.
                string logText = "";
                string subject = "Appointment Requested";

                try
                {
                    // The duration is the whole minutes between start and end. For example, 09:00
                    // to 10:30 gives 90.
                    if (appointment.DateTime.Modifiable && appointment.DurationMinutes.Modifiable)
                    {
                        DateTime startDateTime = FormatUtility.NumericDateToDateTime(sAppDate);
                        DateTime endDateTime = FormatUtility.NumericDateToDateTime(sEndDate);
                        appointment.DateTime.Value = FormatUtility.DateAndTimeToString(startDateTime);
                        appointment.DurationMinutes.Value = (int)(endDateTime - startDateTime).TotalMinutes;
                    }

                    // Lead and email lead times are minutes before the start just set. For
                    // example, a 09:00 start with Lead_Date 08:45 gives 15.
                    if (sLeadDate != null && sLeadDate.Length > 0 && appointment.LeadMinutes.Modifiable)
                    {
                        DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sLeadDate);
                        DateTime currentDateTime = DateTime.Parse(appointment.DateTime.Value);

                        appointment.LeadMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                    }

                    if (sEmailDate != null && sEmailDate.Length > 0 && appointment.LeadEmailMinutes.Modifiable)
                    {
                        DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sEmailDate);
                        DateTime currentDateTime = DateTime.Parse(appointment.DateTime.Value);

                        appointment.LeadEmailMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                    }

                    if (sAlarm != null && sAlarm.Length > 0 && appointment.Alarm.Modifiable)
                    {
                        appointment.Alarm.Value = (sAlarm == "1") ? 1 : 0;
                    }

                    if (sPrivate != null && sPrivate.Length > 0 && appointment.Private.Modifiable)
                    {
                        appointment.Private.Value = (sPrivate == "1") ? 1 : 0;
                    }

                    if (sEmailFlag != null && sEmailFlag.Length > 0 && appointment.Email.Modifiable)
                    {
                        appointment.Email.Value = (sEmailFlag == "1") ? 1 : 0;
                    }

                    if (sPriority != null && appointment.Priority.Modifiable)
                    {
                        appointment.Priority.Value = sPriority;
                    }

                    if (sCompleted != null && sCompleted.Length > 0 && appointment.Completed.Modifiable)
                    {
                        appointment.Completed.Value = (sCompleted == "1") ? 1 : 0;
                    }

                    // The text is also appended to the subject. For example, the text Review gives
                    // Appointment Requested: Review.
                    if (appointment.Text.Modifiable)
                    {
                        appointment.Text.Value = sTextCol;
                        subject += ": " + sTextCol;
                    }

                    // 1 gives 1, 2 and 3 are set directly, and any other value gives 0.
                    if (sRSVP != null && sRSVP.Length > 0 && appointment.Rsvp.Modifiable)
                    {
                        appointment.Rsvp.Value = (sRSVP == "1") ? 1 : 0;
                        if (sRSVP == "2")
                        {
                            appointment.Rsvp.Value = 2;
                        }
                        else if (sRSVP == "3")
                        {
                            appointment.Rsvp.Value = 3;
                        }
                    }

                    // Address-book links are added as linked entries; the parent-kind links were
                    // already used above.
                    if (aLinks != null)
                    {
                        for (int i = 0; i < aLinks.Count; i++)
                        {
                            string link = aLinks[i].stringValue;
                            if (link != null)
                            {
                                string keyType = MaxActivityData.GetKeyType(link);
                                if (keyType == "A")
                                {
                                    appointment.AbEntryKeys.Add(link);
                                }
                            }
                        }
                    }

                    foreach (string owner in owners)
                    {
                        appointment.Users.Add(new AppMember(owner));
                    }

                    // Every location whose display name matches is added as that member. An
                    // unknown name is added as plain text.
                    if (sLocation != null && sLocation  != "")
                    {
                        AppMemberList locationList = appointmentAccess.GetAllLocations();
                        bool bFound = false;
                        foreach (object loc in locationList)
                        {
                            if (loc is AppMember && ((AppMember)loc).DisplayName == sLocation)
                            {
                                bFound = true;
                                appointment.Locations.Add((AppMember)loc);
                            }
                        }
                        if (!bFound)
                        {
                            appointment.Locations.Add(sLocation);
                        }
                    }

                    // Resources are matched by id only, and unknown ids are ignored.
                    if (aResources != null)
                    {
                        AppMemberList locationList = appointmentAccess.GetAllResources();
                        for (int i = 0; i < aResources.Count; i++)
                        {
                            string locationID = aResources[i].stringValue;
                            foreach (AppMember loc in locationList)
                            {
                                if (loc.Id == locationID)
                                {
                                    appointment.Resources.Add(loc);
                                }
                            }
                        }
                    }

                    try
                    {
                        Dictionary<int, object> outputValues = new Dictionary<int, object>();
                        if (aUdfValues != null)
                        {
                            // UDF values from the request are merged with the product and service
                            // defaults for SelectedKey. The product and category display keys
                            // derived from them are then passed to Insert for logging.
                            MaxUdf.PopulateUdfsFromJson(ref outputValues, aUdfValues);
                        }
                        MaxUdf.AddDefaultProductsServicesUdfValues(ref outputValues, sProductsServicesKey, userSession, ref sysUdfAccess);


                        string prodKeys = "";
                        string catKeys = "";
                        MaxUdf.GetProductsCategoriesDisplayForLogging(outputValues, userSession, ref sysUdfAccess, ref prodKeys, ref catKeys);

                        double localTimeOffset = (double)userSession["SYS_TimeOffset"];
                        if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                        {
                            try
                            {
                                localTimeOffset = Double.Parse(sStartTimeOffset);
                            }
                            catch (Exception) { } // not using
                        }
                        // The request's StartTimeOffset, when it parses, overrides the session
                        // offset for logging only.
                        appointmentAccess.LoggingTimeZoneOffset = localTimeOffset;
                        appointmentAccess.LoggingTimeZoneDisplay = (localTimeOffset < 0 ? " [GMT" : " [GMT+") + localTimeOffset + "]";

                        // The description and UDF values are written after the insert because both
                        // are stored under the new appointment key.
                        appointmentAccess.Insert(appointment, prodKeys, catKeys, bNotify );

                        if (sDescription != null)
                        {
                            appointmentAccess.SetDescription(appointment.Key, sDescription, false);
                            logText = sDescription;
                        }

                        if (outputValues.Count > 0)
                        {
                            MaxUdf.SaveUdfValues(appointment.Key, outputValues, userSession, ref udfAccess, ref sysUdfAccess, true);
                        }


                        // Set only after the insert and the UDF save have succeeded.
                        insertionKey = appointment.Key;

                        if (bEmailNotify)
                        {
                            Dictionary<String, JsonNode> notification = new Dictionary<String, JsonNode>();
                            // The body is built from the note logged by the insert. When the
                            // marker is found after index 0, text up to position keyEnd + 9 is
                            // dropped. Escaped angle brackets are then restored, and Appointment
                            // Created is reworded as Appointment Requested.
                            string loggedText = appointmentAccess.MostRecentLoggedNote;
                            if (loggedText.Length > 0)
                            {
                                int keyEnd = loggedText.IndexOf("<</////>>");
                                if (keyEnd > 0)
                                {
                                    loggedText = loggedText.Substring(keyEnd + 9);
                                }
                                loggedText = loggedText.Replace("&lt;", "<");
                                loggedText = loggedText.Replace("&gt;", ">");
                                loggedText = loggedText.Replace("Appointment Created", "Appointment Requested");
                                if (logText.Length > 0)
                                {
                                    loggedText += "\r\n\r\nNote:\r\n";
                                    loggedText += logText + "\r\n";
                                }

                                // Put an extra RSVP line after Attendee(s)
                                int attPos = loggedText.IndexOf("\r\n\r\n", loggedText.IndexOf("\r\n\r\nAttendee") + 5);
                                if (attPos > 0)
                                {
                                    loggedText = loggedText.Substring(0, attPos).Trim(("\r\n").ToCharArray()) + "\r\n\r\n(Please RSVP by replying to this email or by setting your appointment response status in the appointment dialog box.)\r\n\r\n" + loggedText.Substring(attPos).Trim(("\r\n").ToCharArray());
                                }
                                
                                // Collapses runs of blank lines: four line breaks become two, then
                                // three become two. For example, five in a row become three after
                                // the first replace and two after the second.
                                loggedText = loggedText.Replace("\r\n\r\n\r\n\r\n", "\r\n\r\n");
                                loggedText = loggedText.Replace("\r\n\r\n\r\n", "\r\n\r\n");

                                List<string> emails = GetEmailListForNotification(userSession, ref userAccess, appointment);
                                // NotificationInfo is added only when at least one recipient has
                                // an address. The recipient lookup also refreshes the session's
                                // cached log keys.
                                if (emails.Count > 0)
                                {
                                    notification.Add("Subject", new JsonNode(subject));
                                    notification.Add("Body", new JsonNode(loggedText));
                                    notification.Add("Emails", new JsonNode(emails));

                                    ins_result.Add("NotificationInfo", new JsonNode(notification));
                                }
                            }
                        }

                        ins_result.Add("Fields", new JsonNode(returnFields));
                        List<JsonNode> return_array = new List<JsonNode>();
                        // When only Key is requested, the new key is returned without a re-read.
                        // Otherwise the appointment is read back by key and projected onto the
                        // requested fields, and Data stays empty if that read finds nothing.
                        if (returnFields.Count == 1 && returnFields[0] == "Key")
                        {
                            return_array.Add(new JsonNode(appointment.Key));
                        }
                        else
                        {
                            AppointmentList aList = appointmentAccess.ReadListSpecial(appointment.Key, appointmentAccess.GetLoggedInUserKey(), "", "", "", false, 0);
                            if (aList.Count > 0)
                            {
                                appointment = aList[0];
                                MaxAppointmentData outAppointment = new MaxAppointmentData(appointment, userSession, true, "", ref appointmentAccess, ref sysUdfAccess);
                                foreach (string str in returnFields)
                                {
                                    return_array.Add(outAppointment[str]);
                                }
                            }
                        }
                        ins_result.Add("Data", new JsonNode(return_array));
                    }
                    catch (Exception ex)
                    {
                        error = "Exception inserting the appointment: " + ex.Message;
                    }
                }
                catch
                {
                    // Catches failures from setting fields, such as date parsing. Save failures
                    // are reported above with the exception text.
                    error = "A field value was not in the correct format";
                }
            }

            if (error != null)
            {
                ins_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(ins_result);
        }


        /// <summary>
        /// Loads one appointment by key, applies the changes in the request, saves them and returns
        /// the requested fields. Two flags track what changed and decide whether the save sends
        /// notifications, and an alarm that was switched off may be cleared without a full update.
        /// When the alarm is on, the reply also lists the linked contacts with their phones, and
        /// with EmailNotify it can return NotificationInfo.
        /// </summary>
        public static JsonNode ModifyAppointment(Session userSession, JsonNode request, 
            ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> mod_result = new Dictionary<String, JsonNode>();
            mod_result.Add("Type", new JsonNode("ModifyAppointment"));

            String error = null;

            String sKey = JsonNode.getJsonString(request, "Key");
            String sAppDate = JsonNode.getJsonString(request, "App_Date");
            String sEndDate = JsonNode.getJsonString(request, "End_Date");
            String sLeadDate = JsonNode.getJsonString(request, "Lead_Date");
            String sEmailDate = JsonNode.getJsonString(request, "Email_Date");
            String sAlarm = JsonNode.getJsonString(request, "Alarm");
            String sPrivate = JsonNode.getJsonString(request, "Private");
            String sEmailFlag = JsonNode.getJsonString(request, "EmailFlag");
            String sPriority = JsonNode.getJsonString(request, "Priority");
            String sCompleted = JsonNode.getJsonString(request, "Completed");
            String sTextCol = JsonNode.getJsonString(request, "TextCol");
            String sDescription = JsonNode.getJsonString(request, "Description");
            String sEmailNotify = JsonNode.getJsonString(request, "EmailNotify");
            String sRSVP = JsonNode.getJsonString(request, "RSVP");
            String sLocation = JsonNode.getJsonString(request, "Location");
            string sStartTimeOffset = JsonNode.getJsonString(request, "StartTimeOffset");
            string sJustNotification = JsonNode.getJsonString(request, "JustNotification");

            JsonNode aResources = request["Resources"];
            JsonNode aUdfValues = request["UdfValues"];
            JsonNode aLinks = request["Links"];
            JsonNode aUsers = request["Users"];

            // Only the exact value 1 asks for an email notification.
            bool bEmailNotify = false;
            if (sEmailNotify != null)
            {
                bEmailNotify = (sEmailNotify == "1");
            }

            List<String> returnFields = new List<String>();
            if (request["Fields"] != null)
            {
                JsonNode jntFields = request["Fields"];
                if (jntFields != null)
                {
                    int lenFields = jntFields.Count;
                    for (int i = 0; i < lenFields; i++)
                    {
                        string field = jntFields[i].stringValue;
                        if (field != null)
                        {
                            returnFields.Add(field);
                        }
                    }
                }
            }
            else
            {
                returnFields.Add("Key");
            }

            // Every listed user is resolved. If none resolves, the owner list stays empty and the
            // appointment's users are left unchanged.
            List<string> owners = new List<string>();
            if (aUsers != null)
            {
                for (int i = 0; i < aUsers.Count; i++)
                {
                    string owner = aUsers[i].stringValue;
                    string key = MaxUser.GetUserKey(owner, userSession, ref userAccess);
                    if (key != null && key.Length > 0)
                    {
                        owners.Add(key);
                    }
                }
            }

            // ForAllGroup 0 turns notifications off for the save; any other value, or none, keeps
            // them on.
            bool bUseNotification = true;
                string sNotify = JsonNode.getJsonString(request, "ForAllGroup");
                if (sNotify != null )
                {
                    if( sNotify == "0" )
                    {
                        bUseNotification = false;
                    }
                }


            if (sKey == null || sKey.Length == 0)
            {
                error = "Key must be specified in the request";
            }
            else if (sTextCol != null && sTextCol.Length == 0)
            {
                error = "TextCol must not be empty";
            }
            else
            {
                try
                {
                    AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string sLoginString = (string)userSession["SYS_LoginString"];

                    AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                    if (userSession["CACHE_OptionListUsers"] != null)
                        appointmentAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);

                    AppointmentList appointmentList = appointmentAccess.ReadListSpecial
                        (sKey, appointmentAccess.GetLoggedInUserKey(),
                        "", "", "", false, 0);
                    // Zero matches and several matches both count as a missing appointment.
                    if (appointmentList.Count != 1)
                    {
                        mod_result.Add("Error", new JsonNode("The appointment does not exist"));
                    }
                    else
                    {
                        string logText = "";
                        string subject = "Appointment Modified";
                        // bFieldsModified and bAllModified both start true, and each applied
                        // change sets one or both to false, so true means unchanged. An alarm
                        // change clears only bAllModified; RSVP and Completed clear only
                        // bFieldsModified; every other change clears both.
                        bool bTurnOffAlarm = false;
                        bool bFieldsModified = true;
                        bool bAllModified = true;
                        bool bJustNotificationNeeded = false;

                        // JustNotification 1 changes how the save is done, as described at the
                        // update step below.
                        if (sJustNotification != null && sJustNotification.Length > 0)
                        {
                            if (sJustNotification == "1")
                            {
                                bJustNotificationNeeded = true;
                            }
                        }

                        // Filled from UdfValues and saved before the update, after the key is
                        // known to exist.
                        Dictionary<int, object> outputValues = new Dictionary<int, object>();

                        Appointment appointment = appointmentList[0];
                        try
                        {
                            // bTurnOffAlarm ends true only when an alarm that was on is switched
                            // off. For example, an alarm of 1 with request value 0 sets it, while
                            // request value 1 leaves it false.
                            if (sAlarm != null && sAlarm.Length > 0 && appointment.Alarm.Modifiable)
                            {
                                if (appointment.Alarm.Value > 0)
                                {
                                    bTurnOffAlarm = true;
                                }
                                appointment.Alarm.Value = (sAlarm == "1") ? 1 : 0;
                                if (appointment.Alarm.Value > 0)
                                {
                                    bTurnOffAlarm = false;
                                }
                                bAllModified = false;
                            }

                            // Both dates must be given, and the duration is recalculated from them
                            // as in InsertAppointment.
                            if (sAppDate != null && sAppDate.Length > 0 && sEndDate != null && sEndDate.Length > 0 && appointment.DateTime.Modifiable && appointment.DurationMinutes.Modifiable)
                            {
                                DateTime startDateTime = FormatUtility.NumericDateToDateTime(sAppDate);
                                DateTime endDateTime = FormatUtility.NumericDateToDateTime(sEndDate);
                                appointment.DateTime.Value = FormatUtility.DateAndTimeToString(startDateTime);
                                appointment.DurationMinutes.Value = (int)(endDateTime - startDateTime).TotalMinutes;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // The lead time is set only while the alarm is on after the alarm
                            // change above.
                            if (sLeadDate != null && sLeadDate.Length > 0 && appointment.Alarm.Value > 0 && appointment.LeadMinutes.Modifiable)
                            {
                                DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sLeadDate);
                                DateTime currentDateTime = DateTime.Parse(appointment.DateTime.Value);

                                appointment.LeadMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (sEmailDate != null && sEmailDate.Length > 0 && appointment.LeadEmailMinutes.Modifiable)
                            {
                                DateTime leadDateTime = FormatUtility.NumericDateToDateTime(sEmailDate);
                                DateTime currentDateTime = DateTime.Parse(appointment.DateTime.Value);

                                appointment.LeadEmailMinutes.Value = (int)(currentDateTime - leadDateTime).TotalMinutes;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (sPrivate != null && sPrivate.Length > 0 && appointment.Private.Modifiable)
                            {
                                appointment.Private.Value = (sPrivate == "1") ? 1 : 0;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (sEmailFlag != null && sEmailFlag.Length > 0 && appointment.Email.Modifiable)
                            {
                                appointment.Email.Value = (sEmailFlag == "1") ? 1 : 0;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // RSVP 2 also asks for the alarm to be cleared, and 3 cancels that
                            // request; 0 and 1 leave it as the alarm change set it. A value
                            // outside 0 to 3 sets nothing but still counts as a change.
                            if (sRSVP != null && sRSVP.Length > 0 && appointment.Rsvp.Modifiable)
                            {
                                if (sRSVP == "0")
                                {
                                    appointment.Rsvp.Value = 0;
                                }
                                else if (sRSVP == "1")
                                {
                                        appointment.Rsvp.Value = 1;
                                }
                                else if (sRSVP == "2")
                                {
                                    appointment.Rsvp.Value = 2;
                                    bTurnOffAlarm = true;
                                }
                                else if (sRSVP == "3")
                                {
                                    appointment.Rsvp.Value = 3;
                                    bTurnOffAlarm = false;
                                }
                                bFieldsModified = false;
                            }

                            // Priority is written whenever it is present, even as empty text.
                            if (sPriority != null && appointment.Priority.Modifiable)
                            {
                                appointment.Priority.Value = sPriority;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (sCompleted != null && sCompleted.Length > 0 && appointment.Completed.Modifiable)
                            {
                                appointment.Completed.Value = (sCompleted == "1") ? 1 : 0;
                                bFieldsModified = false;
                            }

                            // An empty TextCol was rejected earlier, so only non-empty text
                            // reaches this point.
                            if (sTextCol != null && appointment.Text.Modifiable)
                            {
                                appointment.Text.Value = sTextCol;
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // An empty Location clears all locations. A non-empty one is matched
                            // by display name, keeping the last match, or is stored as plain text
                            // when nothing matches.
                            if (sLocation != null)
                            {
                                appointment.Locations.Clear();
                                if (sLocation != "")
                                {
                                    bool bFound = false;
                                    AppMemberList locationList = appointmentAccess.GetAllLocations();
                                    foreach (object loc in locationList)
                                    {
                                        if (loc is AppMember && ((AppMember)loc).DisplayName == sLocation)
                                        {
                                            bFound = true;
                                            appointment.Locations.Clear();
                                            appointment.Locations.Add((AppMember)loc);
                                        }
                                    }
                                    if (!bFound)
                                    {
                                        appointment.Locations.Add(sLocation);
                                    }
                                }
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // Resources are replaced rather than merged, and ids that are not
                            // found are dropped.
                            if (aResources != null)
                            {
                                appointment.Resources.Clear();
                                AppMemberList locationList = appointmentAccess.GetAllResources();
                                for (int i = 0; i < aResources.Count; i++)
                                {
                                    string locationID = aResources[i].stringValue;
                                    foreach (AppMember loc in locationList)
                                    {
                                        if (loc.Id == locationID)
                                        {
                                            appointment.Resources.Add(loc);
                                        }
                                    }
                                }
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // Existing address-book links are rebuilt first: keys whose entries
                            // the read returns are removed, and keys it does not return are kept.
                            // The request's address-book links are then added, so the links to
                            // entries that can be read are replaced by the request's list.
                            // Parent-kind links set the parent key when it is modifiable.
                            if (aLinks != null)
                            {
                                if (appointment.AbEntryKeys.Count > 0)
                                {
                                    string[] filterArray = new string[appointment.AbEntryKeys.Count];
                                    List<string> keyList = new List<string>();
                                    int loop = 0;
                                    foreach (string xKey in appointment.AbEntryKeys)
                                    {
                                        string akey = AbEntry.ToAbEntryKey(xKey);
                                        filterArray[loop] = Valraria.Data.MxSearchString.MakeKEY(akey);
                                        keyList.Add(akey);
                                        ++loop;
                                    }
                                    appointment.AbEntryKeys.Clear();
                                    AbEntryAccess abAccess = abm.CreateAbEntryAccess(sLoginString);
                                    // The read is capped at 500 entries, and keys are compared in
                                    // the form given by ToAbEntryKey.
                                    AbEntryList appointmentLinkedAbEntries = abAccess.ReadList(Valraria.Data.MxSearchString.MakeOR(filterArray), 500);
                                    HashSet<string>linkedKeys = new HashSet<string>();
                                    foreach (AbEntry ab in appointmentLinkedAbEntries)
                                    {
                                        string abKey = AbEntry.ToAbEntryKey(ab.Key);
                                        if (!linkedKeys.Contains(abKey))
                                        {
                                            linkedKeys.Add(abKey);
                                        }
                                    }

                                    foreach (string abKeyToAdd in keyList)
                                    {
                                        if (!linkedKeys.Contains(abKeyToAdd))
                                        {
                                            appointment.AbEntryKeys.Add(abKeyToAdd);
                                        }
                                    }
                                }

                                for (int i = 0; i < aLinks.Count; i++)
                                {
                                    string link = aLinks[i].stringValue;
                                    if (link != null)
                                    {
                                        string keyType = MaxActivityData.GetKeyType(link);
                                        if (keyType == "A")
                                        {
                                            appointment.AbEntryKeys.Add(link);
                                        }
                                        else if (appointment.ParentKey.Modifiable && (keyType == "C" || keyType == "O" || keyType == "M"))
                                        {
                                            appointment.ParentKey.Value = link;
                                        }
                                    }
                                }
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (owners.Count > 0)
                            {
                                // The user list is replaced as a whole only when at least one
                                // owner resolved.
                                appointment.Users.Clear();
                                foreach (string owner in owners)
                                {
                                    appointment.Users.Add(new AppMember(owner));
                                }
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            // A description alone counts as a change; it is written after the
                            // update by SetDescription.
                            if (sDescription != null)
                            {
                                bFieldsModified = false;
                                bAllModified = false;
                            }

                            if (aUdfValues != null)
                            {
                                MaxUdf.PopulateUdfsFromJson(ref outputValues, aUdfValues);
                                bFieldsModified = false;
                                bAllModified = false;
                            }


                            // Notifications are suppressed when nothing changed, when only the
                            // alarm changed, or when the only changes were RSVP and Completed.
                            if (bAllModified || bFieldsModified)
                            {
                                bUseNotification = false; // We have no changes to notify with
                            }
                            try
                            {
                                // A save runs when any change other than the alarm was applied.
                                // When the alarm is the only change and it was switched off,
                                // TurnOffAlarm clears it without an update.
                                if (!bFieldsModified)
                                {
                                    double localTimeOffset = (double)userSession["SYS_TimeOffset"];
                                    if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                                    {
                                        try
                                        {
                                            localTimeOffset = Double.Parse(sStartTimeOffset);
                                        }
                                        catch (Exception) { } // not using
                                    }
                                    appointmentAccess.LoggingTimeZoneOffset = localTimeOffset;
                                    appointmentAccess.LoggingTimeZoneDisplay = (localTimeOffset < 0 ? " [GMT" : " [GMT+") + localTimeOffset + "]";

                                    if (outputValues.Count > 0)
                                    {
                                        // UDF values are saved before the update; the last
                                        // argument is false here and true on insert.
                                        MaxUdf.SaveUdfValues(appointment.Key, outputValues, userSession, ref udfAccess, ref sysUdfAccess, false);
                                    }

                                    // JustNotification 1 saves without notifications and then
                                    // clears the alarm if needed. Otherwise the update uses the
                                    // notification setting worked out above, and the alarm flag is
                                    // not applied.
                                    if (bJustNotificationNeeded)
                                    {
                                        appointmentAccess.Update(appointment, false, false);
                                        if (bTurnOffAlarm)
                                        {
                                            ArrayList alarmList = new ArrayList();
                                            alarmList.Add(appointment.Key);
                                            appointmentAccess.TurnOffAlarm(alarmList);
                                        }
                                    }
                                    else
                                    {
                                        appointmentAccess.Update(appointment, bUseNotification, false);
                                    }
                                }
                                else if (bTurnOffAlarm)
                                {
                                    ArrayList alarmList = new ArrayList();
                                    alarmList.Add(appointment.Key);
                                    appointmentAccess.TurnOffAlarm(alarmList);
                                }
                                // The description is written after the save, whatever else
                                // changed.
                                if (sDescription != null)
                                {
                                    appointmentAccess.SetDescription(appointment.Key, sDescription, false);
                                }
                                // An email body is built only when notifications were allowed for
                                // this save. The note text is the request's description or, when
                                // none was sent, the stored one.
                                if (bEmailNotify)
                                {
                                    if( bUseNotification )
                                    {
                                        subject += ": " + appointment.Text.Value;
                                        if (sDescription != null)
                                        {
                                            logText = sDescription;
                                        }
                                        else
                                        {
                                            logText = appointmentAccess.GetDescription(appointment.Key);
                                        }

                                        Dictionary<String, JsonNode> notification = new Dictionary<String, JsonNode>();
                                        // The logged note is cleaned as in InsertAppointment, but
                                        // without the RSVP line and without the wording change.
                                        string loggedText = appointmentAccess.MostRecentLoggedNote;
                                        if (loggedText.Length > 0)
                                        {
                                            int keyEnd = loggedText.IndexOf("<</////>>");
                                            if (keyEnd > 0)
                                            {
                                                loggedText = loggedText.Substring(keyEnd + 9);
                                            }
                                            loggedText = loggedText.Replace("&lt;", "<");
                                            loggedText = loggedText.Replace("&gt;", ">");
                                            if (logText.Length > 0)
                                            {
                                                loggedText += "\r\n\r\nNote:\r\n";
                                                loggedText += logText + "\r\n";
                                            }
                                            loggedText = loggedText.Replace("\r\n\r\n\r\n\r\n", "\r\n\r\n");
                                            loggedText = loggedText.Replace("\r\n\r\n\r\n", "\r\n\r\n");
                                            List<string> emails = GetEmailListForNotification(userSession, ref userAccess, appointment);
                                            if (emails.Count > 0)
                                            {
                                                notification.Add("Subject", new JsonNode(subject));
                                                notification.Add("Body", new JsonNode(loggedText));
                                                notification.Add("Emails", new JsonNode(emails));

                                                mod_result.Add("NotificationInfo", new JsonNode(notification));
                                            }
                                        }
                                    }
                                }

                                // As on insert, a request for Key alone skips the re-read.
                                // Otherwise the appointment is read back and projected onto the
                                // requested fields.
                                mod_result.Add("Fields", new JsonNode(returnFields));
                                List<JsonNode> return_array = new List<JsonNode>();
                                if (returnFields.Count == 1 && returnFields[0] == "Key")
                                {
                                    return_array.Add(new JsonNode(appointment.Key));
                                }
                                else
                                {
                                    AppointmentList aList = appointmentAccess.ReadListSpecial(sKey, appointmentAccess.GetLoggedInUserKey(), "", "", "", false, 0);
                                    if (aList.Count > 0)
                                    {
                                        appointment = aList[0];
                                        MaxAppointmentData outAppointment = new MaxAppointmentData(appointment, userSession, true, "", ref appointmentAccess, ref sysUdfAccess);
                                        foreach (string str in returnFields)
                                        {
                                            return_array.Add(outAppointment[str]);
                                        }
                                    }
                                }
                                mod_result.Add("Data", new JsonNode(return_array));

                                // The contact list is returned whenever the alarm is on, and it is
                                // empty when the appointment has no address-book links. Each entry
                                // holds the name and the phone list of one linked entry.
                                if (appointment.Alarm.Value > 0)
                                {
                                    List<JsonNode> contactList = new List<JsonNode>();
                                    if (appointment.AbEntryKeys.Count > 0)
                                    {
                                        AbEntryAccess abAccess = abm.CreateAbEntryAccess(sLoginString);
                                        ArrayList fieldsArray = new ArrayList();

                                        fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL1);
                                        fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL2);
                                        fieldsArray.Add(SYSTEM_TYPEID_AB.EMAIL3);
                                        string[] filterArray = new string[appointment.AbEntryKeys.Count];
                                        int loop = 0;
                                        foreach (string xKey in appointment.AbEntryKeys)
                                        {
                                            filterArray[loop++] = Valraria.Data.MxSearchString.MakeKEY(xKey);
                                        }
                                        AbEntryList appointmentLinkedAbEntries = abAccess.ReadListFull(Valraria.Data.MxSearchString.MakeOR(filterArray), fieldsArray, 0);
                                        foreach (AbEntry ab in appointmentLinkedAbEntries)
                                        {
                                            List<JsonNode> theEntry = new List<JsonNode>();

                                            string abName = FormatUtility.AbNameFirstMiddleLast(ab, true);
                                            theEntry.Add(new JsonNode(abName));

                                            List<JsonNode> fl = new List<JsonNode>();
                                            MaxClientData.PopulatePhoneList(ref fl, ab);
                                            theEntry.Add(new JsonNode(fl));

                                            contactList.Add(new JsonNode(theEntry));
                                        }

                                    }
                                    mod_result.Add("AlarmContactList", new JsonNode(contactList));
                                }

                            }
                            catch (Exception ex)
                            {
                                error = "Exception modifying the appointment: " + ex.Message;
                            }
                        }
                        catch
                        {
                            error = "A field value was not in the correct format";
                        }
                    }
                }
                catch
                {
                    // This error is added directly to the reply, while errors from the inner steps
                    // go through error and are added at the end.
                    mod_result.Add("Error", new JsonNode("Error reading appointments"));
                }
            }

            if (error != null)
            {
                mod_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(mod_result);
        }

        /// <summary>
        /// Deletes one appointment by key and echoes the key. With Notify 1 the appointment is read
        /// before deletion to get its text, description and recipients. NotificationInfo is
        /// returned only when recipients exist and the delete logged a note. ForAllGroup 0 turns
        /// off both the delete's own notification and the returned info.
        /// </summary>
        public static JsonNode DeleteAppointment(Session userSession, JsonNode request, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> delete_result = new Dictionary<String, JsonNode>();
            delete_result.Add("Type", new JsonNode("DeleteAppointment"));

            String error = null;

            String sKey = JsonNode.getJsonString(request, "Key");
            String sNotify = JsonNode.getJsonString(request, "Notify");
            string sForAllGroup = JsonNode.getJsonString(request, "ForAllGroup");
            string sStartTimeOffset = JsonNode.getJsonString(request, "StartTimeOffset");

            // Notify must be exactly 1 to request recipients.
            bool bNotifyOwners = false;
            if (sNotify != null)
            {
                bNotifyOwners = (sNotify == "1");
            }
            bool bUseNotification = true;
            if (sForAllGroup != null)
            {
                if (sForAllGroup == "0")
                {
                    bUseNotification = false;
                    bNotifyOwners = false;
                }
            }

            if (sKey == null || sKey.Length == 0)
            {
                error = "Key must be specified in the request";
            }
            else
            {
                try
                {
                    AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string sLoginString = (string)userSession["SYS_LoginString"];

                    AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);
                    if (userSession["CACHE_OptionListUsers"] != null)
                        appointmentAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);
                    string subject = "Appointment Deleted";
                    string logText = "";

                    Dictionary<String, JsonNode> notification = new Dictionary<String, JsonNode>();
                    double localTimeOffset = (double)userSession["SYS_TimeOffset"];
                    if (sStartTimeOffset != null && sStartTimeOffset.Length > 0)
                    {
                        try
                        {
                            localTimeOffset = Double.Parse(sStartTimeOffset);
                        }
                        catch (Exception) { } // not using
                    }
                    appointmentAccess.LoggingTimeZoneOffset = localTimeOffset;
                    appointmentAccess.LoggingTimeZoneDisplay = (localTimeOffset < 0 ? " [GMT" : " [GMT+") + localTimeOffset + "]";
                    // Recipients are gathered before the delete because they are read from the
                    // stored appointment. bNotifyOwners is reset and set again only when at least
                    // one address is found.
                    if (bNotifyOwners)
                    {
                        bNotifyOwners = false;
                        AppointmentList appointmentList = appointmentAccess.ReadListSpecial
                            (sKey, appointmentAccess.GetLoggedInUserKey(),
                            "", "", "", false, 0);
                        if (appointmentList.Count == 1)
                        {
                            subject += ": " + appointmentList[0].Text.Value;
                            // Failures while getting the description or the recipients are
                            // swallowed and leave the notification off.
                            try
                            {
                                logText = appointmentAccess.GetDescription(sKey);

                                List<string> emails = GetEmailListForNotification(userSession, ref userAccess, appointmentList[0]);
                                if (emails.Count > 0)
                                {
                                    notification.Add("Emails", new JsonNode(emails));
                                    bNotifyOwners = true;
                                }
                            }
                            catch { }
                        }
                    }

                    // The key is added before the delete, so a failed delete still returns it next
                    // to the error.
                    delete_result.Add("Key", new JsonNode(sKey));

                    appointmentAccess.Delete(sKey, bUseNotification, false);

                    // The body comes from the note the delete logged, cleaned as in the other
                    // handlers. An empty note cancels the notification.
                    if (bNotifyOwners)
                    {
                        string loggedText = appointmentAccess.MostRecentLoggedNote;
                        if (loggedText.Length > 0)
                        {
                            int keyEnd = loggedText.IndexOf("<</////>>");
                            if (keyEnd > 0)
                            {
                                loggedText = loggedText.Substring(keyEnd + 9);
                            }
                            loggedText = loggedText.Replace("&lt;", "<");
                            loggedText = loggedText.Replace("&gt;", ">");
                            if (logText.Length > 0)
                            {
                                loggedText += "\r\n\r\nNote:\r\n";
                                loggedText += logText + "\r\n";
                            }
                            loggedText = loggedText.Replace("\r\n\r\n\r\n\r\n", "\r\n\r\n");
                            loggedText = loggedText.Replace("\r\n\r\n\r\n", "\r\n\r\n");

                            notification.Add("Subject", new JsonNode(subject));
                            notification.Add("Body", new JsonNode(loggedText));
                        }
                        else
                        {
                            bNotifyOwners = false;
                        }
                    }
                    if (bNotifyOwners)
                    {
                        delete_result.Add("NotificationInfo", new JsonNode(notification));
                    }
                }
                catch (Exception e) { error = e.Message; }
            }

            if (error != null)
            {
                delete_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(delete_result);
        }

        /// <summary>
        /// Returns every appointment location as a row of ID and Name, filled by
        /// PopulateAppointmentLocations. Any failure gives one fixed error and no data.
        /// </summary>
        public static JsonNode AppointmentLocations(Session userSession) 
        {
            Dictionary<String, JsonNode> locations_result = new Dictionary<String, JsonNode>();
            locations_result.Add("Type", new JsonNode("AppointmentLocations"));

            String error = null;


            try
            {
                AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string sLoginString = (string)userSession["SYS_LoginString"];

                AppointmentAccess appointmentAccess = abm.CreateAppointmentAccess(sLoginString);

                List<JsonNode> locations = new List<JsonNode>();
                MaxAppointmentData.PopulateAppointmentLocations(ref locations, appointmentAccess);

                List<String> fields = new List<string>();
                fields.Add("ID");
                fields.Add("Name");

                locations_result.Add("Fields", new JsonNode(fields));
                locations_result.Add("Data", new JsonNode(locations));
            }
            catch
            {
                error = "Unable to read Appointment Locations";
            }
            

            if (error != null)
            {
                locations_result.Add("Error", new JsonNode(error));
            }

            return new JsonNode(locations_result);
        }
    }
}
