/*
 * Wraps one Note as a sortable, JSON-ready row for note searches and decides at construction what
 * the current user may edit. The constructor resolves the creator's display name, shifts the time
 * by the session offset and trims the text for list views. It also stores the ReadOnly,
 * PropReadOnly and Html flags as strings and keeps Important with a derived sort key.
 * GetSortFieldIndex maps client names to the SORTFIELD values that CompareByField uses. The
 * indexer and InitFields supply the values and the default column order for a reply.
 */
using System;
using System.Collections.Generic;
using Valraria.Data;

namespace MaxMobileDataService
{
  public class NoteData : MaxSearchableData
  {
    /// <summary>
    /// List rows show at most this many characters of note text.
    /// </summary>
    static private Int32 NOTE_TRIM_LENGTH = 40; //one line

    public NoteData
    (
      Note n
      ,Session userSession
      ,bool singleNoteSearch
      ,ref ResourceAccess resAccess
      ,ref UserAccess userAccess
      ,bool searchAscending
      ,bool bNewOrDefaultNote
    )
    {
      User currentUser = MaxUser.getCurrentUser(userSession, ref userAccess);
      m_key = n.Key;
      m_category = n.Category.Value;
      m_type = n.Type.Value;
      // A note with no creator is shown as created by the current user.
      if (n.Creator.Value.Length > 0)
      {
        m_creator = MaxUser.GetUserDisplayName(MaxUser.GetUserID(n.Creator.Value, userSession, ref userAccess), userSession, ref resAccess);
      }
      else
      {
        m_creator = currentUser.DisplayName;
      }

      // An empty stored time falls back to the current time, which then also receives the offset
      // shift below.
      if (n.DateTime.Value.Length > 0)
      {
        m_datetime = DateTime.Parse(n.DateTime.Value);
      }
      else
      {
        m_datetime = DateTime.Now;
      }
      double tz_offset = (double)userSession["SYS_TimeOffset"];
      // The empty catch keeps the unshifted time if AddHours would leave the DateTime range.
      try
      {
        m_datetime = m_datetime.AddHours(-tz_offset);
      }
      catch
      {
      }

      // trim the text
      bool tooLong = n.Text.Value.Length > 9126;
      // A single-note search keeps the full text, while list rows get a short preview.
      if (singleNoteSearch)
      {
        m_text = n.Text.Value;
      }
      else
      {
        // List text is cut to 80 characters, line breaks become spaces, double spaces are
        // collapsed in three passes, and the result is cut to 40. For example, "ab\r\n\r\ncd"
        // becomes "ab  cd" and then "ab cd".
        String txt = n.Text.Value;
        if (txt.Length > NOTE_TRIM_LENGTH * 2)
        {
          // two lines or 80 chars.
          txt = txt.Substring(0, NOTE_TRIM_LENGTH * 2);
        }
        txt = txt.Replace("\r\n", " ");
        txt = txt.Replace("  ", " ");
        txt = txt.Replace("  ", " ");
        txt = txt.Replace("  ", " ");
        if (txt.Length > NOTE_TRIM_LENGTH)
        {
          m_text = txt.Substring(0, NOTE_TRIM_LENGTH);
        }
        else
        {
          m_text = txt;
        }
      }
      // Curly single quotes become plain apostrophes in both the full and the trimmed text.
      m_text = m_text.Replace('‘', '\'');
      m_text = m_text.Replace('’', '\'');

      m_readonly = "1";

      // A new or default note is editable with the insert right. An existing note needs the modify
      // right plus one of these: no owner, the user as owner, one of the user's groups as owner,
      // or a right over other users' entries.
      if (bNewOrDefaultNote)
      {
        if (currentUser.Rights.NoteInsert.Value) // //use Note Insert
        {
          m_readonly = "0";
        }
      }
      else
      {
        if (currentUser.Rights.NoteModify.Value) // //use Note Modify
        {
          // verify if have ownership of Note
          if ((n.Owner.Value.Length == 0) || n.Owner.Value == currentUser.Key)
          {
            m_readonly = "0";
          }
          else
          {
            // users with Modify Deletion other user privilege, also we set read only to false
            if (currentUser.Rights.AllowModifyOtherUsersPrivateEntries.Value || currentUser.Rights.AllowModifyDeleteOtherUsersNotes.Value) // //use Note Modify other users entries / Note change owner
            {
              m_readonly = "0";
            }
            else
            {
              // owned by one of the user's groups
              Dictionary<String, Int32> userGroups = MaxUser.getCurrentGroupList(userSession);
              if (userGroups.ContainsKey(n.Owner.Value))
              {
                m_readonly = "0";
              }
            }
          }
        }
      }

      // Text longer than 9126 characters makes the note read-only, whatever the rights above
      // allowed.
      if (tooLong)
      {
        m_readonly = "1";
      }

      m_propertiesReadonly = "1";
      // Properties can be edited only on an editable note, and then only with the
      // ModifyNoteProperties right.
      if (m_readonly == "0" && currentUser.Rights.ModifyNoteProperties.Value) // //use Modify Note Properties
      {
        m_propertiesReadonly = "0";
      }

      m_Html = n.RichText.Value.Length > 0 ? "1" : "0";

      m_important = n.Important.Value;
      // m_importantSort is "0" when m_important equals searchAscending, so important notes lead in
      // both directions. An ascending sort gives them "0", and a descending sort gives them "1",
      // which it puts first.
      m_importantSort = m_important == searchAscending ? "0" : "1";
    }

