/*
 * Builds and reshapes a sync response held as one XmlDocument. Its MaxMobile root holds one
 * element per table, named by TableNodeName, with record nodes beneath. AddTableInfo,
 * AddEmptyTableNode and AddXML grow that tree; Load replaces it, Save writes it out, and Split
 * cuts it into chunks of roughly bounded size. All methods share m_Response and m_Root. Any node
 * added must first be imported into m_Response, because XmlDocument refuses nodes owned by another
 * document.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using CallingClasses;

/// <summary>
/// Each code carries an explicit number, with zero meaning no error, so a code keeps its meaning
/// when passed around as a plain int.
/// </summary>
public enum enSyncError
{
   eInvalidXmlFormat          = -2,
   eException                 = -1,
   eNone                      =  0,
   eNotAuthenticated          =  1,
   eWrongDeviceVersion        =  2,
   eWrongWorkspace            =  3,
   eWrongUserIdOrPassword     =  4,
   eUserDisabled              =  5,
   eSessionLocked             =  6,
   eWSNotAvailable            =  7,
   eSessionUnlocked           =  8,
   eRefreshRequired           =  9,
   eDbInUse                   = 10,
   eSyncInProgress            = 11,
   eTrialExpired              = 12,
   eNoMoreData                = 13,
   eTimeoutExpire             = 14,
   eSyncCancelling            = 15,
   eDSNError                  = 16
}

public enum enTableSyncStatus
{
   eMeciUnknown               = 0,
   eMeciStarted               = 1,
   eMeciFailed                = 2,
   eMeciSucceed               = 3,
   eCommitting                = 4,
   eCommitted                 = 5,
   eCommitFailed              = 6
}

/// <summary>
/// Which contact records one pass of the Contacts sync selects: parent records or optional ones.
/// </summary>
public enum enSyncParentRecord
{
   eParent                    = 1,
   eOptional                  = 2
}


public class XmlSync
{
    /// <summary>
    /// Load and AddXML locate the root by this element name, so documents from other sources must
    /// use it too.
    /// </summary>
    public const string XMLTAG_DOCUMENT           = "MaxMobile";
    public const string XMLATTR_IDENTITY          = "Id";
    public const string XMLATTR_NEWIDENTITY       = "NewId";
    public const string XMLATTR_INSERTED          = "Inserted";
    public const string XMLATTR_MODIFIED          = "Modified";
    public const string XMLATTR_DELETED           = "Deleted";
    public const string XMLATTR_FAILED            = "Failed";

    public const string XMLATTR_BODYRECORD_ID     = "BodyRecordId";
    public const string XMLATTR_BODYREF_ID        = "BodyRefId";

    public const string DOCUMENT_DATA_TAG_NAME    = "FileData";

    /// <summary>
    /// m_Root must always be the root element of m_Response; Load reassigns it because loading
    /// replaces the whole tree.
    /// </summary>
    private XmlDocument m_Response;
    private XmlElement m_Root;

    //-----------------------------------------------------
    public XmlSync()
    {
        m_Response = new XmlDocument();
        m_Root = m_Response.CreateElement( XMLTAG_DOCUMENT );
        m_Response.AppendChild( m_Root );
    }

    //--------------------------------------------------------
    public XmlDocument XmlDocument
    {
        get { return m_Response; }
    }

    //-----------------------------------------------------
    public static string TableNodeName( string sTable )
    {
       // Element names cannot contain spaces, so "Sales Leads" becomes "Sales_Leads". Table
       // elements are created and looked up through this method so that their names match.
       return sTable.Replace( ' ', '_' );
    }

    //--------------------------------------------------------
    public bool AddTableInfo( string sTable, string sSourceFile, int nInserted, int nModified, int nDeleted, int nFailed )
    {
        // Create document
        XmlDocument doc = new XmlDocument();
        // Load throws on a missing file or malformed XML, and the exception is not caught here.
        doc.Load( sSourceFile );

        // Get the root if source document to adding it as a child to the target one
        XmlNodeList nl = doc.GetElementsByTagName( TableNodeName( sTable ) );
        // The source must hold exactly one element for the table; with none or several, false is
        // returned and nothing is added.
        if( nl.Count != 1 )
        {
            return false;
        }
        XmlNode child = m_Response.ImportNode( nl[0], true );
        m_Root.AppendChild( child );

        // GetElementsByTagName searches all descendants in document order, so nl[0] is the first
        // element of this name anywhere under the root.
        nl = m_Root.GetElementsByTagName( TableNodeName( sTable ) );
        if( nl.Count > 0 )
        {
            AddAttribute( nl[0], XMLATTR_INSERTED, nInserted.ToString() );
            AddAttribute( nl[0], XMLATTR_MODIFIED, nModified.ToString() );
            AddAttribute( nl[0], XMLATTR_DELETED, nDeleted.ToString() );
            AddAttribute( nl[0], XMLATTR_FAILED, nFailed.ToString() );
        }
        return true;
    }

    //-----------------------------------------------------
    private void AddAttribute( XmlNode Node, string sName, string sValue )
    {
        // If attribut with the same name exists, update it
        for( int i = 0; i < Node.Attributes.Count; i++ )
        {
            // Names are compared with exact case, and a match is overwritten in place rather than
            // duplicated.
            if( Node.Attributes[i].Name == sName )
            {
                Node.Attributes[i].Value = sValue; 
                return;
            }
        }

        // Create new one, add it to the parent node
        XmlAttribute attr = m_Response.CreateAttribute( sName );
        attr.Value = sValue; 
        Node.Attributes.Append( attr );
    }

    //--------------------------------------------------------
    public void AddEmptyTableNode( string sTable )
    {
        // There is no check for an existing table of the same name; calling this twice leaves two
        // sibling elements.
        XmlElement elTable = m_Response.CreateElement( TableNodeName( sTable ) );
        m_Root.AppendChild( elTable );
    }

    //--------------------------------------------------------
    public void Save( StringWriter strWriter )
    {
        m_Response.Save( strWriter );
    }

    //--------------------------------------------------------
    public void Load( string sXML )
    {
        // Create document
        StringReader sr = new StringReader( sXML );
        // With no resolver, external DTDs and entities named in the text are not fetched while
        // loading.
        m_Response.XmlResolver = null;
        m_Response.Load( sr );

        XmlNodeList nl = m_Response.GetElementsByTagName( XMLTAG_DOCUMENT );
        // If the text has no MaxMobile element, nl[0] is null and m_Root becomes null, so later
        // calls that use the root throw.
        m_Root = (XmlElement) nl[0];
    }

    //--------------------------------------------------------
    public List<XmlDocument> Split( int nMaxEntryCount )
    {
        List<XmlDocument> splittedDocumentList = new List<XmlDocument>();

        // Create new document
        string sCurrentTableName   = "";
        int    nCurrentEntryCount  = 0;
        XmlDocument documentCurrent = new XmlDocument();
        XmlElement  rootCurrent     = documentCurrent.CreateElement( XMLTAG_DOCUMENT );
        documentCurrent.AppendChild( rootCurrent );
        XmlNode tblCurrent = null;

        // Pass through all tables
        for( int i = 0; i < m_Root.ChildNodes.Count; i++ )
        {
            // Get current table
            XmlNode tblMain = m_Root.ChildNodes[i];

            // Check if we need to change the current table node
            if( tblMain.Name != sCurrentTableName || tblCurrent == null )
            {
                // Update current table name
                sCurrentTableName = tblMain.Name;

                // Create new table node and append it to the root
                tblCurrent = documentCurrent.CreateElement( sCurrentTableName );
                rootCurrent.AppendChild( tblCurrent );

                // Copy attributes
                for (int k = 0; k < tblMain.Attributes.Count; k++)
                {
                     XmlAttribute attr = documentCurrent.CreateAttribute(tblMain.Attributes[k].Name); 
                     attr.Value = tblMain.Attributes[k].Value; 
                     tblCurrent.Attributes.Append( attr );
                }
            }

            // Pass trought all records
            for( int n = 0; n < tblMain.ChildNodes.Count; n++ )
            {
                tblCurrent.AppendChild( documentCurrent.ImportNode(tblMain.ChildNodes[n], true ) );
                nCurrentEntryCount++;

                // for performance we need to check the size every certain number of entries
                if( nCurrentEntryCount == 10) 
                {
                    nCurrentEntryCount = 0;
                    // Check if we need to split XML
                    if( tblCurrent.InnerXml.Length > 100000 ) 
                    {
                        splittedDocumentList.Add( documentCurrent );

                        // Create new document, its root and current table
                        documentCurrent    = new XmlDocument();
                        rootCurrent        = documentCurrent.CreateElement( XMLTAG_DOCUMENT );
                        documentCurrent.AppendChild( rootCurrent );
                        sCurrentTableName  = tblMain.Name;
                        // The continued table element in the new chunk gets no attributes, because
                        // they are copied only when a new table name starts.
                        tblCurrent         = documentCurrent.CreateElement( sCurrentTableName );
                        rootCurrent.AppendChild( tblCurrent );
                        nCurrentEntryCount = 0;
                    }
                }
            }
        }

        // Add last section
        splittedDocumentList.Add( documentCurrent );

        return splittedDocumentList;
    }

    //--------------------------------------------------------
    public bool AddXML( string sXML )
    {
        // Create new document
        XmlDocument doc = new XmlDocument();
        doc.XmlResolver = null;
        StringReader sr = new StringReader( sXML );
        // Malformed text throws XmlException before anything is merged; otherwise the method
        // always returns true.
        doc.Load( sr );

        XmlNodeList nlDocuments = doc.GetElementsByTagName( XMLTAG_DOCUMENT );

        // Pass through all tables
        for( int i = 0; i < nlDocuments.Count; i++ )
        {
            XmlNodeList nlChilds = nlDocuments[i].ChildNodes;

            for( int n = 0; n < nlChilds.Count; n++ )
            {
                // A table already under m_Root receives copies of the incoming records, while its
                // own attributes, such as the Inserted count, stay unchanged. The incoming table's
                // attributes are dropped.
                XmlNodeList nlTables = m_Root.GetElementsByTagName( nlChilds[n].Name );

                if( nlTables != null && nlTables.Count > 0 )
                {
                    XmlNode nTable = nlTables[0];
                    foreach( XmlNode node in nlChilds[n].ChildNodes )
                    {
                        // ImportNode copies, so the input document is never modified and the child
                        // lists being walked stay stable.
                        nTable.AppendChild( m_Response.ImportNode( node, true ) );
                    }
                }
                else
                {
                    m_Root.AppendChild( m_Response.ImportNode( nlChilds[n], true ) );
                }
            }
        }

        return true;
    }
}
