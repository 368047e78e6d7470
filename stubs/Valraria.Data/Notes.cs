// Stand-in for the maker's CRM data layer (Valraria.Data), which can't be had here: notes and documents of the address book
// entries (and of other records), kept in memory with the documents' bytes, seeded from the Note, Document and DefaultNote
// elements of Valraria.Data.xml.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

namespace Valraria.Data
{
    // A note or document as stored: its key, the key of its record, its field values by name, and a document's bytes
    internal class Record
    {
        public string Key;
        public string ParentKey;
        public Dictionary<string, string> Values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Data;

        internal static Record FromElement(XmlElement e)
        {
            Record record = new Record { Key = e.GetAttribute("Key"), ParentKey = e.GetAttribute("ParentKey") };
            foreach (XmlAttribute a in e.Attributes)
                record.Values[a.Name] = a.Value;
            if (e.HasAttribute("Data"))
                record.Data = Convert.FromBase64String(e.GetAttribute("Data"));
            return record;
        }

        public string this[string name]
        {
            get { string v; return Values.TryGetValue(name, out v) ? v : ""; }
        }

        public void Read(MxAbObject o)
        {
            foreach (MxField field in o.OwnFields)
                field.Text = this[field.FieldName];
        }

        public void Write(MxAbObject o)
        {
            foreach (MxField field in o.OwnFields)
                Values[field.FieldName] = field.Text;
        }

        // A field for the search strings: KEY is the record's own key, Key the key of the record it belongs to
        public string Field(string name)
        {
            return name == "KEY" ? Key : name == "Key" ? ParentKey : Values.ContainsKey(name) ? this[name] : null;
        }

        // A field for the search strings of tasks, appointments, cases and opportunities: KEY is the record's key or the
        // key of the record it belongs to
        public string LinkedField(string name)
        {
            return name.ToUpperInvariant() == "KEY" ? Key + "\n" + ParentKey : Values.ContainsKey(name) ? this[name] : null;
        }

        // The record of that key in a list
        internal static Record Get(List<Record> records, string key)
        {
            Record record = records.FirstOrDefault(r => r.Key == key);
            if (record == null)
                throw new InvalidOperationException("This record may have been deleted by another user.");
            return record;
        }

        private static readonly HashSet<List<Record>> seeded = new HashSet<List<Record>>();

        // The records of a list, seeded on first use from the data file's elements of that name
        internal static List<Record> Seeded(List<Record> records, string element)
        {
            lock (seeded)
                if (seeded.Add(records))
                    lock (records)
                        records.AddRange(Store.Elements(element).Select(FromElement));
            return records;
        }

        // The records of a list that match the search string, at most maximumEntries (0: all)
        internal static List<Record> Find(List<Record> records, string searchString, int maximumEntries)
        {
            lock (records)
                return records.Where(r => MxSearchString.Matches(searchString, r.Field)).Take(maximumEntries > 0 ? maximumEntries : int.MaxValue).ToList();
        }
    }

    public class Note : MxAbObject
    {
        public Note() { }

        public Note(string jsonParentKey)
        {
            ParentKey = jsonParentKey;
        }

        internal string ParentKey;
        public MxString Category { get; set; }
        public MxString Creator { get; set; }
        public MxDateTime DateTime { get; set; }
        public MxBoolean Important { get; set; }
        public string Key { get; set; }
        public MxString Owner { get; set; }
        public MxString ReadAccess { get; set; }
        public MxString RichText { get; set; }
        public MxString Text { get; set; }
        public MxInteger Type { get; set; }
    }

    // A user's template note for a kind of record
    public class DefaultNote : Note
    {
    }

    public class NoteAccess
    {
        private readonly Login login;

        internal NoteAccess(Login login)
        {
            this.login = login;
            Record.Seeded(Store.Notes, "Note");
        }

        public bool PopulateFieldLabels { get; set; }

        public string GetLoggedInUserKey() { return login.User.Key; }

        private static Note ToNote(Record record)
        {
            Note note = record.Key.StartsWith("DefaultNote:") ? new DefaultNote() : new Note(record.ParentKey);
            note.Key = record.Key;
            record.Read(note);
            return note;
        }

        public NoteList ReadList(string whereClause) { return ReadList(whereClause, 0); }

        public NoteList ReadList(string whereClause, int maximumEntries)
        {
            NoteList list = new NoteList();
            list.AddRange(Record.Find(Store.Notes, whereClause, maximumEntries).Where(r => !r.Key.StartsWith("DefaultNote:")).Select(ToNote));
            return list;
        }

        // Stores the note under a new key, for its record, with the logged-in user as its creator
        public void Insert(Note newNote)
        {
            if (newNote.Creator.Value.Length == 0)
                newNote.Creator.Value = login.User.Key;
            Record record = new Record { ParentKey = newNote.ParentKey };
            record.Write(newNote);
            lock (Store.Notes)
            {
                newNote.Key = record.Key = "Note:" + (++Store.LastId);
                Store.Notes.Add(record);
            }
        }

        public void Update(Note preModifiedNote)
        {
            lock (Store.Notes)
            {
                Record.Get(Store.Notes, preModifiedNote.Key).Write(preModifiedNote);
            }
        }

        public void Delete(Note note)
        {
            lock (Store.Notes)
                Store.Notes.RemoveAll(r => r.Key == note.Key);
        }

