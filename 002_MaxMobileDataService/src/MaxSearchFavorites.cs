/*
 * Builds the JSON reply that lists the favorite lists of one module that the current user may see.
 * The user key and the keys of the user's groups form the set used for the access check. Lists
 * read with a KEY(...) query are sorted by display name, and lists the user neither owns nor may
 * read are removed. The "My" filter then keeps only the user's own lists, and each list becomes a
 * [Name, Key] row. KEY, Operation and Quote build the query text, quoting a value only when it
 * holds a space, parenthesis or comma.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Valraria;
using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>   Manages MaxSearchFavorites. </summary>
    public class MaxSearchFavorites
    {
        private class FavoriteListComparer : IComparer
        {

            #region IComparer Members
            public int Compare(object x, object y)
            {
                // A value that is not a FavoriteList throws InvalidCastException, which would
                // abort the sort.
                return Compare((FavoriteList)x, (FavoriteList)y);
            }

            public int Compare(FavoriteList x, FavoriteList y)
            {
                // Display names are compared with the culture-invariant comparer, so the order
                // does not depend on the server's culture.
                return Comparer.DefaultInvariant.Compare(x.DisplayName, y.DisplayName);
            }
            #endregion
        }

        /// <summary>   Searches the favorites list. </summary>
        ///
        /// <param name="userSession">  The user session. </param>
        /// <param name="request">      The request. </param>
        /// <param name="userAccess">   [in,out] The user access. </param>
        ///
        /// <returns>   JsonNode. </returns>
        public static JsonNode SearchFavoritesList(Session userSession, JsonNode request, ref UserAccess userAccess)
        {
            string error = null;
            Dictionary<string, JsonNode> o = new Dictionary<string, JsonNode>();
            o.Add("Type", new JsonNode("SearchFavoritesList"));

            //Check Module
            string module = JsonNode.getJsonString(request, "Module");
            if (module == null || (module != "A" && module != "C" && module != "O"))
            {
                error = "Module must be specified and must be 'A','C', or 'O'.";
            }

            //Check what filter the client wants:
            // Null or "All" = No change
            // "My" = Only return saved searches of own user
            bool filterMy = false;
            string filter = JsonNode.getJsonString(request, "Filter");
            if (filter != null && filter == "My")
            {
                filterMy = true;
            }

            if (error == null)
            {
                try
                {
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string b = (string)userSession["SYS_LoginString"];

                    User current = MaxUser.getCurrentUser(userSession, ref userAccess);
                    //Group the current user belongs to
                    ArrayList searchUsers = new ArrayList();
                    // The user's own key goes in first. Group keys follow, so the access checks
                    // below accept a match on either.
                    searchUsers.Add(current.Key);
                    // A UserAccess is created only when none was supplied. Because the parameter
                    // is ref, the caller gets the new instance back.
                    if (userAccess == null) { userAccess = abMaster.CreateUserAccess(b); }
                    GroupList glist = userAccess.ReadGroupList(current);
                    IEnumerator groupEnum = glist.GetEnumerator();
                    while (groupEnum.MoveNext())
                    {
                        Group group = (Group)groupEnum.Current;
                        searchUsers.Add(group.Key);
                    }
                    FavoriteListAccess fAccess = abMaster.CreateFavoriteListAccess(b);
                    string table = null;
                    if (module == "A")
                    {
                        AbEntry tAbEntry = new AbEntry();
                        // KEY wraps the entity key as a query, e.g. "abc" becomes KEY(abc), while
                        // "a b" becomes KEY("a b").
                        table = KEY(tAbEntry.Key);
                    }
                    else if (module == "C")
                    {
                        CSCase tCSCase = new CSCase();
                        table = KEY(tCSCase.Key);
                    }
                    else if (module == "O")
                    {
                        Opportunity tOpportunity = new Opportunity();
                        table = KEY(tOpportunity.Key);
                    }

                    List<JsonNode> recordArray = new List<JsonNode>();
                    FavoriteListList fListList = fAccess.ReadList(table);
                    // A null result skips this block, so the reply then has only "Type", with no
                    // "Fields", "Data" or "Error".
                    if (fListList != null)
                    {
                        // Sorting happens before filtering, so the rows come out in display-name
                        // order.
                        fListList = SortFavoriteListList(fListList);

                        for (int i = 0; i < fListList.Count; i++)
                        {
                            FavoriteList f = fListList[i];
                            // Users with the right to modify other users' private entries pass
                            // this check for every list. Otherwise the owner must be the user, one
                            // of the user's groups, or empty.
                            bool isOwner = current.Rights.AllowModifyOtherUsersPrivateEntries.Value || (searchUsers.Contains(f.Owner.Value) || f.Owner.Value == "");
                            // An empty read-access value makes the list readable by everyone.
                            bool isReader = searchUsers.Contains(f.ReadAccess.Value) || f.ReadAccess.Value == "";
                            if (!isOwner && !isReader)
                            {
                                fListList.RemoveAt(i);
                                // Stepping back keeps the element that moved into slot i from
                                // being skipped after the removal.
                                i--;
                            }

                        }

                        foreach (FavoriteList f in fListList)
                        {
                            // The "My" filter applies only after the access check, so it narrows
                            // the visible lists further.
                            if(filterMy && f.Creator.Value != current.Key)
                                continue;

                            string name = f.DisplayName;
                            string key = f.Key;

                            List<string> InfoItem = new List<string>();
                            InfoItem.Add(name);
                            InfoItem.Add(key);
                            recordArray.Add(new JsonNode(InfoItem));
                        }

                        List<string> ColumnHeaders = new List<string>();
                        ColumnHeaders.Add("Name");
                        ColumnHeaders.Add("Key");
                        o.Add("Fields", new JsonNode(ColumnHeaders));
                        o.Add("Data", new JsonNode(recordArray));
                    }

                }
                catch (Exception)
                {
                    // Every exception becomes this one message, and any Fields or Data already
                    // added stay in the reply.
                    error = "Unable to read the list of favorite list.";
                }
            }
            if (error != null)
            {
                o.Add("Error", new JsonNode(error));
            }

            return new JsonNode(o);
        }

        /// <summary>
        /// Copies the lists into an ArrayList, sorts them by display name and rebuilds a new list,
        /// leaving the input unchanged. ArrayList.Sort is not stable, so lists with equal names may
        /// come out in any order.
        /// </summary>
        private static FavoriteListList SortFavoriteListList(FavoriteListList fList)
        {
            ArrayList sortedArray = new ArrayList(fList);
            sortedArray.Sort(new FavoriteListComparer());
            FavoriteListList sortedList = new FavoriteListList();
            for (int i = 0; i < sortedArray.Count; i++)
                sortedList.Add((FavoriteList)sortedArray[i]);

            return sortedList;
        }
        #region Searching Methods

        public static string KEY(string a)
        {
            return Operation("KEY", a, true);
        }

        /// <summary>
        /// A null operand becomes an empty string, so KEY(null) yields KEY(). The operator is
        /// upper-cased, e.g. Operation("key", "a b", true) gives KEY("a b").
        /// </summary>
        private static string Operation(string oper, object oA, bool CanQuote)
        {
            if (oA == null)
            {
                oA = "";
            }
            string stA = oA.ToString();
            if (CanQuote)
            {
                stA = Quote(stA);
            }
            return oper.ToUpper() + "(" + stA + ")";
        }

        private static string Quote(object oA)
        {
            if (oA == null)
            {
                oA = "";
            }
            string stA = oA.ToString();
            // Only a space, parenthesis or comma triggers quoting, e.g. "a,b" becomes "\"a,b\""
            // while "ab" is returned unchanged.
            if (stA.IndexOf(" ") > -1 || stA.IndexOf("(") > -1 || stA.IndexOf(")") > -1 || stA.IndexOf(",") > -1)
            {
                // Quoting is skipped when the value already starts or ends with a double quote.
                if (!stA.StartsWith("\"") && !stA.EndsWith("\""))
                {
                    return "\"" + stA + "\"";
                }
            }
            return stA;
        }
        #endregion
    }
}
