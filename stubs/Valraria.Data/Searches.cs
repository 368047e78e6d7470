// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: the saved searches and favourite lists,
// read from the SearchCatalog and FavoriteList elements of Valraria.Data.xml (a favourite list's Members are its records' keys).
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml;

namespace Valraria.Data
{
    public class SearchCatalog : MxAbObject
    {
        internal XmlElement Element;
        public MxString Creator { get; set; }
        public string DisplayName { get; set; }
        public string Key { get; set; }
        public MxInteger MaximumNumberOfRecords { get; set; }
        public MxString Name { get; set; }
        public MxBoolean PropertyAbEntryPromptValues { get; set; }
        public MxBoolean PropertyCSCasePromptValues { get; set; }
        public MxBoolean PropertyOpportunityPromptValues { get; set; }
    }

    public class SearchCatalogAccess
    {
        // A saved search matches by its own key and by the sample key of the records it searches (its Table)
        public SearchCatalogList ReadList(string searchString)
        {
            SearchCatalogList list = new SearchCatalogList();
            foreach (XmlElement e in Store.Elements("SearchCatalog"))
                if (MxSearchString.Matches(searchString, name => name == "KEY" ? e.GetAttribute("Key") + "\n" + e.GetAttribute("Table") : e.GetAttribute(name)))
                {
                    SearchCatalog catalog = new SearchCatalog { Element = e, Key = e.GetAttribute("Key"), DisplayName = e.GetAttribute("Name") };
                    Record.FromElement(e).Read(catalog);
                    list.Add(catalog);
                }
            return list;
        }

        // The saved search's whole search string
        public string ReadFullSearchString(string key)
        {
            return ReadList(MxSearchString.MakeKEY(key)).Select(c => c.Element.GetAttribute("SearchString")).First();
        }
    }

    public class FavoriteList : MxAbObject
    {
        public MxString Creator { get; set; }
        public string DisplayName { get; set; }
        public string Key { get; set; }
        public MxString Owner { get; set; }
        public MxString ReadAccess { get; set; }
    }

    public class FavoriteListAccess
    {
        // The favourite lists of the records whose sample key the condition names, as in KEY(AbEntry:)
        public FavoriteListList ReadList(string table)
        {
            string sampleKey = Regex.Match(table, "^KEY\\(\"?(.*?)\"?\\)$").Groups[1].Value;
            FavoriteListList list = new FavoriteListList();
            foreach (XmlElement e in Store.Elements("FavoriteList").Where(f => f.GetAttribute("Table") == sampleKey))
            {
                FavoriteList favorite = new FavoriteList { Key = e.GetAttribute("Key"), DisplayName = e.GetAttribute("DisplayName") };
                Record.FromElement(e).Read(favorite);
                list.Add(favorite);
            }
            return list;
        }

        // The keys of the records that the favourite list holds (its Members), none for a key of no list
        internal static string[] Members(string key)
        {
            return (Store.Elements("FavoriteList").Where(e => e.GetAttribute("Key") == key).Select(e => e.GetAttribute("Members")).FirstOrDefault() ?? "")
                .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }
    }
}
