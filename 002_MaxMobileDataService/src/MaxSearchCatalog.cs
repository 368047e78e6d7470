/*
 * Builds the JSON reply that lists the saved searches for one module ('A', 'C' or 'O'), optionally
 * limited to those the current user created. It checks the request first and reads the store only
 * if no error was recorded. The catalog is read through the session's address book master and
 * login string. Prompt-value searches and the "*LAST SEARCH" entry are dropped, and each remaining
 * search becomes a [Name, Key] row. "Type" is always present, and "Error" is added whenever
 * validation or the read failed.
 */
using System;
using System.Collections.Generic;

using Valraria;
using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>   Manages MaxSearchCatalog. </summary>
    public class MaxSearchCatalog
    {
        /// <summary>   Searches the catalog list. </summary>
        ///
        /// <param name="userSession">  The user session. </param>
        /// <param name="request">      The request. </param>
        /// <param name="userAccess">   [in,out] The user access. </param>
        ///
        /// <returns>   JsonNode. </returns>
        public static JsonNode SearchCatalogList(Session userSession, JsonNode request, ref UserAccess userAccess)
        {
            string error = null;
            Dictionary<string, JsonNode> o = new Dictionary<string, JsonNode>();
            o.Add("Type", new JsonNode("SearchCatalogList"));

            //Check Module
            string module = JsonNode.getJsonString(request, "Module");
            // A missing or unknown module only records the error, so the store is never read and
            // the reply carries just "Type" and "Error".
            if (module == null || (module != "A" && module != "C" && module != "O"))
            {
                error = "Module must be specified and must be 'A','C', or 'O'.";
            }

            //Check what filter the client wants:
            // Null or "All" = No change
            // "My" = Only return saved searches of own user
            bool filterMy = false;
            string filter = JsonNode.getJsonString(request, "Filter");
            // The comparison is exact and case-sensitive, so "All", "my" or any other value leaves
            // every search in the list.
            if (filter != null && filter == "My")
            {
                filterMy = true;
            }

            if (error == null)
            {
                try
                {
                    // A missing session entry or wrong type throws here and ends in the generic
                    // error from the catch block.
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string b = (string)userSession["SYS_LoginString"];

                    User user = MaxUser.getCurrentUser(userSession, ref userAccess);
                    SearchCatalogAccess sA = abMaster.CreateSearchCatalogAccess(b);
                    // Module is already validated, so exactly one branch runs and the table key
                    // comes from a new, empty entity of that module.
                    string table = null;
                    if (module == "A")
                        table = new AbEntry().Key;
                    else if (module == "C")
                        table = new CSCase().Key;
                    else if (module == "O")
                        table = new Opportunity().Key;

                    List<JsonNode> recordArray = new List<JsonNode>();
                    SearchCatalogList searchCatList = sA.ReadList(MxSearchString.MakeKEY(table));
                    foreach (SearchCatalog sL in searchCatList)
                    {
                        // Under the "My" filter, a search is kept only when its creator equals the
                        // current user's key.
                        if (filterMy && sL.Creator.Value != user.Key)
                            continue;

                        //Check if the table is a propmt table
                        bool isPromptTable = false;
                        if (module == "A" && sL.PropertyAbEntryPromptValues.Value)
                            isPromptTable = true;
                        else if (module == "C" && sL.PropertyCSCasePromptValues.Value)
                            isPromptTable = true;
                        else if (module == "O" && sL.PropertyOpportunityPromptValues.Value)
                            isPromptTable = true;

                        //Check if the table is a *Last Search
                        bool isLastSearch = false;
                        // Upper-casing first makes the "*Last Search" check ignore case.
                        if (sL.DisplayName.ToUpperInvariant() == "*LAST SEARCH")
                            isLastSearch = true;

                        if (!isPromptTable && !isLastSearch)
                        {
                            string name = sL.Name.Value;
                            string key = sL.Key;

                            List<string> InfoItem = new List<string>();
                            InfoItem.Add(name);
                            InfoItem.Add(key);
                            // Each row lists name then key, matching the order of the column
                            // headers below.
                            recordArray.Add(new JsonNode(InfoItem));
                        }
                    }

                    List<string> ColumnHeaders = new List<string>();
                    ColumnHeaders.Add("Name");
                    ColumnHeaders.Add("Key");

                    // Both entries are added only after the loop finishes, so a failure part-way
                    // through leaves neither "Fields" nor "Data" in the reply.
                    o.Add("Fields", new JsonNode(ColumnHeaders));
                    o.Add("Data", new JsonNode(recordArray));

                }
                catch
                {
                    // Every exception is replaced by this one message, and the cause is not kept.
                    error = "Unable to read the list of saved searches.";
                }

            }
            if (error != null)
            {
                o.Add("Error", new JsonNode(error));
            }

            return new JsonNode(o);
        }
    }
}
