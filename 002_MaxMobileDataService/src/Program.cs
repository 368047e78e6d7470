using System;
using System.ServiceModel.Web;
using Mono.Unix;
using Mono.Unix.Native;

namespace MaxMobileDataService
{
  /// <summary>
  /// Hosts the data service on the address of App.config; given a company id and the relay's
  /// address, it also registers with the relay and answers the requests relayed to it.
  /// </summary>
  public class Program
  {
    public static void Main(string[] args)
    {
      WebServiceHost host = new WebServiceHost(typeof(MaxMobileDataAsServer));
      host.Open();
      Logging.SysWrite("Data service started");

      MaxMobileDataAsClient relayClient = null;
      if (args.Length >= 2)
      {
        relayClient = new MaxMobileDataAsClient();
        relayClient.Open(args[0], args[1]);
      }

      // Run until Ctrl+C or SIGTERM
      UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

      if (relayClient != null)
        relayClient.Dispose();
      host.Close();
      Logging.SysWrite("Data service stopped");
    }
  }
}
