/*
 * Synchronises an incoming XML document against the database table by table, then commits the
 * identity changes that the sync produced. RunMeciSync saves the XML to a temp file and maps each
 * child of the single document element to a known table name. For each table it builds criteria
 * strings from schedule rows and calls MeciSync.Synchronize once per string, sharing the same
 * source and result temp files. Counts go into the response objects and a status row per table,
 * and optionally into async chunks stored in the shared session. Before Contacts is synced,
 * favourites lists are widened with entries that appointments, tasks, opportunities and cases
 * refer to. RunMeciCommit later turns the old-to-new id pairs in the XML into strings for
 * MeciSync.Commit.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using System.Collections.Specialized;
using BridaTix;
using CallingClasses;


namespace MobileSync
{
    /// <summary>
    /// Holds one session object and the last error code. RunMeciSync, RunMeciCommit and
    /// GetTableStatus each open and dispose their own MaAccess connection, and each private helper
    /// works on the connection it is handed.
    /// </summary>
    public class SyncServer
    {
        #region Private data members

        /// <summary>
        /// Table names as the database side spells them. MeciTableName returns one of these exact
        /// strings, so later checks such as sTable == MECI_TABLE_CONTACTS match however the XML
        /// spelled the name.
        /// </summary>
        private const string MECI_TABLE_RESOURCES = "Friendly Names";
        private const string MECI_TABLE_UDFDEFS = "UDF Defs 2";
        private const string MECI_TABLE_LOOKUPS = "Lookups";
        private const string MECI_TABLE_CONTACTS = "Contacts 2";
        private const string MECI_TABLE_OPPS = "Opportunities";
        private const string MECI_TABLE_CSCASES = "Cases";
        private const string MECI_TABLE_UDFVALUES = "UDFs 2";
        private const string MECI_TABLE_NOTES = "Notes";
        private const string MECI_TABLE_DOCUMENTS = "Documents";
        private const string MECI_TABLE_DEPENDENCIES = "Dependencies";
        private const string MECI_TABLE_APPOINTMENTS = "Appointments 2";
        private const string MECI_TABLE_APPLINKS = "Appt Links";
        private const string MECI_TABLE_HOTLIST = "Tasks 2";
        private const string MECI_TABLE_USER_FEATURES = "User Features";
        private const string MECI_TABLE_MEMBERS = "Members";
        private const string MECI_TABLE_ICLABELS = "IC_Labels";

        /// <summary>
        /// Criteria parameter names read by GetFavListId and CheckContacts: MaxFavList is used for
        /// Contacts and FavList for every other table.
        /// </summary>
        private const string SC_PARAMNAME_MAXFAVLIST = "MaxFavList";
        private const string SC_PARAMNAME_FAVLIST = "FavList";

        /// <summary>
        /// MeciTableName takes its matches from this list, and RunMeciCommit walks it in this
        /// order. That order is the order of the id-update strings passed to Commit and the order
        /// in which status rows are written.
        /// </summary>
        private string[] MECI_TABLE_LIST = 
            new string[] {
                MECI_TABLE_RESOURCES,
                MECI_TABLE_UDFDEFS,
                MECI_TABLE_LOOKUPS,
                MECI_TABLE_CONTACTS,
                MECI_TABLE_OPPS,
                MECI_TABLE_CSCASES,
                MECI_TABLE_UDFVALUES,
                MECI_TABLE_NOTES,
                MECI_TABLE_DOCUMENTS,
                MECI_TABLE_DEPENDENCIES,
                MECI_TABLE_APPOINTMENTS,
                MECI_TABLE_APPLINKS,
                MECI_TABLE_HOTLIST,
                MECI_TABLE_USER_FEATURES,
                MECI_TABLE_MEMBERS,
                MECI_TABLE_ICLABELS
            };

        /// <summary>
        /// Set on format, connection and lookup failures, and also overwritten through the out
        /// parameter of every Synchronize call. After a run it therefore holds whatever the last
        /// Synchronize call reported, even when that call succeeded.
        /// </summary>
        private enSyncError m_eLastError;
        /// <summary>
        /// Shared session state: credentials, session key, document bodies and async data chunks.
        /// The same object serves as the lock when DataChunks is changed in RunMeciSync.
        /// </summary>
        private SyncSessionInfo m_SessionInfo;

        #endregion

        #region Public operations

        /// <summary>
        /// The session is stored without a null check; every public method dereferences it, so a
        /// null session fails on first use.
        /// </summary>
        public SyncServer(SyncSessionInfo SessionInfo)
        {
            m_SessionInfo = SessionInfo;
            m_eLastError = enSyncError.eNone;
        }

        public enSyncError LastError
        {
            get { return m_eLastError; }
        }

        /// <summary>
        /// Trim is called directly on the argument, so a null name throws NullReferenceException
        /// rather than returning null.
        /// </summary>
        public string MeciTableName(string sXmlTableName)
        {
            // Names are compared after trimming, turning underscores into spaces and upper-casing.
            // For example, "contacts_2" becomes "CONTACTS 2" and matches "Contacts 2", and
            // "IC_Labels" matches "IC_Labels". The canonical spelling from the list is returned,
            // or null when nothing matches.
            string sTableName = sXmlTableName.Trim().Replace('_', ' ').ToUpper();

            // Underscores in the list entries are also turned into spaces, so "IC_Labels" in the
            // list compares as "IC LABELS".
            for(int i = 0; i < MECI_TABLE_LIST.Length; ++i)
            {
                if (sTableName == MECI_TABLE_LIST[i].Replace('_', ' ').ToUpper())
                {
                    return MECI_TABLE_LIST[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns false when the XML has no single document element or when any table's sync
        /// fails. Processing stops at the first failed table, and later tables are left untouched.
        /// xmlResponse may be null, because MeciSyncTable checks it before each use. A null
        /// sAsyncDataChunkId means no chunks are stored in the session. With bNeedRefresh set,
        /// every recognised table is reset before it is synced.
        /// </summary>
        public bool RunMeciSync(XmlDocument sourceXML, bool bNeedRefresh, XmlSync xmlResponse, string sAsyncDataChunkId)
        {
            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId, 
                Utils.enSEVERITY.eTrace,
                "Main Sync Process started...");

            bool Result = true;

            // Synchronize works on file names, so the document is written to disk first. Both temp
            // files are shared by all tables in the loop. MergeDocumentBodies rewrites the source
            // file in place, and each Synchronize call overwrites the result file, which is then
            // read straight away.
            string sSourceFileName = Path.GetTempFileName();
            sourceXML.Save(sSourceFileName);

            string sResultFileName = Path.GetTempFileName();

            // GetElementsByTagName searches the whole tree. A document with no such element, or
            // with two of them at any depth, is rejected.
            XmlNodeList syncTables = sourceXML.GetElementsByTagName(XmlSync.XMLTAG_DOCUMENT);
            if (syncTables == null || syncTables.Count != 1)
            {
                m_eLastError = enSyncError.eInvalidXmlFormat;
                Utils.LogEvent(
                    m_SessionInfo.MobileDeviceId,
                    m_SessionInfo.MaxUserId,
                    Utils.enSEVERITY.eError,
                    "Data came in invalid XML format. Operation aborted.");
                // Both temp files already exist once GetTempFileName returns, so they are removed
                // on this early exit too.
                File.Delete(sResultFileName);
                File.Delete(sSourceFileName);
                return false;
            }
            // Each child of the document element stands for one table. A child that is not an
            // element, such as a comment, has a name like "#comment", matches no table and is
            // skipped with a warning.
            syncTables = syncTables[0].ChildNodes;

            // The sync engine and the database connection are disposed when the using blocks end,
            // including when the rethrow below leaves the loop.
            using (MeciSync meci = new MeciSync(m_SessionInfo.MobileDeviceId))
            {
                using(MaAccess MA = new MaAccess(
                                            m_SessionInfo.ValrariaDbDSN,
                                            m_SessionInfo.MaxUserId,
                                            m_SessionInfo.MaxUserPassword,
                                            m_SessionInfo.UseTrustedConnection))
                {
                    MA.Connect();
                    // Call MECI sync sequentially for every table which should be synced.
                    for(int i = 0; i < syncTables.Count && Result != false; ++i)
                    {
                        // An unrecognised table is logged and skipped; it does not set Result to
                        // false.
                        string sTable = MeciTableName(syncTables[i].Name);
                        if (sTable == null)
                        {
                            Utils.LogEvent(
                                m_SessionInfo.MobileDeviceId,
                                m_SessionInfo.MaxUserId, 
                                Utils.enSEVERITY.eWarning,
                                string.Format("Coming XML contains not supported '{0}' table. Skipped...", syncTables[i].Name));                       
                            continue;
                        }

                        // Recorded before any work on the table, so the session names the table in
                        // progress even if the sync throws.
                        m_SessionInfo.LastRequestedTable = sTable;
                        // The status row moves from started to succeeded or failed below;
                        // GetTableStatus reads the same row.
                        SetTableSyncStatus(MA, sTable, enTableSyncStatus.eMeciStarted, "");
                        // A reset runs just before this table's sync, so each table is cleared
                        // only when its turn comes, and tables after a failing one are never
                        // reset.
                        if (bNeedRefresh)
                        {
                            // Client is asking for the sync refreshment. So empty all entries from the WebMeciStatus table
                            // and delete all mobile support info from the main tables.
                            meci.ResetTable(
                                m_SessionInfo.ValrariaDbDSN,
                                m_SessionInfo.MaxUserId,
                                m_SessionInfo.MaxUserPassword,
                                sTable);
                        }
                        try
                        {
                            // A per-table response kept apart from the aggregated xmlResponse. Its
                            // serialised form is stored as the status row's Response, where
                            // GetTableStatus can return it later.
                            XmlSync xmlTableResponse = new XmlSync();

                            // A false result ends the loop through the loop condition after the
                            // failed status is written below.
                            Result = MeciSyncTable(MA, meci, sTable, sSourceFileName, sResultFileName, xmlResponse, xmlTableResponse);

                            if (Result)
                            {
                                // The XML text of this table's response becomes the stored payload
                                // of the succeeded status row.
                                StringWriter strWriter = new StringWriter();
                                xmlTableResponse.Save(strWriter);
                                SetTableSyncStatus(MA, sTable, enTableSyncStatus.eMeciSucceed, strWriter.ToString());

                                if (sAsyncDataChunkId != null)
                                {
                                    const int nMaxAsyncSize = 0;
                                    // The table response is split into documents, which are
                                    // appended to whatever chunks earlier tables stored under the
                                    // same id. For example, if one table yields 2 documents and
                                    // the next yields 3, the id ends up holding a list of 5.
                                    List<XmlDocument> XmlChunks = xmlTableResponse.Split(nMaxAsyncSize);

                                    // The lookup, the removal and the re-add all happen under one
                                    // lock on the session object. Another thread that locks the
                                    // same object sees either the old list or the combined one,
                                    // never a state in between.
                                    lock (m_SessionInfo)
                                    {
                                        List<XmlDocument> AllChunks;
                                        if(m_SessionInfo.DataChunks.TryGetValue(sAsyncDataChunkId, out AllChunks))
                                        {
                                            // The key is removed before Add, because
                                            // Dictionary.Add throws when the key already exists.
                                            // The same list object is extended and put back under
                                            // the id.
                                            m_SessionInfo.DataChunks.Remove(sAsyncDataChunkId);

                                            AllChunks.AddRange(XmlChunks);
                                        }
                                        else
                                        {
                                            AllChunks = XmlChunks;
                                        }

                                        m_SessionInfo.DataChunks.Add(sAsyncDataChunkId, AllChunks);
                                    }
                                }
                            }
                            else
                            {
                                // No response payload is stored for a failed table. Result is now
                                // false, which ends the loop.
                                SetTableSyncStatus(MA, sTable, enTableSyncStatus.eMeciFailed, "");
                            }
                        }
                        catch(Exception e)
                        {
                            // Unhandled exceptions might occur and we want to know id failure occured
                            // at the MECI phase or some later.
                            SetTableSyncStatus(MA, sTable, enTableSyncStatus.eMeciFailed, "");
                            throw e;
                        }
                    }
                }
            }

            // Reached after the loop whether tables succeeded or not.
            File.Delete(sResultFileName);
            File.Delete(sSourceFileName);

            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId,
                Utils.enSEVERITY.eTrace,
                "Main Sync Process finished.");
            // True when every recognised table synced, and also when the document element has no
            // children or holds only unknown tables.
            return Result;
        }

        /// <summary>
        /// Builds this table's criteria, prepares the data Contacts and Documents need, then runs
        /// one Synchronize pass per criteria string. Totals are accumulated across passes. After
        /// each successful pass, AddTableInfo receives the running totals: if pass one adds 3 and
        /// pass two adds 2, the second call gets Added = 5. Returns true when the table has no
        /// schedule rows.
        /// </summary>
        private bool MeciSyncTable(
            MaAccess MA,
            MeciSync meci,
            string sTable,
            string sSourceFileName,
            string sResultFileName,
            XmlSync xmlResponse,
            XmlSync xmlTableResponse)
        {
            bool SyncResult = true;

            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId,
                Utils.enSEVERITY.eTrace,
                string.Format("About to sync {0} table ...", sTable));

            string sExtSyncCriteria;
            // A null result means the schedule table could not be opened or no enabled schedule
            // row exists for this user, connector and table. sExtSyncCriteria comes from the last
            // schedule row read.
            string[] sTotalCriteria = GetTableCriteria(MA, sTable, out sExtSyncCriteria);
            if(sTotalCriteria == null)
            {
                if (xmlResponse != null)
                {
                    xmlResponse.AddEmptyTableNode(sTable);
                }
                xmlTableResponse.AddEmptyTableNode(sTable);

                Utils.LogEvent(
                    m_SessionInfo.MobileDeviceId, 
                    m_SessionInfo.MaxUserId, 
                    Utils.enSEVERITY.eWarning,
                    string.Format("Table {0}, no sync record, skipped...", sTable));
                // Returning true means a table with nothing scheduled does not stop the tables
                // after it.
                return true;
            }

            // Only the first criteria string (the parent phase for Contacts) is read, for its
            // MaxFavList value. The favourites lists are widened before Synchronize runs, so the
            // added entries are in the lists when contacts are synced.
            if (sTable == MECI_TABLE_CONTACTS && sTotalCriteria.Length > 0)
            {
                CheckContacts(MA, sTotalCriteria[0]);
            }
            else if (sTable == MECI_TABLE_DOCUMENTS)
            {
                // Document bodies held in the session are written into the source file as hex
                // before Synchronize reads it.
                MergeDocumentBodies(sSourceFileName);
            }

            // Built once per table and passed unchanged to every pass.
            string sExtraLoginInfo = GetMaxExtraLoginInfo(MA, sTable);

            int Added, Updated, Deleted, Conflicts;
            Deleted = Conflicts = Added = Updated = 0;
            // The loop stops after the first failed pass, and the counts from that pass are not
            // added.
            for (int i = 0; i < sTotalCriteria.Length && SyncResult != false; ++i)
            {
                int tmpAdded, tmpUpdated, tmpDeleted, tmpConflicts;

                // Each pass reads the same source file and overwrites the result file.
                // m_eLastError is replaced on every call, so it reflects only the latest pass.
                SyncResult = meci.Synchronize(
                    m_SessionInfo.ValrariaDbDSN,
                    sExtraLoginInfo,
                    m_SessionInfo.MaxUserId,
                    m_SessionInfo.MaxUserPassword,
                    sSourceFileName,
                    sResultFileName,
                    sTable,
                    sTotalCriteria[i],
                    sExtSyncCriteria,
                    m_SessionInfo.SessionKey,
                    out tmpAdded,
                    out tmpUpdated,
                    out tmpDeleted,
                    out tmpConflicts,
                    out m_eLastError);

                if (SyncResult)
                {
                    // The result file now carries the new document ids. The body-record attributes
                    // are added to it before AddTableInfo reads it below.
                    if (sTable == MECI_TABLE_DOCUMENTS)
                    {
                        // XML file has been updated with Documents' Id info, and we'll need to set the DocBody/Doc References right away
                        UpdateDocumentBodyReferences(MA, sResultFileName);
                    }

                    Added += tmpAdded;
                    Updated += tmpUpdated;
                    Deleted += tmpDeleted;
                    Conflicts += tmpConflicts;

                    if (xmlResponse != null)
                    {
                        xmlResponse.AddTableInfo(sTable, sResultFileName, Added, Updated, Deleted, Conflicts);
                    }
                    xmlTableResponse.AddTableInfo(sTable, sResultFileName, Added, Updated, Deleted, Conflicts);
                }
            }
            // A failed table is logged as a warning and a successful one as a trace.
            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId,
                SyncResult ? Utils.enSEVERITY.eTrace : Utils.enSEVERITY.eWarning,
                string.Format("Table {0} sync finished with {1}.", sTable, SyncResult ? "success" : "failure"));
            return SyncResult;
        }

        /// <summary>
        /// Returns false without touching any status row when the connection fails. Otherwise it
        /// gathers id-update strings from the XML for every listed table and marks each table as
        /// committing. It then makes a single Commit call with all the strings and marks every
        /// table committed or commit-failed by that one result. A status row is written for each of
        /// the 16 tables, whether or not the XML held updates for it.
        /// </summary>
        public bool RunMeciCommit(XmlDocument DataXML)
        {
            bool Result = false;

            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId,
                Utils.enSEVERITY.eTrace, 
                "Sync Commit started...");

            StringWriter strWriter = new StringWriter();
            DataXML.Save(strWriter);
            // The full commit document is dumped under a name built from the user id before
            // anything is applied.
            Utils.DumpXML(string.Format("{0}_Commit_Final.xml", m_SessionInfo.MaxUserId), strWriter.ToString());

            // One string per record across all tables, added in table-list order.
            StringCollection IdUpdateCollection = new StringCollection();

            using (MaAccess MA = new MaAccess(
                                        m_SessionInfo.ValrariaDbDSN,
                                        m_SessionInfo.MaxUserId, 
                                        m_SessionInfo.MaxUserPassword,
                                        m_SessionInfo.UseTrustedConnection))
            {
                if (MA.Connect() == false)
                {
                    m_eLastError = enSyncError.eWrongUserIdOrPassword;
                    // Returning inside the using block still disposes the connection.
                    return false;
                }

                for (int i = 0; i < MECI_TABLE_LIST.Length; ++i)
                {
                    AddTableIdInfo(DataXML, MECI_TABLE_LIST[i], IdUpdateCollection);

                    // Set syncing status for all tables to 'Committing'
                    SetTableSyncStatus(MA, MECI_TABLE_LIST[i], enTableSyncStatus.eCommitting, "");
                }

                // Commit takes a string array, so the collection is copied out in order.
                string[] Param = new string[IdUpdateCollection.Count];
                IdUpdateCollection.CopyTo(Param, 0);
                using (MeciSync meci = new MeciSync(m_SessionInfo.MobileDeviceId))
                {
                    Result = meci.Commit(
                        m_SessionInfo.ValrariaDbDSN, 
                        m_SessionInfo.MaxUserId,
                        m_SessionInfo.MaxUserPassword,
                        Param,
                        m_SessionInfo.SessionKey);

                    // A single Commit result decides the status of all tables alike.
                    for (int i = 0; i < MECI_TABLE_LIST.Length; ++i)
                    {
                        // Update syncing status for all tables to 'Committed'
                        SetTableSyncStatus(
                            MA,
                            MECI_TABLE_LIST[i],
                            Result ? enTableSyncStatus.eCommitted : enTableSyncStatus.eCommitFailed,
                            "");
                    }
                }
            }

            Utils.LogEvent(
                m_SessionInfo.MobileDeviceId,
                m_SessionInfo.MaxUserId,
                Utils.enSEVERITY.eTrace, 
                "Sync Commit finished.");

            return Result;
        }

        #endregion

        #region Private operations

        /// <summary>
        /// Maps a reference element name, compared case-insensitively, to the field name the commit
        /// string uses for this table. For example, Opportunities with "client_id" gives
        /// "ClientId", and Contacts with "MASTER_ID" gives "Optional.ParentId". Any pair not
        /// listed, including any name at all for a table with no branch here, falls through to the
        /// throw below. That exception propagates out of AddTableIdInfo and RunMeciCommit.
        /// </summary>
        private string MeciFieldName(string sTable, string sName)
        {
            if (MECI_TABLE_CONTACTS == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "Optional.ParentId";
                }
            }
            else if (MECI_TABLE_OPPS == sTable)
            {
                if (sName.ToUpper() == "CLIENT_ID")
                {
                    return "ClientId";
                }
                else if(sName.ToUpper() == "CONTACT_ID")
                {
                    return "ContactId";
                }
            }
            else if (MECI_TABLE_CSCASES == sTable)
            {
                if (sName.ToUpper() == "CLIENT_ID")
                {
                    return "ClientId";
                }
                else if(sName.ToUpper() == "CONTACT_ID")
                {
                    return "ContactId";
                }
            }
            else if (MECI_TABLE_UDFVALUES == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "ParentId";
                }
            }
            else if (MECI_TABLE_NOTES == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "ParentId";
                }
            }
            else if (MECI_TABLE_DOCUMENTS == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "ParentId";
                }
            }
            else if (MECI_TABLE_DEPENDENCIES == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "MasterId";
                }
                else if(sName.ToUpper() == "SLAVE_ID")
                {
                    return "SlaveId";
                }
            }
            else if (MECI_TABLE_APPLINKS == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "EntityId";
                }
                else if(sName.ToUpper() == "APP_ID")
                {
                    return "AppointmentId";
                }
            }
            else if (MECI_TABLE_HOTLIST == sTable)
            {
                if (sName.ToUpper() == "MASTER_ID")
                {
                    return "Optional.MasterId";
                }
                else if(sName.ToUpper() == "CLIENT_ID")
                {
                    return "Optional.ParentId";
                }
            }
            // Reached whenever no branch above returned: either the table has no branch, or the
            // name is not one of its listed names.
            throw new ArgumentOutOfRangeException("Missed reference translation");
        }

        /// <summary>
        /// Each element named for the table holds record elements, and each record yields one
        /// string; each child of a record adds one Reference part. For example, Notes record
        /// identity A, new identity B, with child MASTER_ID whose new identity is C, gives
        /// "OldId=A;NewId=B;Table=Notes;Reference=(Name=ParentId,NewValue=C);". A missing attribute
        /// yields an empty value. A child that is not an element fails the cast with
        /// InvalidCastException.
        /// </summary>
        private void AddTableIdInfo(XmlDocument xml, string sTable, StringCollection IdUpdates)
        {
            XmlNodeList tableIdInfoList = xml.GetElementsByTagName(XmlSync.TableNodeName(sTable));

            if(tableIdInfoList.Count == 0)
            {
                // No updates for this table - skip...
                return;
            }

            for(int i = 0; i < tableIdInfoList.Count; ++i)
            {
                XmlNodeList recordsList = tableIdInfoList[i].ChildNodes;
                for(int j = 0; j < recordsList.Count; ++j)
                {
                    XmlElement xmlRecord = (XmlElement)recordsList[j];

                    string sInfo = string.Format(
                        "OldId={0};NewId={1};Table={2};",
                        xmlRecord.GetAttribute(XmlSync.XMLATTR_IDENTITY),
                        xmlRecord.GetAttribute(XmlSync.XMLATTR_NEWIDENTITY),
                        sTable);

                    XmlNodeList referenceList = xmlRecord.ChildNodes;
                    for(int k = 0; k < referenceList.Count; ++k)
                    {
                        // The record variable is reused for the reference element; the record's
                        // own ids are already in sInfo.
                        xmlRecord = (XmlElement)referenceList[k];
                        // update Reference Id fields
                        sInfo += string.Format(
                            "Reference=(Name={0},NewValue={1});",
                            MeciFieldName(sTable, xmlRecord.Name),
                            xmlRecord.GetAttribute(XmlSync.XMLATTR_NEWIDENTITY));
                    }
                    IdUpdates.Add(sInfo);
                }
            }
        }

        /// <summary>
        /// Reads every enabled schedule row for this user, connector and table. Notes, Documents
        /// and UDFs 2 return one translated string per row. Contacts returns two phase strings
        /// built from the joined criteria. UDF Defs 2 returns one string, translated over all rows.
        /// Any other table returns the rows' criteria joined into one string. Returns null when the
        /// schedule table is unavailable or no row matched. sExtCriteria takes the value of the
        /// last row read.
        /// </summary>
        private string[] GetTableCriteria(MaAccess MA, string sTable, out string sExtCriteria)
        {
            string sTableCriteria = "";
            StringCollection RecordList = new StringCollection();
            sExtCriteria = "";

            MECISyncScheduleTbl ScheduleTbl = MA.SyncScheduleTable();
            if (ScheduleTbl == null)
            {
                return null;
            }

            ScheduleTbl.MaxUserId = m_SessionInfo.MaxUserId;
            ScheduleTbl.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
            ScheduleTbl.ExtDbName = MeciSync.MOBILE_DBTYPE_NAME;
            ScheduleTbl.SyncTable = sTable;
            ScheduleTbl.Enabled = 1;

            bool NoRecords = true;
            bool RetVal = ScheduleTbl.Select((int)MECISyncScheduleTbl.enSelectFlags.eCache);
            while(RetVal)
            {
                if (sTable == MECI_TABLE_NOTES)
                {
                    RecordList.Add(NoteTableCriteria(MA, ScheduleTbl.SyncCriteria));
                }
                else if (MECI_TABLE_DOCUMENTS == sTable)
                {
                    RecordList.Add(DocumentTableCriteria(MA, ScheduleTbl.SyncCriteria));
                }
                else if(sTable == MECI_TABLE_UDFVALUES)
                {
                    RecordList.Add(UdfTableCriteria(MA, ScheduleTbl.SyncCriteria, true));
                }
                else
                {
                    // Criteria are joined with no separator: rows "A=1;" and "B=2;" give
                    // "A=1;B=2;".
                    sTableCriteria += ScheduleTbl.SyncCriteria;
                }
                // Each row overwrites the value, so only the last row's extended criteria reach
                // the caller.
                sExtCriteria = ScheduleTbl.SyncCriteriaExt;
                NoRecords = false;

                RetVal = ScheduleTbl.GetNext();
            }
            if (NoRecords)
            {
                return null;
            }

            // The joined criteria are translated once, and false drops every parameter except
            // UdfList.
            if (sTable == MECI_TABLE_UDFDEFS)
            {
                sTableCriteria = UdfTableCriteria(MA, sTableCriteria, false);
            }
            else if (sTable == MECI_TABLE_CONTACTS)
            {
                // Sync has to be done in two phases: first for Master records, second - for Optional >>
                string[] Result = new string[2];
                // Two phase strings that differ only in the Parent value: eParent for the first
                // pass and eOptional for the second. Each is
                // "<criteria>;Parent=<n>;UseOptionalFields=Yes;", with n the integer of the enum
                // value. MeciSyncTable runs them in this order and reads its favourites id from
                // the first.
                Result[0] = string.Format(
                    "{0};Parent={1};UseOptionalFields=Yes;",
                    sTableCriteria,
                    (int)enSyncParentRecord.eParent);
                Result[1] = string.Format(
                    "{0};Parent={1};UseOptionalFields=Yes;",
                    sTableCriteria,
                    (int)enSyncParentRecord.eOptional);
                return Result;
            }

            // Only Notes, Documents and UDFs 2 add to RecordList, and since at least one row was
            // read they always have an entry here. Their sTableCriteria stays empty and is not
            // used.
            if (RecordList.Count > 0)
            {
                // Add extra criterias
                string[] Result = new string[RecordList.Count];
                RecordList.CopyTo(Result, 0);
                return Result;
            }

            return new string[] { sTableCriteria };
        }

        /// <summary>
        /// Splits the criteria on ';' and each part on '='. For each UdfList part (name matched
        /// case-insensitively), every comma-separated id is broken into machine and sequence
        /// numbers and looked up, and the record's Type_Id is collected. Ids that fail to parse or
        /// are not found are dropped, and several UdfList parts merge into one list. For example,
        /// "Other=5;UdfList=x,y" with keep set gives "Other=5;UdfList=Tx,Ty;". Returns "" when the
        /// UDF table is unavailable.
        /// </summary>
        private string UdfTableCriteria(MaAccess MA, string sCriteria, bool bKeepOtherParameters)
        {
            string NewUdfCriteria = "";
            string NewCriteria = "";


            UDFDefsTbl UDFTable = MA.UdfDefsTable();
            if (UDFTable == null)
            {
                return "";
            }

            string[] Parts = sCriteria.Split(new char[] { ';' });
            for (int i = 0; i < Parts.Length; ++i)
            {
                string[] Parts2 = Parts[i].Split(new char[] { '=' });
                // A part with no '=' or with more than one (a value that contains '=') counts as
                // some other parameter. An empty part left by a trailing ';' is kept as a bare ";"
                // when bKeepOtherParameters is set.
                if (Parts2.Length != 2 || Parts2[0].Trim().ToUpper() != "UdfList".ToUpper())
                {
                    if (bKeepOtherParameters)
                    {
                        // This is some other custom parameter, keep it for later
                        NewCriteria += Parts[i];
                        NewCriteria += ";";
                    }
                    continue;
                }

                string[] Ids = Parts2[1].Split(new char[] { ',' });
                for (int j = 0; j < Ids.Length; ++j)
                {
                    int nMachine, nSeq;
                    // Each id gets its own Clear, Select and EndSelect cycle on the same table
                    // object.
                    if (Utils.BreakSeqId(Ids[j], out nMachine, out nSeq))
                    {
                        UDFTable.Clear();
                        UDFTable.Data_Machine_Id = nMachine;
                        UDFTable.Sequence_Number = nSeq;

                        if (UDFTable.Select((int)UDFDefsTbl.enSelectFilter.sfIndex) == true)
                        {
                            if (NewUdfCriteria.Length > 0)
                            {
                                NewUdfCriteria += ',';
                            }
                            NewUdfCriteria += UDFTable.Type_Id.ToString();
                        }
                        UDFTable.EndSelect();
                    }
                }
            }
            // The UdfList parameter is always written last, even when no id resolved, which gives
            // "UdfList=;".
            return string.Format(
                "{0}{1}={2};",
                NewCriteria,
                "UdfList",
                NewUdfCriteria);
        }

        /// <summary>
        /// Maps each address-book entry on the favourite list by its CombinedId. Returns an empty
        /// map when the list id is 0 or the clients table is unavailable. Dictionary.Add throws if
        /// two rows share a CombinedId.
        /// </summary>
        private Dictionary<string, MaxId> GetContactIdList(MaAccess MA, int nABFavoriteList)
        {
            Dictionary<string, MaxId> Result = new Dictionary<string, MaxId>();

            Clients ClientsTable = MA.ClientsTable();
            if (ClientsTable != null && nABFavoriteList != 0)
            {
                bool bOK = ClientsTable.SelectFromFavoriteList(nABFavoriteList);
                while (bOK)
                {
                    MaxId ABEntryId = new MaxId(ClientsTable.Client_Id, ClientsTable.Contact_Number);
                    Result.Add(ABEntryId.CombinedId, ABEntryId);
                    bOK = ClientsTable.GetNext();
                }
            }
            return Result;
        }

        /// <summary>
        /// Cases are keyed with contact number 0, so a case's CombinedId rests on its case id
        /// alone.
        /// </summary>
        private Dictionary<string, MaxId> GetCSIdList(MaAccess MA, int nCSFavoriteList)
        {
            Dictionary<string, MaxId> Result = new Dictionary<string, MaxId>();

            CSCaseTbl CSTable = MA.CSCaseTable();
            if (CSTable != null && nCSFavoriteList != 0)
            {
                bool bOK = CSTable.SelectFromFavoriteList(nCSFavoriteList);
                while (bOK)
                {
                    MaxId ABEntryId = new MaxId(CSTable.Case_Id, 0);
                    Result.Add(ABEntryId.CombinedId, ABEntryId);
                    bOK = CSTable.GetNext();
                }
            }
            return Result;
        }

        /// <summary>
        /// Opportunities are keyed by id and number, the same pair CheckOppEntry looks them up by.
        /// </summary>
        private Dictionary<string, MaxId> GetOppIdList(MaAccess MA, int nOppFavoriteList)
        {
            Dictionary<string, MaxId> Result = new Dictionary<string, MaxId>();

            OpportunityTbl OppTable = MA.OpportunityTable();
            if (OppTable != null && nOppFavoriteList != 0)
            {
                bool bOK = OppTable.SelectFromFavoriteList(nOppFavoriteList);
                while (bOK)
                {
                    MaxId ABEntryId = new MaxId(OppTable.Opp_Id, OppTable.Opp_Number);
                    Result.Add(ABEntryId.CombinedId, ABEntryId);
                    bOK = OppTable.GetNext();
                }
            }
            return Result;
        }

        /// <summary>
        /// The address-book list id comes from the Contacts criteria, and the opportunity and case
        /// list ids come from their own schedule rows. The current members are loaded, then entries
        /// that appointments and tasks refer to are added. The maps are updated in place, so each
        /// later check skips entries that earlier checks added, and no entry gets a second
        /// favourites insert in this run.
        /// </summary>
        private void CheckContacts(MaAccess MA, string sContactCriteria)
        {
            int nABFavoriteList = Utils.GetIntCriteriaValue(sContactCriteria, SC_PARAMNAME_MAXFAVLIST);
            int nOppFavoriteList = GetFavListId(MA, MECI_TABLE_OPPS);
            int nCSFavoriteList = GetFavListId(MA, MECI_TABLE_CSCASES);

            Dictionary<string, MaxId> ContactList = GetContactIdList(MA, nABFavoriteList);
            Dictionary<string, MaxId> CSCaseList = GetCSIdList(MA, nCSFavoriteList);
            Dictionary<string, MaxId> OppList = GetOppIdList(MA, nOppFavoriteList);

            CheckAppReferences(MA, ContactList, nABFavoriteList, CSCaseList, nCSFavoriteList, OppList, nOppFavoriteList);
            CheckHLReferences(MA, ContactList, nABFavoriteList, CSCaseList, nCSFavoriteList, OppList, nOppFavoriteList);

            // These three checks only add address-book entries, so they are skipped when there is
            // no address-book list.
            if (nABFavoriteList != 0)
            {
                CheckOppABReferences(MA, nOppFavoriteList, ContactList, nABFavoriteList);
                CheckCSABReferences(MA, nCSFavoriteList, ContactList, nABFavoriteList);
                CheckContactsABReferences(MA, ContactList, nABFavoriteList);
            }
        }

        /// <summary>
        /// Reads the first enabled schedule row for the table through the index filter and returns
        /// its MaxFavList value (Contacts) or FavList value (other tables). Returns 0 when the
        /// schedule table is unavailable or no row matches. Callers treat 0 as "no list" and skip
        /// the work tied to it.
        /// </summary>
        private int GetFavListId(MaAccess MA, string sTableName)
        {
            MECISyncScheduleTbl ScheduleTbl = MA.SyncScheduleTable();
            if (ScheduleTbl == null)
            {
                return 0;
            }

            ScheduleTbl.MaxUserId = m_SessionInfo.MaxUserId;
            ScheduleTbl.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
            ScheduleTbl.ExtDbName = MeciSync.MOBILE_DBTYPE_NAME;
            ScheduleTbl.SyncTable = sTableName;
            ScheduleTbl.Enabled = 1;

            if (ScheduleTbl.Select((int)MECISyncScheduleTbl.enSelectFlags.eIndexFilter))
            {
                return Utils.GetIntCriteriaValue(
                    ScheduleTbl.SyncCriteria,
                    sTableName == MECI_TABLE_CONTACTS ? SC_PARAMNAME_MAXFAVLIST : SC_PARAMNAME_FAVLIST);
            }
            return 0;
        }

        /// <summary>
        /// For each opportunity on its list, the client, the contact and the contact's company
        /// (contact number 0) are put on the address-book list.
        /// </summary>
        private void CheckOppABReferences(MaAccess MA, int nOppFavoriteList, Dictionary<string, MaxId> ABFavoriteList, int nABFavoriteListId)
        {
            OpportunityTbl OppTable = MA.OpportunityTable();

            if (nOppFavoriteList == 0 || OppTable == null)
            {
                return;
            }

            bool bOK = OppTable.SelectFromFavoriteList(nOppFavoriteList);
            while (bOK)
            {
                CheckABEntry(MA, ABFavoriteList, new MaxId(OppTable.Client_Id, 0), nABFavoriteListId);
                CheckABEntry(MA, ABFavoriteList, new MaxId(OppTable.Cont_Client_Id, OppTable.Cont_Cont_No), nABFavoriteListId);
                CheckABEntry(MA, ABFavoriteList, new MaxId(OppTable.Cont_Client_Id, 0), nABFavoriteListId);
                bOK = OppTable.GetNext();
            }
        }

        /// <summary>
        /// Skips an empty client id and entries already on the list. Otherwise it looks the client
        /// up by id and contact number and, if found, inserts a favourites row that points at it.
        /// The id is added to the map even when the lookup finds nothing, so a missing client is
        /// not looked up again in this run. The ContainsKey check above keeps that Add from
        /// throwing.
        /// </summary>
        private void CheckABEntry(MaAccess MA, Dictionary<string, MaxId> ABFavoriteList, MaxId ABEntryId, int nABFavoriteListId)
        {
            if(ABEntryId.ClientId == null || ABEntryId.ClientId.Length == 0)
            {
                return;
            }

            if(ABFavoriteList.ContainsKey(ABEntryId.CombinedId))
            {
                return;
            }

            FavoritesData FavTable = MA.FavoritesDataTable();
            Clients ClientTable = MA.ClientsTable();

            if (FavTable == null || ClientTable == null)
            {
                return;
            }

            ClientTable.Client_Id = ABEntryId.ClientId;
            ClientTable.Contact_Number = ABEntryId.ContactNo;
            if (ClientTable.Select((int)Clients.enSelectFilter.sfIndex))
            {
                FavTable.Type_Id = nABFavoriteListId;
                FavTable.Data_Machine_Id_Ref = ClientTable.Data_Machine_Id;
                FavTable.Sequence_Number_Ref = ClientTable.Sequence_Number;
                
                FavTable.Insert();
            }
            ABFavoriteList.Add(ABEntryId.CombinedId, ABEntryId);
        }

        /// <summary>
        /// The same add-if-missing pattern as CheckABEntry, for cases. Only the case id is used in
        /// the lookup, while the map key is the CombinedId of id and number.
        /// </summary>
        private void CheckCSEntry(MaAccess MA, Dictionary<string, MaxId> CSFavoriteList, MaxId CSEntryId, int nCSFavoriteListId)
        {
            if(CSEntryId.ClientId.Length == 0)
            {
                return;
            }

            if(CSFavoriteList.ContainsKey(CSEntryId.CombinedId))
            {
                return;
            }

            FavoritesData FavTable = MA.FavoritesDataTable();
            CSCaseTbl CSTable = MA.CSCaseTable();

            if (FavTable == null || CSTable == null)
            {
                return;
            }

            CSTable.Case_Id = CSEntryId.ClientId;
            if (CSTable.Select((int)CSCaseTbl.enSelectFilter.sfIndex))
            {
                FavTable.Type_Id = nCSFavoriteListId;
                FavTable.Data_Machine_Id_Ref = CSTable.Data_Machine_Id;
                FavTable.Sequence_Number_Ref = CSTable.Sequence_Number;
                
                FavTable.Insert();
            }
            CSFavoriteList.Add(CSEntryId.CombinedId, CSEntryId);
        }

        /// <summary>
        /// The same add-if-missing pattern for opportunities, looked up by id and number together.
        /// </summary>
        private void CheckOppEntry(MaAccess MA, Dictionary<string, MaxId> OppFavoriteList, MaxId OppEntryId, int nOppFavoriteListId)
        {
            if(OppEntryId.ClientId.Length == 0)
            {
                return;
            }

            if(OppFavoriteList.ContainsKey(OppEntryId.CombinedId))
            {
                return;
            }

            FavoritesData FavTable = MA.FavoritesDataTable();
            OpportunityTbl OppTable = MA.OpportunityTable();

            if (FavTable == null || OppTable == null)
            {
                return;
            }

            OppTable.Opp_Id = OppEntryId.ClientId;
            OppTable.Opp_Number = OppEntryId.ContactNo;
            if (OppTable.Select((int)OpportunityTbl.enSelectFilter.sfIndex))
            {
                FavTable.Type_Id = nOppFavoriteListId;
                FavTable.Data_Machine_Id_Ref = OppTable.Data_Machine_Id;
                FavTable.Sequence_Number_Ref = OppTable.Sequence_Number;
                
                FavTable.Insert();
            }
            OppFavoriteList.Add(OppEntryId.CombinedId, OppEntryId);
        }

        /// <summary>
        /// For each case on its list, the client, the contact and the contact's company (contact
        /// number 0) are put on the address-book list.
        /// </summary>
        private void CheckCSABReferences(MaAccess MA, int nCSFavoriteList, Dictionary<string, MaxId> ABFavoriteList, int nABFavoriteListId)
        {
            CSCaseTbl CSTable = MA.CSCaseTable();

            if (nCSFavoriteList == 0 || CSTable == null)
            {
                return;
            }

            bool bOK = CSTable.SelectFromFavoriteList(nCSFavoriteList);
            while (bOK)
            {
                CheckABEntry(MA, ABFavoriteList, new MaxId(CSTable.Client_Id, 0), nABFavoriteListId);
                CheckABEntry(MA, ABFavoriteList, new MaxId(CSTable.Contact_Id, CSTable.Contact_Number), nABFavoriteListId);
                CheckABEntry(MA, ABFavoriteList, new MaxId(CSTable.Contact_Id, 0), nABFavoriteListId);
                bOK = CSTable.GetNext();
            }
        }

        /// <summary>
        /// For every person entry (nonzero contact number) already on the address-book list, its
        /// company entry (contact number 0) is added too. Entries added by this loop have contact
        /// number 0, so none of them would need processing in turn.
        /// </summary>
        private void CheckContactsABReferences(MaAccess MA, Dictionary<string, MaxId> ABFavoriteList, int nABFavoriteListId)
        {
            Dictionary<string, MaxId> ContactsCopy = new Dictionary<string, MaxId>();

            foreach (MaxId maxId in ABFavoriteList.Values)
            {
                if (maxId.ContactNo != 0)
                {
                    ContactsCopy.Add(maxId.CombinedId, maxId);
                }
            }

            // Use a copy because otherwise this could cause trouble updating the collection while iterating thru it.
            foreach (MaxId ABEntryId in ContactsCopy.Values)
            {
                CheckABEntry(MA, ABFavoriteList, new MaxId(ABEntryId.ClientId, 0), nABFavoriteListId);
            }
        }

        /// <summary>
        /// Keeps every non-Categories part as it stands. For each Categories part, the square
        /// brackets are stripped from each comma-separated id, the id is looked up as a UDF
        /// definition, and its Code_Id is collected. For example, "Categories=[x],[y];Foo=1" gives
        /// "Foo=1;Categories=Cx,Cy;". Ids that fail to parse or are not found are dropped. Returns
        /// "" when the UDF table is unavailable.
        /// </summary>
        private string DocumentTableCriteria(MaAccess MA, string sCriteria)
        {
            string NewDocCategoriesIds = "";
            string NewCriteria = "";


            UDFDefsTbl UDFTable = MA.UdfDefsTable();
            if (UDFTable == null)
            {
                return "";
            }

            string[] Parts = sCriteria.Split(new char[] { ';' });
            for (int i = 0; i < Parts.Length; ++i)
            {
                string[] Parts2 = Parts[i].Split(new char[] { '=' });
                if (Parts2.Length != 2 || Parts2[0].Trim().ToUpper() != "Categories".ToUpper())
                {
                    // This is some other custom parameter, keep it for later
                    NewCriteria += Parts[i];
                    NewCriteria += ";";
                    continue;
                }

                string[] Ids = Parts2[1].Split(new char[] { ',' });
                for (int j = 0; j < Ids.Length; ++j)
                {
                    int nMachine, nSeq;
                    if (Utils.BreakSeqId(Ids[j].Replace("[", "").Replace("]", ""), out nMachine, out nSeq))
                    {
                        UDFTable.Clear();
                        UDFTable.Data_Machine_Id = nMachine;
                        UDFTable.Sequence_Number = nSeq;

                        if (UDFTable.Select((int)UDFDefsTbl.enSelectFilter.sfIndex) == true)
                        {
                            if (NewDocCategoriesIds.Length > 0)
                            {
                                NewDocCategoriesIds += ',';
                            }
                            NewDocCategoriesIds += UDFTable.Code_Id.ToString();
                        }
                        UDFTable.EndSelect();
                    }
                }
            }
            // Categories is always written last, even when empty, which gives "Categories=;".
            return string.Format(
                "{0}{1}={2};",
                NewCriteria,
                "Categories",
                NewDocCategoriesIds);
        }

        /// <summary>
        /// Like DocumentTableCriteria, but it accepts three parameter names. Ids from all of them
        /// go into one list, written under the last matched name as spelled in the input. For
        /// example, "ABCategories=[a];CSCategories=[b]" gives "CSCategories=Ca,Cb;". When none of
        /// the names appears, ParamName stays empty and the result ends with "=;".
        /// </summary>
        private string NoteTableCriteria(MaAccess MA, string sCriteria)
        {
            string NewNoteCategoriesIds = "";
            string NewCriteria = "";
            string ParamName = "";


            UDFDefsTbl UDFTable = MA.UdfDefsTable();
            if (UDFTable == null)
            {
                return "";
            }

            string[] Parts = sCriteria.Split(new char[] { ';' });
            for (int i = 0; i < Parts.Length; ++i)
            {
                string[] Parts2 = Parts[i].Split(new char[] { '=' });
                if (Parts2.Length != 2 ||
                    (Parts2[0].Trim().ToUpper() != "ABCategories".ToUpper() &&
                    Parts2[0].Trim().ToUpper() != "OPPCategories".ToUpper() &&
                    Parts2[0].Trim().ToUpper() != "CSCategories".ToUpper()))
                {
                    // This is some other custom parameter, keep it for later
                    NewCriteria += Parts[i];
                    NewCriteria += ";";
                    continue;
                }
                // Overwritten by each matching part, so the last one decides the name.
                ParamName = Parts2[0].Trim();

                string[] Ids = Parts2[1].Split(new char[] { ',' });
                for (int j = 0; j < Ids.Length; ++j)
                {
                    int nMachine, nSeq;
                    if (Utils.BreakSeqId(Ids[j].Replace("[", "").Replace("]", ""), out nMachine, out nSeq))
                    {
                        UDFTable.Clear();
                        UDFTable.Data_Machine_Id = nMachine;
                        UDFTable.Sequence_Number = nSeq;

                        if (UDFTable.Select((int)UDFDefsTbl.enSelectFilter.sfIndex) == true)
                        {
                            if (NewNoteCategoriesIds.Length > 0)
                            {
                                NewNoteCategoriesIds += ',';
                            }
                            NewNoteCategoriesIds += UDFTable.Code_Id.ToString();
                        }
                        UDFTable.EndSelect();
                    }
                }
            }
            return string.Format(
                "{0}{1}={2};",
                NewCriteria,
                ParamName,
                NewNoteCategoriesIds);
        }

        /// <summary>
        /// Inserts or updates the status row keyed by the MECI session id and the table. Does
        /// nothing while the session id is 0 or when the status table is unavailable.
        /// GetMeciSessionId is called again for each key assignment below.
        /// </summary>
        private void SetTableSyncStatus(MaAccess MA, string sTable, enTableSyncStatus eStatus, string sResponse)
        {
            if(m_SessionInfo.GetMeciSessionId(MA) == 0)
            {
                // MECI Single Session Id was not initialized yet
                return;
            }

            SysWebSyncStatus StatusTbl = MA.SysWebSyncStatusTable();
            if (StatusTbl == null)
            {
                return;
            }

            // First try SELECT/UPDATE
            StatusTbl.SessionId = m_SessionInfo.GetMeciSessionId(MA);
            StatusTbl.SyncTable = sTable;
            // An existing row for this session and table is updated in place, so each table keeps
            // one row per session.
            if (StatusTbl.Select((int)SysWebSyncStatus.enSelectFlags.eIndexFilter))
            {
                StatusTbl.Status = (int)eStatus;
                StatusTbl.Response = sResponse;
                StatusTbl.Update();
                return;
            }

            // If SELECT/UPDATE fail then Insert new entry
            StatusTbl.Clear();

            StatusTbl.SessionId = m_SessionInfo.GetMeciSessionId(MA);
            StatusTbl.SyncTable = sTable;
            StatusTbl.Status = (int)eStatus;
            StatusTbl.Response = sResponse;

            // Reached only when no row exists yet for this session and table.
            StatusTbl.Insert();
        }
        /// <summary>
        /// Opens its own connection and reads the status row for the current session and the
        /// normalised table name. On success RunMeciSync stored the table response there; otherwise
        /// the stored response is empty. A failed connect and a missing status table both set
        /// eWrongUserIdOrPassword. A missing row sets eException, and all three return
        /// eMeciUnknown.
        /// </summary>
        public enTableSyncStatus GetTableStatus(string sTable, out string sTableData)
        {
            sTableData = "";

            using (MaAccess MA = new MaAccess(
                                        m_SessionInfo.ValrariaDbDSN,
                                        m_SessionInfo.MaxUserId,
                                        m_SessionInfo.MaxUserPassword,
                                        m_SessionInfo.UseTrustedConnection))
            {
                if (MA.Connect() == false)
                {
                    m_eLastError = enSyncError.eWrongUserIdOrPassword;
                    return enTableSyncStatus.eMeciUnknown;
                }

                SysWebSyncStatus StatusTable = MA.SysWebSyncStatusTable();
                if (StatusTable == null)
                {
                    m_eLastError = enSyncError.eWrongUserIdOrPassword;
                    return enTableSyncStatus.eMeciUnknown;
                }

                StatusTable.SessionId = m_SessionInfo.GetMeciSessionId(MA);
                // An unknown name normalises to null, so the row is looked up with a null table
                // value.
                StatusTable.SyncTable = MeciTableName(sTable);

                if(StatusTable.Select((int)SysWebSyncStatus.enSelectFlags.eIndexFilter))
                {
                    sTableData = StatusTable.Response;
                    return (enTableSyncStatus)StatusTable.Status;
                }
                m_eLastError = enSyncError.eException;
            }
            return enTableSyncStatus.eMeciUnknown;
        }

        /// <summary>
        /// For each document record whose identity attribute holds an id found in the session's
        /// body map, the body is decompressed and appended as a child element of upper-case hex
        /// text. For example, bytes 0A FF become "0AFF". A non-empty id that is not an integer
        /// makes Int32.Parse throw FormatException. The file is saved in place, so the following
        /// Synchronize call reads the merged version.
        /// </summary>
        private void MergeDocumentBodies(string sDocFileName)
        {
            byte[] DocContent;
            XmlDocument xml = new XmlDocument();

            xml.Load(sDocFileName);

            XmlNodeList documentsList = xml.GetElementsByTagName(XmlSync.TableNodeName(MECI_TABLE_DOCUMENTS));
            for (int i = 0; i < documentsList.Count; ++i)
            {
                XmlNodeList recordsList = documentsList[i].ChildNodes;
                for (int j = 0; j < recordsList.Count; ++j)
                {
                    XmlElement xmlRecord = (XmlElement)recordsList[j];
                    string sBodyId = xmlRecord.GetAttribute(XmlSync.XMLATTR_IDENTITY).Trim();
                    if (sBodyId.Length == 0)
                    {
                        continue;
                    }

                    if (m_SessionInfo.Id2DocumentBodyMap.TryGetValue(Int32.Parse(sBodyId), out DocContent))
                    {
                        // Now we have to uncompress document content, pack into HEX string and put into  the XML as xmlRecord's child <FileData>
                        DocContent = Valraria.Mobile.Compression.DeflateCompression.DecompressBuffer(DocContent);

                        // Two hex characters per byte, so the capacity is set exactly.
                        StringBuilder sbValue = new StringBuilder(2 * DocContent.Length);
                        for (int nItem = 0; nItem < DocContent.Length; ++nItem)
                        {
                            sbValue.AppendFormat("{0:X2}", DocContent[nItem]);
                        }

                        XmlElement xmlChild = xml.CreateElement(XmlSync.DOCUMENT_DATA_TAG_NAME);
                        xmlChild.AppendChild(xml.CreateTextNode(sbValue.ToString()));
                        xmlRecord.AppendChild(xmlChild);
                    }
                }
            }
            xml.Save(sDocFileName);
        }

        /// <summary>
        /// Returns the favourites part followed by the preload part. For "Tasks 2" the result is
        /// "FavListForDelete=&lt;c&gt;;FavListForDeleteOpp=&lt;o&gt;;FavListForDeleteCs=&lt;s&gt;;PreloadSyncRec=Tasks
        /// 2,Contacts 2(0x0002);", where each id comes from GetFavListId. Appointments and Appt
        /// Links get only the favourites part. Tables in neither group get "".
        /// </summary>
        private string GetMaxExtraLoginInfo(MaAccess MA, string sTable)
        {
            string FavListInfo = "";
            if (sTable == MECI_TABLE_APPOINTMENTS ||
                sTable == MECI_TABLE_HOTLIST ||
                sTable == MECI_TABLE_APPLINKS ||
                sTable == MECI_TABLE_UDFVALUES)
            {
                FavListInfo = string.Format(
                    "{0}={1};{2}={3};{4}={5};",
                    "FavListForDelete",
                    GetFavListId(MA, MECI_TABLE_CONTACTS),
                    "FavListForDeleteOpp",
                    GetFavListId(MA, MECI_TABLE_OPPS),
                    "FavListForDeleteCs",
                    GetFavListId(MA, MECI_TABLE_CSCASES));
            }

            string PreloadInfo = "";
            if (sTable == MECI_TABLE_RESOURCES ||
                sTable == MECI_TABLE_UDFDEFS ||
                sTable == MECI_TABLE_CONTACTS)
            {
                // Translate this table and all needed lookup tables optimistically
                PreloadInfo = string.Format(
                    "{0}={1};",
                    "PreloadSyncRec",
                    sTable);
            }
            else if (sTable == MECI_TABLE_DEPENDENCIES)
            {
                // Translate this only table and UDF Defs 2 optimistically - if there is something to merge
                PreloadInfo = string.Format(
                    "{0}={1},{2}(0x0002);",
                    "PreloadSyncRec",
                    sTable,
                    MECI_TABLE_UDFDEFS);
            }
            else if (sTable == MECI_TABLE_HOTLIST ||
                sTable == MECI_TABLE_UDFVALUES)
            {
                // Translate this only table and, optimistically, Contacts 2 - if there is something to merge
                PreloadInfo = string.Format(
                    "{0}={1},{2}(0x0002);",
                    "PreloadSyncRec",
                    sTable,
                    MECI_TABLE_CONTACTS);
            }
            return FavListInfo + PreloadInfo;
        }

        /// <summary>
        /// Both dates start at the current time. The start date moves back by StartOffset and the
        /// end date moves forward by EndOffset, months first, then days. An offset of 1 month and 5
        /// days gives a start date of now minus one month, then minus five more days. Returns false
        /// when the schedule table, the row or either offset is missing or fails to parse, and the
        /// dates may then be only partly moved.
        /// </summary>
        private bool GetActivitySyncDates(MaAccess MA, string sTableName, out DateTime dtStartDate, out DateTime dtEndDate, out bool bCarryForward)
        {
            dtStartDate = dtEndDate = DateTime.Now;
            bCarryForward = false;

            MECISyncScheduleTbl ScheduleTbl = MA.SyncScheduleTable();
            if (ScheduleTbl == null)
            {
                return false;
            }

            ScheduleTbl.MaxUserId = m_SessionInfo.MaxUserId;
            ScheduleTbl.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
            ScheduleTbl.ExtDbName = MeciSync.MOBILE_DBTYPE_NAME;
            ScheduleTbl.SyncTable = sTableName;
            ScheduleTbl.Enabled = 1;

            if (ScheduleTbl.Select((int)MECISyncScheduleTbl.enSelectFlags.eIndexFilter) == false)
            {
                return false;
            }

            int nMonths, nDays;
            // The inner call fetches the StartOffset text, and the outer overload splits it into
            // the months and days used below.
            if (false ==
                Utils.GetStrCriteriaValue(
                    Utils.GetStrCriteriaValue(ScheduleTbl.SyncCriteria, "StartOffset"),
                    out nMonths,
                    out nDays))
            {
                return false;
            }
            dtStartDate = dtStartDate.AddMonths(-nMonths);
            dtStartDate = dtStartDate.AddDays(-nDays);
            
            if (false ==
                Utils.GetStrCriteriaValue(
                    Utils.GetStrCriteriaValue(ScheduleTbl.SyncCriteria, "EndOffset"),
                    out nMonths,
                    out nDays))
            {
                return false;
            }
            dtEndDate = dtEndDate.AddMonths(nMonths);
            dtEndDate = dtEndDate.AddDays(nDays);

            // The flag is set only when the value reads "YES" after upper-casing and trimming.
            if("YES" == Utils.GetStrCriteriaValue(ScheduleTbl.SyncCriteria, "CarryForwardUnfinished").ToUpper().Trim())
            {
                bCarryForward = true;
            }
            return true;
        }

        /// <summary>
        /// Runs only when the appointment schedule yields a date window. Each of the user's
        /// appointments in that window puts its client and contact on the address-book list. Its
        /// master record goes onto the list chosen by Entity_Type, and only when that list's id is
        /// non-zero.
        /// </summary>
        private void CheckAppReferences(
            MaAccess MA,
            Dictionary<string, MaxId> ABFavoriteList,
            int nABFavoriteListId,
            Dictionary<string, MaxId> CSFavoriteList,
            int nCSFavoriteListId,
            Dictionary<string, MaxId> OppFavoriteList,
            int nOppFavoriteListId)
        {
            DateTime dtStartDate, dtEndDate;
            bool bCarryForward;
            if (!GetActivitySyncDates(MA, MECI_TABLE_APPOINTMENTS, out dtStartDate, out dtEndDate, out bCarryForward))
            {
                return;
            }

            AppointmentsTbl AppTable = MA.AppointmentsTable();

            if (AppTable == null)
            {
                return;
            }

            AppTable.Owner_Id = m_SessionInfo.MaxUserId;
            AppTable.SetMinValue("App_Date", dtStartDate, true);
            AppTable.SetMaxValue("App_Date", dtEndDate, true);
            // Select starts the scan and GetNext advances it; the loop ends when either returns
            // false.
            for(bool success = AppTable.Select((int)AppointmentsTbl.enSelectFilter.sfUserIdx); success; success = AppTable.GetNext())
            {
                if (nABFavoriteListId != 0)
                {
                    CheckABEntry(MA, ABFavoriteList, new MaxId(AppTable.Client_Id, AppTable.Contact_Number), nABFavoriteListId);
                }

                switch (AppTable.Entity_Type)
                {
                    case (short)AppointmentsTbl.enEntityType.etAB:
                        if (nABFavoriteListId != 0)
                        {
                            CheckABEntry(MA, ABFavoriteList, new MaxId(AppTable.Master_Id, AppTable.Master_Number), nABFavoriteListId);
                        }
                        break;
                    case (short)AppointmentsTbl.enEntityType.etOpp:
                        if (nOppFavoriteListId != 0)
                        {
                            CheckOppEntry(MA, OppFavoriteList, new MaxId(AppTable.Master_Id, AppTable.Master_Number), nOppFavoriteListId);
                        }
                        break;
                    case (short)AppointmentsTbl.enEntityType.etCs:
                        if (nCSFavoriteListId != 0)
                        {
                            CheckCSEntry(MA, CSFavoriteList, new MaxId(AppTable.Master_Id, AppTable.Master_Number), nCSFavoriteListId);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Runs only when the task schedule yields a date window. With carry-forward set, the
        /// filter groups the date range with the incomplete condition, as the inline note
        /// describes. Each selected task puts its client and contact on the address-book list. For
        /// opportunity and case tasks, the related record is taken from Opp_Id and Opp_Number in
        /// both cases.
        /// </summary>
        private void CheckHLReferences(
            MaAccess MA,
            Dictionary<string, MaxId> ABFavoriteList,
            int nABFavoriteListId,
            Dictionary<string, MaxId> CSFavoriteList,
            int nCSFavoriteListId,
            Dictionary<string, MaxId> OppFavoriteList,
            int nOppFavoriteListId)
        {
            DateTime dtStartDate, dtEndDate;
            bool bCarryForward;
            if (!GetActivitySyncDates(MA, MECI_TABLE_HOTLIST, out dtStartDate, out dtEndDate, out bCarryForward))
            {
                return;
            }

            HotlistTbl HLTable = MA.HotlistTable();

            if (HLTable == null)
            {
                return;
            }

            HLTable.Owner_Id = m_SessionInfo.MaxUserId;
            if (bCarryForward)
            {
                HLTable.SubFilterStart(false, false);      // ( <Incomplete OR CarryForwardIncomplete=Yes & Date <= Current date> AND Date <= MaxDate )
                HLTable.SubFilterStart(true, false);
                HLTable.SetMinValue("Schedule_Date", dtStartDate, true);
                HLTable.SetMaxValue("Schedule_Date", dtEndDate, true);
                HLTable.SubFilterEnd();
                HLTable.Completed = (int)TaskTypes.ttInComplete;
                HLTable.SubFilterEnd();
            }
            else
            {
                HLTable.SetMinValue("Schedule_Date", dtStartDate, true);
                HLTable.SetMaxValue("Schedule_Date", dtEndDate, true);
            }
            for(bool success = HLTable.Select((int)HotlistTbl.enSelectFlags.eUserIdx); success; success = HLTable.GetNext())
            {
                if (nABFavoriteListId != 0)
                {
                    CheckABEntry(MA, ABFavoriteList, new MaxId(HLTable.Client_Id, HLTable.Contact_Number), nABFavoriteListId);
                }
                switch (HLTable.Related_To)
                {
                    case (int)DataTypes.etOpportunity:
                        if (nOppFavoriteListId != 0)
                        {
                            CheckOppEntry(MA, OppFavoriteList, new MaxId(HLTable.Opp_Id, HLTable.Opp_Number), nOppFavoriteListId);
                        }
                        break;
                    case (int)DataTypes.etCase:
                        if (nCSFavoriteListId != 0)
                        {
                            CheckCSEntry(MA, CSFavoriteList, new MaxId(HLTable.Opp_Id, HLTable.Opp_Number), nCSFavoriteListId);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Loads the result file. For each file-data element whose body-reference attribute splits
        /// into machine and sequence numbers, it finds the document record and appends an attribute
        /// holding the record id. Empty references are skipped, and references not found are left
        /// without the attribute. Appending replaces any attribute of the same name. The file is
        /// saved in place, so AddTableInfo reads the ids in the same pass.
        /// </summary>
        private void UpdateDocumentBodyReferences(MaAccess MA, string sDocFileName)
        {
            int nMachine, nSeq;
            Letters DocumentsTable = MA.DocumentsTable();

            if (DocumentsTable == null)
            {
                return;
            }

            XmlDocument xml = new XmlDocument();

            xml.Load(sDocFileName);

            XmlNodeList fileDataNodesList = xml.GetElementsByTagName(XmlSync.DOCUMENT_DATA_TAG_NAME);
            for (int i = 0; i < fileDataNodesList.Count; ++i)
            {
                XmlElement xmlRecord = (XmlElement)fileDataNodesList[i];
                string sTxtRefId = xmlRecord.GetAttribute(XmlSync.XMLATTR_BODYREF_ID).Trim();
                if (sTxtRefId.Length == 0)
                {
                    continue;
                }

                if (Utils.BreakSeqId(sTxtRefId, out nMachine, out nSeq))
                {
                    DocumentsTable.Clear();
                    DocumentsTable.Data_Machine_Id = nMachine;
                    DocumentsTable.Sequence_Number = nSeq;

                    if (DocumentsTable.Select((int)Letters.enSelectFilter.sfIndex) == true)
                    {
                        XmlAttribute xmlAttr = xml.CreateAttribute(XmlSync.XMLATTR_BODYRECORD_ID);
                        xmlAttr.Value = DocumentsTable.Record_Id.ToString();

                        xmlRecord.Attributes.Append(xmlAttr);
                    }
                    DocumentsTable.EndSelect();
                }
            }
            xml.Save(sDocFileName);
        }

        #endregion
    }
}
