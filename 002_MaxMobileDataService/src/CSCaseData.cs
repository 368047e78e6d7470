/*
 * Turns a stored service case into a flat record of strings, ints and JSON nodes that a client
 * reads by field name. The constructor does nearly all the work. It resolves user values to ids
 * and display names, converts dates to numeric date strings, and builds the system UDF list. It
 * can also flag mandatory UDFs that are still empty. The sort helpers and the indexer only read
 * the stored fields. For new cases, callers run AddContactInfoForNewCase after construction to
 * fill the parent or contact. Before EmailList, PhoneList or Address are read, they run
 * AddAddressPhoneEmail over the whole result list; until then those fields come back as empty
 * strings.
 */
#region Using Statements

using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using Valraria.Data;
using Valraria.License;

#endregion

namespace MaxMobileDataService {
    #region CSCaseData

    /// <summary>
    /// Every value is converted once in the constructor, so the indexer only wraps a stored string
    /// in a JsonNode. The exceptions are the UDF, email, phone and address fields, which are
    /// already nodes and are returned as they are.
    /// </summary>
    public class CSCaseData : MaxSearchableData {
        #region Private member variables

        //these string are encoded for json output
        string m_key;
        /// <summary>
        /// Internal rather than private, so code elsewhere in the assembly can read it; the static
        /// helpers at the end of this class also overwrite it for new cases.
        /// </summary>
        internal string m_parentkey;
        string m_contactkey;
        string m_casenumber;

        /// <summary>
        /// The constructor may replace this with the server's default status for a new case, or
        /// reset it to 0 for a DefaultCSCaseEntry with no status name.
        /// </summary>
        int m_statuscode;
        int m_priority;
        int m_severity;

        int m_typecode;

        int m_reasoncode;

        int m_origincode;

        int m_queuecode;

        /// <summary>
        /// The amounts are formatted with the invariant culture, so the decimal separator is a
        /// period whatever the server culture is; for example 12.5 becomes "12.5", never "12,5".
        /// </summary>
        string m_fee;   // stored as as string to preserve the precision of floating point numbers.
        string m_billrate;
        string m_billabletime;

        int m_feetypecode;

        /// <summary>
        /// Holds the user id resolved from the case's AssignedTo value, or "" when that value is
        /// empty; the matching display name is in m_assignedtoname.
        /// </summary>
        string m_assignedto;    // the whole company or a single user

        /// <summary>
        /// Each date holds the result of a FormatUtility numeric date-time conversion; a new case
        /// with no response-time deadline stores "0" here.
        /// </summary>
        string m_deadlinedate;
        string m_createdate;
        string m_lastmodifydate;

        String m_subject;
        String m_caseresolvedby;
        string m_caseresolveddate;
        string m_caseownerid;

        String m_description;
        String m_solutionnote;

        // Contact_Key, Parent_Key and Parent_Name can come from 2 lists. We arbitrarily use
        // the one from cs_case.

        // for UDFs
        JsonNode m_udfvalues;

        // not directly from cs_case
        internal String m_contactname;
        internal String m_parentname;
        String m_assignedtoname;
        String m_caseownername;

        String m_statusname;
        String m_typename;
        String m_reasonname;
        String m_originname;
        String m_queuename;
        String m_feetypename;

        /// <summary>
        /// These stay null after construction; only AddAddressPhoneEmail sets them, and the indexer
        /// returns an empty string node while they are null.
        /// </summary>
        JsonNode m_EmailList;
        JsonNode m_PhoneList;
        JsonNode m_Address;
        #endregion
        #region Constructors

