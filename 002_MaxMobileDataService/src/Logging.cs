using System;

namespace MaxMobileDataService
{
  /// <summary>
  /// Writes the service's log lines to the console, with the time and the session they belong to.
  /// </summary>
  public class Logging
  {
    public static void Write(Session userSession, string message)
    {
      Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [{1}] {2}", DateTime.Now, userSession == null ? "-" : userSession.SessionID, message);
    }

    public static void SysWrite(string message)
    {
      Console.WriteLine("{0:yyyy-MM-dd HH:mm:ss} [SYSTEM] {1}", DateTime.Now, message);
    }
  }
}
