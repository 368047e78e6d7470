/*
 * Turns one JSON request envelope (a SessionID, an optional Sequence and a list of typed Requests)
 * into one JSON envelope of Responses by passing each typed request to the Max* handler classes.
 * ProcessRequest works in passes. It normalizes escaped line breaks, answers every Authenticate
 * request, restores impersonation for an existing session and answers ListAddressBooks. It then
 * compares the Sequence with the one stored in the session before dispatching the remaining types
 * in order. The session keeps the last sequence, the last text response and a Mutex managed by
 * LockSession, so a resent envelope gets the stored answer instead of running again.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using System.Globalization;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Web;
using Valraria.Data;


namespace MaxMobileDataService
{
    /// <summary>
    /// Data service and all of its operations
    /// </summary>
    public abstract class RequestProcessor
    {
        /// <summary>
        /// Request Type values that the method checks in more than one pass. Authenticate and
        /// ListAddressBooks are answered in their own earlier loops, so the main switch lets them
        /// through without adding a second response. CloseSession only sets a flag that is acted on
        /// after the loop.
        /// </summary>
        public const string CLOSESESSION = "CloseSession";
        public const string AUTHENTICATE = "Authenticate";
        public const string LISTADDRESSBOOKS = "ListAddressBooks";
        
        /// <summary>
        /// Process the chosen request.
        /// </summary>
        protected static string ProcessRequest(string request, ref byte[] appendData, ref byte sessionExpired)
        {
            // The protocol allows "\n" pairs in string data to be escaped, but only with a backslash.  
            // Tokens are treated as line breaks if they are preceded by an even number of backslashes.
            StringBuilder requestNormalized = new StringBuilder();
            // position walks the raw request. Each round copies the text up to the next
            // two-character backslash-n token, or the rest of the string when none is left.
            int position = 0;
            int length = request.Length;
            while (position < length)
            {
                // The search string is the two characters backslash and n as they appear inside a
                // JSON string, not a newline character.
                int index = request.IndexOf("\\n", position);
                if (index >= 0)
                {
                    // The count starts at 1 for the token's own backslash, then adds each
                    // backslash found directly before it.
                    int numBackslashes = 1;
                    for (int j = index - 1; j > 0 && request[j] == '\\'; j--)
                    {
                        numBackslashes++;
                    }
                    // An odd total means the last backslash escapes the n, so the token is an
                    // encoded line break and becomes the four characters backslash-r-backslash-n.
                    // Example: a, one backslash, n, b gives a count of 1 and becomes a
                    // backslash-r-backslash-n b. With two backslashes before the n the count is 2:
                    // the pair is an escaped backslash followed by a plain n, and the text is
                    // copied unchanged.
                    if (numBackslashes % 2 == 1)
                    {
                        requestNormalized.Append(request.Substring(position, index - position));
                        requestNormalized.Append("\\r\\n");
                    }
                    else
                    {
                        requestNormalized.Append(request.Substring(position, index + 2 - position));
                    }
                    // Stepping past both token characters keeps the scan from finding the same
                    // backslash-n again. The loop ends because position only grows.
                    position = index + 2;
                }
                else
                {
                    requestNormalized.Append(request.Substring(position));
                    position = length;
                }
            }
            // From here on, the request text carries backslash-r-backslash-n for every encoded
            // line break, so the handlers see carriage-return plus line-feed escapes where the
            // client sent only line-feed escapes. The response is converted back near the end of
            // the method.
            request = requestNormalized.ToString();

            // appendData is both input and output. On entry it holds any uploaded binary payload,
            // which is kept in uploadedData for InsertDocument and ModifyDocument. It is then
            // cleared, so on return it is non-null only if a handler filled it with binary output.
            byte[] uploadedData = appendData;
            appendData = null;

            // The configured culture, when there is one, is applied to the request thread, so the
            // handlers format numbers and dates with it. Without a configured culture the thread
            // keeps its existing culture.
            CultureInfo currentCulture = ApplicationSettings.instance.Culture;
            if (currentCulture != null)
            {
                System.Threading.Thread.CurrentThread.CurrentCulture = currentCulture;
            }

            Session userSession = null;
            Mutex requestMutex = null;
            // Default result if the body never builds a response, for example when the envelope
            // has no Requests node. It is then logged and returned as is.
            string response = "REQUEST IS NOT VALID";
            // Starts as empty rather than null, so the Length checks for logging, locking and
            // caching below need no null test, even when parsing fails before Sequence is read.
            string curSequence = "";
            // Records whether this thread is impersonating a Windows user, so both the normal path
            // and the catch block know to stop the impersonation.
            bool impersonated = false;

            try
            {
                // Any exception raised while parsing or handling the envelope is caught at the end
                // of the method and turned into the response text.
                JsonNode request_root = new JsonStruct(request).root;
                string sessionid = JsonNode.getJsonString(request_root, "SessionID");
                curSequence = JsonNode.getJsonString(request_root, "Sequence");
                // A missing Sequence is treated as empty. That turns off duplicate detection,
                // session locking and response caching for this envelope.
                if (curSequence == null)
                    curSequence = "";
                bool bIsDuplicateRequest = false;
                JsonNode requests = request_root["Requests"];

                if (requests != null)
                {
                    // DB declarations modified to defer access creation until they are required
                    OptionAccess   optionAccess   = null;
                    UdfAccess      udfAccess      = null;
                    ResourceAccess resourceAccess = null;
                    UserAccess     userAccess     = null;
                    UdfAccess      sysUdfAccess   = null;

                    int numRequests = requests.Count;
                    // Responses are collected in the order they are produced, not in request
                    // order: all Authenticate answers first, then ListAddressBooks answers, then
                    // the remaining types as dispatched. Example: requests [CurrentUserInfo,
                    // Authenticate] yield [Authenticate response, CurrentUserInfo response].
                    List<JsonNode> responses = new List<JsonNode>();

                    // Set when the envelope holds any Authenticate request. In that case the
                    // session lookup below is skipped, and the session comes only from
                    // Authenticate.
                    bool requestAuthenticate = false;

                    // First pass: every Authenticate request is answered before anything else.
                    // Through its ref arguments it may set sessionid, userSession, impersonated
                    // and userAccess, which the later passes then use.
                    for (int i = 0; i < numRequests; i++)
                    {
                        string reqType = JsonNode.getJsonString(requests[i], "Type");
                        if (reqType == AUTHENTICATE)
                        {
                            requestAuthenticate = true;
                            responses.Add(MaxAuthenticate.Authenticate(ref sessionid, ref userSession, requests[i], ref impersonated, ref userAccess));
                        }
                    }

                    // when a new request with a new sessionid is not an authentication,
                    // continue normally but use the request's sessionid for identifying
                    // the session.  This can come into play if the SessionID in the 
                    // request is a new GUID but the request was not an authentication.

                    if (!requestAuthenticate && (sessionid != null) && userSession == null)
                    {
                        // The session is looked up only when no Authenticate ran and none was
                        // returned. An unknown id leaves userSession null, which sends every other
                        // request to the timeout error branch further down.
                        userSession = SessionManager.instance[sessionid];

                        // Stored credentials let a resumed session impersonate the same Windows
                        // user again for this request. Sessions without both values run without
                        // impersonation here.
                        if ((userSession != null) &&
                            (userSession["SYS_AuthUserID"] != null) &&
                            (userSession["SYS_AuthPassword"] != null))
                        {
                            string userId = (string)userSession["SYS_AuthUserID"];
                            string password = (string)userSession["SYS_AuthPassword"];

                            impersonated = MaxAuthenticate.Impersonate(userId, password);
                        }
                    }

                    // make sure the session has the user cached - a feature that became especially important
                    // when the calendar and other functionality were delegated to services that did not pay
                    // any attention to whether the session cached a user.
                    if (userSession != null)
                    {
                        // Runs for new and resumed sessions alike, before any handler, and can
                        // fill userAccess through its ref argument.
                        MaxUser.getCurrentUser(userSession, ref userAccess);
                    }

                    // The pattern matches a "Password" key, optional whitespace around the colon,
                    // and a whole JSON string value including escaped quotes, and replaces that
                    // value with *** before logging. Example: "Password" : "a\"b" becomes
                    // "Password":"***". The match is case-sensitive, so only keys spelled exactly
                    // Password are masked.
                    string loggedRequest = Regex.Replace(request, @"""Password""\s*:\s*""(?:[^""\\]|\\.)*""", "\"Password\":\"***\"");
                    // The log line shows the sequence in parentheses when one was sent. For an
                    // upload only its size is logged, never its bytes.
                    Logging.Write(userSession, "Request received" + ((curSequence.Length > 0) ? " (" + curSequence + "): " : ": ") + loggedRequest);
                    if (uploadedData != null)
                        Logging.Write(userSession, uploadedData.Length + " bytes of binary data uploaded");

                    // Second pass: ListAddressBooks needs no session, so it is answered here,
                    // before the session and sequence checks, whether or not a session exists.
                    for (int i = 0; i < numRequests; i++)
                    {
                        string reqType = JsonNode.getJsonString(requests[i], "Type");
                        if (reqType == LISTADDRESSBOOKS)
                        {
                            // babTypeOk becomes true once an error has been added, which skips the
                            // address book listing below. The response still goes out with its
                            // Type and Error.
                            bool babTypeOk = false;
                            Dictionary<string, JsonNode> jsonResponse = new Dictionary<string, JsonNode>();
                            jsonResponse.Add("Type", new JsonNode(reqType));

                            // With forced Windows authentication and no impersonation yet, this
                            // request must carry its own non-empty UserID and Password. A missing
                            // or empty value gives ERROR.#ERROR02, and a failed login gives
                            // ERROR.WindowsLoginFail.
                            if (!impersonated && ApplicationSettings.instance.bForceWindowsAuthentication)
                            {
                                string userid = JsonNode.getJsonString(requests[i], "UserID");
                                string password = JsonNode.getJsonString(requests[i], "Password");
                                if ((userid==null)||(userid.Length==0)||
                                    (password==null) || (password.Length==0))
                                {
                                    jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession,"ERROR.#ERROR02")));
                                    babTypeOk = true;
                                }
                                else
                                {
                                    // A successful impersonation here sets the same impersonated
                                    // flag, so it is stopped together with the others after
                                    // dispatch.
                                    impersonated = MaxAuthenticate.Impersonate(userid,password);
                                    if (!impersonated)
                                    {
                                        jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession,"ERROR.WindowsLoginFail")));
                                        babTypeOk = true;
                                    }
                                }
                            }

                            if (!babTypeOk)
                            {
                                // DefaultWorkspace names the one address book to list, and it
                                // counts only in single address book mode. An empty value, or any
                                // value when that mode is off, becomes null.
                                string singleAddressBookName = JsonNode.getJsonString(requests[i], "DefaultWorkspace");
                                if( ((singleAddressBookName!=null) && (singleAddressBookName.Length==0)) || !ApplicationSettings.instance.bSingleAddressBook)
                                    singleAddressBookName = null;   // needed in case an installed update reduces the open set of Address Books.
                                // In single address book mode, a missing or empty name is an
                                // error, and no list is read.
                                if (ApplicationSettings.instance.bSingleAddressBook && (singleAddressBookName==null))
                                {
                                    jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession,"ERROR.SingleABDeployment")));
                                }
                                else
                                {
                                    // Column names for the rows built below. Each row lists its
                                    // values in this same order, so the two lists must change
                                    // together.
                                    List<JsonNode> fields = new List<JsonNode>();
                                    fields.Add(new JsonNode("DisplayName"));
                                    fields.Add(new JsonNode("ABKey"));
                                    fields.Add(new JsonNode("Workspace"));

                                    fields.Add(new JsonNode("AuthType"));
                                    fields.Add(new JsonNode("Security"));

                                    List<JsonNode> data = new List<JsonNode>();

                                    try
                                    {
                                        // Any exception while reading the list or checking an
                                        // address book replaces the whole listing with
                                        // ERROR.ABList. Rows already gathered are not sent,
                                        // because Fields and Data are added only after the loop.
                                        GlobalAccess ga = new GlobalAccess();
                                        AddressBookList addressBooks = ga.ReadAddressBookList();


                                        foreach (AddressBook ab in addressBooks)
                                        {
                                            // Without a single name, every address book is listed.
                                            // Otherwise only the one whose Name matches ignoring
                                            // case is listed. Example: a DefaultWorkspace of sales
                                            // matches an address book named SALES.
                                            if ((singleAddressBookName==null) || singleAddressBookName.ToUpperInvariant().CompareTo(ab.Name.Value.ToUpperInvariant()) == 0)
                                            {

                                                AddressBookMaster abMaster = new AddressBookMaster(ab.Key);
                                                // Security column: "0" when the address book reports
                                                // security disabled, otherwise "1".
                                                string createServerSessions = abMaster.IsSecurityDisabled() ? "0" : "1";

                                                string displayName = ab.DisplayName;
                                                string key = ab.Key;
                                                string name = ab.Name.Value;
                                                // AuthType is WIN for address books that require
                                                // Windows authentication and SQL for all others.
                                                string authType = ab.RequiresWindowsAuthentication ? "WIN" : "SQL";

                                                List<string> ablisting = new List<string>();
                                                ablisting.Add(displayName);
                                                ablisting.Add(key);
                                                ablisting.Add(name);
                                                ablisting.Add(authType);
                                                ablisting.Add(createServerSessions);
                                                data.Add(new JsonNode(ablisting));
                                            }
                                        }

                                        jsonResponse.Add("Fields", new JsonNode(fields));
                                        jsonResponse.Add("Data", new JsonNode(data));

                                        // In single mode the response is marked with SingleAB "1".
                                        // If the name matched nothing, the response also carries
                                        // ERROR.SingleABNotFound next to the empty Data.
                                        if (singleAddressBookName!=null)
                                        {
                                            // no table rows with that name, given the passed authentication
                                            if (data.Count == 0)
                                                jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession,"ERROR.SingleABNotFound")));

                                            string singleAB = "1";
                                            jsonResponse.Add("SingleAB", new JsonNode(singleAB));
                                        }
                                    }
                                    catch (Exception)
                                    {
                                        jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession,"ERROR.ABList")));
                                    }
                                }
                            }
                            // Every ListAddressBooks request gets exactly one response, whichever
                            // branch above was taken.
                            responses.Add(new JsonNode(jsonResponse));
                        }
                    }
                    string prevResponse = null;
                    bool bDoConnectionClose = false;
                    // Duplicate detection and dispatch run only when there is a session. Without
                    // one, the else branch answers each request with an error.
                    if (userSession != null)
                    {
                        // The session keeps the last Sequence it accepted and the text response
                        // sent for it. Because curSequence is never null and this method stores
                        // only non-empty sequences, an envelope without a Sequence never matches
                        // anything stored here. Example: a resend with Sequence 17, after 17 was
                        // answered, gets that stored text back unchanged.
                        string prevSequence = null;
                        if (userSession["SYS_LastSequence"] != null)
                            prevSequence = (string)userSession["SYS_LastSequence"];
                        if (userSession["SYS_LastResponse"] != null)
                            prevResponse = (string)userSession["SYS_LastResponse"];
                        if (prevSequence == curSequence)
                        {
                            // make sure to return the same response exactly 
                            bIsDuplicateRequest = true;
                            // A stored response means the earlier envelope finished, so the reply
                            // is the same text and no request is run again.
                            if (prevResponse != null)
                            {
                                // can use the simple response, it's readily available.
                                response = prevResponse;
                            }
                            else
                            {
                                // will most likely come straight from a timeout route, force the mutex to wait
                                bool success = LockSession(userSession, 180, ref requestMutex);
                                // No stored response yet means the first copy may still be running
                                // and holding the session mutex. LockSession waits up to 180
                                // seconds for it. Once the mutex is taken, the values are read
                                // again, because the first copy stores its response before
                                // releasing the mutex. If the wait times out, bIsDuplicateRequest
                                // stays true, so nothing runs and the fixed timeout text is
                                // returned.
                                if (success)
                                {
                                    // there may have been a response waiting on this mutex
                                    if (userSession["SYS_LastSequence"] != null)
                                        prevSequence = (string)userSession["SYS_LastSequence"];
                                    if (userSession["SYS_LastResponse"] != null)
                                        prevResponse = (string)userSession["SYS_LastResponse"];
                                    if (prevSequence == curSequence && prevResponse != null)
                                    {
                                        response = prevResponse;
                                    }
                                    else
                                    {
                                        // Same sequence but still no stored response, so the
                                        // envelope runs as new while this thread holds the mutex.
                                        // Binary answers are never stored, so a resend of one runs
                                        // again through this path.
                                        bIsDuplicateRequest = false;
                                    }
                                }
                                else
                                {
                                    // the original request is still being processed after waiting 180 seconds
                                    response = "DUPLICATE RESPONSE TIMED OUT";
                                }
                            }
                        }

                        // Only a new envelope runs its requests. A duplicate keeps the response
                        // chosen above.
                        if (!bIsDuplicateRequest)
                        {
                            // With a sequence, this thread takes the session mutex without
                            // waiting, unless it already holds it from the duplicate check. It
                            // then clears the stored response and records the new sequence, so a
                            // resend that arrives meanwhile finds no response and waits on the
                            // mutex.
                            if (curSequence.Length > 0)
                            {
                                if (requestMutex == null)
                                {
                                    LockSession(userSession, 0, ref requestMutex);
                                }
                                userSession["SYS_LastResponse"] = null;
                                userSession["SYS_LastSequence"] = curSequence;
                            }

                            // bCloseConn stops dispatch at the first unsupported type, the first
                            // exception, or the first time the newest response carries an Error.
                            // Requests after that point get no response at all.
                            bool bCloseConn = false;
                            for (int i = 0; i < numRequests && !bCloseConn; i++)
                            {
                                string reqType = JsonNode.getJsonString(requests[i], "Type");

                                // DataModelResources.GetDataResponse can throw an exception when the winform server is cancelling a session.
                                // Catching it here halts the execution of the remaining requests instead of logging an unhandled
                                // exception as a normal operating condition.
                                try
                                {
                                    // Each handler receives this request's node and the access
                                    // objects by ref. An access object that one handler assigns is
                                    // therefore what later handlers in this envelope receive.
                                    switch (reqType)
                                    {
                                        // CloseSession only sets a flag. The session is closed
                                        // after dispatch, so requests that follow it in the same
                                        // envelope still run against the open session.
                                        case CLOSESESSION:
                                            bDoConnectionClose = true;
                                            break;
                                        // Already answered in the earlier passes, so nothing is
                                        // added here.
                                        case AUTHENTICATE:
                                            break;
                                        case LISTADDRESSBOOKS:
                                            break;
                                        case "CurrentUserInfo":
                                            responses.Add(MaxUser.CurrentUserInfo(userSession, ref userAccess));
                                            break;
                                        case "CurrentUserRights":
                                            responses.Add(MaxUser.CurrentUserRights(userSession, ref userAccess));
                                            break;
                                        case "LabelCustomization":
                                            responses.Add(Customization.LabelCustomization(userSession));
                                            break;
                                        case "SearchCatalogList":
                                            responses.Add(MaxSearchCatalog.SearchCatalogList(userSession, requests[i], ref userAccess));
                                            break;
                                        case "SearchFavoriteList":
                                            responses.Add(MaxSearchFavorites.SearchFavoritesList(userSession, requests[i], ref userAccess));
                                            break;
                                        case "ActivitySearch":
                                            responses.Add(MaxActivity.ActivitySearch(userSession, requests[i], ref userAccess, ref udfAccess, ref sysUdfAccess, ref resourceAccess));
                                            break;
                                        case "AlarmSearch":
                                            responses.Add(MaxAlarm.AlarmSearch(userSession, requests[i], ref userAccess));
                                            break;
                                        case "NewTask":
                                            responses.Add(MaxActivity.NewTask(userSession, requests[i], ref userAccess));
                                            break;
                                        case "InsertTask":
                                            responses.Add(MaxActivity.InsertTask(userSession, requests[i], ref userAccess, ref resourceAccess));
                                            break;
                                        case "ModifyTask":
                                            responses.Add(MaxActivity.ModifyTask(userSession, requests[i], ref userAccess, ref resourceAccess));
                                            break;
                                        case "DeleteTask":
                                            responses.Add(MaxActivity.DeleteTask(userSession, requests[i]));
                                            break;
                                        case "HotlistUsers":
                                            responses.Add(MaxUser.HotlistUsers(userSession, requests[i], ref optionAccess, ref userAccess));
                                            break;
                                        case "TaskPriorityList":
                                            responses.Add(MaxActivity.TaskPriorityList(userSession, ref optionAccess));
                                            break;
                                        case "NewAppointment":
                                            responses.Add(MaxActivity.NewAppointment(userSession, requests[i], ref userAccess, ref sysUdfAccess));
                                            break;
                                        case "EditAppointment":
                                            responses.Add(MaxActivity.EditAppointment(userSession, requests[i], ref userAccess, ref sysUdfAccess, ref resourceAccess));
                                            break;
                                        case "MonthlyAppointments":
                                            responses.Add(MaxActivity.MonthlyAppointments(userSession, requests[i]));
                                            break;
                                        case "FreeTimeSearch":
                                            responses.Add(MaxActivity.FreeTimeSearch(userSession, requests[i], ref userAccess));
                                            break;
                                        case "InsertAppointment":
                                            // Handlers given ref response may write to it. For a
                                            // new envelope, however, response is rebuilt from the
                                            // responses list after the loop, which replaces any
                                            // such value.
                                            responses.Add(MaxActivity.InsertAppointment(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref userAccess, ref response));
                                            break;
                                        case "ModifyAppointment":
                                            responses.Add(MaxActivity.ModifyAppointment(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref userAccess));
                                            break;
                                        case "DeleteAppointment":
                                            responses.Add(MaxActivity.DeleteAppointment(userSession, requests[i], ref userAccess));
                                            break;
                                        case "AppointmentUsers":
                                            responses.Add(MaxUser.AppointmentUsers(userSession, requests[i], ref optionAccess, ref userAccess));
                                            break;
                                        case "AppointmentLocations":
                                            responses.Add(MaxActivity.AppointmentLocations(userSession));
                                            break;
                                        case "ClientSearch":
                                            responses.Add(MaxClient.ClientSearch(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "ClientAccountManagers":
                                            responses.Add(MaxUser.ClientAccountManagers(userSession, ref optionAccess, ref userAccess));
                                            break;
                                        case "ClientDefaultEntry":
                                            responses.Add(MaxClient.ClientDefaultEntry(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "NewCompany":
                                            responses.Add(MaxClient.NewCompany(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "NewContact":
                                            responses.Add(MaxClient.NewContact(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "NewIndividual":
                                            responses.Add(MaxClient.NewIndividual(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "ClientCategories":
                                            responses.Add(MaxClient.ClientCategories(userSession, ref udfAccess));
                                            break;
                                        case "InsertClient":
                                            responses.Add(MaxClient.InsertClient(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess, ref response));
                                            break;
                                        case "ModifyClient":
                                            responses.Add(MaxClient.ModifyClient(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "DeleteClient":
                                            responses.Add(MaxClient.DeleteClient(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "SearchMatchingClients":
                                            responses.Add(MaxClient.SearchMatchingClients(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "InsertNoteToMatchingClients":
                                            responses.Add(MaxClient.InsertNoteToMatchingClients(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;

                                        case "NoteSearch":
                                            responses.Add(MaxNote.NoteSearch(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref userAccess));
                                            break;
                                        case "InsertNote":
                                            responses.Add(MaxNote.InsertNote(userSession, requests[i], ref resourceAccess, ref userAccess));
                                            break;
                                        case "InsertAppointmentLogNote":
                                            responses.Add(MaxNote.InsertAppointmentLogNote(userSession, requests[i], ref resourceAccess, ref userAccess));
                                            break;
                                        case "ModifyNote":
                                            responses.Add(MaxNote.ModifyNote(userSession, requests[i], ref resourceAccess, ref userAccess));
                                            break;
                                        case "DeleteNote":
                                            responses.Add(MaxNote.DeleteNote(userSession, requests[i], ref userAccess));
                                            break;
                                        case "PhoneSubjects":
                                            responses.Add(MaxNote.PhoneSubjects(userSession, ref optionAccess));
                                            break;
                                        case "PhoneResults":
                                            responses.Add(MaxNote.PhoneResults(userSession, ref optionAccess));
                                            break;
                                        case "ClientNoteCategories":
                                            responses.Add(MaxNote.ClientNoteCategories(userSession, ref optionAccess));
                                            break;
                                        case "CSNoteCategories":
                                            responses.Add(MaxNote.CSNoteCategories(userSession, ref optionAccess));
                                            break;
                                        case "OpportunityNoteCategories":
                                            responses.Add(MaxNote.OpportunityNoteCategories(userSession, ref optionAccess));
                                            break;
                                        case "ClientDefaultNote":
                                            responses.Add(MaxNote.ClientDefaultNote(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref userAccess));
                                            break;
                                        case "CSDefaultNote":
                                            responses.Add(MaxNote.CSDefaultNote(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref userAccess));
                                            break;
                                        case "OpportunityDefaultNote":
                                            responses.Add(MaxNote.OpportunityDefaultNote(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref userAccess));
                                            break;
                                        case "DocumentSearch":
                                            // DocumentSearch is the only handler here given
                                            // appendData and sessionExpired, so it alone can turn
                                            // the reply into binary output. In that case the text
                                            // response is neither logged nor cached.
                                            responses.Add(MaxDocument.DocumentSearch(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref userAccess, ref appendData, ref sessionExpired));
                                            break;
                                        case "InsertDocument":
                                            // The uploaded bytes saved at the start reach only
                                            // InsertDocument and ModifyDocument.
                                            responses.Add(MaxDocument.InsertDocument(userSession, requests[i], ref resourceAccess, ref userAccess, ref uploadedData));
                                            break;
                                        case "ModifyDocument":
                                            responses.Add(MaxDocument.ModifyDocument(userSession, requests[i], ref resourceAccess, ref userAccess, ref uploadedData));
                                            break;
                                        case "DeleteDocument":
                                            responses.Add(MaxDocument.DeleteDocument(userSession, requests[i], ref userAccess));
                                            break;
                                        case "ClientDocumentCategories":
                                            responses.Add(MaxDocument.ClientDocumentCategories(userSession, ref optionAccess));
                                            break;
                                        case "CSDocumentCategories":
                                            responses.Add(MaxDocument.CSDocumentCategories(userSession, ref optionAccess));
                                            break;
                                        case "OpportunityDocumentCategories":
                                            responses.Add(MaxDocument.OpportunityDocumentCategories(userSession, ref optionAccess));
                                            break;
                                        case "ClientUdfDefinitions":
                                            responses.Add(MaxUdf.ClientUdfDefinitions(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "CSUdfDefinitions":
                                            responses.Add(MaxUdf.CSUdfDefinitions(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "OpportunityUdfDefinitions":
                                            responses.Add(MaxUdf.OpportunityUdfDefinitions(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "ClientSetUdfFilter":
                                            responses.Add(MaxUdf.ClientSetUdfFilter(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "CSSetUdfFilter":
                                            responses.Add(MaxUdf.CSSetUdfFilter(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "OpportunitySetUdfFilter":
                                            responses.Add(MaxUdf.OpportunitySetUdfFilter(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "ClientUdfList":
                                            responses.Add(MaxUdf.ClientUdfList(userSession, requests[i], ref udfAccess, ref userAccess, response));
                                            break;
                                        case "CSUdfList":
                                            responses.Add(MaxUdf.CSUdfList(userSession, requests[i], ref udfAccess, ref userAccess, response));
                                            break;
                                        case "OpportunityUdfList":
                                            responses.Add(MaxUdf.OpportunityUdfList(userSession, requests[i], ref udfAccess, ref userAccess, response));
                                            break;

                                        case "UdfItems":
                                            responses.Add(MaxUdf.UdfItems(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref userAccess));
                                            break;
                                        case "UdfUpdate":
                                            responses.Add(MaxUdf.UdfUpdate(userSession, requests[i], ref udfAccess, ref sysUdfAccess, response));
                                            break;
                                        case "CaseSearch":
                                            responses.Add(MaxCSCase.CaseSearch(userSession, requests[i], ref resourceAccess, ref optionAccess, ref udfAccess, ref sysUdfAccess, ref userAccess));
                                            break;
                                        case "CaseDefaultEntry":
                                            responses.Add(MaxCSCase.CaseDefaultEntry(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "NewCase":
                                            responses.Add(MaxCSCase.NewCase(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "InsertCase":
                                            responses.Add(MaxCSCase.InsertCase(userSession, requests[i], ref userAccess, ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref response));
                                            break;
                                        case "ModifyCase":
                                            responses.Add(MaxCSCase.ModifyCase(userSession, requests[i], ref userAccess, ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess));
                                            break;
                                        case "DeleteCase":
                                            responses.Add(MaxCSCase.DeleteCase(userSession, requests[i], ref userAccess));
                                            break;
                                        case "CaseOwnerList":
                                            responses.Add(MaxUser.CaseOwnerList(userSession, requests[i], ref optionAccess, ref userAccess));
                                            break;
                                        case "CaseStatusList":
                                            responses.Add(MaxCSCase.CaseStatusList(userSession, requests[i], ref optionAccess, ref userAccess));
                                            break;
                                        case "CaseTypeList":
                                            responses.Add(MaxCSCase.CaseTypeList(userSession, ref optionAccess));
                                            break;
                                        case "CaseReasonList":
                                            responses.Add(MaxCSCase.CaseReasonList(userSession, ref optionAccess));
                                            break;
                                        case "CaseOriginList":
                                            responses.Add(MaxCSCase.CaseOriginList(userSession, ref optionAccess));
                                            break;
                                        case "CaseQueueList":
                                            responses.Add(MaxCSCase.CaseQueueList(userSession, ref optionAccess));
                                            break;
                                        case "CaseFeeTypeList":
                                            responses.Add(MaxCSCase.CaseFeeTypeList(userSession, ref optionAccess));
                                            break;
                                        case "CaseNotificationOptions":
                                            responses.Add(MaxCSCase.CaseNotificationOptions(userSession, ref optionAccess, requests[i]));
                                            break;
                                        case "CaseEmailNotification":
                                            responses.Add(MaxCSCase.CaseEmailNotification(userSession, requests[i], ref udfAccess));
                                            break;
                                        case "OpportunitySearch":
                                            responses.Add(MaxOpportunity.OpportunitySearch(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "OpportunityDefaultEntry":
                                            responses.Add(MaxOpportunity.OpportunityDefaultEntry(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "OpportunityStatusList":
                                            // The three option lists share one handler. They
                                            // differ only in the list id, the name string passed
                                            // and the last flag, which is true only for the next
                                            // action list.
                                            responses.Add(MaxOpportunity.OpportunityOptionList(userSession, ref optionAccess, OptionListID.StatusList, "OpportunityStatusList", 0, false));
                                            break;
                                        case "OpportunityReasonList":
                                            responses.Add(MaxOpportunity.OpportunityReasonList(userSession, requests[i], ref optionAccess));
                                            break;
                                        case "OpportunityNextActionList":
                                            responses.Add(MaxOpportunity.OpportunityOptionList(userSession, ref optionAccess, OptionListID.NextActionList, "OpportunityNextActionList", 0, true));
                                            break;
                                        case "OpportunityStageList":
                                            responses.Add(MaxOpportunity.OpportunityOptionList(userSession, ref optionAccess, OptionListID.StageList, "OpportunityStageList", 0, false));
                                            break;
                                        case "InsertOpportunity":
                                            responses.Add(MaxOpportunity.InsertOpportunity(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess, ref response));
                                            break;
                                        case "ModifyOpportunity":
                                            responses.Add(MaxOpportunity.ModifyOpportunity(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "NewOpportunity":
                                            responses.Add(MaxOpportunity.NewOpportunity(userSession, requests[i], ref udfAccess, ref sysUdfAccess, ref resourceAccess, ref optionAccess, ref userAccess));
                                            break;
                                        case "DeleteOpportunity":
                                            responses.Add(MaxOpportunity.DeleteOpportunity(userSession, requests[i], ref udfAccess, ref userAccess));
                                            break;
                                        case "CurrencyList":
                                            responses.Add(MaxOpportunity.CurrencyList(userSession));
                                            break;
                                        case "OpportunityCompetitors":
                                            responses.Add(MaxOpportunity.OpportunityCompetitors(userSession, requests[i]));
                                            break;

                                        // An unknown Type gets an error response with
                                        // ERROR.TypeUnsupported and stops the remaining requests.
                                        default:
                                            bCloseConn = true;
                                            Dictionary<string, JsonNode> jsonResponse = new Dictionary<string, JsonNode>();
                                            jsonResponse.Add("Type", new JsonNode(reqType));
                                            jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession, "ERROR.TypeUnsupported")));
                                            responses.Add(new JsonNode(jsonResponse));
                                            break;
                                    }
                                }
                                catch
                                {
                                    // An exception from a handler adds no response for this
                                    // request and stops the rest. The envelope still returns the
                                    // responses gathered so far.
                                    bCloseConn = true;
                                }
                                // The check looks at the newest response overall. That may be one
                                // added by the Authenticate or ListAddressBooks passes when the
                                // current request added nothing. Example: with a session present
                                // and requests [Authenticate, CurrentUserInfo], an Authenticate
                                // response carrying an Error is still the newest after the
                                // Authenticate case, so CurrentUserInfo never runs.
                                if( responses.Count>0 && (responses[responses.Count-1]["Error"]!=null) )
                                    bCloseConn = true;
                            }
                        }
                    }
                    else
                    {
                        // No session: the types answered in the earlier passes are skipped, and
                        // every other request gets an error. It is ERROR.SessionTimeout, with
                        // sessionExpired set to 1, when a SessionID was sent, and ERROR.AuthError
                        // when none was.
                        for (int i = 0; i < numRequests; i++)
                        {
                            string reqType = JsonNode.getJsonString(requests[i], "Type");

                            switch (reqType)
                            {
                                case CLOSESESSION:
                                case AUTHENTICATE:
                                case LISTADDRESSBOOKS:
                                    break;
                                default:
                                    Dictionary<string, JsonNode> jsonResponse = new Dictionary<string, JsonNode>();
                                    jsonResponse.Add("Type", new JsonNode(reqType));
                                    if (sessionid != null)
                                    {
                                        sessionExpired = 1;
                                        jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession, "ERROR.SessionTimeout")));
                                    }
                                    else
                                    {
                                        jsonResponse.Add("Error", new JsonNode(DataModelResources.GetDataResponse(userSession, "ERROR.AuthError")));
                                    }
                                    responses.Add(new JsonNode(jsonResponse));
                                    break;
                            }
                        }
                    }

                    // bDoConnectionClose is set only in the branch where userSession is non-null,
                    // and only after every request has been dispatched.
                    if (bDoConnectionClose)
                    {
                        SessionManager.instance.closeSession(userSession.SessionID);
                    }

                    // Impersonation started by Authenticate, by the session restore or by
                    // ListAddressBooks is stopped once here, after every handler has run.
                    if (impersonated)
                    {
                        MaxAuthenticate.StopImpersonation();
                    }

                    // A duplicate keeps the stored text or the timeout text. Everything else is
                    // wrapped as an object with a single Responses array, for example
                    // {"Responses":[...]}.
                    if (!bIsDuplicateRequest)
                    {
                        Dictionary<string, JsonNode> jsonOut = new Dictionary<string, JsonNode>();
                        JsonNode jsonResponses = new JsonNode(responses);
                        jsonOut.Add("Responses", jsonResponses);
                        JsonNode responseNode = new JsonNode(jsonOut);
                        response = responseNode.ToString();
                    }
                }
            }
            catch (Exception e)
            {
                // Impersonation is also stopped on failure, so the thread does not keep the
                // impersonated identity after this request.
                if (impersonated)
                {
                    MaxAuthenticate.StopImpersonation();
                }
                response = "INTERNAL SERVER ERROR";
                // An exception message longer than one character becomes the response itself.
                // Otherwise the fixed internal error text is used.
                if (e.Message != null && e.Message.Length > 1)
                {
                    response = e.Message;
                    // In the translation dump mode, raw newlines in the message are turned into
                    // backslash-n escapes, so the returned message carries no raw line breaks.
                    if (AttributeMessageManager.instance.localizationMode == AttributeMessageStringCollection.LocalizationMode.DUMPEDFORTRANSLATION)
                        response = response.Replace("\n", "\\n");
                }
            }

            // A binary reply logs only its size, while a text reply logs its full text.
            if (appendData != null)
            {
                Logging.Write(userSession, appendData.Length + " bytes of data sent as a response");
            }
            else
            {
                Logging.Write(userSession, "Response sent: " + response);
            }

            // binary responses are not cached
            if ((curSequence.Length > 0) && (userSession != null) && (appendData == null))
                userSession["SYS_LastResponse"] = response;
            // The response is stored before the mutex is released, so a waiting duplicate that
            // takes the mutex finds it at once. The stored text still holds
            // backslash-r-backslash-n, and a duplicate reply goes through the same conversion
            // below, so the client gets identical text both times. The release runs after the
            // catch, so it covers the error path as well.
            if (requestMutex != null)
                requestMutex.ReleaseMutex();
            // Undoes the normalization done at the start: each backslash-r-backslash-n in the
            // response, wherever it came from, becomes backslash-n again.
            response = response.Replace("\\r\\n", "\\n");

            // Cache-Control no-transform asks intermediaries not to modify the body. The header is
            // added to the outgoing response of the current web operation.
            if (ApplicationSettings.instance.bNoTransform) 
            {
                OutgoingWebResponseContext context = WebOperationContext.Current.OutgoingResponse;
                context.Headers.Add(HttpResponseHeader.CacheControl, "no-transform");
            }

            return response;
        }

        /// <summary>
        /// Takes the session's lock mutex, creating and storing one on first use. With a positive
        /// timeout it waits that many seconds and returns false on failure, leaving requestMutex
        /// unchanged. With a timeout of 0 it tries once. If another request holds the mutex, a new
        /// Mutex is created, taken and stored in place of the old one, so the call returns true and
        /// later duplicates wait on the new mutex. The caller releases it on the same thread.
        /// </summary>
        private static bool LockSession(Session userSession, int timeoutSeconds, ref Mutex requestMutex)
        {
            if (userSession["SYS_LastResponseLock"] == null)
                userSession["SYS_LastResponseLock"] = new Mutex();
            Mutex theMutex = (Mutex)userSession["SYS_LastResponseLock"];
            bool success = false;
            try
            {
                // WaitOne takes milliseconds, so 180 seconds becomes 180000. Any exception from
                // WaitOne is swallowed and leaves success false.
                if (theMutex.WaitOne(timeoutSeconds * 1000))
                {
                    requestMutex = theMutex;
                    success = true;
                }
            }
            catch
            {
            }
            // new Mutex() is created unowned, so WaitOne on it returns at once. The old mutex
            // stays with its current holder and is no longer reachable through the session.
            if (!success && timeoutSeconds == 0)
            {
                // this happens when the user hammers cancel after a request and resends it 
                requestMutex = new Mutex();
                requestMutex.WaitOne();
                userSession["SYS_LastResponseLock"] = requestMutex;
                success = true;
            }
            return success;
        }
    }
}