        // When bSearchingByKey is true, udfAccess and sysUdfAccess must not be null. They can be null when
        // bSearchingByKey is false.
        public CSCaseData( CSCase c, CSCaseAccess csAccess, Session userSession, ref UserAccess userAccess, ref ResourceAccess resAccess, ref OptionAccess optionAccess, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool bSearchingByKey, bool bNewCase, ref bool bMandatoryUdfs ) {
            // The session offset is unboxed straight to double, so the session entry must hold a
            // boxed double. It is negated when converting the create, modify and resolved dates
            // below.
            double offset = (double)userSession["SYS_TimeOffset"];
            string strTime;
            DateTime dtTime;

            // new case does not have a key yet--it will get one after being added to the database
            if (bNewCase) {
                m_key = "";
                m_parentkey = "";
                m_parentname = "";
                m_contactkey = "";
                m_contactname = "";

                m_casenumber = "";

                // An empty string from the response-time preference means there is no default
                // deadline, and the deadline becomes "0". Otherwise the parsed time is shifted by
                // UtcNow minus Now. For example, on a server at UTC+2 that difference is -2 hours,
                // so 10:00 local becomes 08:00 before formatting.
                if ((strTime = csAccess.GenerateDeadlineDateByResponseTimePreference()).Length > 0) {
                    dtTime = DateTime.Parse(strTime);
                    // add in TimeZone offset
                    dtTime = dtTime + (DateTime.UtcNow - DateTime.Now);
                    m_deadlinedate = FormatUtility.DateTimeToNumericDateTime(dtTime);
                }
                else
                    m_deadlinedate = "0";
            }
            else {
                // For an existing case, the keys, names and case number are copied from the stored
                // case. ParentKey is taken directly, while the other members are read through
                // .Value.
                m_key = c.Key;
                m_parentkey = c.ParentKey;
                m_parentname = c.ParentName.Value;
                m_contactkey = c.ContactKey.Value;
                m_contactname = c.ContactName.Value;

                m_casenumber = c.CaseNumber.Value;

                // The existing deadline is converted with a 0.0 offset, unlike the three dates
                // further down, which are shifted by -offset.
                m_deadlinedate = FormatUtility.DateTimeStringToNumericDateTime(c.DeadlineDate.Value, 0.0);
            }

            // These codes and names are read from the case for new and existing cases alike; the
            // fee amounts are turned into invariant strings here.
            m_statuscode = c.Status.Value;
            m_statusname = c.StatusName.Value;
            m_priority = c.Priority.Value;
            m_severity = c.Severity.Value;
            m_typecode = c.Type.Value;
            m_typename = c.TypeName.Value;
            m_reasoncode = c.Reason.Value;
            m_reasonname = c.ReasonName.Value;
            m_origincode = c.Origin.Value;
            m_originname = c.OriginName.Value;
            m_queuecode = c.Queue.Value;
            m_queuename = c.QueueName.Value;
            m_fee = c.Fee.Value.ToString( System.Globalization.CultureInfo.InvariantCulture );
            m_billrate = c.BillingRate.Value.ToString( System.Globalization.CultureInfo.InvariantCulture );
            m_billabletime = c.BillableTime.Value.ToString( System.Globalization.CultureInfo.InvariantCulture );
            m_feetypecode = c.FeeType.Value;
            m_feetypename = c.FeeTypeName.Value;

            // An empty AssignedTo skips both lookups. Otherwise the stored value is turned into a
            // user id first, and that id is used to fetch the display name.
            if (c.AssignedTo.Value.Length == 0) {
                m_assignedto = "";
                m_assignedtoname = "";
            }
            else {
                m_assignedto = MaxUser.GetUserID( c.AssignedTo.Value, userSession, ref userAccess );
                m_assignedtoname = MaxUser.GetUserDisplayName( m_assignedto, userSession, ref resAccess );
            }

            m_createdate = FormatUtility.DateTimeStringToNumericDateTime( c.CreationDate.Value, -offset );
            m_lastmodifydate = FormatUtility.DateTimeStringToNumericDateTime( c.LastModifyDate.Value, -offset );

            m_subject = c.Subject.Value;

            // Only the display name of the resolver is kept, not the id. If the id lookup returns
            // an empty string, the name is left empty instead of being looked up.
            if (c.ResolvedBy.Value.Length == 0)
                m_caseresolvedby = "";
            else {
                string userId = MaxUser.GetUserID( c.ResolvedBy.Value, userSession, ref userAccess );
                if (userId.Length > 0)
                    m_caseresolvedby = MaxUser.GetUserDisplayName( userId, userSession, ref resAccess );
                else
                    m_caseresolvedby = "";
            }

            m_caseresolveddate = FormatUtility.DateTimeStringToNumericDateTime( c.ResolvedDate.Value, -offset );

            // Both the owner id and the owner name are kept. The name lookup runs on whatever id
            // comes back, with no empty-id check as in the resolver branch.
            if (c.CaseOwner.Value.Length == 0) {
                m_caseownerid = "";
                m_caseownername = "";
            }
            else {
                m_caseownerid = MaxUser.GetUserID( c.CaseOwner.Value, userSession, ref userAccess );
                m_caseownername = MaxUser.GetUserDisplayName( m_caseownerid, userSession, ref resAccess );
            }

            m_description = c.Description.Value;

            // Reading the solution note needs another call through csAccess, so it happens only
            // when one case is requested by key; list searches get "".
            if (bSearchingByKey)
                m_solutionnote = csAccess.GetSolutionNote( c );
            else
                m_solutionnote = "";

            // When a new case has no status name, the default status code is fetched and turned
            // into a string. The option list is then scanned for an option whose FieldValue equals
            // it. For example, a default of 2 matches the option with FieldValue "2". If several
            // options match, the last one wins; if none match, the name stays empty.
            if (bNewCase) {
                // added new case clears status_name since we have to re-get the status code
                // collect setting again from the server since there is no status code
                if (m_statusname.Length == 0) {
                    // get the default setting
                    m_statuscode = csAccess.GetCSCaseDefaultStatus();
                    string sColumn = m_statuscode.ToString();
                    OptionList oList = MaxCSCase.GetCaseStatusOptionList( userSession, ref optionAccess );
                    foreach (Option ol in oList) {
                        if (ol.FieldValue == sColumn) {
                            m_statusname = ol.DisplayValue;
                        }
                    }
                }
            }
            else {
                // After using the SmartCase function to open a new activity in Smart Edit, if the
                // activity is cancelled, MaxMobile will request the case data again, and this causes
                // getStatusByCS process to be called. Since DefaultCSCaseEntry.Status == 0, we need to
                // clear the status.
                if ((c is DefaultCSCaseEntry) && m_statusname.Length == 0) {
                    m_statuscode = 0;
                }
            }

            // Do UDFs.

            const string FIELD_TYPE_ID = "Type_Id";
            const string FIELD_DESC = "Description";
            const string FIELD_VALUE = "Value";

            // Collects one JSON object per system UDF type; the objects built in the loop come
            // first in field order, then the placeholders for missing types.
            List<JsonNode> JsonUdfList = new List<JsonNode>();

            // fields that have no data will not be
            // in the list, so we have to track it
            // and add it in at the end.

            Dictionary<int, int> dictTypes = new Dictionary<int, int>();

            // Only the categories and products/services types are taken from the field list. The
            // Value is the table's friendly string when the field is an MxTable, and "" otherwise.
            foreach (MxField field in c.FieldList) {
                int iFieldType = field.OptionListId;

                switch (iFieldType) {
                case (int)SYSTEM_TYPEID_GENERAL.CATEGORIES:
                case (int)SYSTEM_TYPEID_GENERAL.PRODUCTS_SERVICES:
                    // Dictionary.Add throws ArgumentException if the same type id turns up twice
                    // in FieldList, so each handled type is expected at most once per case.
                    dictTypes.Add( iFieldType, 0 );

                    Dictionary<string, JsonNode> dict = new Dictionary<string, JsonNode>();
                    dict.Add( FIELD_TYPE_ID, new JsonNode( iFieldType.ToString() ) );
                    dict.Add( FIELD_DESC, new JsonNode( MaxUdf.GetSystemUdfName( iFieldType, userSession, ref udfAccess, ref sysUdfAccess ) ) );

                    JsonNode node = null;
                    if (field is MxTable) {
                        MxTable table = (MxTable)field;
                        node = new JsonNode( table.ToFriendlyString() );
                    }
                    else
                        node = new JsonNode( "" );

                    dict.Add( FIELD_VALUE, node );
                    JsonUdfList.Add( new JsonNode( dict ) );
                break;
                }
            }

            // not all types might exist, so we need to look up all of the types
            // that don't exist yet from our list
            foreach (SYSTEM_TYPEID_GENERAL type in Enum.GetValues( typeof( SYSTEM_TYPEID_GENERAL ) )) {
                // Every enum member that was not recorded above gets an entry with an empty Value.
                // Any member other than the two handled types is always added here, because the
                // first loop never records it.
                if (!dictTypes.ContainsKey( (int)type )) {
                    Dictionary<string, JsonNode> dict = new Dictionary<string, JsonNode>();
                    dict.Add( FIELD_TYPE_ID, new JsonNode( ((int)type).ToString() ) );
                    dict.Add( FIELD_DESC, new JsonNode( MaxUdf.GetSystemUdfName( (int)type, userSession, ref udfAccess, ref sysUdfAccess ) ) );
                    dict.Add( FIELD_VALUE, new JsonNode( "" ) );
                    JsonUdfList.Add( new JsonNode( dict ) );
                }
            }

            // The UDF list is wrapped once here, and the indexer returns this node directly
            // without further encoding.
            m_udfvalues = new JsonNode( JsonUdfList );

            // The contact information is left null here; AddAddressPhoneEmail fills it later in
            // one batch for a whole result list.
            m_EmailList = null;
            m_PhoneList = null;
            m_Address = null;

            // The mandatory-UDF check runs only for an existing case fetched by key. If udfAccess
            // is null it is created and written back through the ref, so the caller can reuse it.
            // The flag is set to true when a definition is mandatory, modifiable and has no field
            // value. It is never set to false here, so the caller's starting value stays
            // otherwise.
            if (!bNewCase) {
                if (bSearchingByKey) {
                    if (udfAccess == null)
                        udfAccess = MaxUdf.GetUdfAccess( userSession );

                    UdfDefinitionList udfStatus = udfAccess.ReadUdfDefinitionAndUdfList( c.Key, false );
                    foreach (UdfDefinition udf in udfStatus) {
                        if (udf.Field == null && udf.Mandatory && udf.Modifiable) {
                            bMandatoryUdfs = true;
                            break;
                        }
                    }
                }
            }
        }
        #endregion

