using System;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace MaxMobileDataService
{
  /// <summary>
  /// Raw stream in and out, so the service does its own body parsing and response framing.
  /// </summary>
  [ServiceContract]
  public interface IMaxMobileServer
  {
    [OperationContract]
    [WebInvoke(BodyStyle = WebMessageBodyStyle.Bare, UriTemplate = "Req/*")]
    System.IO.Stream Req(System.IO.Stream r);
  }
}
