/*
 * Declares the WCF contract for adding IPv4 routes and removing the tracked ones, plus the
 * iphlpapi entry points that take a pointer to a marshalled route row.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceModel;

namespace JALVIVIK.VPN.Client.WCF
{
    [ServiceContract]
    public interface IRouteAPI
    {
        [OperationContract]
        int SetRoute(string network, string mask, string gateway, int interfaceId);

        [OperationContract]
        int DeleteRoutes();
    }


    internal static class NativeMethods
    {
        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int GetIpForwardTable(IntPtr pIpForwardTable, ref int pdwSize, bool bOrder);

        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int CreateIpForwardEntry(IntPtr pRoute);

        [DllImport("iphlpapi", CharSet = CharSet.Auto)]
        public static extern int DeleteIpForwardEntry(IntPtr pRoute);
    }
}