        /// <summary>
        /// Identifies these records as case search results.
        /// </summary>
        public override string getSearchType() { return "CaseSearch"; }

        #region Overridden methods of MaxSearchableData

        #region GetSortFieldIndex
        // The index returned here will be passed to CompareByField.
        // Must return -1 if there is no such field name.
        public override int GetSortFieldIndex( string fieldName ) {
            // The match is exact and case-sensitive. Each name maps to a SORTFIELD ordinal; for
            // example "Case_Number" gives 2, which CompareByField turns back into
            // SORTFIELD.CASENUMBER.
            switch (fieldName) {
            case "Subject":
                return (int)SORTFIELD.SUBJECT;
            case "Parent_Name":
                return (int)SORTFIELD.PARENTNAME;
            case "Case_Number":
                return (int)SORTFIELD.CASENUMBER;
            case "Status_Name":
                return (int)SORTFIELD.STATUS;
            }
            return -1;
        }
        #endregion

        #region CompareByField

        // Returns -1, 0, 1 if caller < b, caller == b, caller > b.

        bool IsDigit( char d ) {
            // Only ASCII '0' to '9' count as digits here, unlike char.IsDigit, which also accepts
            // other Unicode decimal digits.
            return (('0' <= d) && (d <= '9'));
        }

        /// <summary>
        /// The trailing run of digits is stripped from each number, and the non-numeric prefixes
        /// are compared. If the prefixes are equal, the shorter string sorts first, so more digits
        /// means a larger number. Strings of equal length are compared as a whole. For example,
        /// "CS9" and "CS10" have the equal prefix "CS", and length 3 is less than 4, so the result
        /// is -1. A plain string comparison would put "CS10" first.
        /// </summary>
        int CompareCaseNumber( string cs0, string cs1 ) {
            int iCase0Prefix = cs0.Length;
            while ((iCase0Prefix > 0) && (IsDigit( cs0[iCase0Prefix - 1] )))
                --iCase0Prefix;
            int iCase1Prefix = cs1.Length;
            while ((iCase1Prefix > 0) && (IsDigit( cs1[iCase1Prefix - 1] )))
                --iCase1Prefix;
            int iComp = cs0.Substring( 0, iCase0Prefix ).CompareTo( cs1.Substring( 0, iCase1Prefix ) );
            if (iComp != 0)
                return iComp;

            if (cs0.Length < cs1.Length)
                return -1;
            else if (cs0.Length > cs1.Length)
                return 1;
            else
                return cs0.CompareTo( cs1 );

        }

