/*
 * Forwards route requests to the route service over a local named pipe. Each method builds a new
 * channel factory, calls the service and closes the factory. If anything throws, it logs and
 * repeats the whole sequence once with a fresh factory. When the retry also fails, it returns -1,
 * the same value the service returns for its own failures, so callers can't tell the two apart.
 */
using log4net;
using System;
using System.ServiceModel;

namespace JALVIVIK.VPN.Client.WCF
{
    public class RouteApiConsumer
    {
        private ILog log = LogManager.GetLogger(typeof(RouteApiConsumer));

        public int SetRoute(string network, string mask, string gateway, int interfaceId)
        {
            int flag = -1;
            try
            {
                // This address and the named-pipe binding must match the endpoint the service
                // listens on, or channel creation or the call fails.
                EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/MELLARA/RouteService");
                ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI> channelFactory = new ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI>(new NetNamedPipeBinding(), endpointAddress);
                JALVIVIK.VPN.Client.WCF.IRouteAPI routeAPIProxy = channelFactory.CreateChannel();

                // flag receives the service's status, which already has 5010 mapped to 0.
                flag = routeAPIProxy.SetRoute(network, mask, gateway, interfaceId);            
                // The factory is closed only after the call succeeds.
                channelFactory.Close();
            }

            catch (Exception)
            {
                log.Error("Retry...");

                try
                {
                    // Failed once, let's try again
                    EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/MELLARA/RouteService");
                    ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI> channelFactory = new ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI>(new NetNamedPipeBinding(), endpointAddress);
                    JALVIVIK.VPN.Client.WCF.IRouteAPI routeAPIProxy = channelFactory.CreateChannel();

                    flag = routeAPIProxy.SetRoute(network, mask, gateway, interfaceId);
                    channelFactory.Close();
                }
                catch (Exception err2)
                {
                    log.Error("Can't set route " + err2.Message);
                }
            }

            // The result is -1 only when both attempts threw, or when the service itself returned
            // -1.
            return flag;

        }

        /// <summary>
        /// Follows the same pattern as SetRoute with one retry. The result is 0 once every route
        /// the service tracked has been removed.
        /// </summary>
        public int DeleteRoutes()
        {
            int flag = -1;
            try
            {
                EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/MELLARA/RouteService");
                ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI> channelFactory = new ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI>(new NetNamedPipeBinding(), endpointAddress);
                JALVIVIK.VPN.Client.WCF.IRouteAPI routeAPIProxy = channelFactory.CreateChannel();

                flag = routeAPIProxy.DeleteRoutes();
                channelFactory.Close();

            }
            catch (Exception)
            {
                log.Error("Retry...");
                try
                {
                    // Failed once, let's try again
                    EndpointAddress endpointAddress = new EndpointAddress("net.pipe://localhost/MELLARA/RouteService");
                    ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI> channelFactory = new ChannelFactory<JALVIVIK.VPN.Client.WCF.IRouteAPI>(new NetNamedPipeBinding(), endpointAddress);
                    JALVIVIK.VPN.Client.WCF.IRouteAPI routeAPIProxy = channelFactory.CreateChannel();

                    flag = routeAPIProxy.DeleteRoutes();
                    channelFactory.Close();

                }
                catch (Exception err2)
                {
                    log.Error("Can't set route " + err2.Message);
                }
            }

            return flag;
        }
    }
}
