using System.Collections.Generic;
using Valraria.Data;
using System.ServiceModel.Web;

namespace MaxMobileDataService
{
    public class MaxSorter : IComparer<MaxSearchableData>
    {
        private List<int> sortFieldIDs;
        private bool m_bAscending;

        public MaxSorter(List<string> sortFields, bool bAscending, MaxSearchableData exampleItem)
        {
            sortFieldIDs = new List<int>();
            foreach (string fieldName in sortFields)
            {
                int index = exampleItem.GetSortFieldIndex(fieldName);
                if (index != -1)
                {
                    sortFieldIDs.Add(index);
                }
            }
            m_bAscending = bAscending;
        }

        public int Compare(MaxSearchableData a, MaxSearchableData b)
        {
            for (var i = 0; i < sortFieldIDs.Count; i++)
            {
                int temp = a.CompareByField(b, sortFieldIDs[i]);
                if (temp != 0)
                {
                    return m_bAscending ? temp : -temp;
                }
            }

            return 0;
        }
    }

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
                    string tempVal = fieldList[x].stringValue;
                    if (tempVal != null)
                        m_fields.Add(tempVal);
                }
            }

            return m_fields;
        }
    }
}
