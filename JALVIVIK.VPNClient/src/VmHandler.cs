/*
 * Holds one shared public counter, ActiveVmCount, starting at zero.
 */
using System.Management;
using log4net;

namespace JALVIVIK.VPNClient
{
    public static class VmHandler
    {
        
        public static int ActiveVmCount = 0;
    }

}