        /// <summary>
        /// The cast throws InvalidCastException if b is not a CSCaseData. Subject, parent name and
        /// status name use string.CompareTo, and case numbers use CompareCaseNumber. An unknown
        /// index returns 0, so such records count as equal.
        /// </summary>
        public override int CompareByField( MaxSearchableData b, int fieldIndex ) {
            CSCaseData cs1 = (CSCaseData)b;

            switch ((SORTFIELD)fieldIndex) {
            case SORTFIELD.SUBJECT:
                return m_subject.CompareTo( cs1.m_subject );
            case SORTFIELD.PARENTNAME:
                return m_parentname.CompareTo( cs1.m_parentname );
            case SORTFIELD.CASENUMBER:
                return CompareCaseNumber( m_casenumber, cs1.m_casenumber );
            case SORTFIELD.STATUS:
                return m_statusname.CompareTo( cs1.m_statusname );
            default:
                return 0;
            }
        }
        #endregion

        #region indexer
        // this[] returns encoded strings
        public override JsonNode this[string fieldName] {   // MaxMobile doesn't send field name extensions
            // Integer codes are converted with ToString when they are read. An unknown field name
            // gives an empty-string node instead of throwing.
            get {
                string fieldValue = null;

                switch (fieldName) {
                case "Key":
                    fieldValue = m_key;
                    break;
                case "Parent_Key":
                    fieldValue = m_parentkey;
                    break;
                case "Contact_Key":
                    fieldValue = m_contactkey;
                    break;
                case "Case_Number":
                    fieldValue = m_casenumber;
                    break;
                case "Status_Code":
                    fieldValue = m_statuscode.ToString();
                    break;
                case "Priority":
                    fieldValue = m_priority.ToString();
                    break;
                case "Severity":
                    fieldValue = m_severity.ToString();
                    break;
                case "Type_Code":
                    fieldValue = m_typecode.ToString();
                    break;
                case "Reason_Code":
                    fieldValue = m_reasoncode.ToString();
                    break;
                case "Origin_Code":
                    fieldValue = m_origincode.ToString();
                    break;
                case "Queue_Code":
                    fieldValue = m_queuecode.ToString();
                    break;
                case "Fee":
                    fieldValue = m_fee;
                    break;
                case "BillRate":
                    fieldValue = m_billrate;
                    break;
                case "BillableTime":
                    fieldValue = m_billabletime;
                    break;
                case "Fee_Type_Code":
                    fieldValue = m_feetypecode.ToString();
                    break;
                case "Assigned_To":
                    fieldValue = m_assignedto;
                    break;
                case "Deadline_Date":
                    fieldValue = m_deadlinedate;
                    break;
                case "Create_Date":
                    fieldValue = m_createdate;
                    break;
                case "Last_Modify_Date":
                    fieldValue = m_lastmodifydate;
                    break;
                case "Subject":
                    fieldValue = m_subject;
                    break;
                case "Case_Resolved_By":
                    fieldValue = m_caseresolvedby;
                    break;
                case "Case_Resolved_Date":
                    fieldValue = m_caseresolveddate;
                    break;
                case "Case_Owner_Id":
                    fieldValue = m_caseownerid;
                    break;
                case "Description":
                    fieldValue = m_description;
                    break;
                case "SolutionNote":
                    fieldValue = m_solutionnote;
                    break;

                case "UdfValues":
                    // Don't add more encoding.
                    return m_udfvalues;


                // Not directly from cs_case

                case "Contact_Name":
                    fieldValue = m_contactname;
                    break;
                case "Parent_Name":
                    fieldValue = m_parentname;
                    break;
                case "Assigned_To_Name":
                    fieldValue = m_assignedtoname;
                    break;
                case "Case_Owner_Name":
                    fieldValue = m_caseownername;
                    break;
                case "Status_Name":
                    fieldValue = m_statusname;
                    break;
                case "Type_Name":
                    fieldValue = m_typename;
                    break;
                case "Reason_Name":
                    fieldValue = m_reasonname;
                    break;
                case "Origin_Name":
                    fieldValue = m_originname;
                    break;
                case "Queue_Name":
                    fieldValue = m_queuename;
                    break;
                case "Fee_Type_Name":
                    fieldValue = m_feetypename;
                    break;

                // The three contact fields return their stored node when AddAddressPhoneEmail
                // found an address book entry for this case; otherwise they fall through to an
                // empty string.
                case "EmailList":
                    if (m_EmailList == null)
                        fieldValue = "";
                    else
                        return m_EmailList;
                    break;

                case "PhoneList":
                    if (m_PhoneList == null)
                        fieldValue = "";
                    else
                        return m_PhoneList;
                    break;

                case "Address":
                    if (m_Address == null)
                        fieldValue = "";
                    else
                        return m_Address;
                    break;

                default:
                    fieldValue = "";
                    break;
                }

                return new JsonNode( fieldValue );
            }
        }
        #endregion

