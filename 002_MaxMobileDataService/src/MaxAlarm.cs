/*
 * Answers an AlarmSearch request with a JSON object holding Type, Fields, Data rows, Total and,
 * when something went wrong, Error. From the request it reads the page size, maximum entries, sort
 * columns, an until-date or a single key, and snooze overrides. It then reads alarm rows and
 * notification rows through a UserAccess, wraps each in AlarmData, applies filters and snooze
 * overrides, and lets AlarmData.AddContacts attach contact details. The combined list is truncated
 * to the maximum, sorted with MaxSorter and projected row by row onto the requested field list
 * through the AlarmData indexer. userAccess is passed by reference and created from the session
 * when null, so the caller gets the created object back.
 */
using System;
using System.Collections.Generic;
using Valraria.Data;
using System.Data;

namespace MaxMobileDataService
{
    public class MaxAlarm
    {
        // alarm search
        public static JsonNode AlarmSearch(Session userSession, JsonNode searchRequest, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> responseData = new Dictionary<string, JsonNode>();

            // request type
            responseData.Add("Type", new JsonNode("AlarmSearch"));

            // note that error will be returned in JsonNode with Name "Error" if any
            // we hope to resolve it before returning JsonNode
            string error = null;

            bool inSearchID = false;
            // SnoozeOverride is expected as a list of [alarmKey, numericDate] pairs and is applied
            // only to alarm rows.
            JsonNode snoozeNode = searchRequest["SnoozeOverride"];

            if (searchRequest["RequestID"] != null && inSearchID != false)
            {
                error = MaxSearchableData.PagedResponse("AlarmSearch", userSession, searchRequest, ref responseData);
            }
            else
            {
                // new search
                List<String> sorter = new List<string>();

                // default results per page is 20
                int pageSize = 20;

                // The application's MaximumRecords setting is the cap unless MaxEntries supplies a
                // positive integer.
                int maxNum = ApplicationSettings.instance.MaximumRecords;

                string pageSkipNum = JsonNode.getJsonString(searchRequest, "PageSize");
                string maxEntriesString = JsonNode.getJsonString(searchRequest, "MaxEntries");
                string searchUntilDate = JsonNode.getJsonString(searchRequest, "SearchUntilDate");
                string singleKey = JsonNode.getJsonString(searchRequest, "Key");

                // notification or reminders
                string isNotification = JsonNode.getJsonString(searchRequest, "isNotification");

                if (pageSkipNum != null)
                {
                    try
                    {
                        // A PageSize below 1 is raised to 1, e.g. "0" or "-5" become 1; a value
                        // that is not an integer sets the error and blocks the search.
                        pageSize = Int32.Parse(pageSkipNum);
                        if (pageSize < 1)
                        {
                            pageSize = 1;
                        }
                    }
                    catch
                    {
                        error = "PageSize is not a valid integer";
                    }
                }

                // "0", a negative number or a value that is not an integer keeps the application
                // maximum.
                if (maxEntriesString != null && maxEntriesString != "0")
                {
                    try
                    {
                        int n = Int32.Parse(maxEntriesString);
                        if (n > 0)
                        {
                            maxNum = n;
                        }
                    }
                    catch
                    {
                    }
                }

                // Sort = ['LeadDateCol']
                // for sorting, we only allow for sorting on 1 column
                if (searchRequest["Sort"] != null)
                {
                    // Each non-null string in the Sort array becomes one sort column for
                    // MaxSorter; without a Sort entry the records are ordered by LeadDate.
                    JsonNode sorterNode = searchRequest["Sort"];
                    if (sorterNode != null)
                    {
                        int total = sorterNode.Count;
                        for (int i = 0; i < total; ++i)
                        {
                            string onesorter = sorterNode[i].stringValue;
                            if (onesorter != null)
                            {
                                sorter.Add(onesorter);
                            }
                        }
                    }
                }
                else
                {
                    sorter.Add("LeadDate");
                }

                // check search criteria
                if (searchUntilDate == null && singleKey == null)
                {
                    // Either criterion is enough. With a Key, the single-key reads are used and
                    // SearchUntilDate is not used. Without a Key, SearchUntilDate is passed to
                    // ReadAlarms.
                    error = "SearchUntilDate or Key must be provided in the search request";
                }

                // perform search
                if (error == null)
                {
                    // Both session entries are needed here and again inside AlarmData and
                    // AddContacts; without them the search ends with an error.
                    if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                    {
                        AddressBookMaster opMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];

                        String sLoginString = (String)userSession["SYS_LoginString"];

                        List<MaxSearchableData> responseList = new List<MaxSearchableData>();

                        // search alarms
                        // alarm key ==> snooze end time

                        Dictionary<string, DateTime> snoozeDate = new Dictionary<string, DateTime>();
                        if (snoozeNode != null)
                        {
                            for (Int32 index = 0; index < snoozeNode.Count; ++index)
                            {
                                JsonNode one = snoozeNode[index];
                                // Entries with fewer than two elements are ignored, a date that
                                // fails to parse drops only that pair, and a repeated key keeps
                                // the last date given.
                                if (one.Count >= 2)
                                {
                                    try
                                    {
                                        DateTime dt = FormatUtility.NumericDateToDateTime(one[1].stringValue);
                                        string key = one[0].stringValue;
                                        if (snoozeDate.ContainsKey(key) == true)
                                        {
                                            snoozeDate.Remove(key);
                                        }
                                        snoozeDate.Add(key, dt);
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                        }

                        // A caller-supplied access object is reused; either way,
                        // PopulateFieldLabels is switched off before any read.
                        if (userAccess == null)
                        {
                            userAccess = opMaster.CreateUserAccess(sLoginString);
                        }

                        // note that the caller of AlarmSearch function must pass a userAcces which
                        // is not populated with lable information ...
                        userAccess.PopulateFieldLabels = false;

                        DataTable dataTable = null;
                        DataTable notifyDataTable = null;

                        // With a Key, isNotification picks the table: "0" reads one alarm, "1"
                        // reads one notification; any other value with a Key reads neither, and
                        // the result is empty.
                        if (singleKey != null && isNotification == "0")
                        {
                            // search one alarm / reminder with key ...
                            dataTable = userAccess.ReadAlarmByKey(userAccess.GetLoggedInUserKey(), singleKey);
                        }
                        else if (singleKey == null)
                        {
                            dataTable = userAccess.ReadAlarms(userAccess.GetLoggedInUserKey(), searchUntilDate);
                        }

                        if (dataTable != null && dataTable.Rows.Count > 0)
                        {
                            foreach (DataRow one in dataTable.Rows)
                            {
                                // alarm / reminder
                                AlarmData data = new AlarmData(one, false, userSession);
                                // The override replaces the database snooze end only for the
                                // matching alarm key.
                                if (snoozeDate.ContainsKey(data.m_key))
                                {
                                    data.m_snoozeEndDate = snoozeDate[data.m_key];
                                }
                                // A listing keeps every alarm row; a single-key lookup keeps the
                                // row only when its AlertFlag is positive.
                                if (singleKey == null || data.m_alertFlag > 0)
                                {
                                    responseList.Add(data);
                                }
                            }
                        }

                        // add info of contacts ...
                        if (responseList.Count > 0)
                        {
                            // Contacts are attached here for the alarms and again after
                            // notifications are added; the second call rebuilds the lists for
                            // every record, alarms included.
                            AlarmData.AddContacts(responseList, userSession);
                        }

                        if (singleKey != null && isNotification == "1")
                        {
                            // for notification
                            notifyDataTable = userAccess.ReadNotificationsByKey(userAccess.GetLoggedInUserKey(), singleKey);
                        }
                        else if(singleKey == null)
                        {
                            notifyDataTable = userAccess.ReadNotifications(userAccess.GetLoggedInUserKey());
                        }

                        if (notifyDataTable != null && notifyDataTable.Rows.Count > 0)
                        {
                            foreach (DataRow one in notifyDataTable.Rows)
                            {
                                AlarmData data = new AlarmData(one, true, userSession);
                                
                                if(data.m_alertFlag > 0)
                                {
                                    // && binds tighter than ||, so this reads as (no key and
                                    // Response "0") or a key was given. Combined with the flag
                                    // check, which the constructor sets to 0 for any other
                                    // Response, a notification is kept only when its Response is
                                    // "0".
                                    if (singleKey == null && data.m_response == "0" || singleKey != null)
                                    {
                                        responseList.Add(data);
                                    }
                                }
                            }

                            // add contact info for each notification
                            if (responseList.Count > 0)
                            {
                                AlarmData.AddContacts(responseList, userSession);
                            }
                        }

                        // deal with multi-response ...
                        if (error == null)
                        {
                            // Truncation keeps the first maxNum records in the order added, alarms
                            // before notifications, and happens before sorting. For example, with
                            // maxNum 100, 80 alarms and 50 notifications, the last 30
                            // notifications are dropped.
                            if (responseList.Count > maxNum)
                            {
                                responseList.RemoveRange(maxNum, (responseList.Count - maxNum));
                            }

                            int total = responseList.Count;
                            if (total > 1 && sorter != null)
                            {
                                // Sorting runs only with at least two records; MaxSorter receives
                                // the column names, true and the first record.
                                MaxSorter sortTool = new MaxSorter(sorter, true, responseList[0]);
                                responseList.Sort(sortTool);
                            }

                            List<String> fields = null;
                            if (searchRequest["Fields"] != null)
                            {
                                // SearchField.InitFields turns the request's Fields node into
                                // names; names the indexer does not know produce empty strings in
                                // every row.
                                fields = SearchField.InitFields(searchRequest["Fields"]);
                            }
                            else
                            {
                                fields = AlarmData.InitFields();
                            }
                            responseData.Add("Fields", new JsonNode(fields));

                            // note that max bookmajrk count (upper limit of page size) will affect the memory usage ...
                            List<JsonNode> list = new List<JsonNode>();
                            for (Int32 index = 0; (index < pageSize) || (inSearchID == false); ++index)
                            {
                                if (index >= total)
                                {
                                    // Stops once the collected records run out.
                                    break;
                                }

                                AlarmData obj = (AlarmData)responseList[index];

                                // Fill in bookmark data for each row
                                List<JsonNode> oneRecord = new List<JsonNode>();
                                // Values follow the order of the Fields list sent above, so
                                // clients match each value to its field by position.
                                foreach (String field in fields)
                                {
                                    oneRecord.Add(obj[field]);
                                }
                                list.Add(new JsonNode(oneRecord));
                            }
                            // Total, added next, is the record count after truncation to maxNum,
                            // not the number of rows read from the database.
                            responseData.Add("Data", new JsonNode(list));

                            // total number of records
                            responseData.Add("Total", new JsonNode(total.ToString()));

                            if (total > pageSize)
                            {
                                // more than 1 page, cache search result
                                if (inSearchID)
                                {
                                    responseData.Add("Page", new JsonNode("0"));

                                    string reqID = "";
                                    // Save to cache if total number of records is more than skip number
                                    reqID = CachedSearch.CacheSearch(userSession, new CachedSearch(responseList, pageSize, 0, fields), "AlarmSearch");
                                    responseData.Add("RequestID", new JsonNode(reqID));
                                }
                            }
                        }
                    }
                    else
                    {
                        // Reached when the session lacks the address book master or the login
                        // string.
                        error = "Unable to access user session";
                    }
                }
            }

            if (error != null)
            {
                // Error sits next to whatever the response already holds; for a bad PageSize or
                // missing criteria that is only Type.
                responseData.Add("Error", new JsonNode(error));
            }

            return (new JsonNode(responseData));
        }
    }
}
