using MaxMobileRelayService;
using System.ServiceModel;

namespace MaxMobileDataService
{
  /// <summary>
  /// Thin wrapper that forwards registration calls to the relay over a duplex channel.
  /// </summary>
  public class WCFClient : DuplexClientBase<IRegistrationService>, IRegistrationService
  {
    public WCFClient(InstanceContext callBackInstance, string endpointConfigurationName, string remoteAddress)
      : base(callBackInstance, endpointConfigurationName, remoteAddress)
    {
      // Every client construction adds another subscription to the shared session timeout event.
      SessionManager.instance.OnSessionTimeout += SessionVariables.SessionTimeoutHandler;
    }

    public string Register(string cid)
    {
      return Channel.Register(cid);
    }

    public string Unregister(string cid)
    {
      return Channel.Unregister(cid);
    }

    public int KA(string cid)
    {
      return Channel.KA(cid);
    }
  }
}
