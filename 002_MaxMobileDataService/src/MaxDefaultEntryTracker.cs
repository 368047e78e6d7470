/*
 * Keeps a per-session set of default entry keys under the CACHE_DefaultEntryKeys slot. The first
 * add creates the set, and lookups return false until then. Both methods cast that slot to
 * HashSet<String>, so any other object stored there makes them throw.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MaxMobileDataService
{
    public class MaxDefaultEntryTracker
    {
        public static void AddDefaultEntryKey(Session userSession, String key)
        {
            HashSet<String> keyMap = null;

            if (userSession["CACHE_DefaultEntryKeys"] != null)
            {
                keyMap = (HashSet<String>)userSession["CACHE_DefaultEntryKeys"];
            }
            else
            {
                keyMap = new HashSet<String>();
                userSession["CACHE_DefaultEntryKeys"] = keyMap;
            }
            if (!keyMap.Contains(key))
            {
                keyMap.Add(key);
            }
        }

        public static Boolean IsDefaultEntryKey(Session userSession, String key)
        {
            if (userSession["CACHE_DefaultEntryKeys"] != null)
            {
                HashSet<String> keyMap = (HashSet<String>)userSession["CACHE_DefaultEntryKeys"];
                return keyMap.Contains(key);
            }
            return false;
        }
    }
}
