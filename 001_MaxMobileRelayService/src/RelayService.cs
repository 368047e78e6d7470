/*
 * Passes a client's request body to a registered data server and returns that server's reply
 * stream. Req reads the whole body with Util.ReadToEnd, and Util.GetRequest splits it into UTF-8
 * request text and any trailing binary append data. The text is then parsed as
 * "CID=<id>&r=<request>". The id is looked up in the ServerMap singleton, which
 * RegistrationService also fills. A match refreshes the server's keep-alive time, and the request
 * goes out through the callback channel stored when the server registered. Each parse or lookup
 * failure returns a short UTF-8 status text as the reply.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;
using System.ServiceModel;
using System.ServiceModel.Web;

//Relay Request to DataServer

namespace MaxMobileRelayService
{
    //Callback Interface for RelayService interface
    public interface IRelayCallback
    {
        [OperationContract]
        Stream OnRequest(String request, byte[] appendData);
    }

    //Relay service interface
    [ServiceContract]
    public interface IRelayService
    {
        [OperationContract, WebInvoke(BodyStyle= WebMessageBodyStyle.Bare,UriTemplate = "Req/*")]
        Stream Req(Stream r);
    }


    //Relay Service
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RelayService : IRelayService
    {
        public RelayService()
        {
        }

        //relay request from client to DataServer
        public Stream Req(Stream r)
        {
            byte[] appendData = null;

            //Get request
            String request = Util.GetRequest(Util.ReadToEnd(r), ref appendData);

            Stream ret;

            //Must be CID=XXXXX
            if (request.StartsWith("CID=", StringComparison.Ordinal))
            {
                // The search starts just after "CID=". For example, with "CID=42&r=list", nextSep
                // is 6 and CompanyId is "42".
                int nextSep = request.IndexOf('&',4);
                //If nextSep = -1: there is only cid. (failed)
                if (nextSep > 0)
                {
                    //Get CompanyId
                    String CompanyId = request.Substring(4, nextSep - 4);

                    // The text after "r=" must hold at least one character. For "CID=42&r=list",
                    // nextSep + 3 is 9 and the request becomes "list"; a bare "CID=42&r=" fails
                    // the length test.
                    if (request.Length > (nextSep + 3) && (request.Substring(nextSep + 1, 2) == "r="))
                    {
                        //Only get request
                        request = request.Substring(nextSep + 3);

                        //Get Interface with CompanyId key
                        DataServer ds = ServerMap.Instance.GetDataServer(CompanyId);
                        // Refreshing the time here lets relay traffic alone keep a registration
                        // from being seen as stale by Register's 130-second check.
                        if (ds != null)
                        {
                            //Update keepalive time
                            ds.m_lastKeepAlive = DateTime.Now;

                            //Call OnRequest on remote DataServer to return request
                            try
                            {
                                // The callback is made synchronously, and the stream it returns
                                // becomes the HTTP response body.
                                ret = ds.m_callbackInterface.OnRequest(request, appendData);
                            }
                            catch
                            {
                                // Any exception from the callback, such as from a closed channel,
                                // is reported as text rather than a service fault.
                                ret = new MemoryStream(Encoding.UTF8.GetBytes("NOT RESPONDING"));
                            }
                        }
                        else
                        {
                            ret = new MemoryStream(Encoding.UTF8.GetBytes("NOT FOUND"));
                        }

                    }
                    else
                    {
                        ret = new MemoryStream(Encoding.UTF8.GetBytes("r NOT PRESENT IN REQUEST"));
                    }
                }
                else
                {
                    ret = new MemoryStream(Encoding.UTF8.GetBytes("cid VALUE IS EMPTY IN REQUEST"));
                }
            }
            else
            {
                ret = new MemoryStream(Encoding.UTF8.GetBytes("cid NOT PRESENT IN REQUEST"));
            }

            return ret;
        }
    }
}
