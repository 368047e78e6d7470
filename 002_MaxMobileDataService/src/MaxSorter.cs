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
}