        // initializes the list of fields for this object type
        public static List<string> InitFields() {
            // A new list is built on each call. Every name in it has a matching case in the
            // indexer, so reading each listed field never hits the default branch.
            List<string> fields = new List<string>();
            fields.Add( "Key" );
            fields.Add( "Parent_Key" );
            fields.Add( "Contact_Key" );
            fields.Add( "Case_Number" );
            fields.Add( "Status_Code" );
            fields.Add( "Priority" );
            fields.Add( "Severity" );
            fields.Add( "Type_Code" );
            fields.Add( "Reason_Code" );
            fields.Add( "Origin_Code" );
            fields.Add( "Queue_Code" );
            fields.Add( "Fee" );
            fields.Add( "BillRate" );
            fields.Add( "BillableTime" );
            fields.Add( "Fee_Type_Code" );
            fields.Add( "Assigned_To" );
            fields.Add( "Deadline_Date" );
            fields.Add( "Create_Date" );
            fields.Add( "Last_Modify_Date" );
            fields.Add( "Subject" );
            fields.Add( "Case_Resolved_By" );
            fields.Add( "Case_Resolved_Date" );
            fields.Add( "Case_Owner_Id" );
            fields.Add( "Description" );
            fields.Add( "SolutionNote" );
            fields.Add( "UdfValues" );
            fields.Add( "Contact_Name" );
            fields.Add( "Parent_Name" );
            fields.Add( "Status_Name" );
            fields.Add( "Type_Name" );
            fields.Add( "Reason_Name" );
            fields.Add( "Origin_Name" );
            fields.Add( "Queue_Name" );
            fields.Add( "Fee_Type_Name" );
            fields.Add( "Assigned_To_Name" );
            fields.Add( "Case_Owner_Name" );
            fields.Add( "EmailList" );
            fields.Add( "PhoneList" );
            fields.Add( "Address" );

            return fields;
        }

