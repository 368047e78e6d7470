/*
 * Checks an address-book object's mandatory fields and mandatory system UDFs, and turns the
 * missing ones into one localized message, or null when none are missing. The first pass walks the
 * object's own field list and decides per field name whether the mandatory flag applies. It then
 * judges emptiness by the case contact key, a zero integer code or empty text. The second pass
 * asks each system UDF whether it is mandatory for the object and skips the type ids the caller
 * lists in systemUdfsSet. Both passes add labels or UDF names to one set, which
 * FormatMandatoryFieldsMessage renders.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;

using Valraria.Data;

namespace MaxMobileDataService
{
    public class MandatoryFieldChecker
    {
        /// <summary>
        /// Same check with bForCaseSolution false, which is the value passed on to
        /// SystemUdf.IsMandatoryFor.
        /// </summary>
        static public String CheckMandatoryFields(Session userSession, MxAbObject a, HashSet<Int32> systemUdfsSet, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool isInsert)
        {
            return CheckMandatoryFields(userSession, a, systemUdfsSet, ref udfAccess, ref sysUdfAccess, isInsert, false);
        }
        /// <summary>
        /// Returns null when every mandatory field and UDF is filled, otherwise the message from
        /// FormatMandatoryFieldsMessage. The two ref access objects are only passed through to
        /// MaxUdf.GetSystemUdfs.
        /// </summary>
        static public String CheckMandatoryFields(Session userSession, MxAbObject a, HashSet<Int32> systemUdfsSet, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, bool isInsert, bool bForCaseSolution)
        {
            HashSet<String> fieldsInViolation = new HashSet<string>();

            foreach (MxField f in a.FieldList)
            {
                String fieldLabel = f.FieldLabel;
                // Fields with an empty label are reported under their field name, so the message
                // never shows a blank entry.
                if (fieldLabel.Length == 0)
                {
                    fieldLabel = f.FieldName;
                }
                if (f.Mandatory)
                {
                    bool bCheckMandatory = false;
                    Opportunity opp = null;
                    // Decides whether a flagged field is enforced. CompletionComment applies only
                    // to an Opportunity whose status value is above 2. ContactName applies only on
                    // insert. The listed names are never enforced here, and every other name is
                    // always enforced.
                    switch (f.FieldName)
                    {
                        case "CompletionComment":
                            if (a is Opportunity)
                            {
                                opp = (Opportunity)a;
                                if (opp.Status.Value > 2)
                                {
                                    bCheckMandatory = true;
                                }
                            }
                            break;
                        case "ContactName":
                            if (isInsert)
                            {
                                bCheckMandatory = true;
                            }
                            break;
                        case "Salutation":
                        case "AccountManager":
                        case "ReportsTo":
                        case "CompetitorAssigned":
                        case "ArticleNumber":
                        case "ResolvedBy":
                        case "ResolvedDate":
                        case "FeeType":
                        case "EmailAddress1":
                        case "Rating":
                        case "PartnerAssigned":
                        case "CampaignAssigned":
                        case "CampaignName":
                            break;
                        default:
                            bCheckMandatory = true;
                            break;
                    }
                    if (bCheckMandatory)
                    {
                        bool bGenerateViolation = false;
                        // ContactName counts as missing only when a CSCase or Opportunity has an
                        // empty ContactKey. On any other object type it never produces a
                        // violation.
                        if (f.FieldName == "ContactName")
                        {
                            if (a is CSCase)
                            {
                                if (((CSCase)a).ContactKey.Value.Length == 0)
                                {
                                    bGenerateViolation = true;
                                }
                            }
                            else if (a is Opportunity)
                            {
                                if (((Opportunity)a).ContactKey.Value.Length == 0)
                                {
                                    bGenerateViolation = true;
                                }
                            }
                        }
                        else
                        {
                            if (a is CSCase)
                            {
                                // On a case these fields are integer codes, so zero means unset. A
                                // non-zero MxInteger, or one of these fields that is not an
                                // MxInteger, goes to the next field through continue and skips the
                                // text check below.
                                if (f.FieldName == "Type" || f.FieldName == "Reason" || f.FieldName == "Origin" || f.FieldName == "Queue" || f.FieldName == "FeeType")
                                {
                                    if (f is MxInteger && ((MxInteger)f).Value == 0)
                                    {
                                        bGenerateViolation = true;
                                    }
                                    else
                                    {
                                        continue;
                                    }
                                }
                            }
                            // For all remaining enforced fields, an empty text form counts as
                            // missing.
                            if (f.ToString().Length == 0)
                            {
                                bGenerateViolation = true;
                            }
                        }
                        // The set is keyed by label, so two fields with the same label are
                        // reported once.
                        if (bGenerateViolation && !fieldsInViolation.Contains(fieldLabel))
                        {
                            fieldsInViolation.Add(fieldLabel);
                        }
                    }
                }
            }

            // Second pass over system UDFs. A UDF is reported when IsMandatoryFor says so for this
            // object and its type id is not in systemUdfsSet. Its name is added only if no field
            // label of the same text is already listed.
            Dictionary<Int32, SystemUdf> systemUdfs = MaxUdf.GetSystemUdfs(userSession, ref udfAccess, ref sysUdfAccess);
            foreach (SystemUdf udf in systemUdfs.Values)
            {
                if (udf.IsMandatoryFor(a, bForCaseSolution) && !systemUdfsSet.Contains(udf.m_typeId) && !fieldsInViolation.Contains(udf.m_name))
                {
                    fieldsInViolation.Add(udf.m_name);
                }
            }

            return FormatMandatoryFieldsMessage(userSession, fieldsInViolation);
        }

        /// <summary>
        /// Resolving a case only enforces the two case UDFs below, and only when their
        /// m_bMandatoryCase flag is set. A required UDF whose type id is in systemUdfsSet is not
        /// reported.
        /// </summary>
        static public String CheckMandatoryFieldsForCaseResolve(Session userSession, ref UdfAccess udfAccess, ref UdfAccess sysUdfAccess, HashSet<Int32> systemUdfsSet)
        {
            HashSet<String> fieldsInViolation = new HashSet<string>();
            Dictionary<Int32, SystemUdf> systemUdfs = MaxUdf.GetSystemUdfs(userSession, ref udfAccess, ref sysUdfAccess);
            foreach (SystemUdf udf in systemUdfs.Values)
            {
                if (udf.m_bMandatoryCase)
                {
                    if (udf.m_typeId == (int)MANDATORY_FIELD_ID.CS_BILLING_TYPE || udf.m_typeId == (int)MANDATORY_FIELD_ID.CS_SOLUTION_NOTE)
                    {
                        if (!systemUdfsSet.Contains(udf.m_typeId) && !fieldsInViolation.Contains(udf.m_name))
                        {
                            fieldsInViolation.Add(udf.m_name);
                        }
                    }
                }
            }
            return FormatMandatoryFieldsMessage(userSession, fieldsInViolation);
        }

        /// <summary>
        /// Builds the localized message from the set: null for no entries, a singular sentence for
        /// one, and a sorted, comma-joined list for more.
        /// </summary>
        static private String FormatMandatoryFieldsMessage(Session userSession, HashSet<String> fieldsInViolation)
        {
            if (fieldsInViolation.Count == 1)
            {
                String violation = null;
                // The set has exactly one element here, so the loop just picks it out.
                foreach (String f in fieldsInViolation)
                {
                    violation = f;
                }
                return String.Format(Message.GetMessage(userSession, "{0} is a mandatory field and must be set in order to save."), violation);
            }
            else if (fieldsInViolation.Count > 1)
            {
                List<String> violationList = new List<string>();
                foreach (String f in fieldsInViolation)
                {
                    violationList.Add(f);
                }
                // Sorting gives a stable order regardless of set order, e.g. {"Subject",
                // "Account"} becomes "Account, Subject".
                violationList.Sort();
                String violationMessage = null;
                foreach (String f in violationList)
                {
                    if (violationMessage != null)
                    {
                        violationMessage += ", " + f;
                    }
                    else
                    {
                        violationMessage = f;
                    }
                }
                return String.Format(Message.GetMessage(userSession, "The following mandatory fields must be set in order to save: {0}."), violationMessage);
            }
            else
            {
                // Null is the "no violations" result that callers of both public checks get.
                return null;
            }
        }
    }
}
