/*
 * Defines the common shape of search result rows and serves one page of a cached search. Each
 * concrete result type names its search type, exposes column values through the string indexer,
 * and supports column sorting through GetSortFieldIndex and CompareByField. PagedResponse finds
 * the cached list by RequestID, works out the requested page, and stores the new page in the cache
 * so that Next and Previous move relative to it. It then writes the rows into the caller's result
 * dictionary, each row holding values in the order of the cached column lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Valraria.Data;

namespace MaxMobileDataService
{
    public abstract class MaxSearchableData
    {
        public abstract String getSearchType();
        /// <summary>
        /// Returns the JSON value for one column name. PagedResponse calls it once per column of
        /// the chosen field list.
        /// </summary>
        public abstract JsonNode this[String fieldName]
        {
            get;
        }
        public abstract Int32 GetSortFieldIndex(String fieldName);
        public abstract Int32 CompareByField(MaxSearchableData b, Int32 fieldIndex);
        /// <summary>
        /// Rows that return true are rendered with the cache's second column list instead of the
        /// first.
        /// </summary>
        public virtual Boolean useFields2()
        {
            return false;
        }

        /// <summary>
        /// Returns null on success, having added RequestID, the column names, Data and Page to
        /// searchResult. Otherwise it returns an error text and adds nothing. searchResult must not
        /// already contain those keys, since Dictionary.Add throws on duplicates.
        /// </summary>
        public static String PagedResponse(String searchType, Session userSession, JsonNode searchRequest, ref Dictionary<String, JsonNode> searchResult)
        {
            String errorMessage = null;

            String requestID = JsonNode.getJsonString(searchRequest, "RequestID");

            String desiredPageStr = JsonNode.getJsonString(searchRequest, "Page");

            List<MaxSearchableData> entries = null;

            // A missing cache entry for the RequestID gives the localized "no longer available"
            // message.
            CachedSearch cs = CachedSearch.GetCachedSearch(userSession, requestID);
            if (cs == null)
            {
                errorMessage = Message.GetMessage(userSession, "Remaining entries are no longer available, most likely due to a cancelled search.  Repeat the last search or perform a new one.");
            }
            else
            {
                entries = cs.m_searchList;

                // An empty cached list has no type to check and gives an empty page.
                if (entries.Count > 0 && entries[0].getSearchType() != searchType)
                {
                    errorMessage = "RequestID is for a different type of search.";
                }

                if (errorMessage == null)
                {
                    Int32 pageSize = cs.m_pageSize;
                    Int32 lastPage = cs.m_lastPage;

                    Int32 cEntries = entries.Count;
                    Int32 cPages = 0;
                    // The page count rounds up and is never below 1. For example, 25 entries with
                    // page size 10 give 3 pages. A page size of 0 also gives one page.
                    if (pageSize > 0)
                    {
                        cPages = (cEntries + pageSize - 1) / pageSize;
                    }
                    if (cPages == 0)
                    {
                        cPages = 1; // at least 1 page
                    }

                    // "Start", "End", "Next" and "Previous" are relative to the stored last page.
                    // Any other text is parsed as a zero-based page number, and unparseable text
                    // leaves page at 0.
                    Int32 page = 0;
                    if (desiredPageStr == "Start")
                    {
                        page = 0;
                    }
                    else if (desiredPageStr == "End")
                    {
                        page = cPages - 1;
                    }
                    else if (desiredPageStr == "Next")
                    {
                        page = lastPage + 1;
                    }
                    else if (desiredPageStr == "Previous")
                    {
                        page = lastPage - 1;
                    }
                    else
                    {
                        try
                        {
                            page = Int32.Parse(desiredPageStr);
                        }
                        catch { }
                    }

                    // Out-of-range pages are clamped. With 3 pages and a last page of 2, "Next"
                    // asks for 3 and gets 2.
                    if (page < 0)
                    {
                        page = 0;
                    }
                    else if (page >= cPages)
                    {
                        page = cPages - 1;
                    }

                    // Stored before rendering, so the next Next/Previous request moves from this
                    // page.
                    cs.m_lastPage = page;

                    List<JsonNode> entriesReturned = new List<JsonNode>();
                    List<String> fields1 = cs.m_Fields1;
                    List<String> fields2 = cs.m_Fields2;
                    // stop is the first index and start the end index (exclusive), capped at the
                    // entry count. With 25 entries, page 2 and size 10, indexes 20 to 24 are
                    // returned.
                    Int32 stop = page * pageSize;
                    Int32 start = stop + pageSize;
                    if (start > entries.Count)
                    {
                        start = entries.Count;
                    }
                    for (Int32 i = stop; i < start; i++)
                    {
                        MaxSearchableData d = entries[i];
                        List<JsonNode> values = new List<JsonNode>();
                        // Each row is a list of values in the same order as the column-name list
                        // sent alongside it.
                        if (d.useFields2())
                        {
                            foreach (String field in fields2)
                            {
                                values.Add(d[field]);
                            }
                        }
                        else
                        {
                            foreach (String field in fields1)
                            {
                                values.Add(d[field]);
                            }
                        }
                        entriesReturned.Add(new JsonNode(values));
                    }

                    // Column names go out under the cache's own key names. The second list is
                    // included only when the cache asks for it.
                    searchResult.Add("RequestID", new JsonNode(requestID));
                    searchResult.Add(cs.m_Fields1Name, new JsonNode(fields1));
                    if (cs.includeFields2InResult)
                    {
                        searchResult.Add(cs.m_Fields2Name, new JsonNode(fields2));
                    }
                    searchResult.Add("Data", new JsonNode(entriesReturned));
                    searchResult.Add("Page", new JsonNode(page.ToString()));
                }
            }

            return errorMessage;
        }
    }
}