        // dictionary of searchable fields
        private static Dictionary<string, SearchField> m_SearchFields = null;
        /// <summary>
        /// The dictionary is built on the first call and cached in a static field; later calls
        /// return the same instance. Where a second name is given, it differs from the dictionary
        /// key, which is the first constructor argument.
        /// </summary>
        public static Dictionary<string, SearchField> SearchFields()
        {
            if (m_SearchFields == null)
            {
                List<SearchField> sfList = new List<SearchField>();
                sfList.Add(new SearchField("Key", SFTYPE.KEY));
                sfList.Add(new SearchField("Case_Number", "CaseNumber", SFTYPE.STRING));
                sfList.Add(new SearchField("ParentKey", "Key", SFTYPE.KEY));
                sfList.Add(new SearchField("ContactKey", SFTYPE.STRING));
                sfList.Add(new SearchField("Status_Code", "Status", SFTYPE.NUMBER));
                sfList.Add(new SearchField("Type_Code", "Type", SFTYPE.NUMBER));
                sfList.Add(new SearchField("Reason_Code", "Reason", SFTYPE.NUMBER));
                sfList.Add(new SearchField("Origin_Code", "Origin", SFTYPE.NUMBER));
                sfList.Add(new SearchField("Queue_Code", "Queue", SFTYPE.NUMBER));
                sfList.Add(new SearchField("Assigned_To", "AssignedToUserId", SFTYPE.STRING));
                sfList.Add(new SearchField("Case_Owner_Id", "CaseOwnerUserId", SFTYPE.STRING));
                sfList.Add(new SearchField("Deadline_Date", "DeadlineDate", SFTYPE.DATE));
                sfList.Add(new SearchField("Last_Modify_Date", "LastModifyDate", SFTYPE.DATE));
                sfList.Add(new SearchField("Create_Date", "CreateDate", SFTYPE.DATE));
                sfList.Add(new SearchField("Case_Resolved_Date", "ResolvedDate", SFTYPE.DATE));
                sfList.Add(new SearchField("Parent_Name", "ParentName", SFTYPE.STRING, true));
                Dictionary<string, SearchField> fields = new Dictionary<string, SearchField>();
                foreach (SearchField sf in sfList)
                    fields.Add(sf.m_name, sf);
                // Dictionary.Add above throws if two search fields share a name, so each name in
                // the list must be unique.
                m_SearchFields = fields;
            }
            return m_SearchFields;
        }

