/*
 * Serves the document requests of the mobile data service: listing categories, searching,
 * inserting, modifying and deleting documents. Each returns a JSON reply whose Type names the
 * request. Each operation that reads or changes documents checks the current user's document
 * rights and builds a DocumentAccess from the session's address book master and login string.
 * DocumentSearch wraps each hit in DocumentData and returns either one file's bytes through a ref
 * buffer or a sorted first page, caching the full list for paging by RequestID. Errors are
 * collected in one string and added as an Error entry at the end.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Valraria.Data;


namespace MaxMobileDataService
{
  public class MaxDocument
  {
    /// <summary>
    /// This is the lazily built lookup from client field name to SearchField, shared by every call
    /// to DocumentSearch.
    /// </summary>
    static Dictionary<String, SearchField> m_SearchFields;
    /// <summary>
    /// The table is built on the first call and reused afterwards. Entries are keyed by m_name, so
    /// two entries with the same name would make Dictionary.Add throw.
    /// </summary>
    static Dictionary<String, SearchField> SearchFields()
    {
      if (m_SearchFields == null)
      {
        List<SearchField> searchFields = new List<SearchField>();
        searchFields.Add(new SearchField("Key", SFTYPE.KEY));
        searchFields.Add(new SearchField("ParentKey", "Key", SFTYPE.STRING));
        searchFields.Add(new SearchField("Creator_Id", "Owner", SFTYPE.USER));
        searchFields.Add(new SearchField("Date", "DateTime", SFTYPE.DATE_FUTURE));
        searchFields.Add(new SearchField("Description", "Name", SFTYPE.STRING, true));
        searchFields.Add(new SearchField("Base_Type", "Type", SFTYPE.STRING, true));
        searchFields.Add(new SearchField("Category", SFTYPE.STRING));
        Dictionary<String, SearchField> fields = new Dictionary<String, SearchField>();
        foreach(SearchField sf in searchFields)
        {
          fields.Add(sf.m_name, sf);
        }
        m_SearchFields = fields;
      }
      return m_SearchFields;
    }

    /// <summary>
    /// optionAccess is created only when the caller passes null, and it is handed back through ref
    /// so later calls reuse it. Options with an empty FieldValue are skipped, so the list holds
    /// only non-empty category names.
    /// </summary>
    private static JsonNode DocumentCategories(Session userSession, ref OptionAccess optionAccess, int documentType)
    {
      if (optionAccess == null)
      {
        optionAccess = MaxUser.GetOptionAccess(userSession);
      }
      OptionList options = optionAccess.ReadList(82058, "", "", documentType);
      List<JsonNode> strings = new List<JsonNode>(); ;
      foreach (Option o in options)
      {
        if (o.FieldValue.Length > 0)
        {
          strings.Add(new JsonNode(o.FieldValue));
        }
      }
      return new JsonNode(strings);
    }

    /// <summary>
    /// Each of the three category methods wraps the same lookup in a Type/List reply and differs
    /// only in the document type it passes.
    /// </summary>
    public static JsonNode ClientDocumentCategories(Session userSession, ref OptionAccess optionAccess)
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>();
      reply.Add("Type", new JsonNode("ClientDocumentCategories"));
      reply.Add("List", DocumentCategories(userSession, ref optionAccess, (int)DocumentControlOption.DocumentTypeIDs.DTClient));
      return new JsonNode(reply);
    }

    public static JsonNode CSDocumentCategories(Session userSession, ref OptionAccess optionAccess)
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>();
      reply.Add("Type", new JsonNode("CSDocumentCategories"));
      reply.Add("List", DocumentCategories(userSession, ref optionAccess, (int)DocumentControlOption.DocumentTypeIDs.DTCase));
      return new JsonNode(reply);
    }

    public static JsonNode OpportunityDocumentCategories(Session userSession, ref OptionAccess optionAccess)
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>();
      reply.Add("Type", new JsonNode("OpportunityDocumentCategories"));
      reply.Add("List", DocumentCategories(userSession, ref optionAccess, (int)DocumentControlOption.DocumentTypeIDs.DTOpportunity));
      return new JsonNode(reply);
    }

    /// <summary>
    /// Returns the reply JSON. In file mode, the file bytes or the error bytes and the BinaryError
    /// flag come back through documentData and flags instead.
    /// </summary>
    public static JsonNode DocumentSearch
    (
      Session           userSession
     ,JsonNode          searchRequest
     ,ref UdfAccess     udfAccess
     ,ref UdfAccess     sysUdfAccess
     ,ref ResourceAccess resAccess
     ,ref UserAccess    userAccess
     ,ref Byte[]        documentData
     ,ref Byte          flags
    )
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>(); ;
      reply.Add("Type", new JsonNode("DocumentSearch"));
      String error = null;
      bool getDocumentFile = false;

      User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
      if (!currentUser.Rights.DocumentRead.Value)// //use Document Read

      {
        error = Message.GetMessage(userSession, "You do not have sufficient rights to read Documents.");
      }
      else
      {
        // A request that carries a RequestID asks for a further page of an earlier cached search,
        // so none of the search below runs.
        if (searchRequest["RequestID"] != null)
        {
          error = MaxSearchableData.PagedResponse("DocumentSearch", userSession, searchRequest, ref reply);
        }
        else
        {
          bool ascending = true;
          List<String> sortFields = null;
          Int32 pageSize = 20;
          Int32 maxRecs = ApplicationSettings.instance.MaximumRecords;
          bool nolimit = false;

          String showAll     = JsonNode.getJsonString(searchRequest, "ShowAll");
          String download    = JsonNode.getJsonString(searchRequest, "Download");

          // Fills the sort fields, direction, page size, record limit and no-limit flag from the
          // request. pageSize stays 20 and maxRecs stays at the application maximum unless the
          // headers set them.
          error = MaxSearchString.GetSearchHeaders(searchRequest, ref sortFields, ref ascending, ref pageSize, ref maxRecs, ref nolimit);

          // flags
          if (download != null)
          {
            // Only the exact string "1" switches on file mode. Any other value leaves a normal row
            // listing.
            if (download == "1")
            {
              getDocumentFile = true;
            }
          }

          if (error == null)
          {
            // Both session values are needed to build a DocumentAccess. Without them, the request
            // fails with a session error.
            if (userSession["SYS_AddressBookMaster"] != null && userSession["SYS_LoginString"] != null)
            {
              AddressBookMaster master = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
              String loginString = (String)userSession["SYS_LoginString"];
              List<MaxSearchableData> documents = new List<MaxSearchableData>();
              String searchString = null;
              bool supportCaseInsensitiveSearch = true;
              bool indexCompliantOnly = false;
              // A ShowAll value of "1" is passed to MakeSearchString as its indexCompliantOnly
              // argument.
              if (showAll != null)
              {
                if (showAll == "1")
                {
                  indexCompliantOnly = true;
                }
              }
              // Documents are read only when Criteria is present. With no Criteria the list stays
              // empty and the reply carries zero rows.
              if (searchRequest["Criteria"] != null)
              {
                // MakeSearchString may set supportCaseInsensitiveSearch to false. When it is
                // false, files are neither downloaded nor returned, even in file mode.
                searchString = MaxSearchString.MakeSearchString(searchRequest["Criteria"], SearchFields(), userSession, ref error, ref udfAccess, ref sysUdfAccess, ref userAccess, null, ref supportCaseInsensitiveSearch, indexCompliantOnly, false, false);
                if (error == null)
                {
                  try
                  {
                    DocumentAccess docAccess = master.CreateDocumentAccess(loginString);
                    docAccess.PopulateFieldLabels = false;
                    DocumentList docList = null;
                    if (searchString != null)
                    {
                      docList = docAccess.ReadList(searchString, maxRecs);
                    }
                    else
                    {
                      docList = docAccess.ReadList("", maxRecs);
                    }
                    if (docList.Count > 0)
                    {
                      foreach (Document d in docList)
                      {
                        // Each document's download error overwrites the previous one, so only the
                        // last failure is reported. The document is still added to the list.
                        DocumentData doc = new DocumentData(d, userSession, supportCaseInsensitiveSearch == true ? getDocumentFile : false, ref resAccess, ref userAccess);
                        if (doc.m_downloadError != null)
                        {
                          error = doc.m_downloadError;
                        }
                        documents.Add(doc);
                      }
                    }
                  }
                  catch
                  {
                    // Any failure while reading or wrapping the documents replaces the error with
                    // this generic text.
                    error = "Error reading Documents";
                  }
                }
              }
              // Reaching maxRecs means the read may have stopped at the limit. Unless the request
              // turned the limit off, the whole search is reported as an error with this code.
              if (documents.Count >= maxRecs && nolimit == false)
              {
                error = "#ERROR00";
              }
              if (error == null)
              {
                // return the file contents
                if (supportCaseInsensitiveSearch && getDocumentFile != false && documents.Count == 1)
                {
                  // File mode needs exactly one match. With zero or several documents, the code
                  // falls through to the row listing below, so a Download search can return rows
                  // instead of a file.
                  DocumentData foundDoc = (DocumentData)documents[0];
                  documentData = foundDoc.m_fileData;

                  // The extension comes from the stored type name, lowercased with dots removed,
                  // so ".TXT" becomes "txt".
                  String ext = foundDoc.m_type.ToLowerInvariant().Replace(".","");
                  if (ext == "txt")
                  {
                    Encoding encoding = Encoding.Default;
                    Int32 offsetTo8bits = 0;
                    // Convert to UTF8
                    if (documentData.Length >= 2 && documentData[0] == 0xFF && documentData[1] == 0xFE)
                    {
                      // A leading FF FE byte-order mark means UTF-16 little-endian text, and the
                      // two mark bytes are skipped.
                      encoding = Encoding.Unicode;
                      offsetTo8bits = 2;
                    }
                    else
                    if (documentData.Length >= 3 && documentData[0] == 0xEF && documentData[1] == 0xBB && documentData[2] == 0xBF)
                    {
                      // An EF BB BF mark means UTF-8, and skipping its three bytes keeps the mark
                      // out of the re-encoded output.
                      encoding = Encoding.UTF8;
                      offsetTo8bits = 3;
                    }
                    // Without a mark, the bytes are read in the system default code page. For
                    // example, FF FE 41 00 decodes to "A" and is sent as the single byte 41.
                    String input = encoding.GetString(documentData, offsetTo8bits, documentData.Length-offsetTo8bits);
                    Byte[] utf8Encoding = Encoding.UTF8.GetBytes(input);
                    documentData = utf8Encoding;
                  }
                }
                else
                {
                  // sort them if required.
                  int dataCount = documents.Count;
                  if (dataCount > 1 && sortFields != null)
                  {
                    // Sorting runs only with at least two documents and some requested sort
                    // fields. The whole list is sorted, not just the first page, so the cached
                    // later pages keep the same order.
                    MaxSorter sort = new MaxSorter(sortFields, ascending, documents[0]);
                    documents.Sort(sort);
                  }

                  // Fields in reply must match order in request
                  List<String> fields = null;
                  if (searchRequest["Fields"] != null)
                  {
                    fields = SearchField.InitFields(searchRequest["Fields"]);
                  }
                  else
                  {
                    fields = DocumentData.InitFields();
                  }
                  reply.Add("Fields", new JsonNode(fields));

                  // add requested number of records
                  List<JsonNode> data = new List<JsonNode>();
                  // Only the first page is serialized. Each row lists its values in the order of
                  // fields, through the DocumentData indexer, so unknown names give empty strings.
                  for (int i = 0; i < pageSize && i < dataCount; i++)
                  {
                    DocumentData pd = (DocumentData)(documents[i]);
                    List<JsonNode> fieldData = new List<JsonNode>();
                    foreach (String fieldName in fields)
                    {
                      fieldData.Add(pd[fieldName]);
                    }
                    data.Add(new JsonNode(fieldData));
                  }
                  reply.Add("Data", new JsonNode(data));

                  // indicate return count total
                  reply.Add("Total", new JsonNode(dataCount.ToString()));

                  // For example, with pageSize 20 and 45 documents, rows 0 to 19 are sent, Total
                  // is "45", and the full sorted list is cached under a new RequestID for the
                  // later pages.
                  if (dataCount > pageSize)
                  {
                    // summary data is more records
                    reply.Add("Page", new JsonNode("0"));
                    String requestID = CachedSearch.CacheSearch(userSession, new CachedSearch(documents, pageSize, 0, fields), "DocumentSearch");
                    reply.Add("RequestID", new JsonNode(requestID));
                  }
                }
              }
            }
            else
            {
              error = "Unable to access user session";
            }
          }
        }
      }

      if (error != null)
      {
        // In file mode the error text goes back as UTF-8 bytes with the BinaryError flag set,
        // instead of as an Error entry in the JSON.
        if (getDocumentFile)
        {
          documentData = System.Text.Encoding.UTF8.GetBytes(error);
          flags |= (Byte)ReplyFlags.BinaryError;
        }
        else
        {
          reply.Add("Error",      new JsonNode(error));
        }
      }
      return new JsonNode(reply);
    }

    /// <summary>
    /// Creates a document under ParentKey from the request fields and the uploaded bytes. It then
    /// replies with the requested fields of the new record, defaulting to Key alone.
    /// </summary>
    public static JsonNode InsertDocument(Session userSession, JsonNode insertRequest, ref Valraria.Data.ResourceAccess resAccess, ref UserAccess userAccess, ref Byte[] uploadData)
    {
      Dictionary<String, JsonNode> reply=new Dictionary<string,JsonNode>();
      reply.Add("Type", new JsonNode("InsertDocument"));
      String error = null;

      List<String> fields = new List<String>();
      if (insertRequest["Fields"] != null)
      {
        JsonNode fieldsNode = insertRequest["Fields"];
        if (fieldsNode != null)
        {
          Int32 count = fieldsNode.Count;
          for (Int32 i = 0; i < count; i++)
          {
            // Field names whose stringValue is null are dropped from the reply field list.
            String fieldName = fieldsNode[i].stringValue;
            if (fieldName != null)
            {
              fields.Add(fieldName);
            }
          }
        }
      }
      else
      {
        fields.Add("Key");
      }

      String sCreator  = JsonNode.getJsonString(insertRequest, "Creator_Id");
      String sDateTime = JsonNode.getJsonString(insertRequest, "Date");
      String sType     = JsonNode.getJsonString(insertRequest, "Base_Type");
      String sContentType = JsonNode.getJsonString(insertRequest, "ContentType");
      String sDescription = JsonNode.getJsonString(insertRequest, "Description");
      String sCategory = JsonNode.getJsonString(insertRequest, "Category");
      String sParentKey = JsonNode.getJsonString(insertRequest, "ParentKey");

      // Only the first failing check is kept, tested in this order: upload data, then Description
      // and Base_Type, then ParentKey.
      if(uploadData == null || uploadData.Length == 0)
      {
        error = "Binary data must be included in the request";
      }
      else
      if(sType == null || sType.Length == 0 || sDescription == null || sDescription.Length == 0)
      {
        error = "Description and Base_Type must be included in the request";
      }
      else
      if(sParentKey == null || sParentKey.Length == 0)
      {
        error = "ParentKey must be specified";
      }
    
      // The rights check runs even after a validation error, and if it fails its message replaces
      // that error.
      User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
      if (!currentUser.Rights.DocumentInsert.Value)// //use Document Insert
      {
        error = Message.GetMessage(userSession, "You do not have sufficient rights to insert a new record.");
      }

      if (error == null)
      {
        try
        {
          AddressBookMaster master = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
          String loginString = (String)userSession["SYS_LoginString"];
          DocumentAccess docAccess = master.CreateDocumentAccess(loginString);
          Document record = new Document(sParentKey);
          // Without the public-entries right, the new record is owned by the current user.
          if (!currentUser.Rights.AllowPublicEntries.Value) // //use Allow Public Entries
          {
            record.Owner.Value = currentUser.Key;
          }
          // Creator is set only when the record allows it, and the client value is mapped to a
          // user key by GetUserKey.
          if (sCreator != null && sCreator.Length > 0 && record.Creator.Modifiable == true)
          {
            record.Creator.Value = MaxUser.GetUserKey(sCreator, userSession, ref userAccess);
          }
          double tz_offset = (double)userSession["SYS_TimeOffset"];
          // A missing Date defaults to the current time shifted by the session offset. It is
          // formatted in the same numeric form the replies use, then converted back with the
          // offset for storage.
          if (sDateTime == null)
          {
            DateTime d = DateTime.Now.AddHours(-tz_offset); 
            sDateTime = FormatUtility.DateTimeToNumericDateTime(d);
          }
          if (record.DateTime.Modifiable == true)
          {
            record.DateTime.Value = FormatUtility.NumericDateToDateTimeString(sDateTime, tz_offset);
          }

          // "new" types 5 for general 3 for opportunity 2 for case 1 for client
          int docType = 5;
          // A ContentType that does not parse as an integer leaves the default of 5.
          if (sContentType != null && sContentType.Length > 0)
          {
            try
            {
              docType = Int32.Parse(sContentType);
            }
            catch
            {
            }
          }
          if (record.Type.Modifiable == true)
          {
            record.Type.Value = docType;
          }

          if (record.Category.Modifiable == true && sCategory != null && sCategory.Length > 0)
          {
            record.Category.Value = sCategory;
          }

          if (record.Description.Modifiable == true)
          {
            record.Description.Value = sDescription;
          }

          try
          {
            // sType is non-empty here because of the checks above. The stored file name is
            // Description plus a dotted extension, so "Report" with "pdf" gives "Report.pdf".
            if(sType[0] != '.')
            {
              sType = "."+sType;
            }
            docAccess.Insert(record, sDescription + sType, uploadData);
            reply.Add("Fields", new JsonNode(fields));
            // The reply row is built from the inserted record without downloading its file.
            DocumentData pd = new DocumentData(record, userSession, false, ref resAccess, ref userAccess);
            List<String> fieldNames = fields;
            List<JsonNode> data = new List<JsonNode>();
            foreach (String fieldName in fieldNames)
            {
              data.Add(pd[fieldName]);
            }
            reply.Add("Data", new JsonNode(data));
          }
          catch(Exception e)
          {
            error = "Exception inserting document: "+e.Message;
          }
        }
        catch
        {
          // This outer catch covers failures outside the insert block, such as the session casts,
          // the user-key lookup or the date conversion.
          error = "Format of a field value is incorrect";
        }
      }

      if (error != null)
      {
        reply.Add("Error", new JsonNode(error));
      }
      return new JsonNode(reply);
    }

    /// <summary>
    /// Updates the Description and Category of the document found by Key. When bytes are uploaded,
    /// it also replaces the document's file content.
    /// </summary>
    public static JsonNode ModifyDocument(Session userSession, JsonNode modifyRequest, ref Valraria.Data.ResourceAccess resAccess, ref UserAccess userAccess, ref Byte[] uploadData)
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>(); ;
      reply.Add("Type", new JsonNode("ModifyDocument"));
      String error = null;

      List<String> fields = new List<String>();
      if (modifyRequest["Fields"] != null)
      {
        JsonNode fieldsNode = modifyRequest["Fields"];
        if (fieldsNode != null)
        {
          Int32 count = fieldsNode.Count;
          for (Int32 i = 0; i < count; i++)
          {
            String fieldName = fieldsNode[i].stringValue;
            if (fieldName != null)
            {
              fields.Add(fieldName);
            }
          }
        }
      }
      else
      {
        fields.Add("Key");
      }

      String sDescription = JsonNode.getJsonString(modifyRequest, "Description");
      String sCategory = JsonNode.getJsonString(modifyRequest, "Category");
      String sBaseType = JsonNode.getJsonString(modifyRequest, "Base_Type");

      String sKey = JsonNode.getJsonString(modifyRequest, "Key");

      // Key
      if (sKey == null || sKey.Length == 0)
      {
        error = "Key must be specified";
      }

      User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
      if (!currentUser.Rights.DocumentModify.Value)// //use Document Modify
      {
        error = Message.GetMessage(userSession, "You do not have sufficient rights to modify this record.");
      }

      if (error == null)
      {
        try
        {
          AddressBookMaster master = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
          String loginString = (String)userSession["SYS_LoginString"];
          DocumentAccess docAccess = master.CreateDocumentAccess(loginString);
          // The key must match exactly one document. Zero or several matches are reported with the
          // deleted-by-another-user message.
          DocumentList docList = docAccess.ReadList(MxSearchString.MakeKEY(sKey));
          if (docList.Count != 1)
          {
            error = Message.GetMessage(userSession, "This record may have been deleted by another user.");
          }
          else
          {
            Document d = docList[0];
            if (d.Description.Modifiable == true)
            {
              // Description is applied even when it is empty, but Category only when it is
              // non-empty, so an empty Category keeps the stored one.
              if (sDescription != null)
              {
                d.Description.Value = sDescription;
              }
            }
            if (d.Category.Modifiable == true)
            {
              if (sCategory != null && sCategory.Length > 0)
              {
                d.Category.Value = sCategory;
              }
            }
            try
            {
              // The record update is saved before SetData runs, so a failure in SetData is
              // reported after the property changes are already stored.
              docAccess.Update(d);
              if (uploadData != null) // Optional
              {
                if (sDescription == null)
                {
                  sDescription = d.Description.Value;
                }
                // Missing name parts fall back to the stored values. With no Base_Type and a
                // stored type name "docx", the file name becomes the description plus ".docx". An
                // empty type name gets no dot.
                if (sBaseType == null)
                {
                  sBaseType = d.TypeName.Value;
                }
                if (sBaseType.Length > 0 && sBaseType[0] != '.')
                {
                  sBaseType = "." + sBaseType;
                }
                docAccess.SetData(sKey, sDescription + sBaseType, uploadData);
              }
              reply.Add("Fields", new JsonNode(fields));
              DocumentData pd = new DocumentData(d, userSession, false, ref resAccess, ref userAccess);
              List<String> fieldNames = fields;
              List<JsonNode> data = new List<JsonNode>();
              foreach (String fieldName in fieldNames)
              {
                data.Add(pd[fieldName]);
              }
              reply.Add("Data", new JsonNode(data));
            }
            catch(Exception e)
            {
              error = "Exception modifying document: "+e.Message;
            }
          }
        }
        catch
        {
          error = "Format of a field value is incorrect";
        }
      }

      if (error != null)
      {
        reply.Add("Error", new JsonNode(error));
      }
      return new JsonNode(reply);
    }

    /// <summary>
    /// Deletes the document that matches Key when exactly one is found. Zero or several matches
    /// delete nothing and add no error, so the reply carries no Error entry.
    /// </summary>
    public static JsonNode DeleteDocument(Session userSession, JsonNode deleteRequest, ref UserAccess userAccess)
    {
      Dictionary<String, JsonNode> reply = new Dictionary<string, JsonNode>(); ;
      reply.Add("Type", new JsonNode("DeleteDocument"));
      String error = null;

      String sKey = JsonNode.getJsonString(deleteRequest, "Key");

      // Key
      if (sKey == null || sKey.Length == 0)
      {
        error = "Key must be specified";
      }

      User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
      if (!currentUser.Rights.DocumentDelete.Value)// //use Document Delete
      {
        error = Message.GetMessage(userSession, "You do not have sufficient rights to delete this record.");
      }

      if (error == null)
      {
        try
        {
          AddressBookMaster master = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
          String loginString = (String)userSession["SYS_LoginString"];
          DocumentAccess docAccess = master.CreateDocumentAccess(loginString);
          DocumentList docList = docAccess.ReadList(MxSearchString.MakeKEY(sKey));
          if (docList.Count == 1)
          {
            docAccess.Delete(docList[0]);
          }
        }
        catch(Exception e)
        {
          error = "Exception deleting document: "+e.Message;
        }
      }

      if (error != null)
      {
        reply.Add("Error", new JsonNode(error));
      }
      return new JsonNode(reply);
    }
  }
}
