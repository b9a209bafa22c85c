/*
 * Adds and deletes IPv4 routes for the VPN adapter and holds a native route-management client
 * handle. SetRoute finds the adapter's interface index with retries, rejects conflicting networks,
 * tries RouteApiConsumer first and falls back to the native RouteMgmtRouteAddW on failure.
 * m_routeClientLock guards the handle, and mgmtActionInProgress lets the fallback wait out a
 * reconnect.
 */
using log4net;
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using JALVIVIK.VPN.Client.WCF;
using JALVIVIK.VPN.Client;
using System.Threading;

namespace JALVIVIK.VPNClient
{
    public static class Routing
    {
        private static ILog log = LogManager.GetLogger(typeof(Routing));

        [DllImport("adsrtcln.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint RouteMgmtRouteAddW
        (
			[MarshalAs(UnmanagedType.LPWStr)] string szComputer,
            uint dwPort,
            [MarshalAs(UnmanagedType.LPWStr)] string szNetwork,
            [MarshalAs(UnmanagedType.LPWStr)] string szMask,
            [MarshalAs(UnmanagedType.LPWStr)] string szGateway,
            uint dwIfIndex,
            uint dwFlags
        );

        [DllImport("adsrtcln.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern IntPtr RouteMgmtClientConnect
        (
			uint dwImustBeZeroForNow
        );

        [DllImport("adsrtcln.dll", CharSet = CharSet.Unicode, ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
        private static extern uint RouteMgmtClientDisconnect
        (
			IntPtr hConnectHandle
        );

        private static bool mgmtActionInProgress = false;

        /// <summary>
        /// Zero means no open connection, so a second disconnect does nothing.
        /// </summary>
        private static IntPtr m_hRouteClient = IntPtr.Zero;

        private static readonly object m_routeClientLock = new object();

        public static void DisconnectServiceAsync()
        {
            // Starts the work on a new task and returns at once without waiting for it.
            Task t = new Task(DisconnectService);
            t.Start();
        }

        public static void DisconnectConnectServiceAsync()
        {
            Task t = new Task(DisconnectConnectService);
            t.Start();
        }

        public static void DisconnectService()
        {
            lock (m_routeClientLock)
            {
                if (m_hRouteClient != IntPtr.Zero)
                {
                    RouteMgmtClientDisconnect(m_hRouteClient);
                    m_hRouteClient = IntPtr.Zero;
                }
            }
        }

        public static void DisconnectConnectService()
        {
            lock (m_routeClientLock)
            {
                // The monitor is re-entrant, so taking the lock again inside DisconnectService
                // does not block.
                DisconnectService();
                mgmtActionInProgress = true;
                m_hRouteClient = RouteMgmtClientConnect(0);
                mgmtActionInProgress = false;
            }
        }

        public static void AddStandardRoute(string gateway)
        {
            SetRoute("10.237.0.0", "255.255.0.0", gateway, GlobalContext.VpnSessionContext.NetworkAdapter, GlobalContext.VpnEngine.CurrentState.ClientIp);
        }

        /// <summary>
        /// Sets a single route
        /// </summary>
        public static int SetRoute(string network, string subnet, string gateway, string adapterName, string clientIp)
        {
			int i = 0;

			int ifIndex = NetworkHelper.GetTapAdapterIfIx(adapterName, clientIp);

			// Zero means the adapter is not found yet; up to five retries one second apart, after
			// which ifIndex may still be zero and is used anyway.
			while (ifIndex == 0 && i < 5)
			{
				log.Info("Interface seems not ready. Retry.");
				Thread.Sleep(1000);
				i++; ifIndex = NetworkHelper.GetTapAdapterIfIx(adapterName, clientIp);
			}

            RouteApiConsumer rc = new RouteApiConsumer();

            log.Info("Setting route " + network + " - " + subnet + " - " + gateway + " for " + adapterName);              

            // A conflict returns the fixed error code before any route is written.
            if (NetworkHelper.CheckForRoutingConflicts(network, subnet))
            {
                return -536870850;
            }

			int retVal = rc.SetRoute(network, subnet, gateway, ifIndex);

            // 5010 counts as success, so it skips the native fallback.
            if (retVal == 5010)
            {
                retVal = 0;
            }

			log.Info("Route set returned: " + retVal);

	        if(retVal != 0)
	        {
		        // Waits for a running reconnect first; the native call then uses interface index
		        // 0, not ifIndex.
		        WaitForMgmtFuncToComplete();
		        log.Info("New pipe set failed. Trying rpc classic!");
		        retVal = (int)RouteMgmtRouteAddW("", 0, network, subnet, gateway, 0, 0);
				log.Info("Classic route set returned: " + retVal);
			}

			return retVal;
		}

        /// <summary>
        /// Deletes all the IPv4 Routes
        /// </summary>
        public static void DeleteRoutes()
        {
            log.Info("Deleting prv routes...");
            RouteApiConsumer rc = new RouteApiConsumer();
            rc.DeleteRoutes();
        }

        private static void WaitForMgmtFuncToComplete()
        {
            // Polls at most five times, a second apart, and returns even if the flag stays set.
            for (int i = 0; i < 5; i++)
            {
                if (!mgmtActionInProgress) break;
                System.Threading.Thread.Sleep(1000);
            }
        }
    }
}