        #region Private types, local variables and methods
        /// <summary>
        /// The ordinals 0 to 3 are the values that GetSortFieldIndex returns and CompareByField
        /// casts back.
        /// </summary>
        private enum SORTFIELD { SUBJECT, PARENTNAME, CASENUMBER, STATUS };
        /// <summary>
        /// The address book entry for parentKey is read, with at most 10 results. If exactly one
        /// entry is found, a company or individual becomes the parent. A contact sets the contact
        /// name and key and takes its own parent as the case's parent. Any other entry type leaves
        /// the case unchanged. With zero or several results, the raw key is stored as the parent
        /// and the name is blanked.
        /// </summary>
        internal static void AddContactInfoForNewCase( Session userSession, CSCaseData c, String parentKey ) {
            AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string sLoginString = (string)userSession["SYS_LoginString"];
            AbEntryAccess abAccess = abm.CreateAbEntryAccess( sLoginString );
            abAccess.PopulateFieldLabels = false;

            AbEntryList abList = abAccess.ReadList( MxSearchString.MakeKEY( parentKey ), 10 );

            if (abList.Count == 1) {
                AbEntry ab = abList[0];
                if (ab is Company || ab is Individual) {
                    c.m_parentkey = parentKey;
                    c.m_parentname = FormatUtility.AbNameFirstMiddleLast( ab );
                }
                else if (ab is Contact) {
                    Contact contact = (Contact)ab;
                    c.m_contactname = FormatUtility.AbNameFirstMiddleLast( contact );
                    // The contact key is converted with AbEntry.ToAbEntryKey, the same conversion
                    // AddAddressPhoneEmail applies before it matches keys.
                    c.m_contactkey = AbEntry.ToAbEntryKey( contact.Key );
                    c.m_parentname = contact.Parent.Value;
                    c.m_parentkey = contact.ParentKey.Value;
                }
            }
            else {
                c.m_parentkey = parentKey;
                c.m_parentname = "";
            }
        }

