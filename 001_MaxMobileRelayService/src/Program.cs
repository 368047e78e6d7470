using System;
using System.ServiceModel;
using System.ServiceModel.Web;
using Mono.Unix;
using Mono.Unix.Native;

namespace MaxMobileRelayService
{
    //Hosts the registration service (net.tcp) and the relay service (webHttp) in one process,
    //so both share the in-memory ServerMap; addresses come from App.config
    public class Program
    {
        public static void Main(string[] args)
        {
            ServiceHost registrationHost = new ServiceHost(typeof(RegistrationService));
            WebServiceHost relayHost = new WebServiceHost(typeof(RelayService));
            registrationHost.Open();
            relayHost.Open();
            Console.WriteLine("Relay service started");

            //Run until Ctrl+C or SIGTERM
            UnixSignal.WaitAny(new UnixSignal[] { new UnixSignal(Signum.SIGINT), new UnixSignal(Signum.SIGTERM) });

            relayHost.Close();
            registrationHost.Close();
            Console.WriteLine("Relay service stopped");
        }
    }
}
