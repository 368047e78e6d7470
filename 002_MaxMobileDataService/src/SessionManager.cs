using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Threading;

namespace MaxMobileDataService
{
  /// <summary>
  /// Per-user state bag; lastAccess is refreshed by the manager's indexer and drives expiry.
  /// </summary>
  public class Session
  {
    public DateTime lastAccess;

    private string m_sessionId;
    private Dictionary<string, Object> sessionState;
    private Mutex m_lock;

    public Session(string SessionID)
    {
      lastAccess = DateTime.Now;
      m_lock = new Mutex();
      sessionState = new Dictionary<string, object>();
      this.m_sessionId = SessionID;
    }

    public object this[string stringKey]
    {
      get
      {
        if (sessionState.ContainsKey(stringKey))
          return sessionState[stringKey];
        else
          return null;
      }
      set
      {
        // Assigning null removes the key, so the getter returning null covers both absent and
        // cleared values.
        if (sessionState.ContainsKey(stringKey))
          sessionState.Remove(stringKey);
        if (value != null)
          sessionState[stringKey] = value;
      }
    }

    public override string ToString()
    {
      StringBuilder sb = new StringBuilder(1000);
      foreach (string key in sessionState.Keys)
      {
        sb.Append(key);
        sb.Append(": ");
        sb.Append(sessionState[key].ToString());
        sb.Append('\n');
      }
      return sb.ToString();
    }

    public string SessionID
    {
      get
      {
        return m_sessionId;
      }
    }
  }

  /// <summary>
  /// Process-wide session store; all dictionary access goes through SessionLock.
  /// </summary>
  public class SessionManager
  {
    private static SessionManager m_instance;
    private Mutex SessionLock;
    private Dictionary<string, Session> m_Sessions;
    private int m_timeoutSeconds;
    private RNGCryptoServiceProvider randGen;
    private Timer timeoutCheck;

    public delegate void SessionTimeout(Session s);
    public event SessionTimeout OnSessionTimeout;

    private SessionManager()
    {
      SessionLock = new Mutex();
      m_Sessions = new Dictionary<string, Session>();
      randGen = new RNGCryptoServiceProvider();
      // Sessions expire after 1200 seconds (20 minutes) without access.
      m_timeoutSeconds = 1200;
      // Expiry is checked every 15 seconds, so a session can outlive its timeout by up to that
      // long.
      timeoutCheck = new Timer(new TimerCallback(CheckTimeouts), null, 15000, 15000);
    }

    ~SessionManager()
    {
      SessionTimeout handler = OnSessionTimeout;
      foreach (Session s in m_Sessions.Values)
      {
        if (handler != null)
          handler(s);
      }
    }

    /// <summary>
    /// Collects expired sessions under the lock, then raises timeout events after releasing it so
    /// handlers cannot block other session access.
    /// </summary>
    private void CheckTimeouts(object state)
    {
      DateTime oldest = System.DateTime.Now;
      oldest = oldest.AddSeconds(-m_timeoutSeconds);
      List<Session> old = new List<Session>();

      SessionLock.WaitOne();
      try
      {
        // Removal is deferred to a second loop because the dictionary cannot be changed while
        // being enumerated.
        foreach (Session s in m_Sessions.Values)
        {
          if (s.lastAccess < oldest)
          {
            old.Add(s);
          }
        }
        foreach (Session s in old)
        {
          m_Sessions.Remove(s.SessionID);
        }
      }
      catch { }
      SessionLock.ReleaseMutex();
      foreach (Session s in old)
      {
        SessionTimeout handler = OnSessionTimeout;
        if (handler != null)
          handler(s);
        Thread.Sleep(0);
      }
    }

    /// <summary>
    /// In seconds; read on each check, so a change applies from the next 15-second pass.
    /// </summary>
    public int Timeout
    {
      get
      {
        return m_timeoutSeconds;
      }

      set
      {
        m_timeoutSeconds = value;
      }
    }

