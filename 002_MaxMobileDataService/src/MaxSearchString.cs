/*
 * Turns JSON search criteria from a client into filter strings for the Valraria data layer,
 * building every clause with the MxSearchString helpers (EQ, NEQ, LIKE, RANGE, KEY, AND, OR).
 * MakeSearchString checks SearchType and passes the criteria to GetSearchStringForCriteria. That
 * method walks each key, recurses into SubCriteria and sends each standard or user-defined field
 * to a basic (one value) or complex (Values plus Join) part builder. UDF access objects and
 * definition lists are passed by ref, so they load once on first use and are reused for the rest
 * of the request. Other entry points build hotlist carry-forward, client-match and phone/email
 * filters, grade a found address book entry as a partial or exact match, pull appointment search
 * values and read paging and sort headers.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Collections;
using Valraria.Data;

namespace MaxMobileDataService
{
    /// <summary>
    /// A static helper with no fields: every piece of state, including lazily loaded access
    /// objects, comes in and goes out through parameters, many of them by ref.
    /// </summary>
    public class MaxSearchString
    {
        /// <summary>
        /// Builds one clause for a standard field from one value. The value is either a two-element
        /// array, read as a range, or a scalar. Phone and wildcard fields are rewritten first, and
        /// the field's SFTYPE then picks the clause shape. Returns null when the field should add
        /// nothing, for example the lone "%" Company case, or a type with no case below.
        /// </summary>
        private static string GetBasicPartSearch(SearchField f, JsonNode searchvalue, Session userSession, bool showAllNotes, ref UserAccess userAccess, bool convertTime, bool bRecentPhoneSearch)
        {
            // Only exactly two elements means a range; any other node, including a one- or
            // three-element array, is read through stringValue as a single value.
            bool beginOrEnd = (searchvalue.Count == 2);
            string begin, end;
            if (beginOrEnd)
            {
                begin = searchvalue[0].stringValue;
                end = searchvalue[1].stringValue;
            }
            else
            {
                begin = searchvalue.stringValue;
                end = "";
            }
            // A recent phone search matches only on the trailing digits. For example
            // "555-123-4567" becomes "%34567" via PreparePhoneNumberForSearch, and it then skips
            // the wildcard handling below.
            if (bRecentPhoneSearch && f.m_name == "Phone")
            {
                begin = PreparePhoneNumberForSearch(begin, 5);
            }
            else if (f.m_useWild)
            {
                // Most wildcard fields get a trailing % (prefix match), but Phone gets a leading
                // one (suffix match), because phone numbers are matched by their ending.
                bool surroundWithPct = true;
                if (f.m_name == "Phone")
                {
                    surroundWithPct = false;
                }
                // Wildcards are detected before they are translated, so these flags reflect what
                // the user typed; after translation * becomes % and ? becomes _, the LIKE wildcard
                // characters.
                bool beginContainsWild = begin.Contains("?") || begin.Contains("*");
                bool endContainsWild = end.Contains("?") || end.Contains("*");
                begin = begin.Replace('*', '%').Replace('?', '_');
                end = end.Replace('*', '%').Replace('?', '_');
                // A value the user wildcarded is left exactly as given; only plain values are
                // widened here.
                if (!beginContainsWild)
                {
                    if (surroundWithPct)
                    {
                        begin = begin + "%";
                        // The length test runs after % is appended, so an empty TextCol value
                        // stays "%" instead of "%%", while "abc" becomes "%abc%".
                        if (begin.Length > 1 && f.m_name == "TextCol") //For "Contains" we surround the filter with % to get any record which matches any character(s) of the filter.  
                            begin = "%" + begin;
                    }
                    else
                        begin = "%" + begin;
                }
                // The end value gets the same widening but without the TextCol rule; for a scalar
                // search end is "" and becomes "%" (or stays "" when the field does not use
                // wildcards).
                if (!endContainsWild)
                {
                    if (surroundWithPct)
                        end = end + "%";
                    else
                        end = "%" + end;
                }
            }
            string searchstring = null;
            switch (f.m_type)
            {
                case SFTYPE.DATE:
                    // ConvertDates rewrites begin and end in place, using convertTime and the
                    // session.
                    FormatUtility.ConvertDates(ref begin, ref end, convertTime, userSession);
                    // A single date becomes a range from that value to itself, so the clause shape
                    // is the same either way.
                    if (beginOrEnd)
                    {
                        searchstring = MxSearchString.MakeRANGE(f.m_ssName, begin, end);
                    }
                    else
                        searchstring = MxSearchString.MakeRANGE(f.m_ssName, begin, begin);
                    break;
                case SFTYPE.DATE_FUTURE:
                    // The end value is ignored: the range runs from begin to a fixed far-future
                    // timestamp, so it matches anything on or after begin.
                    FormatUtility.ConvertDates(ref begin, ref end, convertTime, userSession);
                    string max = "9999-12-31 23:59";
                    searchstring = MxSearchString.MakeRANGE(f.m_ssName, begin, max);
                    break;
                case SFTYPE.NUMBER:
                case SFTYPE.STRING:
                    // A two-element value always becomes a range, even for wildcard fields, and
                    // the % added above stays inside the bounds.
                    if (beginOrEnd)
                    {
                        searchstring = MxSearchString.MakeRANGE(f.m_ssName, begin, end);
                    }
                    else if (f.m_name == "LastNameOrCompany")  //person search looking for a last name or a company
                    {
                        // Matches people by LastName on entries that are not companies, or
                        // companies by CompanyName, so one value finds either kind of address book
                        // entry.
                        string last = MxSearchString.MakeAND(MxSearchString.MakeLIKE("LastName", begin), MxSearchString.MakeNEQ("AbEntryType", "Company"));
                        string cmp = MxSearchString.MakeAND(MxSearchString.MakeLIKE("CompanyName", begin), MxSearchString.MakeEQ("AbEntryType", "Company"));
                        searchstring = MxSearchString.MakeOR(last, cmp);
                    }
                    else if (f.m_name == "Company" && begin == "%") // person search looking for people which aren't attached to an individual
                    {
                        // A Company value that has become a lone "%" (for example "*" typed in)
                        // adds no clause at all rather than a match-everything LIKE.
                        searchstring = null;
                    }
                    else if (f.m_useWild || (showAllNotes && f.m_name == "ParentKey"))
                        searchstring = MxSearchString.MakeLIKE(f.m_ssName, begin);
                    else
                        searchstring = MxSearchString.MakeEQ(f.m_ssName, begin);
                    break;
                case SFTYPE.KEY:
                    if (f.m_ssName == "HotlistParentKey") //get all parentkeys from possible alias keys
                    {
                        // planKeys is only a scratch list needed by the AddParentKeys signature;
                        // it is not used after the call here.
                        List<String> hotlistParentKeys = new List<String>();
                        ArrayList planKeys = new ArrayList();
                        AddParentKeys(userSession, begin, ref hotlistParentKeys, ref planKeys);
                        // AddParentKeys always adds at least one key, so a count of one means no
                        // alias keys were found and the plain key clause is enough.
                        if (hotlistParentKeys.Count <= 1) //We are only looking for the present key - no alias keys
                        {
                            searchstring = MxSearchString.MakeKEY(begin);
                        }
                        else
                        {
                            // With aliases, each key gets its own KEY clause and they are ORed, so
                            // records under any alias of the parent match.
                            string[] keys = new string[hotlistParentKeys.Count];
                            for (int i = 0; i < hotlistParentKeys.Count; i++)
                            {
                                keys[i] = MxSearchString.MakeKEY(hotlistParentKeys[i]);
                            }

                            searchstring = MxSearchString.MakeOR(keys);
                        }
                    }
                    else
                    {
                        searchstring = MxSearchString.MakeKEY(begin);
                    }
                    break;
                case SFTYPE.USER:
                    // The value is resolved to a user key before comparing; userAccess is by ref
                    // so a lookup object created here can be reused by later fields.
                    string userkey = MaxUser.GetUserKey(begin, userSession, ref userAccess);
                    searchstring = MxSearchString.MakeEQ(f.m_ssName, userkey);
                    break;
            }
            // Null when the field type matched no case or a case above chose to add no clause.
            return searchstring;
        }  // GetBasicPartSearch

        /// <summary>
        /// Builds one clause for a user-defined field found by type id in udfDefList. The column is
        /// named "UDF," plus the definition's key, and the clause shape depends on the UDF data
        /// type. Returns null when no definition has that type id or the data type has no case
        /// below.
        /// </summary>
        private static string GetBasicUdfPartSearch(int iTypeId, JsonNode searchvalue, Session userSession, ref UdfDefinitionList udfDefList, bool convertTime)
        {
            // Same range-or-scalar rule as for standard fields: exactly two elements means a
            // range.
            bool blnBeginOrEnd = (searchvalue.Count == 2);
            string strBegin, strEnd;
            if (blnBeginOrEnd)
            {
                strBegin = searchvalue[0].stringValue;
                strEnd = searchvalue[1].stringValue;
            }
            else
            {
                strBegin = searchvalue.stringValue;
                strEnd = "";
            }
            string strSqlClause = null;
            UdfDefinition udfDef = null;
            // The loop stops at the first definition whose TypeId matches; later duplicates are
            // never seen.
            for (int i = 0; i < udfDefList.Count && udfDef == null; i++)
            {
                if (udfDefList[i].TypeId == iTypeId)
                {
                    udfDef = udfDefList[i];
                }
            }

            if (udfDef != null)
            {
                int iUdfDataType = udfDef.DataType;
                string strColumnName = "UDF," + udfDef.Key;

                switch (iUdfDataType)
                {
                    case (int)UdfDataType.TextCheck:
                        // Text/check fields compare only the begin value for equality; an end
                        // value is ignored.
                        strSqlClause = MxSearchString.MakeEQ(strColumnName, strBegin); 
                        break;
                    case (int)UdfDataType.Number:
                        if (blnBeginOrEnd)
                        {
                            strSqlClause = MxSearchString.MakeRANGE(strColumnName, strBegin, strEnd);
                        }
                        else
                            strSqlClause = MxSearchString.MakeRANGE(strColumnName, strBegin, strBegin);
                        break;
                    case (int)UdfDataType.Date:
                    {
                        // Unlike Number, a single date is an equality test; date strings are used
                        // as given and not converted here.
                        if (blnBeginOrEnd)
                        {
                            strSqlClause = MxSearchString.MakeRANGE(strColumnName, strBegin, strEnd);
                        }
                        else 
                            strSqlClause = MxSearchString.MakeEQ(strColumnName, strBegin);
                        break;
                    }
                    case (int)UdfDataType.String: 
                    {
                        // String UDFs follow the standard wildcard rule with no Phone or TextCol
                        // special cases: "abc" becomes "abc%" (prefix match) and "a*c" becomes
                        // "a%c" with nothing appended.
                        bool beginContainsWild = strBegin.Contains("?") || strBegin.Contains("*");
                        bool endContainsWild = strEnd.Contains("?") || strEnd.Contains("*");
                        strBegin = strBegin.Replace('*', '%').Replace('?', '_');
                        strEnd = strEnd.Replace('*', '%').Replace('?', '_');
                        if (!beginContainsWild)
                            strBegin = strBegin + "%";
                        if (!endContainsWild)
                            strEnd = strEnd + "%";

                        if (blnBeginOrEnd)
                        {
                            strSqlClause = MxSearchString.MakeRANGE(strColumnName, strBegin, strEnd);
                        }
                        else
                            strSqlClause = MxSearchString.MakeLIKE(strColumnName, strBegin);
                        break;
                    }
                }
            }
            return strSqlClause;
        }

        /// <summary>
        /// Handles the complex form, an object with a Values array whose elements each go through
        /// GetBasicPartSearch. Non-null clauses are combined with AND when Join is "AND" and with
        /// OR otherwise. Returns null when Values is missing or no element produced a clause, and
        /// returns a lone clause unwrapped.
        /// </summary>
        private static string GetComplexPartSearch(SearchField f, JsonNode searchobject, Session userSession, bool showAllNotes, ref UserAccess userAccess, bool convertTime, bool bRecentPhoneSearch)
        {
            List<string> tempSubsearches = new List<string>();
            if (searchobject["Values"] != null)
            {
                JsonNode searchvalues = searchobject["Values"];
                for (int i = 0, count = searchvalues.Count; i < count; i++)
                {
                    JsonNode searchvalue = searchvalues[i];
                    string subsearch = GetBasicPartSearch(f, searchvalue, userSession, showAllNotes, ref userAccess, convertTime, bRecentPhoneSearch);
                    if (subsearch != null)
                        tempSubsearches.Add(subsearch);
                }
                if (tempSubsearches.Count == 0)
                    return null;
                if (tempSubsearches.Count == 1)
                    return tempSubsearches[0];
                // A missing Join or any value other than "AND" falls through to OR, so OR is the
                // default here, the reverse of the top-level criteria.
                string Join = JsonNode.getJsonString(searchobject, "Join");
                if (Join != null && Join == "AND")
                    return MxSearchString.MakeAND(tempSubsearches.ToArray());
                return MxSearchString.MakeOR(tempSubsearches.ToArray());
            }
            return null;
        }  // GetComplexPartSearch

        /// <summary>
        /// The UDF counterpart of GetComplexPartSearch, with the same Values/Join shape, null rules
        /// and OR default, but each element goes through GetBasicUdfPartSearch.
        /// </summary>
        private static string GetComplexUdfPartSearch(int udfTypeId, JsonNode searchobject, Session userSession, ref UdfDefinitionList udfDefList, bool convertTime)
        {
            List<string> tempSubsearches = new List<string>();
            if (searchobject["Values"] != null)
            {
                JsonNode searchvalues = searchobject["Values"];
                for (int i = 0, count = searchvalues.Count; i < count; i++)
                {
                    JsonNode searchvalue = searchvalues[i];
                    string subsearch = GetBasicUdfPartSearch(udfTypeId, searchvalue, userSession, ref udfDefList, convertTime);
                    if (subsearch != null)
                        tempSubsearches.Add(subsearch);
                }
                if (tempSubsearches.Count == 0)
                    return null;
                if (tempSubsearches.Count == 1)
                    return tempSubsearches[0];
                string Join = JsonNode.getJsonString(searchobject, "Join");
                if (Join != null && Join == "AND")
                    return MxSearchString.MakeAND(tempSubsearches.ToArray());
                return MxSearchString.MakeOR(tempSubsearches.ToArray());
            }
            return null;
        }  // GetComplexUdfPartSearch

        /// <summary>
        /// Convenience overload: the same search with showAllNotes, convertTime and
        /// bRecentPhoneSearch all off; it only reorders arguments for the full overload.
        /// </summary>
        public static string MakeSearchString(JsonNode searchCriteria, Dictionary<string, SearchField> searchFields, Session userSession, ref string error, ref bool taskSearchingByKey, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess, string sampleKey)
        {
            return MakeSearchString(searchCriteria, searchFields, userSession, ref error, ref udfAccess, ref sysUdfAccess, ref userAccess, sampleKey, ref taskSearchingByKey, false, false, false);
        }


        /// <summary>
        /// Main entry point. searchingByKey is reset here and set again if any level of the
        /// criteria searches on Key. A missing or unsupported SearchType sets error and returns
        /// null, and errors raised during the walk also come back through error. A non-null result
        /// is logged before it is returned.
        /// </summary>
        public static string MakeSearchString(JsonNode searchCriteria, Dictionary<string, SearchField> searchFields, Session userSession, ref string error, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess, string sampleKey, ref bool searchingByKey, bool showAllNotes, bool convertTime, bool bRecentPhoneSearch)
        {
            String searchstring = null;
            searchingByKey = false;
            string SearchType = JsonNode.getJsonString(searchCriteria, "SearchType");
            if (SearchType == null)
            {
                error = "SearchType must be specified in search criteria";
            }
            else
            {
                bool searchTypeIsBasic = (SearchType == "Basic");
                bool searchTypeIsComplex = (SearchType == "Complex");
                // The definition lists start null and are passed by ref through the recursion, so
                // each list is read at most once per request, on the first UDF criterion that
                // needs it.
                UdfDefinitionList udfDefList = null;
                UdfDefinitionList sysUdfDefList = null;
                if (searchTypeIsBasic || searchTypeIsComplex)
                {
                    searchstring = GetSearchStringForCriteria(userSession, searchCriteria, searchFields, 
                        searchTypeIsBasic, searchTypeIsComplex, ref udfAccess, ref sysUdfAccess, 
                        ref udfDefList, ref sysUdfDefList, ref userAccess, sampleKey, ref error, ref searchingByKey, showAllNotes,
                        convertTime, bRecentPhoneSearch);
                }
                else
                {
                    error = "Unsupported Search Type";
                }
            }
            if (searchstring != null)
                Logging.Write(userSession, "Search string: " + searchstring); 
            return searchstring;
        }  // MakeSearchString

        /// <summary>
        /// Walks every key of one criteria object and ANDs (or ORs, when Join is "OR") the clauses
        /// it gets. SubCriteria recurse into this method, UDF_ keys go to the UDF builders and keys
        /// found in searchFields go to the standard builders. Other keys add nothing. Shared access
        /// objects, definition lists, error and searchingByKey flow through every recursion level
        /// by ref.
        /// </summary>
        private static string GetSearchStringForCriteria(Session userSession, JsonNode searchCriteria, Dictionary<string, SearchField> searchFields, bool searchTypeBasic, bool searchTypeComplex, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UdfDefinitionList udfDefList, ref UdfDefinitionList sysUdfDefList, ref UserAccess userAccess, string sampleKey, ref string error, ref bool searchingByKey, bool showAllNotes, bool convertTime, bool bRecentPhoneSearch)
        {
            string complete_searchstring = null;
            List<string> fieldnames = searchCriteria.GetKeyList();
            // AND is the default; only an exact "OR" switches this level to OR.
            bool join_and = true; // or
            string Join = JsonNode.getJsonString(searchCriteria, "Join");
            if (Join != null && Join == "OR")
                join_and = false;

            if (fieldnames != null)
            {
                foreach (string criteriafield in fieldnames)
                {
                    string fieldsearch = null;
                    JsonNode searchvalue = searchCriteria[criteriafield];
                    // SubCriteria holds an array of nested criteria objects. Each is built
                    // recursively and the results are combined with this level's Join, so the
                    // parent's Join decides how its children are joined.
                    if (criteriafield == "SubCriteria")
                    {
                        // The loop stops as soon as any nested level reports an error, leaving the
                        // remaining sub-criteria unprocessed.
                        for (int i = 0; i < searchvalue.Count && error == null; i++)
                        {
                            JsonNode subCriteria = searchvalue[i];
                            string subsearch = GetSearchStringForCriteria(userSession, subCriteria, searchFields, searchTypeBasic, searchTypeComplex, ref udfAccess, ref sysUdfAccess, ref udfDefList, ref sysUdfDefList, ref userAccess, sampleKey, ref error, ref searchingByKey, showAllNotes, convertTime, bRecentPhoneSearch);
                            if (subsearch != null)
                            {
                                if (fieldsearch == null)
                                    fieldsearch = subsearch;
                                else if (join_and)
                                    fieldsearch = MxSearchString.MakeAND(fieldsearch, subsearch);
                                else
                                    fieldsearch = MxSearchString.MakeOR(fieldsearch, subsearch);
                            }
                        }
                    }
                    else
                    {
                        // UDF criteria need a non-empty sampleKey to read definitions; with a null
                        // sampleKey, as the carry-forward search passes, UDF_ keys add no clause.
                        // For example "UDF_1234" yields type id "1234".
                        if (criteriafield.StartsWith("UDF_") && sampleKey != null && sampleKey.Length > 0)
                        {
                            // Use consistent udfAccess throughout one search request
                            string strUdfTypeId = criteriafield.Substring(4);
                            int iTypeId = 0;
                            try
                            {
                                // A non-numeric id makes int.Parse throw; the catch below swallows
                                // that and any other exception in this block, so the criterion is
                                // silently dropped.
                                iTypeId = int.Parse(strUdfTypeId);
                                // Type ids above the USER boundary are system UDFs and use the
                                // system access object and definition list; all others use the
                                // user ones. Each object is created only when still null.
                                if (iTypeId > (int)SYSTEM_TYPEID_BOUNDARIES.USER)
                                {
                                    if (sysUdfAccess == null)
                                    {
                                        sysUdfAccess = MaxUdf.GetSysUdfAccess(userSession);
                                    }

                                    if (sysUdfDefList == null)
                                    {
                                        sysUdfDefList = sysUdfAccess.ReadUdfDefinitionList(sampleKey);
                                    }

                                    if (searchTypeBasic)
                                    {
                                        // UDF builders always get convertTime as true, whatever
                                        // the caller passed.
                                        fieldsearch = GetBasicUdfPartSearch(iTypeId, searchvalue, userSession, ref sysUdfDefList, true);
                                    }
                                    else if (searchTypeComplex)
                                    {
                                        fieldsearch = GetComplexUdfPartSearch(iTypeId, searchvalue, userSession, ref sysUdfDefList, true);
                                    }
                                }
                                else
                                {
                                    if (udfAccess == null)
                                    {
                                        udfAccess = MaxUdf.GetUdfAccess(userSession);
                                    }

                                    if (udfDefList == null)
                                    {
                                        udfDefList = udfAccess.ReadUdfDefinitionList(sampleKey);
                                    }

                                    if (searchTypeBasic)
                                    {
                                        fieldsearch = GetBasicUdfPartSearch(iTypeId, searchvalue, userSession, ref udfDefList, true);
                                    }
                                    else if (searchTypeComplex)
                                    {
                                        fieldsearch = GetComplexUdfPartSearch(iTypeId, searchvalue, userSession, ref udfDefList, true);
                                    }
                                }
                            }
                            catch
                            {
                                // invalid UDF Id do nothing
                            }
                        }
                        else if (searchFields.ContainsKey(criteriafield))
                        {
                            // searchingByKey is shared by ref, so a Key field at any nesting level
                            // marks the whole search.
                            if (criteriafield == "Key")
                                searchingByKey = true;
                            SearchField f = searchFields[criteriafield];
                            if (searchTypeBasic)
                            {
                                fieldsearch = GetBasicPartSearch(f, searchvalue, userSession, showAllNotes, ref userAccess, convertTime, bRecentPhoneSearch);
                            }
                            else if (searchTypeComplex)
                            {
                                fieldsearch = GetComplexPartSearch(f, searchvalue, userSession, showAllNotes, ref userAccess, convertTime, bRecentPhoneSearch);
                            }
                        }
                    }
                    if (fieldsearch != null)
                    {
                        // Clauses nest to the left as they arrive: fields A, B and C give
                        // AND(AND(A, B), C) under the default join.
                        if (complete_searchstring == null)
                            complete_searchstring = fieldsearch;
                        else if (join_and)  // The Join string on the parent searchCriteria is used to join the child searchCriteria together.
                            complete_searchstring = MxSearchString.MakeAND(complete_searchstring, fieldsearch);
                        else
                            complete_searchstring = MxSearchString.MakeOR(complete_searchstring, fieldsearch);
                    }
                }
            }
            return complete_searchstring;
        }


        /// <summary>
        /// Builds the normal search (without UDF criteria, since no sampleKey is passed) and, when
        /// a Schedule_Date is given, ORs onto it a carry-forward clause. That clause matches
        /// incomplete tasks dated up to that date, narrowed by every other standard field in the
        /// criteria. The result is OR(normal search, carry-forward clause).
        /// </summary>
        public static string MakeHotlistCarryForwardSearchString(JsonNode searchCriteria, Dictionary<string, SearchField> searchFields, Session userSession, ref string error, ref bool taskSearchingByKey, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, ref UserAccess userAccess)
        {
            string partialSearchString = MakeSearchString(searchCriteria, searchFields, userSession, ref error, ref taskSearchingByKey, ref udfAccess, ref sysUdfAccess, ref userAccess, null);
            string schedDate = null;
            if (error == null)
            {
                //The carry forward filter covers tasks which are not complete with a schedule date from January 1, 1900 until the date 
                //passed in Schedule_Date (when Schedule_Date is a range, its first value is used).
                if (searchCriteria["Schedule_Date"] != null)
                {
                    // For a two-element range only the first value is used as the carry-forward
                    // cutoff.
                    if (searchCriteria["Schedule_Date"].Count == 2)
                        schedDate = searchCriteria["Schedule_Date"][0].stringValue;
                    else
                        schedDate = searchCriteria["Schedule_Date"].stringValue;
                }
                else
                    return partialSearchString; //No date - we should not return anything in the carry forward filter
                
                // A Schedule_Date that is not a parseable date is reported as an error.
                DateTime schedDateTime;
                // TryParse uses the current culture; on failure the error is set and the normal
                // search is returned without any carry-forward part.
                if (!DateTime.TryParse(schedDate, out schedDateTime))
                {
                    error = "Schedule_Date is not a valid date";
                    return partialSearchString;
                }

                // The parsed date is written back through FormatUtility so the range bound has the
                // layout the filter expects.
                string strEndTemp = FormatUtility.DateAndTimeToString(schedDateTime);

                // Incomplete means Completed equals "0"; the DateTime range runs from a fixed
                // early date up to the cutoff.
                string carryForwardSearchString = MxSearchString.MakeAND(MxSearchString.MakeEQ("Completed", "0"), MxSearchString.MakeRANGE("DateTime", "1900-01-01", strEndTemp));

                // Now do the other fields searches.
                string SearchType = JsonNode.getJsonString(searchCriteria, "SearchType");
                bool searchTypeIsBasic = (SearchType == "Basic");
                bool searchTypeIsComplex = (SearchType == "Complex");
                if (searchTypeIsBasic || searchTypeIsComplex)
                {
                    // This loops over the known search fields rather than the criteria keys, so
                    // only fields defined in searchFields and present in the criteria by m_name
                    // are added; SubCriteria and UDF_ keys play no part here.
                    foreach (SearchField field in searchFields.Values)
                    {
                        // Schedule_Date and Completed are skipped because the carry-forward clause
                        // already sets its own date range and completion state.
                        if (field.m_name != "Schedule_Date" && field.m_name != "Completed")
                        {
                            JsonNode searchvalue = searchCriteria[field.m_name];
                            if (searchvalue != null)
                            {
                                string fieldsearch = "";
                                if (searchTypeIsBasic)
                                {
                                    // Notes, time conversion and recent-phone handling are all off
                                    // for carry-forward clauses.
                                    fieldsearch = GetBasicPartSearch(field, searchvalue, userSession, false, ref userAccess, false, false);
                                }
                                else if (searchTypeIsComplex)
                                {
                                    fieldsearch = GetComplexPartSearch(field, searchvalue, userSession, false, ref userAccess, false, false);
                                }
                                if (fieldsearch != null)
                                {
                                    // Join all non-filter with AND, OR them into the filter
                                    carryForwardSearchString = MxSearchString.MakeAND(carryForwardSearchString, fieldsearch);
                                }
                            }
                        }
                    }
                }
                partialSearchString = MxSearchString.MakeOR(partialSearchString, carryForwardSearchString);
            }
            // The combined string is logged here as well, so it appears in the log as well as the
            // partial string logged inside MakeSearchString.
            if (partialSearchString != null)
                Logging.Write(userSession, "Search string: " + partialSearchString); 
            return partialSearchString;
        }

        /// <summary>
        /// Builds a search for possible existing matches of a client. It ORs a LastName LIKE (when
        /// first and last name are both given), a CompanyName LIKE, and phone or email LIKE
        /// clauses. Phones and emails are added when there is no name and no company, or when
        /// MatchOnPhone or MatchOnEmail is "1" and the matching list has entries. Phones take
        /// priority: emails are only used when no phones are given.
        /// </summary>
        public static string MakeClientMatchSearchString(Session userSession, JsonNode searchRequest, ref string error)
        {
            string sFirstName = JsonNode.getJsonString(searchRequest, "FirstName");
            string sLastName = JsonNode.getJsonString(searchRequest, "LastName");
            string sCompanyName = JsonNode.getJsonString(searchRequest, "CompanyName");
            JsonNode Phones = searchRequest["Phones"];
            JsonNode Emails = searchRequest["Emails"];
            string sMatchOnPhone = JsonNode.getJsonString(searchRequest, "MatchOnPhone");
            string sMatchOnEmail = JsonNode.getJsonString(searchRequest, "MatchOnEmail");
            // Only the exact string "1" turns matching on; a missing flag or any other value
            // leaves it off.
            bool bMatchOnPhone = sMatchOnPhone != null && sMatchOnPhone == "1";
            bool bMatchOnEmail = sMatchOnEmail != null && sMatchOnEmail == "1";

            // A name counts only when both first and last are present; the first name is not part
            // of the search clause, only of the later exact-match check.
            bool bNameNull = sFirstName == null || sLastName == null || sFirstName.Length == 0 || sLastName.Length == 0;
            bool bCompanyNull = sCompanyName == null || sCompanyName.Length == 0;

            //We always have the search on just the first/last or company name
            string searchstring = null;
            if (!bNameNull)
            {
                // The last name goes into LIKE as given, with no % added here, so any wildcard has
                // to come from the caller.
                string personMatch = MxSearchString.MakeLIKE("LastName", sLastName); 
                // searchstring is always null at this point, so the first clause is used alone.
                if (searchstring == null)
                    searchstring = personMatch;
                else
                    searchstring = MxSearchString.MakeOR(personMatch, searchstring);
            }
            if (!bCompanyNull)
            {
                string companyMatch = MxSearchString.MakeLIKE("CompanyName", sCompanyName); 
                if (searchstring == null)
                    searchstring = companyMatch;
                else
                    searchstring = MxSearchString.MakeOR(companyMatch, searchstring);
            }

            //We add the search on Phone or Email, but only if there is no name to search on or we search on phone/email
            //With a name, but no phone or email, there is no point on searching on just (email) %emailAddress% (there is no email).  We can't know which match would be exact so we exclude this case
            if ((bNameNull && bCompanyNull) || ((bMatchOnPhone && Phones != null && Phones.Count > 0) || (bMatchOnEmail && Emails != null && Emails.Count > 0)))
            {
                // Each phone becomes "%" plus its last five digits, for example "5551234567/22"
                // gives "%34567", and the phone clauses are ORed together.
                if (Phones != null && Phones.Count > 0)
                {
                    string[] phoneSearches = new string[Phones.Count];
                    for (int i = 0; i < Phones.Count; i++)
                    {
                        string syncPhone = PreparePhoneNumberForSearch(Phones[i].stringValue, 5);
                        phoneSearches[i] = MxSearchString.MakeLIKE("Phones", syncPhone);
                    }
                    string phoneMatch = MxSearchString.MakeOR(phoneSearches);

                    if (searchstring == null)
                        searchstring = phoneMatch;
                    else
                        searchstring = MxSearchString.MakeOR(searchstring, phoneMatch);
                }
                else if (Emails != null && Emails.Count > 0)
                {
                    // Email addresses go into LIKE as given, with no % added here, one clause per
                    // address, ORed together.
                    string[] emailSearches = new string[Emails.Count];
                    for (int i = 0; i < Emails.Count; i++)
                    {
                        emailSearches[i] = MxSearchString.MakeLIKE("EmailAddresses", Emails[i].stringValue);
                    }
                    string emailMatch = MxSearchString.MakeOR(emailSearches);

                    if (searchstring == null)
                        searchstring = emailMatch;
                    else
                        searchstring = MxSearchString.MakeOR(searchstring, emailMatch);
                }
                else
                    error = "FirstName/LastName, CompanyName, Phones, or Emails must contain a search value.";
            }
            // Null with error set only when name, company, phones and emails are all empty;
            // otherwise the combined clause.
            return searchstring;
        }  // MakeClientMatchSearchString

        /// <summary>
        /// Builds a search on phones or, when there are no phones, on emails, with the same
        /// per-item clauses as MakeClientMatchSearchString. Sets error when both lists are missing
        /// or empty. searchstring is still null when each branch finishes, so the branch's OR of
        /// items is returned alone.
        /// </summary>
        public static string MakePhoneEmailSearchString(Session userSession, JsonNode searchRequest, ref string error)
        {
            JsonNode Phones = searchRequest["Phones"];
            JsonNode Emails = searchRequest["Emails"];
            string searchstring = null;

            if (Phones != null && Phones.Count > 0)
            {
                string[] phoneSearches = new string[Phones.Count];
                for (int i = 0; i < Phones.Count; i++)
                {
                    string syncPhone = PreparePhoneNumberForSearch(Phones[i].stringValue, 5);
                    phoneSearches[i] = MxSearchString.MakeLIKE("Phones", syncPhone);
                }
                string phoneMatch = MxSearchString.MakeOR(phoneSearches);

                if (searchstring == null)
                    searchstring = phoneMatch;
                else
                    searchstring = MxSearchString.MakeOR(phoneMatch, searchstring);
            }
            else if (Emails != null && Emails.Count > 0)
            {
                string[] emailSearches = new string[Emails.Count];
                for (int i = 0; i < Emails.Count; i++)
                {
                    emailSearches[i] = MxSearchString.MakeLIKE("EmailAddresses", Emails[i].stringValue);
                }
                string emailMatch = MxSearchString.MakeOR(emailSearches);

                if (searchstring == null)
                    searchstring = emailMatch;
                else
                    searchstring = MxSearchString.MakeOR(emailMatch, searchstring);
            }
            else
                error = "Phones or Emails must be specified";

            return searchstring;
        }

        /// <summary>
        /// Grades one found entry against the requested client details. isPartial means the name,
        /// the company, or a requested phone or email match lined up; isExact additionally needs a
        /// company check for individuals and a phone or email match. Entry values are lowercased
        /// before comparing, but the input strings are compared as passed, so only lowercase inputs
        /// can match. Both outputs start false.
        /// </summary>
        public static void CheckPartialExactMatch(AbEntry a, string sFirstName, string sLastName, string sCompanyName, JsonNode Phones, JsonNode Emails, bool bPhoneMatches, bool bMatchOnPhone, bool bMatchOnEmail, bool bSearchCreateNew, out bool isExact, out bool isPartial)
        {
            isExact = false;
            isPartial = false;
            // Null inputs are treated as empty strings so the length tests and comparisons below
            // cannot meet a null.
            if (sFirstName == null) sFirstName = "";
            if (sLastName == null) sLastName = "";
            if (sCompanyName == null) sCompanyName = "";
            //NOTE: no need to check Phones and Emails here; guaranteed to be correct

            //If the input doesn't contain a valid name then don't test the exact match on name.  The match should be true by default
            bool bNameNull = sFirstName.Length == 0 || sLastName.Length == 0;
            bool bCompanyNull = sCompanyName.Length == 0;

            //If there are only phone numbers or only a company, then the search must have resulted in an exact match
            if (bNameNull && bCompanyNull)
            {
                // This runs only when both name and company are empty; with no phones, or with a
                // phone match, the entry is graded both exact and partial at once.
                if (Phones == null || Phones.Count == 0 || bPhoneMatches)
                {
                    isPartial = true;
                    isExact = true;
                    return;
                }
            }

            //Match on email: build the hashset of valid email addresses
            bool bMatchOnEmails = false;
            if (Emails != null)
            {
                // Collects the entry's non-empty lowercase EMAIL1 to EMAIL3 values; the set lets
                // each requested address be tested in constant time.
                HashSet<string> hash_set = new HashSet<string>();
                foreach (MxField f in a.FieldList)
                {
                    switch (f.OptionListId)
                    {
                        case (int)AbEntryOLID.EMAIL1:
                        case (int)AbEntryOLID.EMAIL2:
                        case (int)AbEntryOLID.EMAIL3:
                            if (f is MxString)
                            {
                                string email = ((MxString)f).Value.ToLowerInvariant();
                                if (email.Length > 0 && !hash_set.Contains(email))
                                    hash_set.Add(email);
                            }
                            break;
                    }
                }
                // Requested addresses are lowercased too, so the email test ignores case; the loop
                // stops at the first hit.
                for (int i = 0; i < Emails.Count && !bMatchOnEmails; i++)
                {
                    string matchEmail = Emails[i].stringValue.ToLowerInvariant();
                    if (hash_set.Contains(matchEmail))
                        bMatchOnEmails = true;
                }
            }

            //Now see if the attributes of "a" are a partial or exact match
            if (bSearchCreateNew || bNameNull) //LW 57435
            {
                // Company names are compared only for Company entries, and only when a company was
                // requested and either a new-entry search is running or no full name was given.
                if (!bCompanyNull)
                {
                    if (a is Company && sCompanyName.CompareTo(((Company)a).CompanyName.Value.ToLowerInvariant()) == 0)
                    {
                        isPartial = true;
                    }
                }
                
            }
            if (!bNameNull) //LW 57435
            {
                if (a is Contact || a is Individual)
                {
                    string firstname, middlename, lastname;
                    if (a is Contact)
                    {
                        firstname = ((Contact)a).FirstName.Value.ToLowerInvariant();
                        middlename = ((Contact)a).MiddleName.Value.ToLowerInvariant();
                        lastname = ((Contact)a).LastName.Value.ToLowerInvariant();
                    }
                    else
                    {
                        firstname = ((Individual)a).FirstName.Value.ToLowerInvariant();
                        middlename = ((Individual)a).MiddleName.Value.ToLowerInvariant();
                        lastname = ((Individual)a).LastName.Value.ToLowerInvariant();
                    }
                    // Also builds "first middle", for example "mary" and "ann" give "mary ann", so
                    // a requested first name holding both parts still matches.
                    if (middlename.Length > 0 && firstname.Length > 0)
                        middlename = firstname + " " + middlename;  // Since Valraria "helpfully" puts the middle name in the first name field

                    // Last names must be equal and the first name must equal either the first name
                    // alone or the combined first-and-middle form.
                    if (sLastName.CompareTo(lastname) == 0)
                    {
                        if (sFirstName.CompareTo(firstname) == 0 || sFirstName.CompareTo(middlename) == 0)
                        {
                            isPartial = true;
                        }
                    }
                }
            }
            // With no name or company match, a requested phone or email match can still mark the
            // entry partial, but it can never be exact; the method returns here either way.
            if (!isPartial)
            {
                //If a Phone match exists, it's because the search found multiple people with the same phone number
                if (bMatchOnPhone && bPhoneMatches)
                {
                    isPartial = true;
                }
                //If an email match exists, it's because the search found multiple people with the same email address
                if (bMatchOnEmail && bMatchOnEmails)
                {
                    isPartial = true;
                }
                return;
            }

            // For an Individual, a requested company that differs from the entry's company leaves
            // it partial only.
            if (a is Individual && sCompanyName.Length > 0)
            {
                string companyname = ((Individual)a).CompanyName.Value.ToLowerInvariant();
                if (companyname.CompareTo(sCompanyName) != 0)
                    return; //NOT an exact match on company name 
            }
            //there is an exact match on name and phone number, or the exact match on name and email address
            if (bPhoneMatches || bMatchOnEmails)
            {
                isExact = true;
            }
        }  // CheckPartialExactMatch

        /// <summary>
        /// Reduces a phone number to "%" plus its last digitsToSearch digits, taken from the part
        /// before the first separator. For example "5551234567/22" simplifies to "5551234567|22",
        /// the | becomes a comma, the first part is ten digits and the result with 5 is "%34567".
        /// When that first part has no more digits than requested it is kept whole.
        /// </summary>
        internal static string PreparePhoneNumberForSearch(string phone, int digitsToSearch)
        {
            phone = SimplifyPhoneNumberMaxMobile(phone);
            phone = phone.Replace("|", ","); //We don't do this in SimplifyPhoneNumberMaxMobile: when we search on the phones search field, phones are separated by |
            int len = phone.Length;
            // Only the text before the first comma counts toward the length; any later extensions
            // or numbers stay in the string only when no trimming happens.
            int firstcomma = phone.IndexOf(",");
            if (firstcomma >= 0)
                len = firstcomma;
            int ns = digitsToSearch;
            if (ns < len)
            {
                phone = phone.Substring(len - ns, ns);
            }
            return "%" + phone;
        }  // PreparePhoneNumberForSearch

        /// <summary>
        /// Removes spaces, dashes and plus signs, keeps digits, drops ASCII letters and turns any
        /// other character into a | separator. For example "+1 (555) 123" becomes "1|555|123".
        /// </summary>
        internal static string SimplifyPhoneNumberMaxMobile(string phone)
        {
            phone = phone.Replace(" ", "");
            phone = phone.Replace("-", "");
            phone = phone.Replace("+", "");

            StringBuilder strBuilder = new StringBuilder(20);

            foreach (char c in phone)
            {
                if (c >= '0' && c <= '9')
                {
                    strBuilder.Append(c);
                }
                else if (c >= 'a' && c <= 'z')
                {
                }
                else if (c >= 'A' && c <= 'Z')
                {
                }
                else
                {
                    strBuilder.Append('|');          // no layout in a search.
                }
            }
            return strBuilder.ToString();
        }  // SimplifyPhoneNumberMaxMobile

        /// <summary>
        /// Keeps digits only and drops everything else, with no separators: "+1 (555) 123" becomes
        /// "1555123".
        /// </summary>
        internal static string SimplifyPhoneNumber(string phone)
        {
            StringBuilder strBuilder = new StringBuilder(20);
            foreach (char c in phone)
            {
                if (c >= '0' && c <= '9')
                {
                    strBuilder.Append(c);
                }
            }
            return strBuilder.ToString();
        }  // SimplifyPhoneNumber

        /// <summary>
        /// Expands a parent key into the keys to search. For an address book key it reads the
        /// contact list under the master key: if the master entry is itself a Contact, only the
        /// master key is added; otherwise every listed entry's key is added, then the master key.
        /// Other keys are added unchanged. The session must hold the address book master and login
        /// string under the SYS_ names read below.
        /// </summary>
        internal static void AddParentKeys(Session userSession, string parentKey, ref List<string> parentKeys, ref ArrayList planKeys)
        {
            MxKey key = new MxKey(parentKey);
            if (key.IsForObject("AbEntry") || key.IsForObject("Company") || key.IsForObject("Contact") || key.IsForObject("Individual"))
            {
                //Apparently some aliased parentkeys are on the company and some on the contact - we have to get all keys
                string masterKey = AbEntry.ToAbEntryKey(parentKey);
                AddressBookMaster ABMaster = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
                string loginString = (string)userSession["SYS_LoginString"];
                AbEntryAccess entryAccess = ABMaster.CreateAbEntryAccess(loginString);
                AbEntryList entries = entryAccess.ReadContactList(masterKey);

                //First, see if the master key is a contact
                bool contactExists = false;
                foreach (AbEntry entry in entries)
                {
                    // Entry keys are normalised with ToAbEntryKey so they compare in the same form
                    // as the master key.
                    string subKey = AbEntry.ToAbEntryKey(entry.Key);
                    if (subKey == masterKey)
                    {
                        if (entry is Contact)
                            contactExists = true;
                    }
                }

                //Add the contact keys but not the company keys if the contact exists: master task lookup is only on the contact if using the contact key
                if (!contactExists)
                {
                    foreach (AbEntry entry in entries)
                    {
                        string subKey = AbEntry.ToAbEntryKey(entry.Key);
                        parentKeys.Add(subKey);
                    }
                }

                //Always add the actual parentKey passed in
                parentKeys.Add(masterKey);

                // An empty planKeys gets _ALLAPPT, so callers that pass a pre-filled list keep
                // their own plan keys.
                if (planKeys.Count == 0) //If the planKeys haven't been set yet, it must be json search so set it to _ALLAPPT otherwise only _APPT will be used
                    planKeys.Add("_ALLAPPT");
            }
            else
            {
                parentKeys.Add(parentKey);
            }
        }  // AddParentKeys

        /// <summary>
        /// Reads a Basic appointment search into separate values instead of a filter string. All
        /// outputs get defaults first: empty strings, completed shown, no text filter, an empty
        /// parent key list. Only Key, ParentKey, App_Date, Schedule_Date, Owner, Completed and
        /// TextCol are read; other keys are ignored. Returns an error string, or null when the
        /// criteria were usable.
        /// </summary>
        public static string GetAppointmentSearchValues(JsonNode searchCriteria, Session userSession, ref bool searchingByKey, out string appKey,
            out List<string> appParentKeys, ref ArrayList planKeys, out string appOwnerKey, out string appStartDate, out string appEndDate,
            out string appTextFilter, out bool appShowCompleted, ref UserAccess userAccess)
        {
            String error = null;
            searchingByKey = false;
            appShowCompleted = true;
            appKey = "";
            appParentKeys = new List<string>();
            appOwnerKey = "";
            appStartDate = "";
            appEndDate = "";
            appTextFilter = null;

            string SearchType = JsonNode.getJsonString(searchCriteria, "SearchType");
            if (SearchType == null)
            {
                error = "SearchType must be specified in search criteria";
            }
            else
            {
                bool searchTypeIsBasic = (SearchType == "Basic");
                if (searchTypeIsBasic)
                {
                    List<string> fieldnames = searchCriteria.GetKeyList();
                    if (fieldnames != null)
                    {
                        foreach (string criteriafield in fieldnames)
                        {
                            JsonNode searchvalue = searchCriteria[criteriafield];
                            switch (criteriafield)
                            {
                                case "Key": //This should be _APPT_ which is keydate and will search on all keys which are appointments
                                    searchingByKey = true;
                                    // The Key value is stored as given, and searchingByKey is set
                                    // so the caller can tell a key lookup from a filtered search.
                                    appKey = searchvalue.stringValue;
                                    break;
                                case "ParentKey":
                                    // ParentKey is expanded to alias keys through AddParentKeys,
                                    // which may also seed planKeys with _ALLAPPT.
                                    AddParentKeys(userSession, searchvalue.stringValue, ref appParentKeys, ref planKeys);
                                    break;
                                case "App_Date":
                                case "Schedule_Date":
                                    // A two-element value is a start/end pair; a single date is
                                    // used as both start and end, giving a one-day window.
                                    if (searchvalue.Count == 2)
                                    {
                                        appStartDate = searchvalue[0].stringValue;
                                        appEndDate = searchvalue[1].stringValue;
                                    }
                                    else
                                    {
                                        appStartDate = searchvalue.stringValue;
                                        appEndDate = appStartDate;
                                    }
                                    break;
                                case "Owner":
                                    string owner = searchvalue.stringValue;
                                    appOwnerKey = MaxUser.GetUserKey(owner, userSession, ref userAccess);
                                    break;
                                case "Completed":
                                {
                                    string completed = searchvalue.stringValue;
                                    // Only "0" hides completed appointments; any other value
                                    // leaves them shown.
                                    if (completed == "0")
                                        appShowCompleted = false;
                                    break;
                                }
                                case "TextCol": //Note/Description/Subject - the descriptions will take priority, in the query string
                                    // The text filter is lowercased so the caller can compare it
                                    // without regard to case.
                                    appTextFilter = searchvalue.stringValue.ToLowerInvariant();
                                    break;
                            }
                        }
                    }
                    // An empty string is added when no parent key was given, so callers always get
                    // at least one entry to loop over.
                    if (appParentKeys.Count == 0)
                        appParentKeys.Add("");
                }
                else
                {
                    error = "Searches that include appointments must have a SearchType of Basic";
                }
            }
            return error;
        }  // GetAppointmentSearchValues

        /// <summary>
        /// Builds a filter for open cases: one Status-not-equal clause for each resolve status,
        /// ANDed together. Returns null when the case access reports no resolve statuses, so the
        /// caller adds no status filter.
        /// </summary>
        public static string CurrentCaseStatusFilter(CSCaseAccess ca)
        {
            OptionList resolvedStatuses = ca.ReadStatusOptionListForResolve();

            if (resolvedStatuses.Count == 0)
                return null;

            string[] searchvalue = new string[resolvedStatuses.Count];
            for (int i = 0; i < resolvedStatuses.Count; i++)
            {
                searchvalue[i] = MxSearchString.MakeNEQ("Status", resolvedStatuses[i].FieldValue);
            }

            return MxSearchString.MakeAND(searchvalue);
        }  // CurrentCaseStatusFilter

        /// <summary>
        /// Reads paging and sorting options from the request into ref parameters, leaving the
        /// caller's defaults in place for anything absent. A later error overwrites an earlier one,
        /// so only the last problem found is returned, or null when none.
        /// </summary>
        public static string GetSearchHeaders(JsonNode searchRequest, ref List<string> sortFields, ref bool bSortAscending, ref int pageSize, ref int maximumEntries, ref bool userSetMaximumEntries)
        {
            String error = null;
            string strPageSize = JsonNode.getJsonString(searchRequest, "PageSize");
            string strSortOrder = JsonNode.getJsonString(searchRequest, "SortOrder");
            string strMaxEntries = JsonNode.getJsonString(searchRequest, "MaxEntries");
            if (strPageSize != null)
            {
                try
                {
                    pageSize = int.Parse(strPageSize);
                    // Zero or negative sizes are raised to 1, for example "0" and "-5" both give a
                    // page size of 1.
                    if (pageSize < 1)
                        pageSize = 1;
                }
                catch
                {
                    error = "PageSize is not a valid integer";
                }
            }
            // A MaxEntries of "0" or none keeps the caller's default; a non-numeric value is
            // silently ignored and does not set userSetMaximumEntries.
            if (strMaxEntries != null && strMaxEntries != "0")
            {
                try
                {
                    maximumEntries = int.Parse(strMaxEntries);
                    userSetMaximumEntries = true;
                }
                catch
                {
                    //MaxEntries wasn't a number
                }
            }
            if (searchRequest["Sort"] != null)
            {
                // A new list replaces whatever the caller passed, and sort entries whose string
                // value is null are skipped.
                sortFields = new List<String>();
                JsonNode searchsort = searchRequest["Sort"];
                if (searchsort != null)
                {
                    for (int i = 0, count = searchsort.Count; i < count; i++)
                    {
                        string sortfield = searchsort[i].stringValue;
                        if (sortfield != null)
                            sortFields.Add(sortfield);
                    }
                }
            }   
            if (strSortOrder != null)
            {
                // "D" switches to descending; "A" leaves bSortAscending as the caller set it, and
                // any other value is an error.
                if (strSortOrder == "D")
                {
                    bSortAscending = false;
                }
                else if (strSortOrder != "A")
                {
                    error = "SortOrder value is invalid.";
                }
            }
            return error;
        }  // GetSearchHeaders
    }  // class
}  // namespace
