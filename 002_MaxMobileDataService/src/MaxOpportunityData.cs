/*
 * Builds a flattened, read-only view of one opportunity for search results. The constructor reads
 * values from an Opportunity and its related address-book, currency, user and UDF data, and stores
 * them as strings, numbers or JsonNodes. It then nulls the five access references it stored. The
 * caller's requested-field list gates most of the costlier reads through IsFieldWanted, and the
 * search-by-key flag enables lookups that are made only when a single record is fetched.
 * Afterwards the string indexer serves each value by name, and GetSortFieldIndex with
 * CompareByField lets a caller sort these objects by parent name, objective, revenue or close
 * date.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Valraria.Data;
using System.Globalization;

using MaxMobileRelayService;

namespace MaxMobileDataService
{
    /// <summary>
    /// One instance per opportunity row. Every value is computed once in the constructor, so the
    /// indexer and comparisons are plain field reads with no further data access.
    /// </summary>
    public class MaxOpportunityData : MaxSearchableData
    {
        /// <summary>
        /// Field names used as indexer keys, as entries in the requested-field list, and as sort
        /// field names. The strings are what callers request; several name a value that differs
        /// from the constant's wording, for example Owner_Id returns a display name and Stage
        /// returns the rating.
        /// </summary>
        public const string OPPORTUNITY_FIELD_KEY = "Key";
        public const string OPPORTUNITY_FIELD_EMAIL_LIST = "EmailList";
        public const string OPPORTUNITY_FIELD_PHONE_LIST = "PhoneList";
        public const string OPPORTUNITY_FIELD_ADDRESS = "Address";
        public const string OPPORTUNITY_FIELD_PARENT_NAME = "Comp_Client_Name";
        public const string OPPORTUNITY_FIELD_STRATEGY_NAME = "Strategy_Name";
        public const string OPPORTUNITY_FIELD_STRATEGY_SCHEDULED = "Strategy_Scheduled";
        public const string OPPORTUNITY_FIELD_STRATEGY_DESC = "Strategy_Description";
        public const string OPPORTUNITY_FIELD_PARTNERS = "Partners";
        public const string OPPORTUNITY_FIELD_COMPETITORS = "Competitors";
        public const string OPPORTUNITY_FIELD_LOST_TO_NAME = "LostCompetitorName";
        public const string OPPORTUNITY_FIELD_LOST_TO_KEY = "LostCompetitorKey";
        public const string OPPORTUNITY_FIELD_CURRENCY = "Revenue_Currency";
        public const string OPPORTUNITY_FIELD_TEAM_NAME = "Team_Name";
        public const string OPPORTUNITY_FIELD_TEAM_LEADER = "Owner_Id";
        public const string OPPORTUNITY_FIELD_PARENT_KEY = "ParentKey";
        public const string OPPORTUNITY_FIELD_READONLY = "ReadOnly";
        public const string OPPORTUNITY_FIELD_MODIFYBASIC = "ModifyBasic";
        public const string OPPORTUNITY_FIELD_CONTACT_NAME = "Contact_Name";
        public const string OPPORTUNITY_FIELD_STATUS_NAME = "StatusName";
        public const string OPPORTUNITY_FIELD_STATUS = "Status";
        public const string OPPORTUNITY_FIELD_OBJECTIVE = "Objective";
        public const string OPPORTUNITY_FIELD_REASON = "Reason_Code";
        public const string OPPORTUNITY_FIELD_REASON_DESC = "Reason_Desc";
        public const string OPPORTUNITY_FIELD_CLOSE_PROB = "Probability_Closing";
        public const string OPPORTUNITY_FIELD_STAGE = "Stage";
        public const string OPPORTUNITY_FIELD_COST = "Cost";
        public const string OPPORTUNITY_FIELD_FORECAST_REVENUE = "Forecast_Revenue";
        public const string OPPORTUNITY_FIELD_START_DATE = "Start_Date";
        public const string OPPORTUNITY_FIELD_CLOSE_DATE = "Close_Date";
        public const string OPPORTUNITY_FIELD_ACTUAL_REVENUE = "Actual_Revenue";
        public const string OPPORTUNITY_FIELD_CREATE_DATE = "Create_Date";
        public const string OPPORTUNITY_FIELD_COMMENT = "Comment";
        public const string OPPORTUNITY_FIELD_COMPLETION_COMMENT = "Completion_Comment";
        public const string OPPORTUNITY_FIELD_NEXT_ACTION = "NextAction";
        public const string OPPORTUNITY_FIELD_CONTACT_KEY = "ContactKey";
        public const string OPPORTUNITY_FIELD_REVENUE = "Revenue";
        public const string OPPORTUNITY_FIELD_UDFVALUES = "UdfValues";
        
        /// <summary>
        /// Ordinals returned by GetSortFieldIndex and cast back in CompareByField, so the two
        /// methods must stay in step.
        /// </summary>
        enum SORTFIELD { PARENTNAME, OBJECTIVE, REVENUE, CLOSE_DATE };

        /// <summary>
        /// Names the caller asked for; IsFieldWanted checks it to decide which optional lookups run
        /// during construction.
        /// </summary>
        private List<string> m_RequestedFields;
        /// <summary>
        /// When true, the constructor also makes the per-record reads for strategy description,
        /// schedule state, reason description, partners, competitors and mandatory UDFs.
        /// </summary>
        private bool m_bSearchByKey;

        /// <summary>
        /// Used only while the constructor runs and nulled at its end; no other member of the class
        /// reads them afterwards.
        /// </summary>
        private Opportunity m_Opportunity;
        private OpportunityAccess m_OppAccess;
        private AbEntryAccess m_AbEntryAccess;
        private CurrencyAccess m_CurrencyAccess;
        private Session m_UserSession;

        /// <summary>
        /// Stay null when none of the email, phone or address fields is requested, and the indexer
        /// then returns null for them.
        /// </summary>
        private JsonNode m_EmailList;
        private JsonNode m_PhoneList;
        private JsonNode m_Address;

        /// <summary>
        /// Strategy data; m_StrategyScheduled holds "1" or "0" as text.
        /// </summary>
        private string m_StrategyName;
        private string m_StrategyDescription;
        private string m_StrategyScheduled;
        private string m_nextAction;

        private JsonNode m_Partners;
        private JsonNode m_Competitors;

        private string m_LostToName;
        private string m_LostToKey;

        private string m_RevenueCurrency;

        /// <summary>
        /// Permission flags kept as text: "0" allows the action and "1" denies it, matching how
        /// InitReadOnly derives them.
        /// </summary>
        private string m_ReadOnly;
        private string m_ModifyBasic;

        private string m_TeamLeader;

        /// <summary>
        /// Array of objects with Type_Id, Description and Value keys, built only when UdfValues is
        /// requested; otherwise it stays null.
        /// </summary>
        JsonNode m_udfvalues;
        
        private string m_ParentKey;
        private string m_ParentName;
        private string m_key;

        private string m_teamName;
        private string m_contactName;
        private string m_statusName;

        /// <summary>
        /// Numeric status. Both the Revenue indexer case and revenue sorting pick actual revenue
        /// when it equals 3 and forecast revenue otherwise.
        /// </summary>
        private int m_status;
        private string m_objective;

        private string m_reason;
        private string m_reasonName;

        private string m_probabilityClosing;
        private string m_rating;
        private string m_cost;
        /// <summary>
        /// Kept as doubles so revenue sorting compares numbers; the indexer formats them with the
        /// invariant culture.
        /// </summary>
        private double m_forecastRevenue;
        private double m_actualRevenue;
        private string m_comment;
        private string m_completionComment;

        private string m_contactKey;
        
        /// <summary>
        /// Already passed through FormatDate (or set directly for a new entry); an empty string
        /// means the source date could not be parsed.
        /// </summary>
        private string m_startDate;
        private string m_closeDate;
        private string m_createDate;

        /// <summary>
        /// Lazily built, process-wide cache shared by all instances and filled on the first
        /// SearchFields call.
        /// </summary>
        private static Dictionary<string, SearchField> m_SearchFields;

        /// <summary>
        /// A non-null sParentKeyForNewEntry marks a new, unsaved opportunity. The access objects
        /// passed by ref may be created or replaced inside the helpers and handed back, so the
        /// caller can reuse them for the next record. bMandatoryUdfs is only ever raised to true
        /// here, never reset.
        /// </summary>
        public MaxOpportunityData(List<string> RequestedFields, Opportunity Opportunity,
                                    Session userSession, OpportunityAccess oppAccess, AbEntryAccess abEntryAccess, CurrencyAccess CurrencyAccess,
                                    ref ResourceAccess resAccess, ref UserAccess userAccess, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess,
                                    bool bSearchByKey, string sParentKeyForNewEntry, ref bool bMandatoryUdfs)
        {
            // Must be set before any Init call because each one consults IsFieldWanted, which
            // reads this list.
            m_RequestedFields = RequestedFields;
            m_bSearchByKey = bSearchByKey;

            // These five references must be in place before the Init helpers run, since they read
            // the opportunity and query through the access objects.
            m_Opportunity = Opportunity;
            m_OppAccess = oppAccess;
            m_AbEntryAccess = abEntryAccess;
            m_CurrencyAccess = CurrencyAccess;
            m_UserSession = userSession;

            // The order matters. InitBasicFields sets m_ParentKey and m_ParentName, which later
            // steps and sorting read. InitMandatoryUdfs must run before the access objects are
            // cleared because it reads m_Opportunity.Key.
            InitBasicFields(userSession, ref userAccess, ref resAccess, sParentKeyForNewEntry);

            // Partners, competitors and contact details read m_Opportunity and the access objects
            // but none of the fields InitBasicFields fills, so these calls work on raw opportunity
            // data.
            InitPartnersCompetitors();
            InitContactFields();

            InitSystemUdfValues(userSession, ref udfAccess, ref sysUdfAccess);

            // InitReadOnly uses m_UserSession and m_OppAccess, so it has to come before the
            // references are nulled below.
            InitReadOnly(ref userAccess);
            
            InitMandatoryUdfs(userSession, ref udfAccess, sParentKeyForNewEntry != null, bSearchByKey, ref bMandatoryUdfs);     

            // Releasing the references keeps the object limited to extracted values, so a long
            // search result list holds only those values and not the full records or access
            // objects.
            m_Opportunity = null;
            m_OppAccess = null;
            m_AbEntryAccess = null;
            m_CurrencyAccess = null;
            m_UserSession = null;
        }

        /// <summary>
        /// Raises bMandatoryUdfs when an existing opportunity fetched by key has at least one UDF
        /// definition with no Field value that is both mandatory and modifiable. New entries and
        /// list searches leave the flag untouched.
        /// </summary>
        private void InitMandatoryUdfs(Session userSession, ref UdfAccess udfAccess, bool bNewOpportunity,
                                             bool bSearchingByKey, ref bool bMandatoryUdfs)
        {
            if (!bNewOpportunity)
            {
                if (bSearchingByKey)
                {
                    // Creates the UDF access lazily and writes it back through ref, so later
                    // records in the same request reuse it.
                    if (udfAccess == null)
                        udfAccess = MaxUdf.GetUdfAccess(userSession);
                    
                    UdfDefinitionList UdfDefList = udfAccess.ReadUdfDefinitionAndUdfList(m_Opportunity.Key, false);

                    foreach (Valraria.Data.UdfDefinition ud in UdfDefList)
                    {
                        // Any single qualifying definition is enough; the loop keeps going but
                        // only ever sets the flag true, so the result is the same whatever the
                        // order.
                        if ((ud.Field == null) &&
                            ud.Mandatory && ud.Modifiable)
                        {
                            bMandatoryUdfs = true;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds the list of system UDF entries. It first emits the opportunity-specific system
        /// fields present on the record with their values, then adds blank entries for every
        /// SYSTEM_TYPEID_OPP and SYSTEM_TYPEID_GENERAL id not yet seen, so the client always gets a
        /// description for each system id.
        /// </summary>
        private void InitSystemUdfValues(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess)
        {
            if (!IsFieldWanted(OPPORTUNITY_FIELD_UDFVALUES))
                return;
            
            List<JsonNode> UdfValueList = new List<JsonNode>();
            // Records which system ids were emitted from the field list; only the value 0 is
            // stored, so it acts as a set.
            Dictionary<int, int> LookupTable = new Dictionary<int, int>();
            
            // Get the system oriented udfs set for this opportunity
            foreach (Valraria.Data.MxField f in m_Opportunity.FieldList)
            {
                int iOptionListId = f.OptionListId;

                // Only these three opportunity system ids are taken from the field list; every
                // other field is skipped.
                if ((iOptionListId != (int)SYSTEM_TYPEID_OPP.EXPECTED_SAL_PCT) &&
                    (iOptionListId != (int)SYSTEM_TYPEID_OPP.EXPECTED_SAL_DAYS) &&
                    (iOptionListId != (int)SYSTEM_TYPEID_OPP.DAYS_IN_SALE))
                    continue;

                LookupTable.Add(iOptionListId, 0);
                
                Dictionary<string, JsonNode> j = new Dictionary<string, JsonNode>();
                
                j.Add("Type_Id", new JsonNode(iOptionListId.ToString()));
                // Descriptions are resolved per id through MaxUdf, which may create either UDF
                // access and pass it back through ref.
                j.Add("Description", new JsonNode(MaxUdf.GetSystemUdfName(iOptionListId, userSession, ref udfAccess, ref sysUdfAccess)));

                JsonNode nodeValue = null;
                // Only table-typed fields carry a displayable value here; any other field type
                // with a matching id is listed with an empty Value.
                if (f is Valraria.Data.MxTable)
                {
                    Valraria.Data.MxTable fTable = (Valraria.Data.MxTable)f;
                    nodeValue = new JsonNode(fTable.ToFriendlyString());
                }
                else
                {
                    nodeValue = new JsonNode("");
                }
                j.Add("Value", nodeValue);

                UdfValueList.Add(new JsonNode(j));
            }

            // Add any opp system udfs that the opportunity does not have in its field list
            foreach (object o in Enum.GetValues(typeof(SYSTEM_TYPEID_OPP)))
            {
                // Skips ids already emitted from the record's own fields, so each of those three
                // appears once, with its real value.
                if (!LookupTable.ContainsKey((int)o))
                {
                    Dictionary<string, JsonNode> j = new Dictionary<string, JsonNode>();

                    j.Add("Type_Id", new JsonNode(((int)o).ToString()));
                    j.Add("Description", new JsonNode(MaxUdf.GetSystemUdfName((int)o, userSession, ref udfAccess, ref sysUdfAccess)));
                    j.Add("Value", new JsonNode(""));

                    UdfValueList.Add(new JsonNode(j));
                }
            }

            // Some system udfs are general to contacts and projects and opportunities .. add missing ones
            foreach (object o in Enum.GetValues(typeof(SYSTEM_TYPEID_GENERAL)))
            {
                // The lookup table holds only ids that passed the three-id filter above, so a
                // general id is skipped only when its numeric value equals one of those.
                if (!LookupTable.ContainsKey((int)o))
                {
                    Dictionary<string, JsonNode> j = new Dictionary<string, JsonNode>();

                    j.Add("Type_Id", new JsonNode(((int)o).ToString()));
                    j.Add("Description", new JsonNode(MaxUdf.GetSystemUdfName((int)o, userSession, ref udfAccess, ref sysUdfAccess)));
                    j.Add("Value", new JsonNode(""));

                    UdfValueList.Add(new JsonNode(j));
                }
            }
            m_udfvalues = new JsonNode(UdfValueList);
        }

        /// <summary>
        /// Copies the scalar opportunity values and formats dates, adding the costlier reads only
        /// when requested or when searching by key. For a new entry it then clears the key, stamps
        /// a creation time, and resolves the parent from sParentKeyForNewEntry.
        /// </summary>
        private void InitBasicFields(Session userSession, ref UserAccess userAccess, ref ResourceAccess resAccess, string sParentKeyForNewEntry)
        {
            // Defaults to empty so the field is defined even when the strategy read below is
            // skipped.
            m_StrategyDescription = "";

            m_nextAction = m_Opportunity.NextAction.Value;

            if (m_bSearchByKey && (m_Opportunity.Strategy.Value != "") && IsFieldWanted(OPPORTUNITY_FIELD_STRATEGY_DESC))
            {
                OpportunityStrategy oppStrategy = m_OppAccess.ReadOpportunityStrategy(m_Opportunity.Key);
                m_StrategyDescription = oppStrategy.Description.Value;
            }

            m_StrategyName = m_Opportunity.StrategyName.Value;
            // Compares the literal text returned for an opportunity without a strategy and swaps
            // in the session's localized version of the same message key.
            if (m_StrategyName == "(not using a strategy)")
            {
                // Localize this string
                m_StrategyName = Message.GetMessage(userSession, "(not using a strategy)");
            }

            // Stays "0" unless a strategy exists, the record was fetched by key and either the
            // scheduled flag or next action was requested.
            m_StrategyScheduled = "0";
            if (m_bSearchByKey && m_Opportunity.Strategy.Value != "")
            {
                if (IsFieldWanted(OPPORTUNITY_FIELD_STRATEGY_SCHEDULED) ||
                    IsFieldWanted(OPPORTUNITY_FIELD_NEXT_ACTION))
                {
                    // If scheduled we need to use estimated next action, not next action
                    bool bIsScheduled = m_OppAccess.ReadIsOpportunityScheduled(m_Opportunity.Key);

                    m_StrategyScheduled = (bIsScheduled ? "1" : "0");

                    // An explicit next action wins; the estimated one is used only when the
                    // opportunity is scheduled and the stored next action is empty.
                    if (bIsScheduled && (m_nextAction.Length == 0))
                    {
                        m_nextAction = m_Opportunity.EstimatedNextAction.Value;
                    }
                }
            }

            m_reason = m_Opportunity.Reason.Value.ToString();
            m_status = m_Opportunity.Status.Value;

            m_reasonName = "";
            if (m_bSearchByKey && IsFieldWanted(OPPORTUNITY_FIELD_REASON_DESC))
            {
                // Reason text depends on both code and status, so both must be read first.
                m_reasonName = MaxOpportunity.ConvertReasonCode(userSession, m_reason, m_status);
            }

            m_RevenueCurrency = "";
            if ((m_Opportunity.RevenueCurrencyKey.Value.Length > 0) && IsFieldWanted(OPPORTUNITY_FIELD_CURRENCY))
            {
                // Looks up the currency by its key with a result limit of 1; if nothing comes back
                // the currency stays empty.
                CurrencyList cList = m_CurrencyAccess.ReadList(MxSearchString.MakeKEY(m_Opportunity.RevenueCurrencyKey.Value), 1);
                if (cList.Count > 0)
                {
                    m_RevenueCurrency = cList[0].ShortName.Value;
                }
            }

            m_TeamLeader = "";
            if (IsFieldWanted(OPPORTUNITY_FIELD_TEAM_LEADER))
            {
                if (m_Opportunity.TeamLeader.Value.Length > 0)
                {
                    // Resolves the stored team-leader value to a user ID, then to a display name,
                    // reusing and possibly creating the user and resource access objects.
                    m_TeamLeader = MaxUser.GetUserDisplayName(MaxUser.GetUserID(m_Opportunity.TeamLeader.Value, m_UserSession, ref userAccess), m_UserSession, ref resAccess);
                }
                else
                {
                    // The owner is set to me if blank
                    m_TeamLeader = MaxUser.getCurrentUser(m_UserSession, ref userAccess).DisplayName;
                }
            }

            // Each date is normalized to noon of its day and shifted by the session offset (see
            // FormatDate), so the three values share one format.
            m_startDate = FormatDate(m_Opportunity.StartDate, userSession);
            m_closeDate = FormatDate(m_Opportunity.DisplayCloseDate, userSession);
            m_createDate = FormatDate(m_Opportunity.CreationDate, userSession);

            m_key = m_Opportunity.Key;
            m_teamName = m_Opportunity.TeamName.Value;
            m_contactName = m_Opportunity.ContactName.Value;
            m_statusName = m_Opportunity.StatusName.Value;

            m_objective = m_Opportunity.Objective.Value;

            m_probabilityClosing = m_Opportunity.ProbabilityClosing.Value.ToString();
            m_rating = m_Opportunity.Rating.Value;
            // Cost is formatted with the invariant culture so the decimal separator does not
            // depend on the server's locale.
            m_cost = m_Opportunity.Cost.Value.ToString(CultureInfo.InvariantCulture);
            m_forecastRevenue = m_Opportunity.ForecastRevenue.Value;
            m_actualRevenue = m_Opportunity.ActualRevenue.Value;
            m_comment = m_Opportunity.Comment.Value;
            m_completionComment = m_Opportunity.CompletionComment.Value;

            m_contactKey = m_Opportunity.ContactKey.Value;

            m_ParentKey = m_Opportunity.ParentKey;
            m_ParentName = m_Opportunity.ParentName.Value;

            // For New Opportunities ...
            if (sParentKeyForNewEntry != null)
            {
                // A new opportunity has no key yet; an empty Key tells the client the record is
                // unsaved.
                m_key = "";

                // The session value SYS_TimeOffset is read as a double number of hours; the
                // creation stamp is the current clock adjusted by that many hours and formatted
                // like the other dates.
                double lTimeOffset = (double)userSession["SYS_TimeOffset"];
                DateTime dt = DateTime.Now + (DateTime.Now - DateTime.UtcNow);
                dt = dt.AddHours(-1 * lTimeOffset);
                m_createDate = FormatUtility.DateTimeToNumericDateTime(dt);

                // Client calculated displayname benefits from a read after search
                try
                {
                    // Reads the given parent entry. If it is a Contact, the opportunity's parent
                    // becomes that contact's own parent, and that entry is read again so its name
                    // can be taken from the Company or Individual type below.
                    AbEntryList entryList = m_AbEntryAccess.ReadList(MxSearchString.MakeKEY(sParentKeyForNewEntry), 1);
                    if (entryList.Count == 1)
                    {
                        AbEntry e = entryList[0];

                        if (e is Contact)
                        {
                            Contact c = (Contact)e;

                            m_ParentKey = c.ParentKey.Value;
                            m_ParentName = c.Parent.Value;

                            entryList = m_AbEntryAccess.ReadList(MxSearchString.MakeKEY(m_ParentKey));
                            // If the second read does not return exactly one entry, e stays the
                            // contact, and m_ParentName keeps c.Parent.Value unless e matches one
                            // of the type tests below.
                            if (entryList.Count == 1)
                            {
                                e = entryList[0];
                            }
                        }
                        else
                        {
                            m_ParentKey = sParentKeyForNewEntry;
                        }

                        // Name source depends on the entry type: a company name for a Company, a
                        // full name for an Individual; any other type keeps the name already set.
                        if (e is Company)
                        {
                            m_ParentName = ((Company)e).CompanyName.Value;
                        }
                        else if (e is Individual)
                        {
                            m_ParentName = ((Individual)e).FullName.Value;
                        }
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Fills the partner and competitor name arrays and works out the lost-to competitor. Both
        /// arrays are always set and are empty unless the record was fetched by key and the field
        /// was requested.
        /// </summary>
        private void InitPartnersCompetitors()
        {
            List<JsonNode> PartnerList = new List<JsonNode>();
            List<JsonNode> CompetitorList = new List<JsonNode>();

            m_LostToName = "";
            m_LostToKey = "";

            if (m_bSearchByKey)
            {
                AbEntryList aeList;
                // One table is passed by ref to both list reads, so the competitor read sees
                // whatever the partner read stored in it.
                Hashtable FoundList = new Hashtable();

                if (IsFieldWanted(OPPORTUNITY_FIELD_PARTNERS))
                {
                    aeList = m_OppAccess.ReadFullPartnerList(m_Opportunity.Key, ref FoundList);

                    foreach (AbEntry ae in aeList)
                    {
                        PartnerList.Add(new JsonNode(ae.FullName.Value));
                    }
                }

                if (IsFieldWanted(OPPORTUNITY_FIELD_COMPETITORS) ||
                    IsFieldWanted(OPPORTUNITY_FIELD_LOST_TO_NAME) ||
                    IsFieldWanted(OPPORTUNITY_FIELD_LOST_TO_KEY))
                {
                    aeList = m_OppAccess.ReadFullCompetitorList(m_Opportunity.Key, ref FoundList);
                    string sLost = m_Opportunity.LostTo.Value;
                    // If lost to is not blank, it may be an affiliate OR a company/individual in the competitor list. need to look at what this function turns it into.
                    if (sLost.Length > 0)
                    {
                        // Converting both sides with AbEntry.ToAbEntryKey lets the stored lost-to
                        // value match a competitor whose key has a different form.
                        sLost = AbEntry.ToAbEntryKey(sLost);
                    }
                    foreach (AbEntry ae in aeList)
                    {
                        CompetitorList.Add(new JsonNode(ae.FullName.Value));
                        // If several competitors match, the last one in list order wins, since
                        // each match overwrites the key and name.
                        if (sLost.Length > 0 && sLost == AbEntry.ToAbEntryKey(ae.Key)) // Affiliate needs to be converted to company first.
                        {
                            m_LostToKey = sLost;
                            m_LostToName = ae.FullName.Value;
                        }
                    }
                }
            }

            m_Partners = new JsonNode(PartnerList);
            m_Competitors = new JsonNode(CompetitorList);
        }

        /// <summary>
        /// Builds email, phone and address data from the opportunity's contact, or from its parent
        /// when no contact key is set. Returns early, leaving all three fields null, when none of
        /// them is requested.
        /// </summary>
        private void InitContactFields()
        {
            // Early out, not needed
            if (!IsFieldWanted(OPPORTUNITY_FIELD_EMAIL_LIST) &&
                !IsFieldWanted(OPPORTUNITY_FIELD_PHONE_LIST) &&
                !IsFieldWanted(OPPORTUNITY_FIELD_ADDRESS))
            {
                return;
            }

            AbEntry aeContact = null;
            string sKey = (m_Opportunity.ContactKey.Value.Length > 0 ? m_Opportunity.ContactKey.Value : m_Opportunity.ParentKey);
            // Reads at most one entry in full, including the system UDF types MaxClient supplies,
            // so the entry's field list carries the email factor fields scanned below.
            AbEntryList entryList = m_AbEntryAccess.ReadListFull(MxSearchString.MakeKEY(sKey), MaxClient.GetSystemUdfTypeIds(true), 1);
            if (entryList.Count > 0)
            {
                aeContact = entryList[0];
            }

            List<JsonNode> EmailList = new List<JsonNode>();
            List<JsonNode> PhoneList = new List<JsonNode>();
            List<JsonNode> Address = new List<JsonNode>();

            // When no entry is found, the three arrays are still created but left empty.
            if (aeContact != null)
            {
                // Grab the email data
                foreach (MxField f in aeContact.FieldList)
                {
                    // Only the three email factor types are handled; every other field falls
                    // through the switch untouched.
                    switch (f.OptionListId)
                    {
                        case (int)AB_ENTRY_FACTOR_TYPE.EMAIL1:
                        case (int)AB_ENTRY_FACTOR_TYPE.EMAIL2:
                        case (int)AB_ENTRY_FACTOR_TYPE.EMAIL3:
                            string sEmailAddress = null;
                            string sEmailDescription = null;

                            if (f.OptionListId == (int)AB_ENTRY_FACTOR_TYPE.EMAIL1)
                            {
                                sEmailAddress = f.ToFriendlyString();
                                sEmailDescription = aeContact.EmailAddress1Description.Value;
                            }
                            else if (f.OptionListId == (int)AB_ENTRY_FACTOR_TYPE.EMAIL2)
                            {
                                sEmailAddress = f.ToFriendlyString();
                                sEmailDescription = aeContact.EmailAddress2Description.Value;
                            }
                            else if (f.OptionListId == (int)AB_ENTRY_FACTOR_TYPE.EMAIL3)
                            {
                                sEmailAddress = f.ToFriendlyString();
                                sEmailDescription = aeContact.EmailAddress3Description.Value;
                            }

                            // Only add them if they are valid
                            if (sEmailAddress != null && sEmailAddress.Length > 0)
                            {
                                Dictionary<string, JsonNode> j = new Dictionary<string, JsonNode>();
                                j.Add("Desc", new JsonNode(sEmailDescription));
                                j.Add("Addr", new JsonNode(sEmailAddress));
                                EmailList.Add(new JsonNode(j));
                            }

                            break;
                    }
                }

                // Grab the phone data
                AddPhone(PhoneList, aeContact.Phone1Description.Value, aeContact.Phone1.Value, aeContact.Phone1Extension.Value);
                AddPhone(PhoneList, aeContact.Phone2Description.Value, aeContact.Phone2.Value, aeContact.Phone2Extension.Value);
                AddPhone(PhoneList, aeContact.Phone3Description.Value, aeContact.Phone3.Value, aeContact.Phone3Extension.Value);
                AddPhone(PhoneList, aeContact.Phone4Description.Value, aeContact.Phone4.Value, aeContact.Phone4Extension.Value);

                // Grab the address data
                Address.Add(new JsonNode(aeContact.CurrentAddress.AddressLine1.Value));
                Address.Add(new JsonNode(aeContact.CurrentAddress.AddressLine2.Value));
                Address.Add(new JsonNode(aeContact.CurrentAddress.City.Value));
                Address.Add(new JsonNode(aeContact.CurrentAddress.Country.Value));
                Address.Add(new JsonNode(aeContact.CurrentAddress.StateProvince.Value));
                Address.Add(new JsonNode(aeContact.CurrentAddress.ZipCode.Value));
            }

            m_EmailList = new JsonNode(EmailList);
            m_PhoneList = new JsonNode(PhoneList);
            m_Address = new JsonNode(Address);
        }

        /// <summary>
        /// Appends a Desc/Phone/Ext object only when the number is non-empty. The description and
        /// extension are added as given, even when empty.
        /// </summary>
        private void AddPhone(List<JsonNode> PhoneList, string sDesc, string sPhone, string sExtension)
        {
            if (sPhone != null && sPhone.Length > 0)
            {
                Dictionary<string, JsonNode> j = new Dictionary<string, JsonNode>();
                
                j.Add("Desc", new JsonNode(sDesc));
                j.Add("Phone", new JsonNode(sPhone));
                j.Add("Ext", new JsonNode(sExtension));

                PhoneList.Add(new JsonNode(j));
            }
        }

        /// <summary>
        /// Works out edit rights for the current user. Users allowed to modify other users' private
        /// entries, and the team leader, keep the full "MODIFYEXTRA" right. For anyone else, the
        /// sales-team check may rewrite the right string.
        /// </summary>
        private void InitReadOnly(ref UserAccess userAccess)
        {
            // Both default to denied, and stay that way when neither flag is requested.
            m_ReadOnly = "1";
            m_ModifyBasic = "1";

            if (!IsFieldWanted(OPPORTUNITY_FIELD_READONLY) && !IsFieldWanted(OPPORTUNITY_FIELD_MODIFYBASIC))
                return;

            User me = MaxUser.getCurrentUser(m_UserSession, ref userAccess);

            // Basic rights to read only or not
            string sRight = "MODIFYEXTRA";
            if (!me.Rights.AllowModifyOtherUsersPrivateEntries.Value && me.Key != m_Opportunity.TeamLeader.Value)
            {
                try
                {
                    m_OppAccess.EvaluateCurrentUserInSalesTeam(m_Opportunity.Team.Value, m_Opportunity.TeamLeader.Value, ref sRight);
                }
                catch (MxKeyTypeException) { }
            }

            // Substring tests: "MODIFYEXTRA" gives 0/0. A right containing only "MODIFY" gives
            // ReadOnly 0 and ModifyBasic 1. A right with neither word gives 1/1.
            m_ReadOnly = (sRight.IndexOf("MODIFY") > -1) ? "0" : "1";
            m_ModifyBasic = (sRight.IndexOf("EXTRA") > -1) ? "0" : "1";
        }

        /// <summary>
        /// Exact, case-sensitive linear search; an empty list wants nothing.
        /// </summary>
        public static bool IsFieldWanted(List<string> Fields, string sField)
        {
            foreach (string s in Fields)
            {
                if (s == sField)
                    return true;
            }
            return false;
        }

        private bool IsFieldWanted(string sField)
        {
            return IsFieldWanted(m_RequestedFields, sField);
        }

        public override string getSearchType()
        {
            return "OpportunitySearch";
        }
        
        /// <summary>
        /// Returns -1 for any name that is not one of the four sortable fields.
        /// </summary>
        public override int GetSortFieldIndex(string fieldName) {
            int iSortField = -1;
            switch (fieldName) {
                case OPPORTUNITY_FIELD_PARENT_NAME:
                    iSortField = (int)SORTFIELD.PARENTNAME;
                    break;
                case OPPORTUNITY_FIELD_OBJECTIVE:
                    iSortField = (int)SORTFIELD.OBJECTIVE;
                    break;
                case OPPORTUNITY_FIELD_REVENUE:
                    iSortField = (int)SORTFIELD.REVENUE;
                    break;
                case OPPORTUNITY_FIELD_CLOSE_DATE:
                    iSortField = (int)SORTFIELD.CLOSE_DATE;
                    break;
                default:
                    break;
            }
            return iSortField;
        }

        /// <summary>
        /// Casts the other item to this class, so mixing data types in one sort throws. An index
        /// outside SORTFIELD falls through and returns 0, treating the pair as equal.
        /// </summary>
        public override int CompareByField(MaxSearchableData b, int fieldIndex)
        {
            MaxOpportunityData oppB = (MaxOpportunityData)b;
            SORTFIELD SortField = (SORTFIELD)fieldIndex;
            
            switch (SortField)
            {
                case SORTFIELD.PARENTNAME:
                    // String comparisons use the culture-aware string CompareTo.
                    return m_ParentName.CompareTo(oppB.m_ParentName);

                case SORTFIELD.OBJECTIVE:
                    return m_objective.CompareTo(oppB.m_objective);

                case SORTFIELD.REVENUE:
                    // Uses the same status rule as the Revenue indexer, so sorting matches the
                    // displayed revenue. For example, status 3 with actual 500 and forecast 900
                    // sorts as 500.
                    double SourceRevenue = (m_status == 3 ? m_actualRevenue : m_forecastRevenue);
                    double TargetRevenue = (oppB.m_status == 3 ? oppB.m_actualRevenue : oppB.m_forecastRevenue);
                    return SourceRevenue.CompareTo(TargetRevenue);
                
                case SORTFIELD.CLOSE_DATE:
                    // Compares the formatted date strings as text, so an empty string from an
                    // unparsable date sorts before any filled one.
                    return m_closeDate.CompareTo(oppB.m_closeDate);                    

            }
            return 0;
        }

        /// <summary>
        /// Parses the stored text with the current culture, keeps only the calendar day, sets the
        /// time to noon, then subtracts SYS_TimeOffset hours. For example, 17:45 on some day
        /// becomes 12:00, and with an offset of 5 it becomes 07:00 on the same day. Unparsable
        /// input returns an empty string.
        /// </summary>
        private string FormatDate(MxDateTime dt, Session userSession)
        {
            double lTimeOffset = (double)userSession["SYS_TimeOffset"];

            DateTime lDt;
            if (DateTime.TryParse(dt.Value, out lDt))
            {
                // Anchoring at noon keeps the calendar day unchanged for any offset greater than
                // -12 and up to 12 hours.
                lDt = new DateTime(lDt.Year, lDt.Month, lDt.Day).AddHours(12);

                try
                {
                    lDt = lDt.AddHours(-1 * lTimeOffset);
                }
                catch { }

                return FormatUtility.DateTimeToNumericDateTime(lDt);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// A valid date sorts after an invalid one, and two invalid dates compare equal.
        /// </summary>
        private int CompareDate(MxDateTime SourceDT, MxDateTime TargetDT)
        {
            DateTime SourceDate, TargetDate;

            bool sourcedatevalid = (DateTime.TryParse(SourceDT.Value, out SourceDate));
            bool targetdatevalid = (DateTime.TryParse(TargetDT.Value, out TargetDate));

            if (sourcedatevalid && targetdatevalid)
            {
                return (SourceDate.CompareTo(TargetDate));
            }
            if (sourcedatevalid)
            {
                return 1;
            }
            if (targetdatevalid)
            {
                return -1;
            }
            return 0;   // We don't support entry with invalid dates 
        }
 
        // Here is where we start to expose the search fields
        public override JsonNode this[string fieldName]
        {
            get
            {
                string sValue = null;
                switch (fieldName)
                {
                    case OPPORTUNITY_FIELD_KEY:
                        sValue = m_key;
                        break;
                    case OPPORTUNITY_FIELD_EMAIL_LIST:
                        return m_EmailList;
                    case OPPORTUNITY_FIELD_PHONE_LIST:
                        return m_PhoneList;
                    case OPPORTUNITY_FIELD_ADDRESS:
                        return m_Address;
                    case OPPORTUNITY_FIELD_PARENT_NAME:
                        sValue = m_ParentName;
                        break;
                    case OPPORTUNITY_FIELD_STRATEGY_NAME:
                        sValue = m_StrategyName;
                        break;
                    case OPPORTUNITY_FIELD_STRATEGY_SCHEDULED:
                        sValue = m_StrategyScheduled;
                        break;
                    case OPPORTUNITY_FIELD_STRATEGY_DESC:
                        sValue = m_StrategyDescription;
                        break;
                    case OPPORTUNITY_FIELD_PARTNERS:
                        return m_Partners;
                    case OPPORTUNITY_FIELD_COMPETITORS:
                        return m_Competitors;
                    case OPPORTUNITY_FIELD_LOST_TO_NAME:
                        sValue = m_LostToName;
                        break;
                    case OPPORTUNITY_FIELD_LOST_TO_KEY:
                        sValue = m_LostToKey;
                        break;
                    case OPPORTUNITY_FIELD_CURRENCY:
                        sValue = m_RevenueCurrency;
                        break;
                    case OPPORTUNITY_FIELD_TEAM_NAME:
                        sValue = m_teamName;
                        break;
                    case OPPORTUNITY_FIELD_TEAM_LEADER:
                        sValue = m_TeamLeader;
                        break;
                    case OPPORTUNITY_FIELD_PARENT_KEY:
                        sValue = m_ParentKey;
                        break;
                    case OPPORTUNITY_FIELD_READONLY:
                        sValue = m_ReadOnly;
                        break;
                    case OPPORTUNITY_FIELD_MODIFYBASIC:
                        sValue = m_ModifyBasic;
                        break;
                    case OPPORTUNITY_FIELD_CONTACT_NAME:
                        sValue = m_contactName;
                        break;
                    case OPPORTUNITY_FIELD_STATUS_NAME:
                        sValue = m_statusName;
                        break;
                    case OPPORTUNITY_FIELD_STATUS:
                        // Status and both revenue figures are turned to text on demand; revenues
                        // use the invariant culture to match cost.
                        sValue = m_status.ToString();
                        break;
                    case OPPORTUNITY_FIELD_OBJECTIVE:
                        sValue = m_objective;
                        break;
                    case OPPORTUNITY_FIELD_REASON:
                        sValue = m_reason;
                        break;
                    case OPPORTUNITY_FIELD_REASON_DESC:
                        sValue = m_reasonName;
                        break;
                    case OPPORTUNITY_FIELD_CLOSE_PROB:
                        sValue = m_probabilityClosing;
                        break;
                    case OPPORTUNITY_FIELD_STAGE:
                        sValue = m_rating;
                        break;
                    case OPPORTUNITY_FIELD_COST:
                        sValue = m_cost;
                        break;
                    case OPPORTUNITY_FIELD_FORECAST_REVENUE:
                        sValue = m_forecastRevenue.ToString(CultureInfo.InvariantCulture);
                        break;
                    case OPPORTUNITY_FIELD_START_DATE:
                        sValue = m_startDate;
                        break;
                    case OPPORTUNITY_FIELD_CLOSE_DATE:
                        sValue = m_closeDate;
                        break;
                    case OPPORTUNITY_FIELD_ACTUAL_REVENUE:
                        sValue = m_actualRevenue.ToString(CultureInfo.InvariantCulture);
                        break;
                    case OPPORTUNITY_FIELD_CREATE_DATE:
                        sValue = m_createDate;
                        break;
                    case OPPORTUNITY_FIELD_COMMENT:
                        sValue = m_comment;
                        break;
                    case OPPORTUNITY_FIELD_COMPLETION_COMMENT:
                        sValue = m_completionComment;
                        break;
                    case OPPORTUNITY_FIELD_NEXT_ACTION:
                        sValue = m_nextAction;
                        break;
                    case OPPORTUNITY_FIELD_CONTACT_KEY:
                        sValue = m_contactKey;
                        break;
                    case OPPORTUNITY_FIELD_REVENUE:
                        // Shows actual revenue when status is 3 and forecast revenue otherwise,
                        // the same rule CompareByField uses.
                        sValue = (m_status == 3) ? m_actualRevenue.ToString(CultureInfo.InvariantCulture) : m_forecastRevenue.ToString(CultureInfo.InvariantCulture);
                        break;
                    case OPPORTUNITY_FIELD_UDFVALUES:
                        return m_udfvalues;
                    default:
                        sValue = "";
                        break;
                }
                return new JsonNode(sValue);
            }
        }

        /// <summary>
        /// Builds the searchable field table once and returns the same dictionary on every later
        /// call. Each SearchField takes a field name, a second name, a type and, for the text
        /// fields, an extra true flag. The dictionary is keyed by each entry's m_name, and
        /// Dictionary.Add would throw if two entries shared a name.
        /// </summary>
        public static Dictionary<string, SearchField> SearchFields()
        {
            if (m_SearchFields == null)
            {
                List<SearchField> SearchFields = new List<SearchField>();
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_KEY, OPPORTUNITY_FIELD_KEY, SFTYPE.KEY));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_PARENT_NAME, "ParentName", SFTYPE.STRING, true));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_PARENT_KEY, OPPORTUNITY_FIELD_PARENT_KEY, SFTYPE.KEY));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_CONTACT_NAME, "ContactName", SFTYPE.STRING, true));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_STATUS, OPPORTUNITY_FIELD_STATUS, SFTYPE.NUMBER));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_OBJECTIVE, OPPORTUNITY_FIELD_OBJECTIVE, SFTYPE.STRING, true));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_FORECAST_REVENUE, "ForecastRevenue", SFTYPE.NUMBER));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_CLOSE_DATE, "CloseDate", SFTYPE.DATE));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_COMPLETION_COMMENT, "CompletionComment", SFTYPE.STRING, true));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_STAGE, "Rating", SFTYPE.STRING, true));
                SearchFields.Add(new SearchField(OPPORTUNITY_FIELD_REASON, "Reason", SFTYPE.NUMBER));

                Dictionary<string,SearchField> fields = new Dictionary<string,SearchField>();
                foreach(SearchField sf in SearchFields)
                {
                    fields.Add(sf.m_name, sf);
                }
                m_SearchFields = fields;
            }

            return m_SearchFields;
        }

        /// <summary>
        /// Returns a new list holding every OPPORTUNITY_FIELD_ constant. Passing it as the
        /// requested-field list turns on every optional lookup in the constructor.
        /// </summary>
        public static List<string> InitFields()
        {
            List<string> Fields = new List<string>();

            Fields.Add(OPPORTUNITY_FIELD_KEY);
            Fields.Add(OPPORTUNITY_FIELD_EMAIL_LIST);
            Fields.Add(OPPORTUNITY_FIELD_PHONE_LIST);
            Fields.Add(OPPORTUNITY_FIELD_ADDRESS);
            Fields.Add(OPPORTUNITY_FIELD_PARENT_NAME);
            Fields.Add(OPPORTUNITY_FIELD_STRATEGY_NAME);
            Fields.Add(OPPORTUNITY_FIELD_STRATEGY_SCHEDULED);
            Fields.Add(OPPORTUNITY_FIELD_STRATEGY_DESC);
            Fields.Add(OPPORTUNITY_FIELD_PARTNERS);
            Fields.Add(OPPORTUNITY_FIELD_COMPETITORS);
            Fields.Add(OPPORTUNITY_FIELD_LOST_TO_NAME);
            Fields.Add(OPPORTUNITY_FIELD_LOST_TO_KEY);
            Fields.Add(OPPORTUNITY_FIELD_CURRENCY);
            Fields.Add(OPPORTUNITY_FIELD_TEAM_NAME);
            Fields.Add(OPPORTUNITY_FIELD_TEAM_LEADER);
            Fields.Add(OPPORTUNITY_FIELD_PARENT_KEY);
            Fields.Add(OPPORTUNITY_FIELD_READONLY);
            Fields.Add(OPPORTUNITY_FIELD_MODIFYBASIC);
            Fields.Add(OPPORTUNITY_FIELD_CONTACT_NAME);
            Fields.Add(OPPORTUNITY_FIELD_STATUS_NAME);
            Fields.Add(OPPORTUNITY_FIELD_STATUS);
            Fields.Add(OPPORTUNITY_FIELD_OBJECTIVE);
            Fields.Add(OPPORTUNITY_FIELD_REASON);
            Fields.Add(OPPORTUNITY_FIELD_REASON_DESC);
            Fields.Add(OPPORTUNITY_FIELD_CLOSE_PROB);
            Fields.Add(OPPORTUNITY_FIELD_STAGE);
            Fields.Add(OPPORTUNITY_FIELD_COST);
            Fields.Add(OPPORTUNITY_FIELD_FORECAST_REVENUE);
            Fields.Add(OPPORTUNITY_FIELD_START_DATE);
            Fields.Add(OPPORTUNITY_FIELD_CLOSE_DATE);
            Fields.Add(OPPORTUNITY_FIELD_ACTUAL_REVENUE);
            Fields.Add(OPPORTUNITY_FIELD_CREATE_DATE);
            Fields.Add(OPPORTUNITY_FIELD_COMMENT);
            Fields.Add(OPPORTUNITY_FIELD_COMPLETION_COMMENT);
            Fields.Add(OPPORTUNITY_FIELD_NEXT_ACTION);
            Fields.Add(OPPORTUNITY_FIELD_CONTACT_KEY);
            Fields.Add(OPPORTUNITY_FIELD_REVENUE);
            Fields.Add(OPPORTUNITY_FIELD_UDFVALUES);

            return Fields;
        }
    }
}