    public override String getSearchType() { return "NoteSearch"; }

    /// <summary>
    /// Key, PropReadOnly and Html have no sort index, and unknown names return -1.
    /// </summary>
    public override Int32 GetSortFieldIndex(String fieldName)
    {
      switch (fieldName)
      {
        case "TextCol":    return (Int32)SORTFIELD.TEXT;
        case "Note_Type":  return (Int32)SORTFIELD.CATEGORY;
        case "Base_Type":  return (Int32)SORTFIELD.TYPE;
        case "Creator_Id": return (Int32)SORTFIELD.CREATOR;
        case "ReadOnly":    return (Int32)SORTFIELD.READONLY;
        case "Date":        return (Int32)SORTFIELD.DATETIME;
        case "Important":   return (Int32)SORTFIELD.IMPORTANT;
      }
      return -1;
    }

    /// <summary>
    /// An index outside SORTFIELD compares as equal. IMPORTANT compares m_importantSort rather than
    /// the boolean.
    /// </summary>
    public override Int32 CompareByField(MaxSearchableData b, Int32 fieldIndex)
    {
      NoteData pb = (NoteData)b;  // it must be an NoteData
      SORTFIELD field = (SORTFIELD)fieldIndex;
      switch (field)
      {
        case SORTFIELD.TEXT:      return m_text.CompareTo(pb.m_text);
        case SORTFIELD.CATEGORY:  return m_category.CompareTo(pb.m_category);
        case SORTFIELD.TYPE:      return m_type.CompareTo(pb.m_type);
        case SORTFIELD.CREATOR:   return m_creator.CompareTo(pb.m_creator);
        case SORTFIELD.READONLY:  return m_readonly.CompareTo(pb.m_readonly);
        case SORTFIELD.DATETIME:  return m_datetime.CompareTo(pb.m_datetime);
        case SORTFIELD.IMPORTANT: return m_importantSort.CompareTo(pb.m_importantSort);
      }
      return 0;
    }

    /// <summary>
    /// Unknown names yield an empty string, and Important is rendered as "1" or "0" from the
    /// boolean.
    /// </summary>
    public override JsonNode this[String fieldName]
    {
      get
      {
        String strVal = null;
        switch (fieldName)
        {
          case "Key":         strVal = m_key; break;
          case "TextCol":     strVal = m_text; break;
          case "Note_Type":   strVal = m_category; break;
          case "Base_Type":   strVal = m_type.ToString(); break;
          case "Creator_Id":  strVal = m_creator; break;
          case "ReadOnly":    strVal = m_readonly; break;
          case "PropReadOnly": strVal = m_propertiesReadonly; break;
          case "Date":       
              strVal = FormatUtility.DateTimeToNumericDateTime(m_datetime);
              break;
          case "Html":        strVal = m_Html; break;
          case "Important":   strVal = m_important == true ? "1" : "0"; break;
          default: strVal = ""; break;
        }
        return new JsonNode(strVal);
      }
    }

    /// <summary>
    /// This is the default column order used when a note request names no Fields.
    /// </summary>
    public static List<String> InitFields()
    {
      List<String> fields = new List<String>();
      fields.Add("Key");
      fields.Add("TextCol");
      fields.Add("Note_Type");
      fields.Add("Base_Type");
      fields.Add("Creator_Id");
      fields.Add("ReadOnly");
      fields.Add("PropReadOnly");
      fields.Add("Date");
      fields.Add("Html");
      fields.Add("Important");
      return fields;
    }

    String m_key;
    String m_text;
    String m_category;
    Int32 m_type;
    String m_creator;
    String m_readonly;
    String m_propertiesReadonly;
    bool m_important;        // required for sorting
    String m_importantSort;  // mirror important as needed.
    DateTime m_datetime;
    String m_Html;

    enum SORTFIELD
    {
      TEXT,
      CATEGORY,
      TYPE,
      CREATOR,
      READONLY,
      DATETIME,
      IMPORTANT
    };
  }
}
