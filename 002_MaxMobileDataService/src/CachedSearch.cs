/*
 * Keeps each user's server-side search results in two dictionaries held in the session. One
 * dictionary maps a random key to a CachedSearch, and the other maps a search type and module pair
 * to the newest key for that pair. CacheSearch stores a result list, returns its key and drops the
 * earlier list for the same pair, so at most one cached search per pair stays in the cache.
 * GetCachedSearch later finds the list by that key, and it returns null until CacheSearch has run
 * in the session.
 */
using Valraria.Data;
using System;
using System.Collections.Generic;
using System.Web;

namespace MaxMobileDataService
{
    /// <summary>
	/// The search list for contact, resource and company will be searched on the server and
	/// just a few results returned to the client.  The list of search results is saved
    /// in a CachedSearch object to be retrieved when the client asks for more records.
	/// </summary>
    public class CachedSearch
    {
        /// <summary>
        /// The complete result list kept on the server, which the paging fields below are read
        /// against.
        /// </summary>
        public List<MaxSearchableData> m_searchList;
        public int m_pageSize;
        /// <summary>
        /// The last page the client asked for, as passed to the constructor's lastPageAccessed.
        /// </summary>
        public int m_lastPage;
        /// <summary>
        /// The single-list constructors point both field lists at the same list object.
        /// </summary>
        public List<String> m_Fields1;
        public List<String> m_Fields2;
        public String m_Fields1Name;
        public String m_Fields2Name;
        /// <summary>
        /// Only the two-list constructor sets this to true, because only it receives a separate
        /// second list.
        /// </summary>
        public bool includeFields2InResult;

        /// <summary>
        /// Same as the four-argument overload with no module, which is then stored as an empty
        /// string.
        /// </summary>
        public static String CacheSearch(Session userSession, CachedSearch searchList, String searchType)
        {
            return CacheSearch(userSession, searchList, searchType, null);
        }

		/// <summary>
		/// For using the CachedSearch to helep reduce the data being sent to the client,
		/// we cache the search result list on the server and return just a search key to look up
		/// the list.
		/// </summary>
        public static String CacheSearch(Session userSession, CachedSearch searchList, String searchType, String sModule)
        {
            Dictionary<String, CachedSearch> cSearches = null;
            Dictionary<String, String> dicType = null;
            // The session dictionaries are created on first use and reused afterwards, so later
            // calls in the same session see earlier results.
            if (userSession["CACHE_Searches"] == null)
            {
                cSearches = new Dictionary<String, CachedSearch>();
                userSession["CACHE_Searches"] = cSearches;
            }
            else
            {
                cSearches = (Dictionary<String, CachedSearch>)(userSession["CACHE_Searches"]);
            }

            if (userSession["CACHE_SearchType"] == null)
            {
                dicType = new Dictionary<String, String>();
                userSession["CACHE_SearchType"] = dicType;
            }
            else
            {
                dicType = (Dictionary<String, String>)(userSession["CACHE_SearchType"]);
            }
           
            String sKey = null;

            // A null module becomes the empty string, so a null module and an empty module share
            // the same type slot.
            if (sModule == null)
            {
                sModule = "";
            }

            // Draws 10-character ids until one is not already a key, so a new entry never
            // overwrites another cached search.
            do
            {
                sKey = SessionManager.instance.getRandomId(10);
            }
            while (cSearches.ContainsKey(sKey));

            cSearches[sKey] = searchList;

            // For example, type contact with module sales gives the key contact|sales, and a
            // second search under that pair removes the first list from the cache.
            String sTypeKey = searchType + "|" + sModule;
            if (dicType.ContainsKey(sTypeKey))
            {
                String sOldKeytoDelete = dicType[sTypeKey];
                // The old key may be absent, so it is checked first. The new key was not in the
                // cache when it was drawn, so it cannot match an old key still present, and this
                // step never removes the list just stored.
                if (cSearches.ContainsKey(sOldKeytoDelete))
                    cSearches.Remove(sOldKeytoDelete);
            }

            dicType[sTypeKey] = sKey;

            return sKey;
        }

        /// <summary>
        /// Returns null when nothing was cached this session and also when the key is unknown or
        /// has been replaced. A null key makes ContainsKey throw.
        /// </summary>
        public static CachedSearch GetCachedSearch(Session userSession, String SearchKey)
        {
            if (userSession["CACHE_Searches"] == null)
            {
                return null;
            }

            Dictionary<String, CachedSearch> cSearches = (Dictionary<String, CachedSearch>)(userSession["CACHE_Searches"]);

            if (cSearches.ContainsKey(SearchKey))
            {
                return cSearches[SearchKey];
            }

            return null;
        }

        public CachedSearch(List<MaxSearchableData> searchList, int pageSize, int lastPageAccessed, List<String> Fields1, String Fields1Name, List<String> Fields2, String Fields2Name)
        {
            m_searchList = searchList;
            m_pageSize = pageSize;
            m_lastPage = lastPageAccessed;
            m_Fields1 = Fields1;
            m_Fields2 = Fields2;
            m_Fields1Name = Fields1Name;
            m_Fields2Name = Fields2Name;
            this.includeFields2InResult = true;
        }

        /// <summary>
        /// Uses one list for both field sets, with the fixed names Fields and Fields2, and leaves
        /// the second set out of results.
        /// </summary>
        public CachedSearch(List<MaxSearchableData> searchList, int pageSize, int lastPageAccessed, List<String> Fields)
        {
            m_searchList = searchList;
            m_pageSize = pageSize;
            m_lastPage = lastPageAccessed;
            m_Fields1 = Fields;
            m_Fields2 = Fields;
            m_Fields1Name = "Fields";
            m_Fields2Name = "Fields2";
            this.includeFields2InResult = false;
        }
        /// <summary>
        /// Like the constructor above, but both field sets take the caller's name.
        /// </summary>
        public CachedSearch(List<MaxSearchableData> searchList, int pageSize, int lastPageAccessed, List<String> Fields, String fieldsName)
        {
            m_searchList = searchList;
            m_pageSize = pageSize;
            m_lastPage = lastPageAccessed;
            m_Fields1 = Fields;
            m_Fields2 = Fields;
            m_Fields1Name = fieldsName;
            m_Fields2Name = fieldsName;
            this.includeFields2InResult = false;
        }
    }

}
