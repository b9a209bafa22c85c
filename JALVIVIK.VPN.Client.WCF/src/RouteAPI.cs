/*
 * Adds and removes IPv4 routes in the system table by filling a native forward-row struct, copying
 * it into unmanaged memory and passing the pointer to iphlpapi. SetRoute parses the strings into
 * an Ip4RouteEntry, calls CreateRoute, and on success records the entry in a static list.
 * DeleteRoutes later walks that list, calls DeleteRoute for each entry and drops the ones that
 * were removed. CreateRoute and DeleteRoute build identical rows, so a deletion targets the same
 * entry that was created. Status values are the native return codes, or -1 when an exception stops
 * the work first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace JALVIVIK.VPN.Client.WCF
{
    public class RouteApi : IRouteAPI
    {
        private static log4net.ILog log = log4net.LogManager.GetLogger(typeof(RouteApi));
        /// <summary>
        /// This list is static, so every service instance shares it. SetRoute appends to it and
        /// DeleteRoutes removes from it, so a bulk delete reaches only routes added through
        /// SetRoute.
        /// </summary>
        private static List<Ip4RouteEntry> activeRoutes = new List<Ip4RouteEntry>();
        
        public class Ip4RouteEntry
        {
            public System.Net.IPAddress DestinationIP
            {
                get;
                set;
            }
            public System.Net.IPAddress SubnetMask
            {
                get;
                set;
            }
            public System.Net.IPAddress GatewayIP
            {
                get;
                set;
            }
            public Int32 InterfaceIndex
            {
                get;
                set;
            }
            public Int32 ForwardType
            {
                get;
                set;
            }
            public Int32 ForwardProtocol
            {
                get;
                set;
            }
            public Int32 ForwardAge
            {
                get;
                set;
            }
            public Int32 Metric
            {
                get;
                set;
            }
        }


        /// <summary>
        /// Mirrors a table made of a count followed by rows. SizeConst = 1 makes the marshalled
        /// array hold exactly one row.
        /// </summary>
        [ComVisibleAttribute(false)]
        internal struct IPForwardTable
        {
            public UInt32 Size;
            [MarshalAsAttribute(UnmanagedType.ByValArray, SizeConst = 1)]
            public MIB_IPFORWARDROW[] Table;
        }



        /// <summary>
        /// The struct is copied field by field in declaration order by StructureToPtr. Its fourteen
        /// UInt32 fields (56 bytes) must keep this order and count, or every field after a change
        /// lands at the wrong native offset.
        /// </summary>
        [ComVisibleAttribute(false)]
        internal struct MIB_IPFORWARDROW
        {
            internal UInt32 dwForwardDest;
            internal UInt32 dwForwardMask;
            internal UInt32 dwForwardPolicy;
            internal UInt32 dwForwardNextHop;
            internal UInt32 dwForwardIfIndex;
            internal UInt32 dwForwardType;
            internal UInt32 dwForwardProto;
            internal UInt32 dwForwardAge;
            internal UInt32 dwForwardNextHopAS;
            internal UInt32 dwForwardMetric1;
            internal UInt32 dwForwardMetric2;
            internal UInt32 dwForwardMetric3;
            internal UInt32 dwForwardMetric4;
            internal UInt32 dwForwardMetric5;
        }

        /// <summary>
        /// Parses the entry's addresses into raw 32-bit values, builds a row, marshals it into a
        /// temporary unmanaged buffer and hands that buffer to CreateIpForwardEntry. It returns the
        /// native code, or -1 if an exception occurs before the call returns.
        /// </summary>
        public static int CreateRoute(Ip4RouteEntry routeEntry)
        {
            log.InfoFormat("Create Route Entry..");

            int flag = -1;

            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                System.Net.NetworkInformation.IPGlobalProperties prop = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

                System.Net.IPAddress.Parse(routeEntry.DestinationIP.ToString());

                MIB_IPFORWARDROW row = new MIB_IPFORWARDROW();

                row.dwForwardDest = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.DestinationIP.ToString()).GetAddressBytes(), 0);
                row.dwForwardMask = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.SubnetMask.ToString()).GetAddressBytes(), 0);
                row.dwForwardNextHop = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.GatewayIP.ToString()).GetAddressBytes(), 0);
                // The metric, type and protocol are fixed rather than taken from the entry.
                // DeleteRoute writes the same values.
                row.dwForwardMetric1 = 99;
                row.dwForwardType = 3;
                row.dwForwardProto = 3;
                row.dwForwardAge = 0;

                // A negative InterfaceIndex makes Convert.ToUInt32 throw OverflowException. The
                // outer catch handles it, and the method returns -1 without touching the route
                // table.
                row.dwForwardIfIndex = Convert.ToUInt32(routeEntry.InterfaceIndex);

                log.Info(string.Format("Route is: {0} {1} {2} {3}", routeEntry.DestinationIP, routeEntry.SubnetMask, routeEntry.GatewayIP, routeEntry.InterfaceIndex));

                // The buffer is sized for exactly one row and is owned by this method until the
                // finally block frees it.
                IntPtr pRoute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));

                try
                {
                    // fDeleteOld is false because the buffer was just allocated and holds no
                    // earlier structure to release.
                    Marshal.StructureToPtr(row, pRoute, false);
                    flag = NativeMethods.CreateIpForwardEntry(pRoute);
                }
                catch (Exception err)
                {
                    log.Error("Failed to create Create Ip Forward Entry: " + err.Message);
                }
                finally
                {
                    // The buffer is freed whether the native call succeeded, failed or threw.
                    Marshal.FreeHGlobal(pRoute);
                }
            }
            catch (Exception err)
            {
                log.Error("Failed to set Route: " + err.Message);
            }

            log.InfoFormat("status: " + flag);

            return flag;
        }

        /// <summary>
        /// Builds the same row as CreateRoute from the entry and passes it to DeleteIpForwardEntry.
        /// It returns the native code, or -1 on an exception.
        /// </summary>
        public static int DeleteRoute(Ip4RouteEntry routeEntry)
        {
            log.InfoFormat("Delete Route Entry..");

            int flag = -1;

            try
            {
                System.Net.NetworkInformation.NetworkInterface[] interfaces = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();
                System.Net.NetworkInformation.IPGlobalProperties prop = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();

                System.Net.IPAddress.Parse(routeEntry.DestinationIP.ToString());

                MIB_IPFORWARDROW row = new MIB_IPFORWARDROW();

                row.dwForwardDest = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.DestinationIP.ToString()).GetAddressBytes(), 0);
                row.dwForwardMask = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.SubnetMask.ToString()).GetAddressBytes(), 0);
                row.dwForwardNextHop = BitConverter.ToUInt32(System.Net.IPAddress.Parse(routeEntry.GatewayIP.ToString()).GetAddressBytes(), 0);
                row.dwForwardMetric1 = 99;
                row.dwForwardType = 3;
                row.dwForwardProto = 3;
                row.dwForwardAge = 0;

                row.dwForwardIfIndex = Convert.ToUInt32(routeEntry.InterfaceIndex);

                log.Info(string.Format("Route is: {0} {1} {2} {3}", routeEntry.DestinationIP, routeEntry.SubnetMask, routeEntry.GatewayIP, routeEntry.InterfaceIndex));

                IntPtr pRoute = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MIB_IPFORWARDROW)));

                try
                {
                    Marshal.StructureToPtr(row, pRoute, false);
                    flag = NativeMethods.DeleteIpForwardEntry(pRoute);
                }
                catch (Exception err)
                {
                    log.Error("Failed to create Create Ip Forward Entry: " + err.Message);
                }
                finally
                {
                    Marshal.FreeHGlobal(pRoute);
                }
            }
            catch (Exception err)
            {
                log.Error("Failed to delete Route: " + err.Message);
            }

            log.InfoFormat("status: " + flag);

            return flag;
        }

        public int DeleteRoutes()
        {
            log.InfoFormat("DeleteRoutes");

            // Starting at 0 means an empty list, or a pass where every delete succeeds, returns 0.
            // With several failures, the last failing status wins.
            int flag = 0;
            // A route that could not be deleted stays in the list, and its status is returned.
            foreach (Ip4RouteEntry route in activeRoutes.ToArray())
            {
                // Removing from activeRoutes inside the loop is allowed because the loop walks a
                // ToArray snapshot. Removing while enumerating the list itself would throw
                // InvalidOperationException.
                int status = DeleteRoute(route);
                if (status == 0)
                    activeRoutes.Remove(route);
                else
                    flag = status;
            }

            return flag;
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException on a malformed string, and nothing here catches
        /// it, so the exception reaches the caller before any route is created.
        /// </summary>
        public int SetRoute(string network, string mask, string gateway, int interfaceId)
        {
            log.InfoFormat("SetRoute");

            Ip4RouteEntry route = new Ip4RouteEntry();

            route.DestinationIP = System.Net.IPAddress.Parse(network);
            route.SubnetMask = System.Net.IPAddress.Parse(mask);
            route.GatewayIP = System.Net.IPAddress.Parse(gateway);
            route.InterfaceIndex = interfaceId;

            int flag = CreateRoute(route);
            if ((flag == 0) && (network != "10.237.0.0"))
            {
                log.Info("Route " + network + " added.");
                activeRoutes.Add(route);
            }
            else if ((flag == 5010) && (network != "10.237.0.0"))
            {
                log.Info("Route " + network + " added.");
                activeRoutes.Add(route);

                return 0;
            }

            // Any other native code, or -1 from CreateRoute, is passed back as is.
            return flag;
        }
    }
}
