using System;
using System.ServiceModel;
using System.ServiceModel.Web;

//Service for registration of DataServer
namespace MaxMobileRelayService
{
    /// <summary>
    /// The callback contract makes callers use a duplex binding; the channel captured at Register
    /// is the one RelayService later sends requests to.
    /// </summary>
    [ServiceContract(CallbackContract = typeof(IRelayCallback))]
    public interface IRegistrationService
    {
        [OperationContract, WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        String Register(String CompanyId);

        [OperationContract, WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        String Unregister(String CompanyId);

        [OperationContract, WebInvoke(Method = "GET", ResponseFormat = WebMessageFormat.Json)]
        int KA(String CompanyId); //0: not registered or other caller, 1: ok
    }
    
    
    
    /// <summary>
    /// Calls may run concurrently, so every map change below goes through ServerMap's lock.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class RegistrationService : IRegistrationService
    {
        public RegistrationService()
        {
        }

        //Register with CompanyId string
        public String Register(String CompanyId)
        {

            //Get calling service interface
            IRelayCallback callingIface = OperationContext.Current.GetCallbackChannel<IRelayCallback>();

            //Check if CompanyId is already registered
            DataServer ds = ServerMap.Instance.GetDataServer(CompanyId);
            // An entry stays owned for 130 seconds after its last keep-alive or relayed request.
            // At 129 s a new caller gets IN USE; at 130 s it takes the id over.
            if (ds != null)
            {
                //registerd DataServer's keep alive last time
                //if registered DataServer has no KA over 130 seconds, unregister it
                //if not, return as is in use
                if ((DateTime.Now - ds.m_lastKeepAlive).TotalSeconds < 130)
                {
                    return "IN USE";
                }

                //unregister old DataServer
                ServerMap.Instance.LockServerMap();
                // Another thread may have changed the entry since the lookup; a missing key is not
                // an error here.
                try { ServerMap.serverMap.Remove(CompanyId); }
                catch { }
                ServerMap.Instance.UnlockServerMap(); 
            }

            //Register new DataServer
            DataServer serv = new DataServer(callingIface, CompanyId);

            //Map CompanyId with DataServer
            ServerMap.Instance.LockServerMap();
            // The indexer overwrites, so if two callers pass the check together, the last write
            // wins.
            ServerMap.serverMap[CompanyId] = serv;
            ServerMap.Instance.UnlockServerMap();

            Console.WriteLine("Data service registered: " + CompanyId);

            return "SUCCESS";
        }

        //Unregister with CompanyId string
        public String Unregister(String CompanyId)
        {

            String result = "NOT REGISTERD";

            //Get calling service interface
            IRelayCallback callingIface = OperationContext.Current.GetCallbackChannel<IRelayCallback>();

            //Get DataServer
            DataServer ds = ServerMap.Instance.GetDataServer(CompanyId);
            // Only the channel that registered this id may remove it. Any other caller gets FAILED
            // and the entry is kept.
            if (ds != null)
            {
                //Return failed if this is not called with the same interface
                if (ds.m_callbackInterface != callingIface)
                {
                    //Unregister failed
                    result = "FAILED";
                }
                else
                {
                    ServerMap.Instance.LockServerMap();
                    try { ServerMap.serverMap.Remove(CompanyId); }
                    catch { }
                    ServerMap.Instance.UnlockServerMap();
                    Console.WriteLine("Data service unregistered: " + CompanyId);

                    result = "SUCCESS";
                }
            }

            return result;
        }

        //Keep Alive
        public int KA(String CompanyId)
        {
            DataServer ds = ServerMap.Instance.GetDataServer(CompanyId);
            if (ds != null)
            {
                IRelayCallback callingIface = OperationContext.Current.GetCallbackChannel<IRelayCallback>();
                // Keep-alives from any other channel are ignored, so 0 means either an unknown id
                // or a foreign caller.
                if (ds.m_callbackInterface != callingIface)
                {
                    //Keep alive from another caller
                    return 0;
                }

                //Update KeepAlive time to registered DataServer
                ds.m_lastKeepAlive = DateTime.Now;
                return 1;
            }
            return 0;
        }

    }
}
