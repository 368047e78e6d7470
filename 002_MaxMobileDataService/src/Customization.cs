/*
 * Reads the user's customization data through a CustomizationAccess built from the session's
 * address-book master and login string. It turns that data into a version tag, a per-session
 * string lookup map and a label-customization JSON reply. Only the first customization returned by
 * ReadCustomizationList is ever used. GetLookupTable caches its map in the session under
 * CACHE_CustomizationStrings, so the map is built once per session. LabelCustomization reads the
 * strings fresh on every call and reuses GetCustomizationID for the id and timestamp.
 */
using System;
using System.Collections.Generic;
using Valraria.Data;

namespace MaxMobileDataService {
    public class Customization {

        /// <summary>
        /// Returns "id,millis" for the first customization, where millis is its last-modify date as
        /// milliseconds since 1970-01-01, and passes the numeric id back through numericId. For id
        /// 7 last modified on 1970-01-02 the result is "7,86400000". When ca is null one is created
        /// from the session. An empty list or any exception leaves the result "" and numericId
        /// unchanged.
        /// </summary>
        internal static string GetCustomizationID(Session userSession, ref int numericId, CustomizationAccess ca) {
            string id = "";
            try {
                AddressBookMaster abMaster;
                string loginString;
                if (ca == null) {
                    abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    loginString = (string)userSession["SYS_LoginString"];
                    ca = abMaster.CreateCustomizationAccess(loginString);
                }
                CustomizationList cl = ca.ReadCustomizationList();
                if (cl.Count > 0) {
                    numericId = cl[0].CustomizationId;
                    id = (numericId).ToString() + "," + FormatUtility.DateTimeToNumericDateTime(DateTime.Parse(cl[0].LastModifyDate));
                }
            }
            catch {
            }
            return id;
        }

        /// <summary>
        /// Returns a map from a hard-coded default string to its customized text. The map is built
        /// on the first call and stored in the session, and it is reused afterwards even when it
        /// came out empty, so customizations changed later in the same session are not seen.
        /// </summary>
        internal static Dictionary<string, string> GetLookupTable(Session userSession) {
            Dictionary<string, string> map = null;
            if (userSession["CACHE_CustomizationStrings"] != null) {
                map = (Dictionary<string, string>)userSession["CACHE_CustomizationStrings"];
            }
            if (map == null) {
                // need to create the cache
                AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                CustomizationAccess ca = abMaster.CreateCustomizationAccess(loginString);

                // Customization strings are created with default values being the hard-coded strings inside the code
                // and Value being the customized version for each customization ID
                // This hashset is used to ensure that only certain values the server code is prepared to customize
                // are actually included in the map
                HashSet<string> validStrings = new HashSet<string>();
                foreach (string s in MaxMobileDataService.Message.CustomizableStrings) {
                    if (!validStrings.Contains(s)) {
                        validStrings.Add(s);
                    }
                }
                map = new Dictionary<string, string>();
                {
                    CustomizationList cl = ca.ReadCustomizationList();
                    if (cl.Count > 0) {
                        CustomizationStringList strs = ca.ReadCustomizationStrList(cl[0].CustomizationId, "MaxMobile-BlackBerry");
                        foreach (CustomizationString s in strs) {
                            // Only string-type resources whose default text is in the customizable
                            // set are kept. When two entries share a default text, the first one
                            // read wins, because later ones are skipped by the ContainsKey check.
                            if (s.ResourceType == CustomizationResType.maxStringType && validStrings.Contains(s.DefaultValue)) {
                                if (!map.ContainsKey(s.DefaultValue)) {
                                    map.Add(s.DefaultValue, s.Value);
                                }
                            }
                        }
                    }

                    userSession["CACHE_CustomizationStrings"] = map;
                }
            }
            return map;
        }

        /// <summary>
        /// On success builds
        /// {"Type":"LabelCustomization","CustomizationID":id,"Fields":["ID","CustomString"],"Data":[[resourceId,text],...]},
        /// covering string and delete-message resources. If reading the strings throws, it returns
        /// Type plus "Error" instead. Errors inside GetCustomizationID are swallowed there, leaving
        /// numericId at 0 and Data empty. An exception from CreateCustomizationAccess is not caught
        /// here.
        /// </summary>
        public static JsonNode LabelCustomization(Session userSession) {
            Dictionary<string, JsonNode> nd = new Dictionary<string, JsonNode>();
            nd.Add("Type", new JsonNode("LabelCustomization"));
            string failed = null;

            // Check for button label customization  
            AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string loginString = (string)userSession["SYS_LoginString"];
            CustomizationAccess ca = abMaster.CreateCustomizationAccess(loginString);

            int numericId = 0;
            string id = GetCustomizationID(userSession, ref numericId, ca);
            List<JsonNode> nodes = new List<JsonNode>();
            if (numericId > 0) {
                try {
                    CustomizationStringList strs = ca.ReadCustomizationStrList(numericId, "MaxMobile-BlackBerry");
                    foreach (CustomizationString str in strs) {
                        if (str.ResourceType == CustomizationResType.maxStringType 
                            || str.ResourceType == CustomizationResType.deleteMessageType) {
                            List<string> pair = new List<string>();
                            pair.Add(str.ResourceId);
                            // Stored values carry JSON-style escapes. They are unescaped here
                            // because JsonNode.ToString escapes again on output, which would
                            // otherwise double them.
                            string unescaped = FormatUtility.UnEscapeString(str.Value);
                            pair.Add(unescaped);
                            nodes.Add(new JsonNode(pair)); 
                        }
                    }
                }
                catch (Exception ex) {
                    failed = "Exception reading customization data: " + ex.Message;
                }
            }

            if (failed == null) {
                nd.Add("CustomizationID", new JsonNode(id));
                List<string> flds = new List<string>();
                flds.Add("ID"); flds.Add("CustomString");
                nd.Add("Fields", new JsonNode(flds));
                nd.Add("Data", new JsonNode(nodes));
            }

            if (failed != null) {
                nd.Add("Error", new JsonNode(failed));
            }
            return new JsonNode(nd);

        }

    }
}
