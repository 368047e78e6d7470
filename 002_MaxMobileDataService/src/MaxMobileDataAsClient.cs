using MaxMobileRelayService;
using System;
using System.Text;
using System.Threading;
using System.ServiceModel;
using System.IO;

namespace MaxMobileDataService
{
  /// <summary>
  /// Single concurrency, so relay callbacks reach this instance one at a time.
  /// </summary>
  [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
  public class MaxMobileDataAsClient : RequestProcessor, IRelayCallback, IDisposable
  {
    private WCFClient client;
    private Timer keepaliveTimer;
    /// <summary>
    /// Serializes use of the relay channel between registration, keepalive, request handling and
    /// unregistration.
    /// </summary>
    private Mutex transportMutex;
    private string m_cid;

    public void Open(string cid, string address)
    {
      ApplicationSettings appSettings = ApplicationSettings.instance;
      client = new WCFClient(new InstanceContext(this), "OutgoingTCP", address);
      m_cid = cid;
      transportMutex = new Mutex();
      transportMutex.WaitOne();

      string res = null;

      try
      {
        // Any failure leaves res null, which is logged as a registration failure below.
        res = client.Register(cid);
      }
      catch
      { }
      transportMutex.ReleaseMutex();

      // Keepalives start only after the relay answers exactly "SUCCESS".
      if(res!= null && res.CompareTo("SUCCESS") == 0)
      {
        keepaliveTimer = null;
        resetKeepalive();
      }
      else
      {
        Logging.SysWrite("Registration failed with error: " + res);
      }
    }

    public void Keepalive(object o)
    {
      // Zero timeout: if the channel is busy this keepalive is skipped and no new timer is
      // scheduled here.
      if(transportMutex.WaitOne(0))
      {
        int result = 0;
        try
        {
          result = client.KA(m_cid);
        }
        catch
        {
          // 2 marks a failed call in the log line below.
          result = 2;
        }
        transportMutex.ReleaseMutex();
        Logging.SysWrite("Keep alive response: " + result.ToString());
        resetKeepalive();
      }
    }

    private void resetKeepalive()
    {
      if (keepaliveTimer != null)
        keepaliveTimer.Dispose();

      // One-shot timer 50 seconds out; each keepalive or request reschedules it rather than using
      // a periodic timer.
      keepaliveTimer = new Timer(Keepalive, null, 50000, Timeout.Infinite);
    }

    public void Dispose()
    {
      if (keepaliveTimer != null)
        keepaliveTimer.Dispose();
      // Waits at most 5 seconds for the channel before giving up on unregistering.
      if (transportMutex.WaitOne(5000))
      {
        try
        {
          client.Unregister(m_cid);
        }
        catch
        { }
        transportMutex.ReleaseMutex();
      }
    }

    public Stream OnRequest(string r, byte[] appendData)
    {
      // Incoming traffic proves the link is alive, so the keepalive countdown restarts.
      resetKeepalive();
      transportMutex.WaitOne();

      byte[] respCode = new byte[1] { (byte)BufResponseCode.NORMAL };

      string response = ProcessRequest(r, ref appendData, ref respCode[0]);

      MemoryStream ret = null;
      if (appendData == null)
        appendData = UTF8Encoding.UTF8.GetBytes(response);

      ret = new MemoryStream(appendData.Length + 1);
      ret.Write(respCode, 0, 1);
      ret.Write(appendData, 0, appendData.Length);
      ret.Seek(0, SeekOrigin.Begin);
      transportMutex.ReleaseMutex();

      return ret;
    }

  }
}