    public static SessionManager instance
    {
      get
      {
        if (m_instance == null)
          m_instance = new SessionManager();
        return m_instance;
      }
    }

    /// <summary>
    /// 15 random bytes encode to exactly 20 Base64 characters with no padding.
    /// </summary>
    public Session getNewSession()
    {
      byte[] id = new byte[15];
      string sessionId = null;
      Session retVal = null;

      SessionLock.WaitOne();
      try
      {
        do
        {
          randGen.GetBytes(id);
          sessionId = Convert.ToBase64String(id);
        }
        while (m_Sessions.ContainsKey(sessionId));
        retVal = new Session(sessionId);
        m_Sessions.Add(sessionId, retVal);
      }
      catch { }
      SessionLock.ReleaseMutex();
      return retVal;
    }

    public string getRandomId(int byteLength)
    {
      byte[] id = new byte[byteLength];
      randGen.GetBytes(id);
      return Convert.ToBase64String(id);
    }

    /// <summary>
    /// Raises the same timeout event as expiry, so handlers run once per removed session; unknown
    /// IDs raise nothing.
    /// </summary>
    public void closeSession(string sessionID)
    {
      Session old = null;
      SessionLock.WaitOne();
      try
      {
        if (m_Sessions.ContainsKey(sessionID))
        {
          old = m_Sessions[sessionID];
          m_Sessions.Remove(sessionID);
        }
      }
      catch { }
      SessionLock.ReleaseMutex();
      SessionTimeout handler = OnSessionTimeout;
      if (old != null && handler != null)
      {
        handler(old);
      }
    }

    /// <summary>
    /// Lookup also counts as activity and pushes back expiry; returns null for unknown or expired
    /// IDs.
    /// </summary>
    public Session this[string sessionID]
    {
      get
      {
        Session retVal = null;
        SessionLock.WaitOne();
        try
        {
          if (m_Sessions.ContainsKey(sessionID))
          {
            retVal = m_Sessions[sessionID];
            retVal.lastAccess = DateTime.Now;
          }
        }
        catch { }
        SessionLock.ReleaseMutex();
        return retVal;
      }
    }
  }

  public static class SessionVariables
  {
    public const string ABMASTER = "SYS_AddressBookMaster";
    public const string ADDRESSBOOKKEY = "SYS_AddressBookKey";
    public const string LOGINSTRING = "SYS_LoginString";
    public const string AUTHUSERID = "SYS_AuthUserID";
    public const string AUTHPASSWORD = "SYS_AuthPassword";
    public const string LASTSEQUENCE = "SYS_LastSequence";
    public const string LASTRESPONSE = "SYS_LastResponse";
    public const string LASTRESPONSELOCK = "SYS_LastResponseLock";
    public const string TIMEOFFSET = "SYS_TimeOffset";

    public const string CURRENTUSER = "CACHE_CurrentUser";
    public const string DISPLAYNAMES = "CACHE_DisplayNames";
    public const string CURRENTGROUPS = "CACHE_CurrentGroups";
    public const string CACHESEARCHES = "CACHE_Searches";
    public const string CACHESEARCHTYPE = "CACHE_SearchType";
    public const string CACHEOPTIONLISTUSERS = "CACHE_OptionListUsers";
    public const string CACHEUDFFILTER = "CACHE_UdfFilter";
    public const string CACHEDEFAULTENTRYKEYS = "CACHE_DefaultEntryKeys";
    public const string CACHEDEFAULTNOTEKEYS = "CACHE_DefaultNoteKeys";
    public const string LASTAPPOINTMENTLOGKEYS = "CACHE_AppointmentLogKeys";
    public const string MAXEXCHANGEUDFEXISTS = "CACHE_MaxExchangeUdfExists";
    public const string CACHECUSTOMIZATION = "CACHE_CustomizationStrings";
    public const string CACHESYSTEMUDFS = "CACHE_SystemUDFs";

    public static void SessionTimeoutHandler(Session s)
    { }

  }
}
