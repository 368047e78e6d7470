/*
 * Serves note requests from a mobile client: pick lists of note categories and phone subjects and
 * results, note searches, the user's default notes, and inserting, modifying and deleting notes.
 * Each public handler answers with a JsonNode map holding a "Type" entry and, on failure, an
 * "Error" string, catching exceptions rather than letting them escape. Handlers open a NoteAccess
 * from the AddressBookMaster and login string stored in the session. Regular and default-note
 * searches share ExecuteNoteSearch, which either serves a page of an earlier cached result or runs
 * a new query, sorts it, serialises the first page and caches the rest. Reading a default note
 * records its key through MaxDefaultNoteTracker, and ModifyNote relies on that record to save
 * changes back as a default note instead of a normal update.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel.Web;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class MaxNote
    {
        /// <summary>
        /// Map from client field name to SearchField; built by SearchFields on first use and reused
        /// by every later call.
        /// </summary>
        static Dictionary<string, SearchField> m_SearchFields = null;

        /// <summary>
        /// Builds the fields a search "Criteria" may name, keyed by m_name. Client names can differ
        /// from the names passed on, e.g. "Note_Type" maps to "Category" and "Date" to "DateTime",
        /// while "Key" keeps its own name via the two-argument constructor. A repeated m_name would
        /// make Dictionary.Add throw.
        /// </summary>
        static Dictionary<string, SearchField> SearchFields()
        {
            if (m_SearchFields == null)
            {
                List<SearchField> searchFields = new List<SearchField>();
                searchFields.Add(new SearchField("Key", SFTYPE.KEY));
                searchFields.Add(new SearchField("ParentKey", "Key", SFTYPE.STRING));
                searchFields.Add(new SearchField("Note_Type", "Category", SFTYPE.NUMBER));
                searchFields.Add(new SearchField("Base_Type", "Type", SFTYPE.NUMBER));
                searchFields.Add(new SearchField("Date", "DateTime", SFTYPE.DATE_FUTURE));

                Dictionary<string, SearchField> fields = new Dictionary<string, SearchField>();
                foreach (SearchField searchField in searchFields)
                {
                    fields.Add(searchField.m_name, searchField);
                }
                m_SearchFields = fields;
            }
            return m_SearchFields;
        }

        /// <summary>
        /// Reads option list 82005 with noteType as the last argument and returns the non-empty
        /// FieldValue strings as a JSON array, in the order ReadList gives them. optionAccess is
        /// passed by ref so a handle obtained here goes back to the caller for reuse.
        /// </summary>
        static JsonNode NoteCategories(Session userSession, ref OptionAccess optionAccess, int noteType)
        {
            if (optionAccess == null)
                optionAccess = MaxUser.GetOptionAccess(userSession);

            OptionList optionList = optionAccess.ReadList(82005, "", "", noteType);
            List<JsonNode> retVal = new List<JsonNode>();

            foreach (Option option in optionList)
            {
                if (option.FieldValue.Length > 0)
                {
                    retVal.Add(new JsonNode(option.FieldValue));
                }
            }

            return new JsonNode(retVal);
        }

        /// <summary>
        /// Reads the logged-in user's default note for "Client", "CS" or "Opportunity"; any other
        /// type string gives an empty list. A found note's key is recorded in the session with its
        /// type, replacing any key recorded before, which is what lets ModifyNote later recognise
        /// that key.
        /// </summary>
        static NoteList GetDefaultNoteAsList(Session userSession, string defaultNoteType, NoteAccess na)
        {
            NoteList noteList = new NoteList();
            Note note = null;
            string loggedInUserKey = na.GetLoggedInUserKey();

            if (defaultNoteType == "Client")
            {
                note = na.ReadDefaultAbEntryNoteText(loggedInUserKey);
            }
            else if (defaultNoteType == "CS")
            {
                note = na.ReadDefaultCSCaseNoteText(loggedInUserKey);
            }
            else if (defaultNoteType == "Opportunity")
            {
                note = na.ReadDefaultOpportunityNoteText(loggedInUserKey);
            }
            if (note != null)
            {
                noteList.Add(note);
                MaxDefaultNoteTracker.AddDefaultNoteKey(userSession, note.Key, defaultNoteType);
            }
            return noteList;
        }

        /// <summary>
        /// Writes "Fields", "Data", "Total" and, when rows exceed pageSize, "Page" and "RequestID"
        /// into searchResult, and returns an error string or null. With a "RequestID" in the
        /// request the page comes from an earlier cached search via PagedResponse and nothing is
        /// queried. Otherwise a non-null defaultNoteType overrides any criteria and fetches only
        /// the default note. The access objects are passed by ref so handles set by the called
        /// helpers can be reused by the caller.
        /// </summary>
        static string ExecuteNoteSearch(Session userSession, JsonNode searchRequest, ref Dictionary<string, JsonNode> searchResult, ref Valraria.Data.UdfAccess udfAccess, ref Valraria.Data.UdfAccess sysUdfAccess, ref Valraria.Data.ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess, bool bSortAscending, int pageSize, List<string> sortFields, string defaultNoteType, int maximumEntries, bool userSetMaximumEntries)
        {
            string error = null;
            if (searchRequest["RequestID"] != null)
            {
                error = MaxSearchableData.PagedResponse("NoteSearch", userSession, searchRequest, ref searchResult);
            }
            else
            {
                string ShowAllAsString = JsonNode.getJsonString(searchRequest, "ShowAll");
                if (error == null)
                {
                    // Both session entries are needed to open a NoteAccess; without them the
                    // search ends with "Unable to access user session".
                    if (userSession["SYS_AddressBookMaster"] != null &&
                        userSession["SYS_LoginString"] != null)
                    {
                        AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        string loginStr = (string)userSession["SYS_LoginString"];

                        MaxUser.getCurrentUser(userSession, ref userAccess);

                        List<MaxSearchableData> noteList = new List<MaxSearchableData>();

                        string whereClause = null;
                        // bComplete goes by ref into MakeSearchString, which may change it, and
                        // then into each NoteData; a default-note lookup sets it back to true.
                        bool bComplete = true;
                        bool bShowAll = false;

                        // Only the exact string "1" turns ShowAll on; a missing key or any other
                        // value leaves it off.
                        if ((ShowAllAsString != null) && (ShowAllAsString == "1"))
                            bShowAll = true;

                        // Without "Criteria" whereClause stays null, and a regular search then
                        // calls ReadList with an empty string.
                        if (searchRequest["Criteria"] != null)
                        {
                            whereClause = MaxSearchString.MakeSearchString(searchRequest["Criteria"], SearchFields(),
                                                                                userSession, ref error,
                                                                                ref udfAccess, ref sysUdfAccess,
                                                                                ref userAccess,
                                                                                null, ref bComplete, bShowAll, false, false);
                        }

                        NoteAccess na;
                        NoteList notes;
                        if (error == null)
                        {
                            try
                            {
                                na = abMaster.CreateNoteAccess(loginStr);
                                na.PopulateFieldLabels = false;
                                notes = null;
                                // A default-note request ignores both the built whereClause and
                                // maximumEntries.
                                if (defaultNoteType != null)
                                {
                                    bComplete = true;
                                    notes = GetDefaultNoteAsList(userSession, defaultNoteType, na);
                                }
                                else if (whereClause != null)
                                {
                                    // maximumEntries caps the rows ReadList returns, and the count
                                    // check below compares against the same number.
                                    notes = na.ReadList(whereClause, maximumEntries); 
                                }
                                else
                                {
                                    notes = na.ReadList("", maximumEntries);
                                }

                                if (notes.Count > 0)
                                {
                                    foreach (Note searchNote in notes)
                                    {
                                        // The last argument tells NoteData whether the row came
                                        // from a default-note lookup.
                                        noteList.Add(new NoteData(searchNote, userSession, bComplete, ref resAccess, ref userAccess, bSortAscending, (defaultNoteType != null)));
                                    }
                                }
                            }
                            catch
                            {
                                // Any exception from opening the access, reading or wrapping notes
                                // becomes this one message; rows added before the failure stay in
                                // noteList.
                                error = "Error reading Notes";
                            }
                        }

                        // Reaching maximumEntries is reported as "#ERROR00" unless the client set
                        // the limit itself. Example: with a limit of 500 from settings, 499
                        // matches are returned but 500 give the error. The default-note wrappers
                        // pass 1 with userSetMaximumEntries true, so finding their single note is
                        // not an error.
                        if (noteList.Count >= maximumEntries && !userSetMaximumEntries)
                            error = "#ERROR00";

                        if ((error == null))
                        {
                            int total = noteList.Count;

                            // Sorting needs at least two rows and a sort field list; MaxSorter
                            // also receives the first row. Default-note searches pass null
                            // sortFields and are never sorted.
                            if ((total > 1) && (sortFields != null))
                            {
                                MaxSorter sorter = new MaxSorter(sortFields, bSortAscending, noteList[0]);
                                noteList.Sort(sorter);
                            }

                            List<string> fields = null;

                            // The client's "Fields" array selects and orders the columns; without
                            // it NoteData's default column list is used. Each row in "Data" holds
                            // its values in this same order.
                            if (searchRequest["Fields"] != null)
                            {
                                fields = SearchField.InitFields(searchRequest["Fields"]);
                            }
                            else
                            {
                                fields = NoteData.InitFields();
                            }

                            searchResult.Add("Fields", new JsonNode(fields));

                            List<JsonNode> serializedList = new List<JsonNode>();
                            // Only the first page is serialised: with pageSize 20 and 45 results,
                            // rows 0 to 19 are sent and "Total" is "45".
                            for (var ii = 0; (ii < pageSize) && (ii < total); ++ii)
                            {
                                // The cast holds because only NoteData objects are added to
                                // noteList above.
                                NoteData nt = (NoteData)noteList[ii];

                                List<JsonNode> values = new List<JsonNode>();
                                foreach (string fieldName in fields)
                                {
                                    values.Add(nt[fieldName]);
                                }

                                serializedList.Add(new JsonNode(values));
                            }
                            searchResult.Add("Data", new JsonNode(serializedList));
                            searchResult.Add("Total", new JsonNode(total.ToString()));

                            // When rows remain, the whole sorted list is cached with the page size
                            // and column list; the returned RequestID lets later requests fetch
                            // further pages through PagedResponse. In the 45-row example this
                            // branch runs with "Page" "0".
                            if (total > pageSize)
                            {
                                searchResult.Add("Page", new JsonNode("0"));
                                string requestID = CachedSearch.CacheSearch(userSession, new CachedSearch(noteList, pageSize, 0, fields), "NoteSearch");
                                searchResult.Add("RequestID", new JsonNode(requestID));
                            }
                        }
                    }
                    else
                    {
                        error = "Unable to access user session";
                    }
                }
            }

            return error;
        }

        /// <summary>
        /// Returns option list 82065, read with 0 as the last argument, as a "PhoneSubjects" reply
        /// whose "List" holds the non-empty FieldValue strings.
        /// </summary>
        public static JsonNode PhoneSubjects(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("PhoneSubjects"));

            if (optionAccess == null)
                optionAccess = MaxUser.GetOptionAccess(userSession);

            OptionList optionList = optionAccess.ReadList(82065, "", "", 0);
            List<JsonNode> retVal = new List<JsonNode>();

            foreach (Option option in optionList)
            {
                if (option.FieldValue.Length > 0)
                {
                    retVal.Add(new JsonNode(option.FieldValue));
                }
            }

            valueMap.Add("List", new JsonNode(retVal));

            return new JsonNode(valueMap);            
        }

        /// <summary>
        /// Same shape as PhoneSubjects but reads option list 82066 and answers with Type
        /// "PhoneResults".
        /// </summary>
        public static JsonNode PhoneResults(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("PhoneResults"));

            if (optionAccess == null)
                optionAccess = MaxUser.GetOptionAccess(userSession);

            OptionList optionList = optionAccess.ReadList(82066, "", "", 0);
            List<JsonNode> retVal = new List<JsonNode>();

            foreach (Option option in optionList)
            {
                if (option.FieldValue.Length > 0)
                {
                    retVal.Add(new JsonNode(option.FieldValue));
                }
            }

            valueMap.Add("List", new JsonNode(retVal));

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Wraps NoteCategories with noteType 1 as a "ClientNoteCategories" reply; the CS and
        /// Opportunity variants below pass 2 and 3.
        /// </summary>
        public static JsonNode ClientNoteCategories(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("ClientNoteCategories"));
            valueMap.Add("List", NoteCategories(userSession, ref optionAccess, 1));

            return new JsonNode(valueMap);
        }

        public static JsonNode CSNoteCategories(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("CSNoteCategories"));
            valueMap.Add("List", NoteCategories(userSession, ref optionAccess, 2));

            return new JsonNode(valueMap);
        }

        public static JsonNode OpportunityNoteCategories(Session userSession, ref OptionAccess optionAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("OpportunityNoteCategories"));
            valueMap.Add("List", NoteCategories(userSession, ref optionAccess, 3));

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Creates a note under "ParentKey" with text "TextCol" and returns the requested "Fields"
        /// of the new note under "Data", or just "Key" when no list is given. The user needs the
        /// NoteInsert right. Owner and read access come from the user's default note for the
        /// parent's object kind, and when public entries are not allowed any blank one falls back
        /// to the user's key.
        /// </summary>
        public static JsonNode InsertNote(Session userSession, JsonNode insertRequest, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("InsertNote"));

            string error = null;
            List<string> fields = new List<string>();

            if (insertRequest["Fields"] != null)
            {
                JsonNode returnFields = insertRequest["Fields"];
                if (returnFields != null)
                {
                    int fieldCount = returnFields.Count;
                    for (int x = 0; x < fieldCount; x++)
                    {
                        // Null entries in the "Fields" array are skipped, so the reply can have
                        // fewer columns than the array.
                        string tempVal = returnFields[x].stringValue;
                        if (tempVal != null)
                            fields.Add(tempVal);
                    }
                }
            }
            else
            {
                fields.Add("Key");
            }

            string jsonTextCol = JsonNode.getJsonString(insertRequest, "TextCol");
            string jsonNote_Type = JsonNode.getJsonString(insertRequest, "Note_Type");
            string jsonBase_Type = JsonNode.getJsonString(insertRequest, "Base_Type");
            string jsonDate = JsonNode.getJsonString(insertRequest, "Date");
            string jsonParentKey = JsonNode.getJsonString(insertRequest, "ParentKey");
            string jsonImportant = JsonNode.getJsonString(insertRequest, "Important");

            Valraria.Data.User user = MaxUser.getCurrentUser(userSession, ref userAccess);
            // The rights check runs before input validation, so an unauthorised user gets this
            // message even for an empty request.
            if (!user.Rights.NoteInsert.Value)
                error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");

            if (error == null)
            {
                // Text and parent key are the only required values; the others are optional.
                if ((jsonTextCol == null) || (jsonTextCol.Length == 0))
                {
                    error = "TextCol must not be empty";
                }
                else if ((jsonParentKey == null) || (jsonParentKey.Length == 0))
                {
                    error = "ParentKey must be specified";
                }
                else
                {
                    try
                    {
                        AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                        string loginStr = (string)userSession["SYS_LoginString"];

                        NoteAccess na = abMaster.CreateNoteAccess(loginStr);
                        na.PopulateFieldLabels = false;

                        Note newNote = new Note(jsonParentKey);
                        // Both start empty and are filled below from a default note or the user
                        // key.
                        newNote.ReadAccess.Value = "";
                        newNote.Owner.Value = "";

                        Note defaultNote = null;
                        // The parent key's object kind picks which default note supplies owner and
                        // read access; AbEntry, Company, Contact and Individual all use the
                        // address-book default. Campaign is tested in a separate if after this
                        // chain, and a key of none of these kinds leaves defaultNote null.
                        MxKey jKey = new MxKey(jsonParentKey);
                        if (jKey.IsForObject("AbEntry") || 
                            jKey.IsForObject("Company") ||
                            jKey.IsForObject("Contact") ||
                            jKey.IsForObject("Individual"))
                        {
                            defaultNote = na.ReadDefaultAbEntryNoteText(user.Key);
                        }
                        else if (jKey.IsForObject("CSCase"))
                        {
                            defaultNote = na.ReadDefaultCSCaseNoteText(user.Key);
                        }
                        else if (jKey.IsForObject("Opportunity"))
                        {
                            defaultNote = na.ReadDefaultOpportunityNoteText(user.Key);
                        }

                        if (jKey.IsForObject("Campaign"))
                        {
                            defaultNote = na.ReadDefaultCampaignNoteText(user.Key);
                        }

                        if (defaultNote != null)
                        {
                            newNote.Owner.Value = defaultNote.Owner.Value;
                            newNote.ReadAccess.Value = defaultNote.ReadAccess.Value;
                        }

                        // With public entries disallowed, any owner or read access still empty
                        // after the default-note copy is set to the current user's key.
                        if (user.Rights.AllowPublicEntries.Value == false)
                        {
                            if (newNote.Owner.Value.Length == 0)
                                newNote.Owner.Value = user.Key;
                            if (newNote.ReadAccess.Value.Length == 0)
                                newNote.ReadAccess.Value = user.Key;
                        }

                        newNote.Text.Value = jsonTextCol;
                        // Category and Important are only written when the field reports itself
                        // Modifiable; otherwise the client's value is dropped without an error.
                        if (jsonNote_Type != null)
                        {
                            if (newNote.Category.Modifiable)
                            {
                                newNote.Category.Value = jsonNote_Type;
                            }
                        }

                        // A missing or unparsable "Base_Type" gives type 0 rather than failing,
                        // e.g. "abc" becomes 0.
                        int baseType = 0;
                        if (jsonBase_Type != null)
                        {
                            try
                            {
                                baseType = Int32.Parse(jsonBase_Type);
                            }
                            catch
                            {
                            }
                        }
                        newNote.Type.Value = baseType;

                        if (jsonImportant != null)
                        {
                            if (newNote.Important.Modifiable)
                            {
                                // Important is true only for the exact string "1".
                                newNote.Important.Value = (jsonImportant == "1");
                            }
                        }

                        // SYS_TimeOffset must be in the session as a boxed double; a missing or
                        // differently typed value makes this cast throw, and the outer catch
                        // reports "Format of a field value is incorrect".
                        double timeOffset = (double)userSession["SYS_TimeOffset"];

                        // Without a "Date", the current time shifted back by the offset hours is
                        // formatted as a numeric date and then converted with the same offset as a
                        // client-supplied date.
                        if (jsonDate == null)
                        {
                            DateTime dt = DateTime.Now.AddHours(-timeOffset);
                            jsonDate = FormatUtility.DateTimeToNumericDateTime(dt);
                        }

                        newNote.DateTime.Value = FormatUtility.NumericDateToDateTimeString(jsonDate, timeOffset);

                        // Failures of the insert itself report the exception message; failures
                        // while building the note above fall to the outer catch's generic text.
                        try
                        {
                            na.Insert(newNote);

                            valueMap.Add("Fields", new JsonNode(fields));
                            // Columns are read from the in-memory note that was inserted, with
                            // bComplete true and the default-note flag false.
                            NoteData nt = new NoteData(newNote, userSession, true, ref resAccess, ref userAccess, false, false);

                            List<JsonNode> values = new List<JsonNode>();
                            foreach (string fieldName in fields)
                            {
                                values.Add(nt[fieldName]);
                            }
                            valueMap.Add("Data", new JsonNode(values));
                        }
                        catch (Exception ex)
                        {
                            error = "Exception inserting note: " + ex.Message;
                        }
                    }
                    catch
                    {
                        error = "Format of a field value is incorrect";
                    }
                }
            }

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Adds one note with the same text, category, base type and date to each key in the
        /// session's "CACHE_AppointmentLogKeys", which must already be present. Unlike InsertNote
        /// it checks no rights, sets no owner or read access, returns no "Fields" or "Data", and
        /// converts the date without a time offset.
        /// </summary>
        public static JsonNode InsertAppointmentLogNote(Session userSession, JsonNode insertRequest, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("InsertAppointmentLogNote"));

            string error = null;

            string jsonTextCol = JsonNode.getJsonString(insertRequest, "TextCol");
            string jsonNote_Type = JsonNode.getJsonString(insertRequest, "Note_Type");
            string jsonBase_Type = JsonNode.getJsonString(insertRequest, "Base_Type");
            string jsonDate = JsonNode.getJsonString(insertRequest, "Date");

            if ((jsonTextCol == null) || (jsonTextCol.Length == 0))
            {
                error = "TextCol must not be empty";
            }
            else if (userSession["CACHE_AppointmentLogKeys"] == null)
            {
                error = "Unable to log email note for appointment changes";
            }
            else
            {
                try
                {
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string loginStr = (string)userSession["SYS_LoginString"];

                    NoteAccess na = abMaster.CreateNoteAccess(loginStr);
                    na.PopulateFieldLabels = false;

                    // The session value must be a List<string>; anything else makes the cast throw
                    // and yields the generic format error.
                    List<string> appointmentLogKeys = (List<string>)userSession["CACHE_AppointmentLogKeys"];

                    // A failed insert sets the error but the loop carries on with the remaining
                    // keys, so some notes can be stored even when "Error" is returned. An empty
                    // key list inserts nothing and reports no error.
                    foreach (string logKey in appointmentLogKeys)
                    {
                        Note newNote = new Note(logKey);
                        newNote.Text.Value = jsonTextCol;
                        if (jsonNote_Type != null)
                        {
                            newNote.Category.Value = jsonNote_Type;
                        }

                        int baseType = 0;
                        if (jsonBase_Type != null)
                        {
                            try
                            {
                                baseType = Int32.Parse(jsonBase_Type);
                            }
                            catch
                            {
                            }
                        }
                        newNote.Type.Value = baseType;

                        // The date string is built on the first pass and reused for the remaining
                        // keys, so all log notes share one timestamp.
                        if (jsonDate == null)
                        {
                            DateTime dt = DateTime.Now;
                            jsonDate = FormatUtility.DateTimeToNumericDateTime(dt);
                        }

                        newNote.DateTime.Value = FormatUtility.NumericDateToDateTimeString(jsonDate);

                        try
                        {
                            na.Insert(newNote);
                        }
                        catch (Exception)
                        {
                            error = "Unable to log email note for appointment changes";
                        }
                    }
                }
                catch
                {
                    error = "Format of a field value is incorrect";
                }
            }

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Updates the note with "Key", changing only fields present in the request and only where
        /// the note reports them Modifiable, and returns the requested "Fields" of the changed
        /// note. If the key is the one recorded by the last default-note read, the NoteInsert right
        /// is checked instead of NoteModify, the note is re-read as that default note and saved
        /// through the matching default-note setter.
        /// </summary>
        public static JsonNode ModifyNote(Session userSession, JsonNode insertRequest, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("ModifyNote"));

            string error = null;
            List<string> fields = new List<string>();

            if (insertRequest["Fields"] != null)
            {
                JsonNode returnFields = insertRequest["Fields"];
                if (returnFields != null)
                {
                    int fieldCount = returnFields.Count;
                    for (int x = 0; x < fieldCount; x++)
                    {
                        string tempVal = returnFields[x].stringValue;
                        if (tempVal != null)
                            fields.Add(tempVal);
                    }
                }
            }
            else
            {
                fields.Add("Key");
            }

            string jsonTextCol = JsonNode.getJsonString(insertRequest, "TextCol");
            string jsonNote_Type = JsonNode.getJsonString(insertRequest, "Note_Type");
            string jsonDate = JsonNode.getJsonString(insertRequest, "Date");
            string jsonKey = JsonNode.getJsonString(insertRequest, "Key");
            string jsonImportant = JsonNode.getJsonString(insertRequest, "Important");
            string defaultNoteType = null;

            // Without a key no rights or database work is done.
            if ((jsonKey == null) || (jsonKey.Length == 0))
            {
                error = "Key must be specified";
            }

            if (error == null)
            {
                defaultNoteType = MaxDefaultNoteTracker.TypeFromDefaultNoteKey(userSession, jsonKey);
                Valraria.Data.User user = MaxUser.getCurrentUser(userSession, ref userAccess);
                if (defaultNoteType != null)
                {
                    if (!user.Rights.NoteInsert.Value)
                        error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
                }
                else if (!user.Rights.NoteModify.Value)
                {
                    error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
                }
            }

            if (error == null)
            {
                try
                {
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string loginStr = (string)userSession["SYS_LoginString"];

                    NoteAccess na = abMaster.CreateNoteAccess(loginStr);
                    na.PopulateFieldLabels = false;

                    NoteList notes = null;
                    // A default note is fetched again through GetDefaultNoteAsList, which also
                    // records its key again; any other key is read by key and must match exactly
                    // one note.
                    if (defaultNoteType != null)
                    {
                        notes = GetDefaultNoteAsList(userSession, defaultNoteType, na);
                    }
                    else
                    {
                        notes = na.ReadList(MxSearchString.MakeKEY(jsonKey));
                    }
                    if (notes.Count == 1)
                    {
                        Note preModifiedNote = notes[0];

                        if (jsonTextCol != null)
                        {
                            if (preModifiedNote.Text.Modifiable)
                            {
                                // RichText is emptied whenever new text is written and RichText is
                                // modifiable, so the two fields are not left with different
                                // content.
                                if (preModifiedNote.RichText.Modifiable)
                                {
                                    preModifiedNote.RichText.Value = "";
                                }
                                preModifiedNote.Text.Value = jsonTextCol;
                            }
                        }

                        if (jsonNote_Type != null)
                        {
                            if (preModifiedNote.Category.Modifiable)
                            {
                                preModifiedNote.Category.Value = jsonNote_Type;
                            }
                        }

                        if (jsonDate != null)
                        {
                            if (preModifiedNote.DateTime.Modifiable)
                            {
                                // The client date is converted with the session's time offset, as
                                // in InsertNote; a missing or mistyped offset falls to the outer
                                // catch.
                                double timeOffset = (double)userSession["SYS_TimeOffset"];
                                preModifiedNote.DateTime.Value = FormatUtility.NumericDateToDateTimeString(jsonDate, timeOffset);
                            }
                        }

                        if (jsonImportant != null)
                        {
                            if (preModifiedNote.Important.Modifiable)
                            {
                                preModifiedNote.Important.Value = (jsonImportant == "1");
                            }
                        }

                        try
                        {
                            // A DefaultNote read for a recorded default key is saved through the
                            // setter for its type and the logged-in user; every other note goes
                            // through Update.
                            if (defaultNoteType != null && preModifiedNote is DefaultNote)
                            {
                                if (defaultNoteType == "Client")
                                {
                                    na.SetDefaultAbEntryNote((DefaultNote)preModifiedNote, na.GetLoggedInUserKey());
                                }
                                else if (defaultNoteType == "CS")
                                {
                                    na.SetDefaultCSCaseNote((DefaultNote)preModifiedNote, na.GetLoggedInUserKey());
                                }
                                else if (defaultNoteType == "Opportunity")
                                {
                                    na.SetDefaultOpportunityNote((DefaultNote)preModifiedNote, na.GetLoggedInUserKey());
                                }
                            }
                            else
                            {
                                na.Update(preModifiedNote);
                            }

                            valueMap.Add("Fields", new JsonNode(fields));
                            NoteData nt = new NoteData(preModifiedNote, userSession, true, ref resAccess, ref userAccess, false, false);

                            List<JsonNode> values = new List<JsonNode>();
                            foreach (string fieldName in fields)
                            {
                                values.Add(nt[fieldName]);
                            }

                            valueMap.Add("Data", new JsonNode(values));
                        }
                        catch (Exception ex)
                        {
                            error = "Exception modifying note: " + ex.Message; 
                        }
                    }
                    else
                    {
                        // Zero matches, or more than one, are both reported with this message.
                        error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
                    }
                }
                catch
                {
                    // Any other exception, such as a missing session entry or a failed offset
                    // cast, gets this generic message.
                    error = "Unable to access the user's session";
                }
            }

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Deletes the note with "Key" when the user has the NoteDelete right. The rights check
        /// runs after the key check and replaces its message, so an unauthorised caller always sees
        /// the rights message. A key matching no note or several notes deletes nothing and returns
        /// no error.
        /// </summary>
        public static JsonNode DeleteNote(Session userSession, JsonNode insertRequest, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("DeleteNote"));

            string error = null;

            string jsonKey = JsonNode.getJsonString(insertRequest, "Key");

            if ((jsonKey == null) || (jsonKey.Length == 0))
            {
                error = "Key is missing";
            }

            Valraria.Data.User user = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!user.Rights.NoteDelete.Value)
                error = Message.GetMessage(userSession, "You do not have sufficient rights to delete this record.");

            if (error == null)
            {
                try
                {
                    AddressBookMaster abMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                    string loginStr = (string)userSession["SYS_LoginString"];

                    NoteAccess na = abMaster.CreateNoteAccess(loginStr);
                    try
                    {
                        NoteList notes = na.ReadList(MxSearchString.MakeKEY(jsonKey));
                        if (notes.Count == 1)
                        {
                            na.Delete(notes[0]);
                        }
                    }
                    catch (Exception ex)
                    {
                        error = "Exception deleting note: " + ex.Message;
                    }
                }
                catch
                {
                    error = "Unable to access the user's session";
                }
            }

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Fetches the user's address-book default note through ExecuteNoteSearch with type
        /// "Client", ascending order, page size 20, no sort fields and a limit of 1 marked as
        /// user-set, so the single hit is not reported as "#ERROR00".
        /// </summary>
        public static JsonNode ClientDefaultNote(Session userSession, JsonNode searchRequest, ref Valraria.Data.UdfAccess udfAccess, ref Valraria.Data.UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("ClientDefaultNote"));

            string error = ExecuteNoteSearch(userSession, searchRequest, ref valueMap, ref udfAccess, ref sysUdfAccess, ref resAccess, ref userAccess, true, 20, null, "Client", 1, true);

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Same as ClientDefaultNote but with type "CS".
        /// </summary>
        public static JsonNode CSDefaultNote(Session userSession, JsonNode searchRequest, ref Valraria.Data.UdfAccess udfAccess, ref Valraria.Data.UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("CSDefaultNote"));

            string error = ExecuteNoteSearch(userSession, searchRequest, ref valueMap, ref udfAccess, ref sysUdfAccess, ref resAccess, ref userAccess, true, 20, null, "CS", 1, true);

            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }

            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Same as ClientDefaultNote but with type "Opportunity".
        /// </summary>
        public static JsonNode OpportunityDefaultNote(Session userSession, JsonNode searchRequest, ref Valraria.Data.UdfAccess udfAccess, ref Valraria.Data.UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("OpportunityDefaultNote"));

            string error = ExecuteNoteSearch(userSession, searchRequest, ref valueMap, ref udfAccess, ref sysUdfAccess, ref resAccess, ref userAccess, true, 20, null, "Opportunity", 1, true);
            
            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }
            
            return new JsonNode(valueMap);
        }

        /// <summary>
        /// Runs a general note search: after the NoteRead rights check, GetSearchHeaders may
        /// replace the defaults below (ascending, 20 per page, the application's MaximumRecords
        /// limit, no sort fields) from the request. A rights or header error skips the search, and
        /// ExecuteNoteSearch is called with no default-note type.
        /// </summary>
        public static JsonNode NoteSearch(Session userSession, JsonNode searchRequest, ref Valraria.Data.UdfAccess udfAccess, ref Valraria.Data.UdfAccess sysUdfAccess, ref ResourceAccess resAccess, ref Valraria.Data.UserAccess userAccess)
        {
            Dictionary<string, JsonNode> valueMap = new Dictionary<string, JsonNode>();

            valueMap.Add("Type", new JsonNode("NoteSearch"));

            string error = null;
            bool bSortAscending = true;
            List<string> sortFields = null;
            int pageSize = 20;
            int maximumEntries = ApplicationSettings.instance.MaximumRecords;
            bool userSetMaximumEntries = false;

            Valraria.Data.User user = MaxUser.getCurrentUser(userSession, ref userAccess);
            if (!user.Rights.NoteRead.Value)
                error = Message.GetMessage(userSession, "You do not have sufficient rights to read Notes.");
            else
                error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref bSortAscending, ref pageSize, ref maximumEntries, ref userSetMaximumEntries);

            if (error == null)
            {
                error = ExecuteNoteSearch(userSession, searchRequest, ref valueMap, ref udfAccess, ref sysUdfAccess, ref resAccess, ref userAccess, bSortAscending, pageSize, sortFields, null, maximumEntries, userSetMaximumEntries);
            }   
         
            if (error != null)
            {
                valueMap.Add("Error", new JsonNode(error));
            }
            
            return new JsonNode(valueMap);
        }

    }
}
