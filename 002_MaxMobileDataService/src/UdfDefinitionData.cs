/*
 * Wraps a user-defined field definition as a searchable row with six string-valued columns for the
 * client. The constructor copies the definition's id and name and derives the type, style,
 * read-only and mandatory values, using GetStyle, which UdfValueData also calls. InitFields lists
 * the column names that the indexer answers. GetSortFieldIndex and CompareByField together allow
 * sorting by Description only.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class UdfDefinitionData : MaxSearchableData
    {
        private String m_typeid;
        private String m_description; 
        private int m_type;
        private int m_style;
        private int m_mandatory;
        private int m_readonly;
       
        /// <summary>
        /// Packs the display options for each kind of field into one integer, chosen by the runtime
        /// class of the field. When the definition has no field, an empty one from
        /// NewEmptyField(false) decides the kind.
        /// </summary>
        public static int GetStyle(UdfDefinition d)
        {
            int type = d.DataType;
            int style = 0;
            MxField field = d.Field;
            if (field == null) 
                field = d.NewEmptyField(false);

            // Table fields combine two flags: single-select adds 1 and yes/no adds 2, so a
            // single-select yes/no field gives 3.
            if (field is MxTable) {
                style += d.SingleSelect ? 1 : 0;
                style += d.YesNoStyle ? 2 : 0;
            }
            else if (field is MxDateTime) {
                style = 0;	// 0 means fixed date
                if (d.AnnuallyRecurringNoYear)
                {
                    style++;    // 1 means recurring every year, no year (example: birthdays)
                }
            }
            else if (field is MxDouble) {
                MxDouble dbl = (MxDouble)field;
                // Number fields use their decimal places as the style, so a field with 2 decimal
                // places gives 2.
                style = dbl.DecimalPlaces;
            }
            else if (type == 3) {
                style = d.MaximumCharacters;
            }

            return style;
        }

        public override String getSearchType()
        {
            return "";
        }
                
        public UdfDefinitionData(UdfDefinition d)
        {
            m_typeid = d.TypeId.ToString();
            m_description = d.FieldName;
            // Stored one above the definition's DataType, so DataType 0 is sent as 1.
            m_type = d.DataType + 1;
            m_style = UdfDefinitionData.GetStyle(d);
            m_readonly = d.Modifiable ? 0 : 1;
            // Mandatory is reported only for modifiable fields. A read-only field gets 0 here even
            // if the definition marks it mandatory.
            m_mandatory = d.Mandatory && m_readonly == 0 ? 1 : 0;
        }

        private enum SORTFIELD { DESCRIPTION };
        /// <summary>
        /// Only Description is sortable. It maps to index 0, and every other name gives -1.
        /// </summary>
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
            // Throws InvalidCastException if b is another MaxSearchableData type. Any index other
            // than the Description index compares as equal.
            UdfDefinitionData dataB = (UdfDefinitionData)b;

            switch ((SORTFIELD)fieldIndex)
			{
				case SORTFIELD.DESCRIPTION:
					return m_description.CompareTo(dataB.m_description);
			}
		
			return 0;
        }


        /// <summary>
        /// Every known column is returned as a string node, numbers included. An unknown name
        /// yields an empty string node rather than an error.
        /// </summary>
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
                    default:
                        s = "";
                        break;

                }
                return new JsonNode(s);
            }
        }

        /// <summary>
        /// Column names in output order, each matching a case in the indexer above.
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
                        
            return fields;
        }
    }
}
