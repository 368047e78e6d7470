/*
 * Keeps, in the user session under "CACHE_DefaultNoteKeys", a map from a note key to the
 * default-note type it was read for, so a later request can tell that key belongs to a default
 * note. AddDefaultNoteKey replaces the whole map with one entry, and TypeFromDefaultNoteKey
 * returns null when nothing was stored or the key is unknown.
 */
using System.Collections.Generic;
using System.ServiceModel.Web;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class MaxDefaultNoteTracker
    {
        public static void AddDefaultNoteKey(Session userSession, string key, string noteType)
        {
            Dictionary<string, string> defaultNoteKeys = null;
            if (userSession["CACHE_DefaultNoteKeys"] != null)
            {
                defaultNoteKeys = (Dictionary<string, string>)userSession["CACHE_DefaultNoteKeys"];
            }
            else
            {
                defaultNoteKeys = new Dictionary<string, string>();
                userSession["CACHE_DefaultNoteKeys"] = defaultNoteKeys;
            }

            //we only keep the default note keys for a response-request cycle
            defaultNoteKeys.Clear();
            // Add cannot hit a duplicate key here because the map was just cleared.
            defaultNoteKeys.Add(key, noteType);
        }

        public static string TypeFromDefaultNoteKey(Session userSession, string key)
        {
            if (userSession["CACHE_DefaultNoteKeys"] != null)
            {
                Dictionary<string, string> defaultNoteKeys = (Dictionary<string, string>)userSession["CACHE_DefaultNoteKeys"];
                if (defaultNoteKeys.ContainsKey(key))
                {
                    return defaultNoteKeys[key];
                }
            }
            return null;
        }
    }
}
