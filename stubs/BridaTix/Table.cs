// Stand-in for the maker's COM data layer (BridaTix), which can't be had here: an in-memory table store seeded from BridaTix.data.xml
// (or the file that BRIDATIX_DATA names). Fields set before Select filter the rows; GetNext walks them; Insert and Update write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Xml;

namespace BridaTix
{
    public abstract class Table
    {
        private static Dictionary<string, List<Dictionary<string, object>>> tables;
        internal static Dictionary<string, Dictionary<string, string>> config;

        private Dictionary<string, object> fields = new Dictionary<string, object>();
        private List<Func<Dictionary<string, object>, bool>> ranges = new List<Func<Dictionary<string, object>, bool>>();
        private List<Dictionary<string, object>> selected = new List<Dictionary<string, object>>();
        private int position;

        internal static void Load()
        {
            lock (typeof(Table))
            {
                if (tables != null)
                    return;
                tables = new Dictionary<string, List<Dictionary<string, object>>>(StringComparer.OrdinalIgnoreCase);
                config = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
                XmlDocument doc = new XmlDocument();
                doc.Load(Environment.GetEnvironmentVariable("BRIDATIX_DATA") ?? Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BridaTix.data.xml"));
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("Config"))
                {
                    if (!config.ContainsKey(e.GetAttribute("section")))
                        config[e.GetAttribute("section")] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    config[e.GetAttribute("section")][e.GetAttribute("key")] = e.GetAttribute("value");
                }
                foreach (XmlElement e in doc.DocumentElement.SelectNodes("Row"))
                    Rows(e.GetAttribute("table")).Add(e.Attributes.Cast<XmlAttribute>().Where(a => a.Name != "table")
                        .ToDictionary(a => a.Name, a => (object)a.Value, StringComparer.OrdinalIgnoreCase));
            }
        }

        private static List<Dictionary<string, object>> Rows(string table)
        {
            if (!tables.ContainsKey(table))
                tables[table] = new List<Dictionary<string, object>>();
            return tables[table];
        }

        protected Table()
        {
            Load();
        }

        private List<Dictionary<string, object>> MyRows { get { return Rows(GetType().Name); } }

        protected T Get<T>([CallerMemberName] string name = null)
        {
            object value;
            if (!fields.TryGetValue(name, out value) || value == null)
                return typeof(T) == typeof(string) ? (T)(object)"" : default(T);
            if (value is T)
                return (T)value;
            return (T)Convert.ChangeType(value, typeof(T));
        }

        protected void Set(object value, [CallerMemberName] string name = null)
        {
            fields[name] = value;
        }

        private static bool Same(object a, object b)
        {
            return a != null && b != null && String.Compare(a.ToString().Trim(), b.ToString().Trim(), true) == 0;
        }

        // Selects the rows whose values match every field set since the last Clear, within the ranges set
        public bool Select(int lMaxRowCount = 0)
        {
            lock (typeof(Table))
                selected = MyRows.Where(r => fields.All(f => r.ContainsKey(f.Key) && Same(r[f.Key], f.Value)) && ranges.All(range => range(r))).ToList();
            position = -1;
            return GetNext();
        }

        public bool GetNext()
        {
            if (++position >= selected.Count)
                return false;
            fields = new Dictionary<string, object>(selected[position], StringComparer.OrdinalIgnoreCase);
            return true;
        }

        public void EndSelect()
        {
            selected.Clear();
        }

        public void Clear()
        {
            fields.Clear();
            ranges.Clear();
        }

        public bool Insert()
        {
            lock (typeof(Table))
                MyRows.Add(new Dictionary<string, object>(fields, StringComparer.OrdinalIgnoreCase));
            return true;
        }

        // Writes the current values over the row that the last Select or GetNext reached
        public bool Update()
        {
            if (position < 0 || position >= selected.Count)
                return false;
            lock (typeof(Table))
                foreach (var f in fields)
                    selected[position][f.Key] = f.Value;
            return true;
        }

        public bool SetMinValue(string FieldName, object MinValue, bool bInclusive)
        {
            ranges.Add(r => r.ContainsKey(FieldName) && Compare(r[FieldName], MinValue) >= (bInclusive ? 0 : 1));
            return true;
        }

        public bool SetMaxValue(string FieldName, object MaxValue, bool bInclusive)
        {
            ranges.Add(r => r.ContainsKey(FieldName) && Compare(r[FieldName], MaxValue) <= (bInclusive ? 0 : -1));
            return true;
        }

        private static int Compare(object value, object limit)
        {
            if (limit is DateTime)
                return Convert.ToDateTime(value).CompareTo(limit);
            if (limit is int || limit is double)
                return Convert.ToDouble(value).CompareTo(Convert.ToDouble(limit));
            return String.Compare(value.ToString(), limit.ToString(), true);
        }

        // Sub-filters group the ranges; this store applies every range of a group alike
        public void SubFilterStart(bool bAndConcatenation, bool bNot)
        {
        }

        public void SubFilterEnd()
        {
        }

        // Selects the rows that the favourite list (FavoritesData rows of this Type_Id) points at
        public bool SelectFromFavoriteList(int lCatId)
        {
            lock (typeof(Table))
                selected = MyRows.Where(r => Rows("FavoritesData").Any(f => Same(f["Type_Id"], lCatId)
                    && Same(f["Data_Machine_Id_Ref"], r["Data_Machine_Id"]) && Same(f["Sequence_Number_Ref"], r["Sequence_Number"]))).ToList();
            position = -1;
            return GetNext();
        }
    }
}
