/*
 * Sends the device a compressed feature description whose content depends on one database setting.
 * DownloadXml asks GetConfigXml for the bytes, and GetConfigXml builds the XML, dumps it and
 * compresses it. DownloadXml then writes the bytes to the HTTP response as raw octets.
 */
using System.IO;
using System.Web;
using System.Xml;
using CallingClasses;

public class FeatureConfigHandler
{
    SyncSessionInfo si;

    public FeatureConfigHandler(SyncSessionInfo si)
    {
        this.si = si;
    }

    public bool DownloadXml(HttpContext context)
    {
        byte[] data;
        // GetConfigXml returns true whenever it returns at all, so false here comes only from a
        // null compressed buffer.
        if (GetConfigXml(out data) && data != null)
        {
            context.Response.ContentType = "application/octet-stream";
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.OutputStream.Flush();
            return true;
        }

        return false;
    }

    bool GetConfigXml(out byte[] data)
    {
        data = null;
        XmlDocument doc = new XmlDocument();
        XmlElement root = (XmlElement)doc.AppendChild(doc.CreateElement("Features"));
        // root is reassigned to Server, so EmailService becomes a child of Server:
        // <Features><Server><EmailService/></Server></Features>.
        root = (XmlElement)root.AppendChild(doc.CreateElement("Server"));
        if (IsEmailServiceRunningOnAddressBook())
            root.AppendChild(doc.CreateElement("EmailService"));

        StringWriter writer = new StringWriter();
        doc.Save(writer);
        Utils.DumpXML("Features.xml", writer.ToString());

        // The indented text saved above goes only to the dump; the compressed payload is built
        // from InnerXml.
        data = Valraria.Mobile.Compression.DeflateCompression.CompressString(doc.InnerXml);
        return true;
    }

    bool IsEmailServiceRunningOnAddressBook()
    {
        using (MaAccess MA = new MaAccess(si.ValrariaDbDSN, si.MaxUserId, si.MaxUserPassword, si.UseTrustedConnection))
        {
            if (!MA.Connect())
            {
                SetLastError(enSyncError.eWrongUserIdOrPassword);
                return true; // Default setting, True for Email service running
            }

            BridaTix.Config MADB = MA.ConfigTable();
            int emailServiceEnabled = -1;
            MADB.GetConfigValueInt("", "", "AUTO_EMAIL_RUN", "", out emailServiceEnabled);
            // Only a stored value of exactly 1 adds the EmailService element; 0 or any other value
            // leaves it out.
            return emailServiceEnabled == 1;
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
