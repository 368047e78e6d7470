/*
 * Serves interface label customization to a device in pieces over repeated requests. The first
 * request for a device builds a LabelCustomization document from the database, with one String
 * element per stored text, and caches it in the session under the device id. Each later
 * DownloadXml call moves up to 101 entries from that cache into a fresh document, compresses it
 * and writes it out. Once the cache is empty the entry is dropped and false marks the end. Enabled
 * and GetFingerprint consult the schedule and customization tables through MaAccess connections of
 * their own.
 */
using System.IO;
using System.Web;
using System.Xml;
using CallingClasses;

public class InterfaceCustomizationHandler
{
    SyncSessionInfo si;

    public InterfaceCustomizationHandler(SyncSessionInfo si)
    {
        this.si = si;
    }

    public bool DownloadXml(string deviceId, string type, HttpContext context)
    {
        byte[] data;
        if (GetXmlChunk(deviceId, type, out data) && data != null)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.OutputStream.Flush();
            return true;
        }

        return false;
    }

    bool GetXmlChunk(string deviceId, string type, out byte[] data)
    {
        data = null;
        Utils.LogEvent(deviceId, si.MaxUserId, Utils.enSEVERITY.eTrace, "Interface customization for " + type + " requested");
        XmlDocument doc = null;
        bool bGetFromDb = false;
        bool bLast = true;

        // A cached entry means a transfer is under way for this device; otherwise the document is
        // read fresh, and bGetFromDb marks this as its first chunk.
        if (si.InterfaceCustomizationXml != null && si.InterfaceCustomizationXml.ContainsKey(deviceId))
        {
            doc = si.InterfaceCustomizationXml[deviceId];
            bGetFromDb = false;
        }
        else
        {
            doc = GetInterfaceCustomizationXmlFromDb(deviceId, type);
            bGetFromDb = true;
        }

        if (doc != null)
        {
            // A shallow clone of an XmlDocument is an empty document, so the root is recreated and
            // its Version and FP attributes copied, and every chunk carries them.
            XmlDocument newDoc = (XmlDocument)doc.CloneNode(false);

            XmlElement labelCustomizationRoot = (XmlElement)doc.ChildNodes[0];
            newDoc.AppendChild(newDoc.CreateElement(labelCustomizationRoot.Name));

            XmlElement newLabelCustomizationRoot = (XmlElement)newDoc.ChildNodes[0];
            foreach (XmlAttribute att in labelCustomizationRoot.Attributes)
            {
                newLabelCustomizationRoot.SetAttribute(att.Name, att.Value);
            }

            // The empty test applies only to cached documents. A first read with no strings
            // therefore still sends one empty chunk marked last, and the following request ends
            // the transfer. Dropping the entry makes a later request read the database afresh.
            if (labelCustomizationRoot.ChildNodes.Count == 0 && !bGetFromDb)
            {
                si.InterfaceCustomizationXml[deviceId] = null;
                si.InterfaceCustomizationXml.Remove(deviceId);
                Utils.LogEvent(deviceId, si.MaxUserId, Utils.enSEVERITY.eTrace, "No more customization data");
                return false;
            }

            // Just to be on safe side, we limit the number of chunks per one DB query
            // In that way we don't loose the data if session suddenly is interrupted
            int i;
            // Children are taken from the end and removed from the cached document, so it shrinks
            // each call and the chunk lists them in reverse; only names and attributes are copied.
            // The size test runs after appending, so 250 strings go out as 101, 101 and 48 (the
            // third dumped as _last), and a fourth call returns false.
            for (i = labelCustomizationRoot.ChildNodes.Count - 1; i >= 0; --i)
            {
                XmlElement sourceChild = (XmlElement)(labelCustomizationRoot.RemoveChild(labelCustomizationRoot.ChildNodes[i]));
                XmlElement newChild = newDoc.CreateElement(sourceChild.Name);
                foreach (XmlAttribute att in sourceChild.Attributes)
                {
                    newChild.SetAttribute(att.Name, att.Value);
                }

                newLabelCustomizationRoot.AppendChild(newChild);

                if(newLabelCustomizationRoot.ChildNodes.Count > 100)
                {
                    bLast = false;
                    break;
                }
            }

            StringWriter writer = new StringWriter();
            newDoc.Save(writer);

            string chunkXml = writer.ToString();

            Utils.DumpXML(string.Format(@"{0}_IC_{1}" + (bLast ? "_last" : "" ) + ".xml", si.MaxUserId, si.Counter), chunkXml);

            data = Valraria.Mobile.Compression.DeflateCompression.CompressString(chunkXml);

            // Storing the reduced document back is what lets the next call continue where this one
            // stopped.
            si.InterfaceCustomizationXml[deviceId] = doc;
            Utils.LogEvent(deviceId, si.MaxUserId, Utils.enSEVERITY.eTrace, "Interface customization - sending XML data chunk");
            return true;
        }
        else
        {
            Utils.LogEvent(deviceId, si.MaxUserId, Utils.enSEVERITY.eTrace, "No customization data");
        }

        return false;
    }

    /// <summary>
    /// Looks up the IC_Labels schedule row for this user, the ActiveSync connector and the
    /// MaxMobile database type. It is false only when such a row exists with Enabled set to 0;
    /// every failure and a missing row fall back to true.
    /// </summary>
    bool Enabled
    {
        get
        {
            using (MaAccess MA = new MaAccess(si.ValrariaDbDSN, si.MaxUserId, si.MaxUserPassword, si.UseTrustedConnection))
            {
                if (!MA.Connect())
                {
                    SetLastError(enSyncError.eWrongUserIdOrPassword);
                    return true; // Default settings when not connected to DB, Template is enabled
                }

                BridaTix.MECISyncScheduleTbl MADBScheduler = MA.SyncScheduleTable();
                if (MADBScheduler == null)
                {
                    SetLastError(enSyncError.eWrongUserIdOrPassword);
                    return true; // Default settings when failed to open the Table, Template is enabled
                }

                MADBScheduler.MaxUserId = si.MaxUserId;
                MADBScheduler.ExtType = MeciSync.MECI_ACTIVESYNC_CONNECTOR_GUID;
                MADBScheduler.ExtDbName = MeciSync.MOBILE_DBTYPE_NAME;
                MADBScheduler.SyncTable = "IC_Labels";
                if (MADBScheduler.Select(0))
                {
                    return MADBScheduler.Enabled != 0;
                }
                else
                {
                    MADBScheduler.EndSelect();
                }
            }

            return true;   // Default settings when Select table returned no records, Template is enabled
        }
    }

    /// <summary>
    /// Returns an empty string when disabled and null when the database or table cannot be opened.
    /// Otherwise it returns the decimal form of a 32-bit hash folded over every Customization row's
    /// Last_Modify_Date in select order, so a change to any date changes the value.
    /// </summary>
    public string GetFingerprint()
    {
        if (!Enabled)
        {
            return "";
        }

        using (MaAccess MA = new MaAccess(si.ValrariaDbDSN, si.MaxUserId, si.MaxUserPassword, si.UseTrustedConnection))
        {
            if (!MA.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return null;
            }

            BridaTix.Customization MADBCust = MA.CustomizationTable();
            if (MADBCust == null)
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return null;
            }

            uint fingerprint = 0;
            bool bFound = MADBCust.Select(0);
            while (bFound)
            {
                string lastModify = MADBCust.Last_Modify_Date; // Let's just assume no millisec resolution.
                fingerprint = HashSdbm(fingerprint, HashDjb2(lastModify));
                bFound = MADBCust.GetNext();
            }

            MADBCust.EndSelect();
            return fingerprint.ToString();
        }
    }

    /// <summary>
    /// Plain djb2 over UTF-16 code units: "" gives 5381, and "A" gives 5381*33+65 = 177638; uint
    /// arithmetic wraps modulo 2^32 in C#'s default unchecked context.
    /// </summary>
    static uint HashDjb2(string str)
    {
        uint hash = 5381;

        for (int i = 0; i < str.Length; i++)
        {
            char c = str[i];
            hash = ((hash << 5) + hash) + c; /* hash * 33 + c */
        }

        return hash;
    }

    /// <summary>
    /// The shifts add up to hash_n1*65599 + c, one sdbm step taking c as the next value;
    /// HashSdbm(0, x) is x, so a single row's fingerprint equals its date's djb2 hash.
    /// </summary>
    static uint HashSdbm(uint hash_n1, uint c)
    {
        return ((hash_n1) << 6) + ((hash_n1) << 16) - (hash_n1) + c;
    }


    /// <summary>
    /// GetFingerprint and Enabled each create MaAccess instances of their own besides this one.
    /// When customization is disabled only the root element is returned, which GetXmlChunk sends as
    /// a single empty chunk.
    /// </summary>
    XmlDocument GetInterfaceCustomizationXmlFromDb(string deviceId, string type)
    {
        using (MaAccess MA = new MaAccess(si.ValrariaDbDSN, si.MaxUserId, si.MaxUserPassword, si.UseTrustedConnection))
        {
            Utils.LogEvent(deviceId, si.MaxUserId, Utils.enSEVERITY.eTrace, "Reading customization from DB");
            XmlDocument doc = new XmlDocument();
            XmlElement root = doc.CreateElement("LabelCustomization");
            root.SetAttribute("Version", "1");
            root.SetAttribute("FP", GetFingerprint());
            doc.AppendChild(root);

            if (!Enabled)
            {
                return doc;
            }

            if (!MA.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return null;
            }
            
            BridaTix.CustomizationString MADBCust = MA.CustomizationStringTable();
            if (MADBCust == null)
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return null;
            }

            MADBCust.Customization_Type = type;
            // Rows are filtered by the requested customization type and a minimum Resource_Type of
            // 2, and each becomes <String ID=... Text=.../> under the root.
            MADBCust.SetMinValue("Resource_Type", 2, false);
            bool bFound = MADBCust.Select(0);
            while (bFound)
            {
                XmlNode child = doc.ChildNodes[0];
                XmlElement element = doc.CreateElement("String");
                element.SetAttribute("ID", MADBCust.Resource_Id);
                element.SetAttribute("Text", MADBCust.Value);
                child.AppendChild(element);
                bFound = MADBCust.GetNext();
            }
           
            MADBCust.EndSelect();
            return doc;
        }
    }

    void SetLastError(enSyncError eError)
    {
        if (si != null)
        {
            si.eLastError = eError;
        }
    }
}
