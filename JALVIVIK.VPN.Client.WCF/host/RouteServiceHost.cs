using System;
using System.ServiceModel;
using System.Threading;

namespace JALVIVIK.VPN.Client.WCF
{
    /// <summary>
    /// Hosts RouteApi at the address RouteApiConsumer calls, until Enter is pressed or the process ends.
    /// </summary>
    public static class RouteServiceHost
    {
        public static void Main()
        {
            log4net.Config.BasicConfigurator.Configure();
            using (ServiceHost host = new ServiceHost(typeof(RouteApi)))
            {
                host.AddServiceEndpoint(typeof(IRouteAPI), new NetNamedPipeBinding(), "net.pipe://localhost/MELLARA/RouteService");
                host.Open();
                Console.WriteLine("RouteService open at net.pipe://localhost/MELLARA/RouteService");
                // Without a console to read from, it runs until the process ends.
                if (Console.ReadLine() == null)
                {
                    Thread.Sleep(Timeout.Infinite);
                }
            }
        }
    }
}
