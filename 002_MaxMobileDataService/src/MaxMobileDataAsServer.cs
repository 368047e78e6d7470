using System;
using System.Text;
using System.ServiceModel.Web;
using System.ServiceModel;
using Valraria.Data;
using MaxMobileRelayService;
using System.IO;

namespace MaxMobileDataService
{
  [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
  public class MaxMobileDataAsServer : RequestProcessor, IMaxMobileServer
  {
    public MaxMobileDataAsServer()
    {
    }

    /// <summary>
    /// The reply is one response-code byte followed by either the raw append data or the UTF-8
    /// response text, e.g. code then "PARAMETER 'r' EXPECTED".
    /// </summary>
    public Stream Req(Stream r)
    {
      ApplicationSettings appSettings = ApplicationSettings.instance;
      byte[] requestBody = Util.ReadToEnd(r);
      byte[] appendData = null;
      byte[] respCode = new byte[1] { (byte)BufResponseCode.NORMAL };
      string request = Util.GetRequest(requestBody, ref appendData);

      string response = "PARAMETER 'r' EXPECTED";
      // Only bodies starting with "r=" are processed; anything else gets the fixed error text with
      // a NORMAL code.
      if (request.Length >= 2 && request.Substring(0, 2).Equals("r="))
      {
        response = RequestProcessor.ProcessRequest(request.Substring(2), ref appendData, ref respCode[0]);
      }

      MemoryStream ret = null;
      // ProcessRequest may fill appendData with binary data, which then replaces the text response
      // entirely.
      if (appendData == null)
        appendData = UTF8Encoding.UTF8.GetBytes(response);

      ret = new MemoryStream(appendData.Length + 1);
      ret.Write(respCode, 0, 1);
      ret.Write(appendData, 0, appendData.Length);
      // Rewound so WCF streams the reply from the first byte.
      ret.Seek(0, SeekOrigin.Begin);

      return ret;
    }
  }
}