        // The user's default note for a kind of record: the one the user saved, else the address book's (DefaultNote elements)
        private DefaultNote ReadDefault(string kind, object userKey)
        {
            string key = "DefaultNote:" + kind + ":" + userKey;
            Record record;
            lock (Store.Notes)
                record = Store.Notes.FirstOrDefault(r => r.Key == key);
            if (record == null)
            {
                XmlElement seed = Store.Elements("DefaultNote").FirstOrDefault(e => e.GetAttribute("Kind") == kind);
                record = seed == null ? new Record() : Record.FromElement(seed);
                record.Key = key;
            }
            return (DefaultNote)ToNote(record);
        }

        private void SetDefault(string kind, DefaultNote note, object userKey)
        {
            note.Key = "DefaultNote:" + kind + ":" + userKey;
            lock (Store.Notes)
            {
                Store.Notes.RemoveAll(r => r.Key == note.Key);
                Record record = new Record { Key = note.Key };
                record.Write(note);
                Store.Notes.Add(record);
            }
        }

        public Note ReadDefaultAbEntryNoteText(object loggedInUserKey) { return ReadDefault("Client", loggedInUserKey); }
        public Note ReadDefaultCSCaseNoteText(object loggedInUserKey) { return ReadDefault("CS", loggedInUserKey); }
        public Note ReadDefaultOpportunityNoteText(object loggedInUserKey) { return ReadDefault("Opportunity", loggedInUserKey); }
        public Note ReadDefaultCampaignNoteText(object key) { return ReadDefault("Campaign", key); }
        public void SetDefaultAbEntryNote(DefaultNote note, object userKey) { SetDefault("Client", note, userKey); }
        public void SetDefaultCSCaseNote(DefaultNote note, object userKey) { SetDefault("CS", note, userKey); }
        public void SetDefaultOpportunityNote(DefaultNote note, object userKey) { SetDefault("Opportunity", note, userKey); }
    }

    // A document kept only as a link to a file outside the database: it has no bytes to download
    public class MxLinkedDocumentException : Exception
    {
    }

    // A document of a type that can't be opened on the device
    public class MxSupportedDocumentTypeException : Exception
    {
    }

    public class Document : MxAbObject
    {
        public Document() { }

        public Document(string sParentKey)
        {
            ParentKey = sParentKey;
        }

        internal string ParentKey;
        public MxString Category { get; set; }
        public MxString Creator { get; set; }
        public MxDateTime DateTime { get; set; }
        public MxString Description { get; set; }
        public MxInteger DocumentBytes { get; set; }
        public string Key { get; set; }
        public MxString Owner { get; set; }
        public MxInteger Type { get; set; }
        public MxString TypeName { get; set; }
    }

    public class DocumentAccess
    {
        private readonly Login login;

        internal DocumentAccess(Login login)
        {
            this.login = login;
            Record.Seeded(Store.Documents, "Document");
        }

        public bool PopulateFieldLabels { get; set; }

        public DocumentList ReadList(string searchString) { return ReadList(searchString, 0); }

        public DocumentList ReadList(string searchString, int maxRecs)
        {
            DocumentList list = new DocumentList();
            list.AddRange(Record.Find(Store.Documents, searchString, maxRecs).Select(r =>
            {
                Document d = new Document(r.ParentKey) { Key = r.Key };
                r.Read(d);
                return d;
            }));
            return list;
        }

        // The file's name gives the document's type name (its extension); the bytes its size
        private static void SetData(Document record, string fileName, byte[] data)
        {
            record.TypeName.Value = Path.GetExtension(fileName);
            record.DocumentBytes.Value = data.Length;
        }

        public void Insert(Document record, string fileName, byte[] uploadData)
        {
            if (record.Creator.Value.Length == 0)
                record.Creator.Value = login.User.Key;
            SetData(record, fileName, uploadData);
            Record stored = new Record { ParentKey = record.ParentKey, Data = (byte[])uploadData.Clone() };
            stored.Write(record);
            lock (Store.Documents)
            {
                record.Key = stored.Key = "Document:" + (++Store.LastId);
                Store.Documents.Add(stored);
            }
        }

        public void Update(Document d)
        {
            lock (Store.Documents)
                Record.Get(Store.Documents, d.Key).Write(d);
        }

        public void SetData(string sKey, string fileName, byte[] uploadData)
        {
            lock (Store.Documents)
            {
                Record stored = Record.Get(Store.Documents, sKey);
                Document d = ReadList(MxSearchString.MakeKEY(sKey))[0];
                SetData(d, fileName, uploadData);
                stored.Write(d);
                stored.Data = (byte[])uploadData.Clone();
            }
        }

        public void Delete(Document d)
        {
            lock (Store.Documents)
                Store.Documents.RemoveAll(r => r.Key == d.Key);
        }

        // The document's bytes and their count; a linked or unsupported document (Linked or Unsupported "true") throws
        public int DownloadBytes(Document d, ref byte[] fileData)
        {
            Record stored;
            lock (Store.Documents)
                stored = Record.Get(Store.Documents, d.Key);
            if (stored["Linked"] == "true")
                throw new MxLinkedDocumentException();
            if (stored["Unsupported"] == "true")
                throw new MxSupportedDocumentTypeException();
            fileData = stored.Data ?? new byte[0];
            return fileData.Length;
        }
    }
}
