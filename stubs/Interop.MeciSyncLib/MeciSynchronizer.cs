// Stand-in for the maker's sync engine (the MeciSyncLib COM component), which can't be had here: a plain engine that copies the table's rows from the source file to the target file,
// stores the documents' bodies (FileData, in hex) in the Letters table, and keeps each device's session, with the key that holds its lock, in the
// MECISyncSessionTbl table.
using System;
using System.Xml;

namespace Interop.MeciSyncLib
{
    public class MeciSynchronizer
    {
        private static readonly object locks = new object();

        // The device's session row (user, connector, external db name), made with a new SessionId for a device it hasn't seen
        // when create is set; null when it has none
        private static BridaTix.MECISyncSessionTbl Session(string sUserId, string sConnector, string sExtDbName, bool create)
        {
            BridaTix.MECISyncSessionTbl session = new BridaTix.MECISyncSessionTbl { MaxUserId = sUserId, ExtType = sConnector, ExtDbName = sExtDbName };
            if (session.Select(1) || !create)
                return session.SessionId == 0 ? null : session;
            BridaTix.MECISyncSessionTbl all = new BridaTix.MECISyncSessionTbl();
            int last = 0;
            for (bool found = all.Select(); found; found = all.GetNext())
                last = Math.Max(last, all.SessionId);
            session.SessionId = last + 1;
            session.LockId = "";
            session.Insert();
            session.Select(1);
            return session;
        }

        // Frees the session's lock, unless another key holds it (any key may when sLockKey is null)
        private static void Unlock(string sUserId, string sConnector, string sExtDbName, string sLockKey)
        {
            lock (locks)
            {
                BridaTix.MECISyncSessionTbl session = Session(sUserId, sConnector, sExtDbName, false);
                if (session == null)
                    return;
                if (sLockKey != null && session.LockId.Length > 0 && session.LockId != sLockKey)
                    throw new UnauthorizedAccessException("The session of " + sExtDbName + " is locked by another key.");
                session.LockId = "";
                session.Update();
            }
        }

        public void Synchronize(bool bPreview, string sProfile, string sMaxDatabase, string sMaxExtraInfo, string sMaxUserId, string sMaxPassword,
            string sSourceConnector, string sTargetConnector, string sExtDbName, string sFiles, string sExtUserId, string sExtPassword,
            string sTable, string sCriteria, string sCriteriaExt, string sReserved1, string sReserved2, string sLockKey,
            out int nMaxInserted, out int nMaxUpdated, out int nMaxDeleted, out int nMaxFailed, out int nMaxFailedBySecurity,
            out int nWebInserted, out int nWebUpdated, out int nWebDeleted, out int nWebFailed, out int nWebFailedBySecurity, out string sReason)
        {
            lock (locks)
            {
                BridaTix.MECISyncSessionTbl session = Session(sMaxUserId, sTargetConnector, sExtDbName, true);
                if (session.LockId.Length > 0 && session.LockId != sLockKey)
                    throw new UnauthorizedAccessException("The session of " + sExtDbName + " is locked by another key.");
                session.LockId = sLockKey;
                session.Update();
            }

            // sFiles is "<source file>;<target file>"
            string[] files = sFiles.Split(';');
            XmlDocument source = new XmlDocument();
            source.Load(files[0]);
            XmlDocument target = new XmlDocument();
            XmlElement root = (XmlElement)target.AppendChild(target.CreateElement("MaxMobile"));
            int rows = 0;
            foreach (XmlNode table in source.DocumentElement.ChildNodes)
            {
                if (String.Compare(table.Name, sTable.Replace(' ', '_'), true) != 0)
                    continue;
                XmlNode copy = root.AppendChild(target.ImportNode(table, false));
                // The second pass of a table with parent records (Parent=2) is for the optional records, which this engine has none of
                if (sCriteria.Contains("Parent=2;"))
                    continue;
                foreach (XmlNode row in table.ChildNodes)
                    copy.AppendChild(target.ImportNode(row, true));
                foreach (XmlElement body in ((XmlElement)copy).GetElementsByTagName("FileData"))
                    body.SetAttribute("BodyRefId", StoreDocument(body));
                rows += table.ChildNodes.Count;
            }
            target.Save(files[1]);

            nMaxInserted = rows;
            nMaxUpdated = nMaxDeleted = nMaxFailed = nMaxFailedBySecurity = 0;
            nWebInserted = nWebUpdated = nWebDeleted = nWebFailed = nWebFailedBySecurity = 0;
            sReason = "";
        }

        // Stores a document's body in a new Letters row and answers the row's id, [machine/sequence]; the body leaves the answer
        private static string StoreDocument(XmlElement body)
        {
            string hex = body.InnerText.Trim();
            byte[] bytes = new byte[hex.Length / 2];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = Convert.ToByte(hex.Substring(2 * i, 2), 16);
            BridaTix.Letters letters = new BridaTix.Letters();
            int last = 0;
            for (bool found = letters.Select(); found; found = letters.GetNext())
                last = Math.Max(last, letters.Record_Id);
            letters.Clear();
            letters.Data_Machine_Id = 1;
            letters.Sequence_Number = last + 1;
            letters.Record_Id = last + 1;
            letters.TextCol = bytes;
            letters.Insert();
            body.InnerText = "";
            return "[1/" + (last + 1) + "]";
        }

        public void ResetExternalDb(string sMaxDatabase, string sMaxUserId, string sMaxPassword, string sSourceConnector, string sTargetConnector,
            string sExtDbName, string sExtUserId, string sExtPassword, string sTable, string sReserved1, string sReserved2)
        {
        }

        public void ChangeIdsAndUnlock(string sMaxDatabase, string sMaxUserId, string sMaxPassword, string sConnector, string sExtDbName,
            string sExtUserId, string sExtPassword, string sLockKey, string[] IdChanges)
        {
            Unlock(sMaxUserId, sConnector, sExtDbName, sLockKey);
        }

        public void UnlockSession(string sMaxDatabase, string sMaxUserId, string sMaxPassword, string sConnector, string sExtDbName,
            string sExtUserId, string sExtPassword, string sReserved)
        {
            Unlock(sMaxUserId, sConnector, sExtDbName, null);
        }
    }
}
