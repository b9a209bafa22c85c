/*
 * Scans the machine's network adapters for routing. It finds the IPv4 interface index of the named
 * adapter that holds the client address, and checks whether another working adapter already has an
 * address inside a network that a route would cover. Both methods list the adapters again on each
 * call and keep no state of their own. Any exception is logged and turns into the default result:
 * 0 or false.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using log4net;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Looks up the local adapters for Routing.
    /// </summary>
    public static class NetworkHelper
    {
        private static ILog log = LogManager.GetLogger(typeof(NetworkHelper));

        /// <summary>
        /// The IPv4 interface index of the adapter with this name that holds the client IP, or 0
        /// when no such adapter exists (yet).
        /// </summary>
        public static int GetTapAdapterIfIx(string adapterName, string clientIp)
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Names are compared exactly. An adapter is chosen only when one of its IPv4
                    // addresses, as text, equals clientIp, so an adapter that has not yet received
                    // that address still gives 0.
                    if (adapter.Name != adapterName)
                        continue;
                    IPInterfaceProperties properties = adapter.GetIPProperties();
                    foreach (UnicastIPAddressInformation address in properties.UnicastAddresses)
                    {
                        if (address.Address.AddressFamily == AddressFamily.InterNetwork && address.Address.ToString() == clientIp)
                            return properties.GetIPv4Properties().Index;
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read the network adapters: " + ex.Message);
            }
            return 0;
        }

        /// <summary>
        /// True when another adapter that is not down (not the VPN's own adapter, not loopback)
        /// already holds an address in network/subnet, so a route there would collide with its
        /// connection.
        /// </summary>
        public static bool CheckForRoutingConflicts(string network, string subnet)
        {
            try
            {
                // A malformed network or subnet makes Parse throw, and the catch below then
                // reports no conflict.
                byte[] mask = IPAddress.Parse(subnet).GetAddressBytes();
                byte[] net = IPAddress.Parse(network).GetAddressBytes();
                // Without a session context this is null, so no adapter is skipped by name.
                string ownAdapter = GlobalContext.VpnSessionContext == null ? null : GlobalContext.VpnSessionContext.NetworkAdapter;

                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (adapter.OperationalStatus == OperationalStatus.Down || adapter.NetworkInterfaceType == NetworkInterfaceType.Loopback
                        || adapter.Name == ownAdapter)
                        continue;
                    foreach (UnicastIPAddressInformation address in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (address.Address.AddressFamily != AddressFamily.InterNetwork)
                            continue;
                        byte[] ip = address.Address.GetAddressBytes();
                        bool inNetwork = true;
                        for (int i = 0; i < 4; i++)
                        {
                            if ((ip[i] & mask[i]) != (net[i] & mask[i]))
                                inNetwork = false;
                        }
                        if (inNetwork)
                        {
                            log.Info("Route " + network + "/" + subnet + " conflicts with " + address.Address + " on " + adapter.Name);
                            // The first address found inside the network ends the search.
                            return true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't check for routing conflicts: " + ex.Message);
            }
            return false;
        }
    }
}
