/*
 * Builds the per-record view of a user-defined field: the definition's metadata plus its current
 * value, formatted for the client according to the field's runtime class. The constructor derives
 * type, style and flags the same way UdfDefinitionData does, and fills in either the value or a
 * yes/no default. It then forces the field to read-only when the current user lacks the rights to
 * change user-defined fields. The indexer serves these as JSON nodes under the names InitFields
 * lists, and sorting is by Description only.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class UdfValueData : MaxSearchableData
    {
        private String m_typeid;
        private String m_description; 
        private int m_type;
        private int m_style;
        private int m_mandatory;
        private int m_hidden;
        private int m_readonly;
        private JsonNode m_value;

        public override String getSearchType()
        {
            return "";
        }

        public UdfValueData(UdfDefinition d, Session userSession, ref UserAccess userAccess, bool bSetDefaultValues)
        {
            m_typeid = d.TypeId.ToString();
            m_description = d.FieldName;
            m_type = d.DataType + 1;
            m_style = UdfDefinitionData.GetStyle(d);
            // Unlike the definition view, a formula-style field is read-only even when it is
            // modifiable.
            m_readonly = d.Modifiable && (!d.FormulaStyle) ? 0 : 1;
            m_mandatory = d.Mandatory && m_readonly == 0 ? 1 : 0;
            // Inactive fields are still included, flagged with Hidden set to 1 for the client.
            m_hidden = d.Inactive ? 1 : 0;

            // A default is filled in only when the record has no value, the field is yes/no style
            // and the caller asked for defaults.
            if (d.Field == null && d.YesNoStyle && bSetDefaultValues != false)
            {
                //set default value if it is yes/no type field and they didn't enter any value

                String defaultValue = "";
                // The loop does not stop at the first match, so if several options are marked
                // default the last one wins. With none marked, the value is an empty string.
                foreach (Option o in d.Items)
                {
                    if (o.Default)
                    {
                        defaultValue = o.DisplayValue;
                    }
                }
                    m_value = new JsonNode(defaultValue);
            }
            else if (d.Field != null)
            {
                // Each handled field class produces a string node, and any other class sends an
                // empty string.
                if (d.Field is MxString)
                {
                    MxString f = (MxString)d.Field;
                    m_value = new JsonNode(f.Value);
                }
                else if (d.Field is MxDouble)
                {
                    MxDouble f = (MxDouble)d.Field;
                    m_value = new JsonNode(FormatUtility.FormatDouble(f));
                }
                else if (d.Field is MxDateTime)
                {
                    MxDateTime f = (MxDateTime)d.Field;
                    // Requires the session to hold a boxed Double under SYS_TimeOffset, because a
                    // null or any other type makes this unboxing cast throw. The formatter gets 12
                    // minus that offset, so an offset of 5 passes 7.
                    Double offset = (Double)userSession["SYS_TimeOffset"];
                    m_value = new JsonNode(FormatUtility.DateTimeStringToNumericDateTime(f.DateValue, (Double)(12 - offset)));
                }
                else if (d.Field is MxTable)
                {
                    MxTable f = (MxTable)d.Field;
                    m_value = new JsonNode(f.ToFriendlyString());
                }
                else
                {
                    m_value = new JsonNode("");
                }
            }
            else
            {
                m_value = new JsonNode("");
            }

            // is this field not readonly
            if (m_readonly == 0)
            {
                //check if user can modify and insert values for this field
                User user = MaxUser.getCurrentUser(userSession, ref userAccess);
                // Missing either right is enough to lock the field. This runs after m_mandatory
                // has been set, so locking the field here does not change the Mandatory flag.
                if ((user.Rights.UdfModify.Value == false) ||
                    (user.Rights.UdfInsert.Value == false))
                {
                    m_readonly = 1;
                }
            }
        }

        private enum SORTFIELD { DESCRIPTION };
        public override int GetSortFieldIndex(String fieldName)
        {
            switch (fieldName)
            {
                case "Description":
                    return (int)SORTFIELD.DESCRIPTION;
            }

            return -1;
        }

        public override int CompareByField(MaxSearchableData b, int fieldIndex)
        {
            // Same casting and fallback rules as in UdfDefinitionData: a different row type
            // throws, and unknown indexes compare as equal.
            UdfValueData dataB = (UdfValueData)b;

            switch ((SORTFIELD)fieldIndex)
            {
                case SORTFIELD.DESCRIPTION:
                    return m_description.CompareTo(dataB.m_description);
            }

            return 0;
        }

        public override JsonNode this[String fieldName]
        {
            get
            {
                String s = null;
                switch (fieldName)
                {
                    case "Type_Id":
                        s = m_typeid;
                        break;
                    case "Description":
                        s = m_description;
                        break;
                    case "Type":
                        s = m_type.ToString();
                        break;
                    case "Style":
                        s = m_style.ToString();
                        break;
                    case "ReadOnly":
                        s = m_readonly.ToString();
                        break;
                    case "Mandatory":
                        s = m_mandatory.ToString();
                        break;
                    case "Hidden":
                        s = m_hidden.ToString();
                        break;
                    case "Value":
                        // Value returns the node built in the constructor as it is, while the
                        // other columns each wrap a new string node on every call.
                        return m_value;
                    default:
                        s = "";
                        break;

                }
                return new JsonNode(s);
            }
        }

        /// <summary>
        /// The same list as UdfDefinitionData's, plus Hidden and Value at the end.
        /// </summary>
        public static List<String> InitFields()
        {
            List<String> fields = new List<String>();
            fields.Add("Type_Id");
            fields.Add("Description");
            fields.Add("Type");
            fields.Add("Style");
            fields.Add("ReadOnly");
            fields.Add("Mandatory");
            fields.Add("Hidden");
            fields.Add("Value");
            
            return fields;
        }
    }
}
