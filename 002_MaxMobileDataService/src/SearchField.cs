/*
 * Describes one searchable field: the name a client uses, the name passed on as m_ssName (equal to
 * the client name with the constructors that take none), its SFTYPE and a wildcard flag that is
 * false unless given. InitFields turns a JSON array of field names into a list of strings.
 */
using System.Collections.Generic;

namespace MaxMobileDataService
{
    public class SearchField
    {
        public string m_name;
        public string m_ssName;
        public SFTYPE m_type;
        public bool m_useWild;

        public SearchField(string name, string ssName, SFTYPE fieldtype)
        {
            m_name = name;
            m_ssName = ssName;
            m_type = fieldtype;
            m_useWild = false;
        }

        public SearchField(string name, SFTYPE fieldtype)
        {
            m_name = name;
            m_ssName = name;
            m_type = fieldtype;
            m_useWild = false;
        }

        public SearchField(string name, string ssName, SFTYPE fieldtype, bool useWild)
        {
            m_name = name;
            m_ssName = ssName;
            m_type = fieldtype;
            m_useWild = useWild;
        }

        public SearchField(string name, SFTYPE fieldtype, bool useWild)
        {
            m_name = name;
            m_ssName = name;
            m_type = fieldtype;
            m_useWild = useWild;
        }

        static public List<string> InitFields(JsonNode fieldList)
        {
            List<string> m_fields = new List<string>();
            if (fieldList != null)
            {
                int fieldCount = fieldList.Count;
                for (int x = 0; x < fieldCount; x++)
                {
                    // Entries whose stringValue is null are skipped, so the list can be shorter
                    // than the array; a null fieldList gives an empty list.
                    string tempVal = fieldList[x].stringValue;
                    if (tempVal != null)
                        m_fields.Add(tempVal);
                }
            }

            return m_fields;
        }
    }
}
