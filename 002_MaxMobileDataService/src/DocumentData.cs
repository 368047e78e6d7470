/*
 * Turns one Document record into a sortable, JSON-ready row and, on request, downloads the
 * record's file bytes. The constructor copies and converts the record's fields once, so the sorter
 * and the reply builder later read only this copy. GetSortFieldIndex maps a client field name to a
 * SORTFIELD index, and CompareByField switches on that index. The indexer and InitFields supply
 * the field values and the default column order for a reply.
 */
using System;
using System.Collections.Generic;
using Valraria.Data;

namespace MaxMobileDataService
{
    public class DocumentData : MaxSearchableData
    {
        public DocumentData
        (
          Document d
          ,Session userSession
          ,bool getFileData
          ,ref ResourceAccess resAccess
          ,ref UserAccess userAccess
        )
        {
          m_key = d.Key;
          // The stored Creator value is mapped to a user ID and then to a display name, so sorting
          // by creator compares display names.
          m_creator = MaxUser.GetUserDisplayName(MaxUser.GetUserID(d.Creator.Value, userSession, ref userAccess), userSession, ref resAccess);
          m_size = d.DocumentBytes.Value;

          // The session offset is subtracted from the stored time. With an offset of 5, a stored
          // 14:00 becomes 09:00.
          double tz_offset = (double)userSession["SYS_TimeOffset"];
          m_date = DateTime.Parse(d.DateTime.Value);
          // AddHours throws ArgumentOutOfRangeException when the result falls outside the DateTime
          // range, and the empty catch then keeps the unshifted time.
          try
          {
            m_date = m_date.AddHours(-tz_offset);
          }
          catch
          {
          }

          m_contenttype = d.Type.Value.ToString();
          m_type = d.TypeName.Value;
          m_description = d.Description.Value;
          m_category = d.Category.Value;

          m_downloadError = null;

          // The file bytes are fetched only when asked for. When they are not requested,
          // m_fileData is set to an empty array rather than left null.
          if (getFileData)
          {
            AddressBookMaster master = (AddressBookMaster)userSession["SYS_AddressBookMaster"];
            String loginString = (String)userSession["SYS_LoginString"];
            DocumentAccess docAccess = master.CreateDocumentAccess(loginString);
            try
            {
              m_fileData = null;
              int nBytes = docAccess.DownloadBytes(d, ref m_fileData);
              // A result of zero bytes is reported as a type that cannot be downloaded. Any count
              // that differs from the recorded DocumentBytes is reported as a size mismatch.
              if (nBytes == 0)
              {
                m_downloadError = "Documents of this type cannot be downloaded";
              }
              else
              if (nBytes != m_size)
              {
                m_downloadError = "Document size does not match data size";
              }
            }
            catch(MxLinkedDocumentException)
            {
              m_downloadError = Message.GetMessage(userSession, "The requested document cannot be saved or opened because it is a linked document.");
            }
            catch (MxSupportedDocumentTypeException)
            {
              m_downloadError = Message.GetMessage(userSession, "The document you are attempting to open is not supported on this device.");
            }
            catch (Exception e)
            {
              m_downloadError = e.Message;
            }
            // After any failure, the buffer is replaced by an empty array, so callers get no
            // partial data alongside m_downloadError.
            if (m_downloadError != null)
            {
              m_fileData = new byte[0];
            }
          }
          else
          {
            m_fileData = new byte[0];
          }
        }

        public override String getSearchType() { return "DocumentSearch"; }

        /// <summary>
        /// Key and Base_Type have no sort index, and unknown names return -1.
        /// </summary>
        public override Int32 GetSortFieldIndex(String fieldName)
        {
          switch (fieldName)
          {
            case "Creator_Id":   return (Int32)SORTFIELD.CREATOR;
            case "Size":         return (Int32)SORTFIELD.SIZE;
            case "Date":         return (Int32)SORTFIELD.DATE;
            case "ContentType":   return (Int32)SORTFIELD.CONTENTTYPE;
            case "Description":  return (Int32)SORTFIELD.DESCRIPTION;
            case "Category":     return (Int32)SORTFIELD.CATEGORY;
          }
          return -1;
        }

        /// <summary>
        /// The other item must also be a DocumentData, or the cast throws InvalidCastException. An
        /// index outside SORTFIELD compares as equal.
        /// </summary>
        public override Int32 CompareByField(MaxSearchableData b, Int32 fieldIndex)
        {
          DocumentData pb = (DocumentData)b;
          SORTFIELD field = (SORTFIELD)fieldIndex;
          switch (field)
          {
            case SORTFIELD.CREATOR:      return m_creator.CompareTo(pb.m_creator);
            case SORTFIELD.SIZE:         return m_size.CompareTo(pb.m_size);
            case SORTFIELD.DATE:         return m_date.CompareTo(pb.m_date);
            case SORTFIELD.CONTENTTYPE:  return m_contenttype.CompareTo(pb.m_contenttype);
            case SORTFIELD.DESCRIPTION:  return m_description.CompareTo(pb.m_description);
            case SORTFIELD.CATEGORY:     return m_category.CompareTo(pb.m_category);
          }
          return 0;
        }

        /// <summary>
        /// Unknown field names yield an empty string rather than an error. Date is sent in
        /// FormatUtility's numeric form of the offset-shifted time.
        /// </summary>
        public override JsonNode this[String fieldName]
        {
          get
          {
            String strVal = null;
            switch (fieldName)
            {
              case "Key":          strVal = m_key; break;
              case "Creator_Id":   strVal = m_creator; break;
              case "Size":         strVal = m_size.ToString(); break;
              case "Date":
                  strVal = FormatUtility.DateTimeToNumericDateTime(m_date);
                  break;
              case "Base_Type":    strVal = m_type; break;
              case "ContentType":   strVal = m_contenttype; break;
              case "Description":  strVal = m_description; break;
              case "Category":     strVal = m_category; break;
              default: strVal = ""; break;
            }
            return new JsonNode(strVal);
          }
        }

        /// <summary>
        /// This is the default column order used when a search request names no Fields.
        /// </summary>
        public static List<String> InitFields()
        {
          List<String> fields = new List<String>();
          fields.Add("Key");
          fields.Add("Creator_Id");
          fields.Add("Size");
          fields.Add("Date");
          fields.Add("Base_Type");
          fields.Add("ContentType");
          fields.Add("Description");
          fields.Add("Category");
          return fields;
        }
        String m_key;
        String m_creator;
        Int32 m_size;
        DateTime m_date;
        internal String m_type;
        String m_contenttype;
        String m_description;
        String m_category;
        /// <summary>
        /// m_fileData and m_downloadError are internal so that DocumentSearch can read the
        /// downloaded bytes and any download failure directly.
        /// </summary>
        internal Byte[] m_fileData;
        internal String m_downloadError;

        enum SORTFIELD
        {
          CREATOR,
          SIZE,
          DATE,
          CONTENTTYPE,
          DESCRIPTION,
          CATEGORY
        };
    }
}