        /// <summary>
        /// One key is taken per case: the contact key if set, otherwise the parent key. Duplicates
        /// are dropped and cases with no key are skipped. The rest are combined into one OR search
        /// and read in a single full read. Each returned entry is turned into email, phone and
        /// address nodes, which are then assigned back to the cases. Every item in the list must be
        /// a CSCaseData, or the foreach cast throws.
        /// </summary>
        internal static void AddAddressPhoneEmail( Session userSession, List<MaxSearchableData> cases ) {
            // collect key set
            HashSet<string> keySet = new HashSet<string>();
            string sKey;
            foreach (CSCaseData c in cases ) {
                sKey = c.m_contactkey.Length > 0 ? c.m_contactkey : c.m_parentkey;
                if (sKey.Length > 0) {
                    sKey = AbEntry.ToAbEntryKey( sKey );
                    if (!keySet.Contains( sKey ))
                        keySet.Add( sKey );
                }
            }

            // create string array
            string[] keyArray = new string[keySet.Count];
            int i = 0;
            foreach (string s in keySet) {
                keyArray[i++] = MxSearchString.MakeKEY(s);
            }

            string searchString = MxSearchString.MakeOR( keyArray );

            AddressBookMaster abm = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            string sLoginString = (string)userSession["SYS_LoginString"];
            AbEntryAccess abAccess = abm.CreateAbEntryAccess( sLoginString );
            abAccess.PopulateFieldLabels = false;

            // The full read includes the system UDF type ids from MaxClient, and 0 is passed as
            // the last argument, where the single-entry read above passes 10.
            AbEntryList abList = abAccess.ReadListFull( searchString, MaxClient.GetSystemUdfTypeIds( true ), 0 );
            Dictionary<string, JsonNode> EmailLists = new Dictionary<string, JsonNode>();
            Dictionary<string, JsonNode> PhoneLists = new Dictionary<string, JsonNode>();
            Dictionary<string, JsonNode> AddressLists = new Dictionary<string, JsonNode>();


            foreach (AbEntry ab in abList) {
                List<JsonNode> EmailList = new List<JsonNode>();
                List<JsonNode> PhoneList = new List<JsonNode>();
                List<JsonNode> AddressList = new List<JsonNode>();

                string strKey = AbEntry.ToAbEntryKey( ab.Key );
                // Only the three email field types are taken from the field list. Each address is
                // paired with the description property that belongs to its slot.
                foreach (MxField field in ab.FieldList) {
                    switch (field.OptionListId) {
                    case (int)SYSTEM_TYPEID_AB.EMAIL1:
                    case (int)SYSTEM_TYPEID_AB.EMAIL2:
                    case (int)SYSTEM_TYPEID_AB.EMAIL3:
                        string sAddr = null;
                        string sDesc = null;
                        if (field.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL1)
                        {
                            sAddr = field.ToFriendlyString();
                            sDesc = ab.EmailAddress1Description.Value;
                        }
                        else if (field.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL2)
                        {
                            sAddr = field.ToFriendlyString();
                            sDesc = ab.EmailAddress2Description.Value;
                        }
                        else if (field.OptionListId == (int)SYSTEM_TYPEID_AB.EMAIL3)
                        {
                            sAddr = field.ToFriendlyString();
                            sDesc = ab.EmailAddress3Description.Value;
                        }
                        // Empty or missing addresses are left out, so the email array holds only
                        // slots that have a value.
                        if (sAddr != null && sAddr.Length > 0)
                        {
                            Dictionary<string, JsonNode> dict = new Dictionary<string, JsonNode>();
                            dict.Add("Desc", new JsonNode(sDesc));
                            dict.Add("Addr", new JsonNode(sAddr));
                            EmailList.Add( new JsonNode(dict) );
                        }
                        break;
                    }
                }

                // The four fixed phone slots are added in order, and AddPhone drops any slot whose
                // number is empty.
                AddPhone( PhoneList, ab.Phone1Description.Value, ab.Phone1.Value, ab.Phone1Extension.Value );
                AddPhone( PhoneList, ab.Phone2Description.Value, ab.Phone2.Value, ab.Phone2Extension.Value );
                AddPhone( PhoneList, ab.Phone3Description.Value, ab.Phone3.Value, ab.Phone3Extension.Value );
                AddPhone( PhoneList, ab.Phone4Description.Value, ab.Phone4.Value, ab.Phone4Extension.Value );

                AddressList.Add( new JsonNode( ab.CurrentAddress.AddressLine1.Value ) );
                AddressList.Add( new JsonNode( ab.CurrentAddress.AddressLine2.Value ) );
                AddressList.Add( new JsonNode( ab.CurrentAddress.City.Value ) );
                AddressList.Add( new JsonNode( ab.CurrentAddress.Country.Value ) );
                AddressList.Add( new JsonNode( ab.CurrentAddress.StateProvince.Value ) );
                AddressList.Add( new JsonNode( ab.CurrentAddress.ZipCode.Value ) );

                JsonNode emailNode = new JsonNode( EmailList );
                JsonNode phoneNode = new JsonNode( PhoneList );
                JsonNode addrNode = new JsonNode( AddressList );

                // If the same key comes back more than once, the first entry's nodes are kept and
                // later ones are ignored.
                if (!EmailLists.ContainsKey( strKey )) {
                    EmailLists.Add( strKey, emailNode );
                    PhoneLists.Add( strKey, phoneNode );
                    AddressLists.Add( strKey, addrNode );
                }
            }

            // The key is chosen again just as in the first loop. Cases whose key matched no entry
            // keep null lists. Cases that share a contact or parent get the same node instances.
            foreach (CSCaseData c in cases) {
                string sKeyValue = c.m_contactkey.Length > 0 ? c.m_contactkey : c.m_parentkey;
                sKeyValue = AbEntry.ToAbEntryKey( sKeyValue );
                if (EmailLists.ContainsKey( sKeyValue )) {
                    c.m_EmailList = EmailLists[sKeyValue];
                    c.m_PhoneList = PhoneLists[sKeyValue];
                    c.m_Address = AddressLists[sKeyValue];
                }
            }
        }

        /// <summary>
        /// An entry is added only when a phone number is present; the description and extension are
        /// stored even when they are empty.
        /// </summary>
        private static void AddPhone( List<JsonNode> PhoneList, string sDesc, string sPhone, string sExtension )
        {
            if (sPhone != null && sPhone.Length > 0)
            {
                Dictionary<string, JsonNode> dict = new Dictionary<string, JsonNode>();
                dict.Add( "Desc", new JsonNode( sDesc) );
                dict.Add( "Phone", new JsonNode( sPhone ) );
                dict.Add( "Ext", new JsonNode( sExtension ) );
                PhoneList.Add( new JsonNode( dict ) );
            }
        }

        #endregion
        #endregion
    }
    #endregion
}
