/*
 * Maps between user IDs and user keys, looks up display names, and builds JSON replies for the
 * current user, their rights and several filtered user lists. The two ID/key maps are static and
 * shared by every session. They are filled from one user-list read under a single mutex. Display
 * names, the current user, group membership and the option-list users are cached per session under
 * "CACHE_" session entries. The reads draw on the session's "SYS_AddressBookMaster" and
 * "SYS_LoginString" entries. Access objects passed by ref are created on first need and handed
 * back, so callers can reuse them across calls.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using System.Text;
using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// This class reads and caches the user name list (UserID and DisplayName)
    /// </summary>
    public class MaxUser
    {
        #region UserID, UserKey

        // Key is UserID, value is UserKey
        static Dictionary<string, string> UserID_Key = null;
        // Key is UserKey, value is UserID
        static Dictionary<string, string> Key_UserID = null;
        // To protect do only one thread call PopulateUserKeys() at a time
        static System.Threading.Mutex userKeyMutex = new System.Threading.Mutex();

        // Option kind used to read the account managers list
        const int OPTIONKIND_ORG_AB_ACCOUNT_MANAGERS = 82025;

        /// <summary>
        /// Fills the two static maps shared by every session from one user's read of the user list.
        /// Callers must hold userKeyMutex. Entries are only ever added, never removed, so a refresh
        /// adds new users but leaves behind stale pairs and any dummy empty-string entries. If the
        /// read throws, the maps keep whatever they held before, which can be empty, and the
        /// exception goes to the caller, so that a failed read caches no dummy entry.
        /// </summary>
        static void PopulateUserKeys(Session userSession, bool forceRefresh, ref UserAccess userAccess)
        {
            // The list is read only on first use or when the caller forces it; otherwise the maps
            // already hold data and nothing happens.
            if (UserID_Key == null || forceRefresh)
            {
                // Each map is created only when missing, so a forced refresh adds to the existing
                // entries, dummies included, instead of starting over.
                if (UserID_Key == null)
                {
                    UserID_Key = new Dictionary<string, string>();
                }
                if (Key_UserID == null)
                {
                    Key_UserID = new Dictionary<string, string>();
                }
                try
                {
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    String loginString = (String)userSession["SYS_LoginString"];
                    // A newly created access object is written back through the ref parameter, so
                    // the caller can pass it to later calls and skip creating another.
                    if (userAccess == null)
                    {
                        userAccess = abMaster.CreateUserAccess(loginString);
                    }
                    userAccess.PopulateFieldLabels = false;
                    UserList userList = userAccess.ReadListLight();
                    String user_key;
                    String user_id;
                    foreach (User user in userList)
                    {
                        user_key = user.Key;
                        user_id = user.UserId.Value;
                        // Existing entries are never overwritten. The first key seen for an ID
                        // wins, and a dummy "" cached for an ID by GetUserKey stays even after a
                        // refresh returns that user.
                        if (!UserID_Key.ContainsKey(user_id))
                        {
                            UserID_Key[user_id] = user_key;
                        }
                        // The same first-wins rule holds for the reverse map. Dummies go into only
                        // one of the two maps, so the maps need not mirror each other.
                        if (!Key_UserID.ContainsKey(user_key))
                        {
                            Key_UserID[user_key] = user_id;
                        }
                    }
                }
                catch
                {
                    // The exception goes out unchanged, so the caller's catch decides what a
                    // failed read means.
                    throw;
                }
            }
        }

        // Gets a list of account managers for the passed in account.  Each account
        // manager is delimited by a comma and the display name of the account manager
        // is used in the list.
        public static string getAccountManagersName(UserAccess userAccess, AbEntryAccess aAccess, AbEntry abEntry, Session userSession, ref ResourceAccess resAccess)
        {
            // The entries are user keys: each one is turned into a user ID by GetUserID before its
            // display name is looked up.
            List<string> account_members = aAccess.ReadAccountManagers(abEntry);

            // Both a null list and an empty list give the empty string.
            if (account_members != null && account_members.Count > 0)
            {
                StringBuilder account_managers = new StringBuilder();
                String userDisplayName;
                foreach (string manager in account_members)
                {
                    // The separator goes before every name but the first. For example, managers
                    // whose display names are X and Y give "X, Y".
                    if (account_managers.Length > 0)
                    {
                        account_managers.Append(", ");
                    }
                    // For each manager this does a mutex-guarded map lookup, which rereads the
                    // user list on a miss. It then does a per-session cache lookup, which reads
                    // from the resource access on a miss. Any access object created along the way
                    // flows back out through the ref parameters.
                    userDisplayName = GetUserDisplayName(GetUserID(manager, userSession, ref userAccess), userSession, ref resAccess);
                    account_managers.Append(userDisplayName);
                }

                return account_managers.ToString();
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Returns this session's display-name cache. On the first call it creates an empty one and
        /// stores it in the session, so later calls and GetUserDisplayName's additions share the
        /// same dictionary instance.
        /// </summary>
        static Dictionary<string, string> GetUserDisplayNames(Session userSession)
        {
            Dictionary<string, string> userNames = null;
            if (userSession["CACHE_DisplayNames"] != null)
            {
                userNames = (Dictionary<string, string>)userSession["CACHE_DisplayNames"];
            }
            else
            {
                userNames = new Dictionary<string, string>();
                userSession["CACHE_DisplayNames"] = userNames;
            }
            return userNames;
        }

        /// <summary>
        /// Resolves an ID to a key in three steps: the cached value, then a forced reread, then ""
        /// cached as a dummy so later lookups of that ID skip the reread. If any exception is
        /// swallowed the result is null, so null means a failed read while "" means an unknown
        /// user. Matching is case-sensitive under the default dictionary comparer.
        /// </summary>
        public static string GetUserKey(string UserID, Session userSession, ref UserAccess userAccess)
        {
            String ret = null;

            // One mutex guards both static maps for all sessions. The release below runs even when
            // the read throws, because the empty catch swallows the exception.
            userKeyMutex.WaitOne();
            try
            {
                // This pass loads the maps only if they were never loaded.
                PopulateUserKeys(userSession, false, ref userAccess);
                if (UserID_Key.ContainsKey(UserID))
                {
                    ret = UserID_Key[UserID];
                }
                else
                {
                    // On a cache miss the list is reread to pick up users added since the last
                    // load. For example, an ID missing from both reads ends with UserID_Key[ID] =
                    // "" and returns "".
                    PopulateUserKeys(userSession, true, ref userAccess);
                    if (UserID_Key.ContainsKey(UserID))
                    {
                        ret = UserID_Key[UserID];
                    }
                    else
                    {
                        // Impossible situation.  The logged in user does not exist.  Use the empty string as a dummy so the query can continue.
                        ret = "";
                        // Only UserID_Key receives this dummy; Key_UserID is left untouched.
                        UserID_Key[UserID] = ret;
                    }
                }
            }
            catch
            {
            }
            userKeyMutex.ReleaseMutex();

            return ret;
        }

        /// <summary>
        /// Mirrors GetUserKey in the other direction. It returns the cached ID, then tries a forced
        /// reread, then caches "" for an unknown key, and gives null if anything throws.
        /// </summary>
        public static string GetUserID(string UserKey, Session userSession, ref UserAccess userAccess)
        {
            String ret = null;

            userKeyMutex.WaitOne();
            try
            {

                PopulateUserKeys(userSession, false, ref userAccess);
                if (Key_UserID.ContainsKey(UserKey))
                {
                    ret = Key_UserID[UserKey];
                }
                else
                {
                    PopulateUserKeys(userSession, true, ref userAccess);
                    if (Key_UserID.ContainsKey(UserKey))
                    {
                        ret = Key_UserID[UserKey];
                    }
                    else
                    {
                        // Impossible situation.  The logged in user does not exist.  Use the empty string as a dummy so the query can continue.
                        ret = "";
                        // Only Key_UserID receives this dummy; UserID_Key is left untouched.
                        Key_UserID[UserKey] = ret;
                    }
                }
            }
            catch
            {
            }
			// This runs after the swallowing catch, so every path that took the mutex releases it
			// on the same thread.
			userKeyMutex.ReleaseMutex();
            return ret;
        }

        /// <summary>
        /// Starts from the input ID and returns it unchanged when the name is neither cached nor
        /// readable, or when any step throws. For example, an uncached "JSMITH" in a session
        /// without login data returns "JSMITH", and nothing is cached.
        /// </summary>
        public static string GetUserDisplayName(string UserId, Session userSession, ref ResourceAccess resAccess)
        {
            String ret = UserId;
            try
            {
                Dictionary<string, string> userNames = GetUserDisplayNames(userSession);
                if (userNames.ContainsKey(UserId))
                {
                    ret = userNames[UserId];
                }
                else if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
                {
                    // The resource access is created once, then handed back through the ref
                    // parameter for reuse on the next lookup.
                    if (resAccess == null)
                    {
                        AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        String loginString = (String)userSession["SYS_LoginString"];
                        resAccess = abMaster.CreateResourceAccess(loginString);
                    }
                    String name = resAccess.GetUserDisplayNameById(UserId);
                    // The fetched name is cached for the rest of the session. Nothing in this file
                    // clears the cache, so later renames are not picked up by this session.
                    userNames.Add(UserId, name);
                    ret = name;
                }
            }
            catch
            {
            }

            return ret;
        }

        /// <summary>
        /// Returns the session's cached user, or reads and caches it. The result is null when the
        /// session lacks login data or the read throws. A failure caches nothing, so the next call
        /// tries the read again.
        /// </summary>
        public static User getCurrentUser(Session userSession, ref UserAccess userAccess)
        {
            User ret = null;
            if (userSession["CACHE_CurrentUser"] != null)
            {
                ret = (User)userSession["CACHE_CurrentUser"];
            }
            else if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];
                try
                {
                    if (userAccess == null)
                    {
                        userAccess = abMaster.CreateUserAccess(loginString);
                    }
                    userAccess.PopulateFieldLabels = false;
                    ret = userAccess.GetLoggedInUser(loginString);
                    // The user is cached only after the read succeeded.
                    userSession["CACHE_CurrentUser"] = ret;
                }
                catch
                {
                }
            }
            return ret;
        }

        /// <summary>
        /// Returns the logged-in user's group keys as a set; the dictionary values are always 0.
        /// The result is null when the session lacks login data.
        /// </summary>
        public static Dictionary<string, int> getCurrentGroupList(Session userSession)
        {
            Dictionary<string, int> ret = null;
            if (userSession["CACHE_CurrentGroups"] != null)
            {
                ret = (Dictionary<string, int>)userSession["CACHE_CurrentGroups"];
            }
            else if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
                // The dictionary is created before the read. If the read throws partway through,
                // the partly filled dictionary is still returned but not cached, so the next call
                // reads again.
                ret = new Dictionary<string, int>();

                AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];
                try
                {
                    GroupAccess gAccess = abMaster.CreateGroupAccess(loginString);
                    gAccess.PopulateFieldLabels = false;
                    GroupList groupList = gAccess.GetGroupListForLoggedInUser(loginString);
                    foreach (Group group in groupList)
                    {
                        // Repeated group keys are skipped so that Add cannot throw on a duplicate.
                        if (!ret.ContainsKey(group.Key))
                        {
                            ret.Add(group.Key, 0);
                        }
                    }
                    userSession["CACHE_CurrentGroups"] = ret;
                }
                catch
                {
                }
            }
            return ret;
        }
        #endregion

        #region OptionAccess

        /// <summary>
        /// Each call creates a new OptionAccess. Once CacheOptionListUsers has stored a sorted user
        /// list for the session, that list is passed to the new instance. This method uses the
        /// session entries without the null checks the other readers make.
        /// </summary>
        public static OptionAccess GetOptionAccess(Session userSession)
        {
            AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            String loginString = (String)userSession["SYS_LoginString"];
            OptionAccess optionAccess = abMaster.CreateOptionAccess(loginString);
            optionAccess.PopulateFieldLabels = false;
            if (userSession["CACHE_OptionListUsers"] != null)
            {
                optionAccess.SetSortedUserList(userSession["CACHE_OptionListUsers"]);
            }
            return optionAccess;
        }
        /// <summary>
        /// Stores the list only the first time. Later calls keep that first list, so the session
        /// keeps the user list as it was when first cached.
        /// </summary>
        public static void CacheOptionListUsers(Session userSession, OptionAccess optionAccess)
        {
            if (userSession["CACHE_OptionListUsers"] == null)
            {
                userSession["CACHE_OptionListUsers"] = optionAccess.GetSortedUserList();
            }
        }
        #endregion

        #region CurrentUserInfo

        /// <summary>
        /// Produces a "Type" tag plus either "Name" and "UserID" or, when the current user cannot
        /// be read, a single "Error" entry.
        /// </summary>
        public static JsonNode CurrentUserInfo(Session userSession, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("CurrentUserInfo"));

            User currentUser = getCurrentUser(userSession, ref userAccess);
            if (currentUser == null)
            {
                ret.Add("Error", new JsonNode("Error reading user list"));
            }
            else
            {
                ret.Add("Name", new JsonNode(currentUser.DisplayName));
                ret.Add("UserID", new JsonNode(currentUser.UserId.Value));
            }

            return new JsonNode(ret);
        }


        #endregion

        #region CurrentUserRights

        public static JsonNode CurrentUserRights(Session userSession, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("CurrentUserRights"));

            User currentUser = getCurrentUser(userSession, ref userAccess);
            if (currentUser == null)
            {
                ret.Add("Error", new JsonNode("Error reading user list"));
            }
            else
            {
                // "Data" is a flat list of 15 strings: three rows of five in the order of
                // "Fields", so the client splits it by the field count. For example, a user who
                // may only read Address Book entries yields "AddressBook","1","0","0","0" as the
                // first row.
                List<JsonNode> jsonFields = new List<JsonNode>();
                jsonFields.Add(new JsonNode("Type"));
                jsonFields.Add(new JsonNode("Read"));
                jsonFields.Add(new JsonNode("Insert"));
                jsonFields.Add(new JsonNode("Modify"));
                jsonFields.Add(new JsonNode("Delete"));
                ret.Add("Fields", new JsonNode(jsonFields));
                List<JsonNode> jsonData = new List<JsonNode>();

                jsonData.Add(new JsonNode("AddressBook"));  // Type
                jsonData.Add(new JsonNode(currentUser.Rights.AbEntryRead.Value ? "1" : "0"));  // Read
                jsonData.Add(new JsonNode(currentUser.Rights.AbEntryInsert.Value ? "1" : "0"));  // Insert
                jsonData.Add(new JsonNode(currentUser.Rights.AbEntryModify.Value ? "1" : "0"));  // Modify
                jsonData.Add(new JsonNode(currentUser.Rights.AbEntryDelete.Value ? "1" : "0"));  // Delete
                jsonData.Add(new JsonNode("UDFValues"));  // Type
                jsonData.Add(new JsonNode(currentUser.Rights.UdfRead.Value ? "1" : "0"));  // Read
                jsonData.Add(new JsonNode(currentUser.Rights.UdfInsert.Value ? "1" : "0"));  // Insert
                jsonData.Add(new JsonNode(currentUser.Rights.UdfModify.Value ? "1" : "0"));  // Modify
                jsonData.Add(new JsonNode(currentUser.Rights.UdfDelete.Value ? "1" : "0"));  // Delete
                jsonData.Add(new JsonNode("Notes"));  // Type
                jsonData.Add(new JsonNode(currentUser.Rights.NoteRead.Value ? "1" : "0"));  // Read
                jsonData.Add(new JsonNode(currentUser.Rights.NoteInsert.Value ? "1" : "0"));  // Insert
                jsonData.Add(new JsonNode(currentUser.Rights.NoteModify.Value ? "1" : "0"));  // Modify
                jsonData.Add(new JsonNode(currentUser.Rights.NoteDelete.Value ? "1" : "0"));  // Delete
                ret.Add("Data", new JsonNode(jsonData));
            }

            return new JsonNode(ret);
        }

        #endregion

        #region HotlistUsers

        /// <summary>
        /// The request's "Access" value must be exactly "Full", case-sensitive, to put the result
        /// under "FullData" and request the full option list. Any other value, including a missing
        /// one, gives "ReadData".
        /// </summary>
        public static JsonNode HotlistUsers(Session userSession, JsonNode request, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("HotlistUsers"));
            List<String> jsonFields = new List<String>();

            jsonFields.Add("UserID");
            jsonFields.Add("DisplayName");
            ret.Add("Fields", new JsonNode(jsonFields));

            bool isFullData = false;
            String access = JsonNode.getJsonString(request, "Access");
            if (access != null && access == "Full")
            {
                isFullData = true;
            }

            User currentUser = getCurrentUser(userSession, ref userAccess);
            // The current user must be readable here, because its ID is used without the null
            // check that CurrentUserInfo makes.
            string currentUserID = currentUser.UserId.Value;

            if (optionAccess == null)
            {
                optionAccess = GetOptionAccess(userSession);
            }
            OptionList userListTemp = optionAccess.GetUsersLoggedInUserCanSeeOrModifyHotlistOf(isFullData);
            ArrayList allUsers = optionAccess.GetSortedUserList();
            HashSet<string> userMustExist = new HashSet<string>();
            // Collects the keys of users who may not log in. Options whose FieldValue equals one
            // of these keys are dropped below. For example, if hotlist users A and B come back and
            // only B lacks login, only A is kept.
            foreach (OptionListUser user in allUsers)
            {
                if (!user.bAllowValrariaOrPortalLogin)
                {
                    userMustExist.Add(user.sUserKey);
                }
            }

            OptionList userList = new OptionList();
            foreach (Option user in userListTemp)
            {
                if (!userMustExist.Contains(user.FieldValue))
                {
                    userList.Add(user);
                }
            }

            // The current user's ID and false go to the shared formatter, whereas
            // ClientAccountManagers passes null and true.
            JsonNode userData = FormatUtility.UserPairDataFromOptionList(userList, userSession, ref userAccess, currentUserID, false);
            if (isFullData)
            {
                ret.Add("FullData", userData);
            }
            else
            {
                ret.Add("ReadData", userData);
            }

            return new JsonNode(ret);
        }

        #endregion

        #region AppointmentUsers

        /// <summary>
        /// Users allowed to log in are always listed. A user without login is listed only when a
        /// matching config setting with a non-empty StringValue exists for their ID. The output is
        /// a flat list of ID and name pairs with upper-cased IDs, ordered by UserPair's own sort.
        /// </summary>
        public static JsonNode AppointmentUsers(Session userSession, JsonNode request, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("AppointmentUsers"));
            List<String> jsonFields = new List<String>();

            jsonFields.Add("UserID");
            jsonFields.Add("DisplayName");
            ret.Add("Fields", new JsonNode(jsonFields));

            bool isFullData = false;
            String access = JsonNode.getJsonString(request, "Access");
            if (access != null && access == "Full")
            {
                isFullData = true;
            }

            if (optionAccess == null)
            {
                optionAccess = GetOptionAccess(userSession);
            }
            ArrayList allUsers = optionAccess.GetSortedUsersFiltered();
            List<string> usersFilteredOut = new List<string>();
            string userID;
            foreach (OptionListUser user in allUsers)
            {
                userID = user.sUserId;
                if (!user.bAllowValrariaOrPortalLogin)
                {
                    usersFilteredOut.Add(userID);
                }
            }

            HashSet<String> shownUserID = new HashSet<string>();
            // The settings are read only when some user lacks login, so the OR below is never
            // built from an empty array.
            if (usersFilteredOut.Count > 0)
            {
                AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                String loginString = (String)userSession["SYS_LoginString"];

                ConfigSettingAccess csAccess;

                csAccess = abMaster.CreateConfigSettingAccess(loginString);
                string searchStr1 = MxSearchString.MakeAND(
                                    MxSearchString.MakeEQ("ApplicationCode", ""),
                                    MxSearchString.MakeEQ("KeyCode", "OUTLOOK_USER_NAME"));
                string[] searchStr2 = new string[usersFilteredOut.Count];
                int index = 0;
                foreach (string userIDFilteredOut in usersFilteredOut)
                {
                    searchStr2[index++] = MxSearchString.MakeEQ("TaskCode", userIDFilteredOut);
                }
                // For filtered-out IDs X and Y the search becomes AND(AND(ApplicationCode,
                // KeyCode), OR(TaskCode = X, TaskCode = Y)).
                searchStr1 = MxSearchString.MakeAND(searchStr1, MxSearchString.MakeOR(searchStr2));

                ConfigSettingList csList = csAccess.ReadList(searchStr1);

                foreach (ConfigSetting extraUser in csList)
                {
                    // A setting with an empty StringValue does not make its user shown.
                    if (extraUser.StringValue.Value.Length > 0)
                    {
                        // TaskCode is the User ID
                        string shown_userID = extraUser.TaskCode.Value.ToUpperInvariant();
                        // IDs are stored upper-cased and without duplicates, so the later match
                        // against the upper-cased sUserId ignores case.
                        if (shown_userID.Length > 0 && !shownUserID.Contains(shown_userID))
                        {
                            shownUserID.Add(shown_userID);
                        }
                    }
                }
            }

            List<FormatUtility.UserPair> finalUsers = new List<FormatUtility.UserPair>();

            foreach (OptionListUser user in allUsers)
            {
                // The upper-cased ID is used both for matching and for the ID sent to the client.
                string _userID = user.sUserId.ToUpperInvariant();
                if (user.bAllowValrariaOrPortalLogin || shownUserID.Contains(_userID))
                {
                    String _userName = user.sDisplayName;
                    finalUsers.Add(new FormatUtility.UserPair(_userID, _userName));
                }
            }

            // Sorting uses UserPair's comparison. The flatten loop below then writes each pair as
            // two consecutive strings, first the ID and then the name.
            finalUsers.Sort();
            List<string> finalData = new List<string>();
            foreach (FormatUtility.UserPair user in finalUsers)
            {
                finalData.Add(user.userID);
                finalData.Add(user.displayName);
            }
            if (isFullData)
            {
                ret.Add("FullData", new JsonNode(finalData));
            }
            else
            {
                ret.Add("ReadData", new JsonNode(finalData));
            }

            return new JsonNode(ret);
        }
        #endregion

        /// <summary>
        /// Reads the option list of the account-manager kind and always returns it under "Data",
        /// unlike the methods driven by an "Access" value.
        /// </summary>
        public static JsonNode ClientAccountManagers(Session userSession, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("ClientAccountManagers"));
            List<String> jsonFields = new List<String>();

            jsonFields.Add("UserID");
            jsonFields.Add("DisplayName");
            ret.Add("Fields", new JsonNode(jsonFields));

            if (optionAccess == null)
            {
                optionAccess = GetOptionAccess(userSession);
            }
            OptionList userList = optionAccess.ReadList(OPTIONKIND_ORG_AB_ACCOUNT_MANAGERS, "", "", 0);
            ret.Add("Data", FormatUtility.UserPairDataFromOptionList(userList, userSession, ref userAccess, null, true));

            return new JsonNode(ret);
        }

        #region CaseOwnerList

        /// <summary>
        /// A non-empty "Action" adds a third "HasEmail" column. Each row is its own nested list,
        /// not part of one flat list, and rows keep the order of GetSortedUserList.
        /// </summary>
        public static JsonNode CaseOwnerList(Session userSession, JsonNode request, ref OptionAccess optionAccess, ref UserAccess userAccess)
        {
            Dictionary<String, JsonNode> ret = new Dictionary<string, JsonNode>();
            ret.Add("Type", new JsonNode("CaseOwnerList"));
            List<String> jsonFields = new List<String>();
            String action = JsonNode.getJsonString(request, "Action");

            jsonFields.Add("UserID");
            jsonFields.Add("DisplayName");
            if (action != null && action.Length > 0)
            {
                jsonFields.Add("HasEmail");
            }
            ret.Add("Fields", new JsonNode(jsonFields));

            if (optionAccess == null)
            {
                optionAccess = GetOptionAccess(userSession);
            }
            ArrayList allUsers = optionAccess.GetSortedUserList();
            List<OptionListUser> filteredUsers = new List<OptionListUser>();
            // Only the exact action "Escalate" limits the list to customer service managers. Any
            // other value, or no action at all, also includes representatives.
            if (action == "Escalate")
            {
                foreach (OptionListUser user in allUsers)
                {
                    if (user.isCustomerServiceManager)
                    {
                        filteredUsers.Add(user);
                    }
                }
            }
            else
            {
                foreach (OptionListUser user in allUsers)
                {
                    if (user.isCustomerServiceManager || user.isCustomerServiceRepresentative)
                    {
                        filteredUsers.Add(user);
                    }
                }
            }

            List<JsonNode> jsonData = new List<JsonNode>();
            List<String> userRow;
            foreach (OptionListUser user in filteredUsers)
            {
                userRow = new List<string>();
                userRow.Add(user.sUserId);
                userRow.Add(user.sDisplayName);
                if (action != null && action.Length > 0)
                {
                    // The value is "1" when the user has a non-empty email address and "0"
                    // otherwise.
                    userRow.Add((user.sEmailAddress.Length > 0) ? "1" : "0");
                }
                jsonData.Add(new JsonNode(userRow));
            }
            ret.Add("Data", new JsonNode(jsonData));

            return new JsonNode(ret);
        }
        #endregion
    }
}
