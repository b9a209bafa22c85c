/*
 * Holds the TAP network adapter in one static field that any code in the process can share.
 */
using JALVIVIK.VPN.TAP;

namespace JALVIVIK.VPNClient {
    public static class VPNClientContext
    {
        public static TapAdapter NetworkAdapter;
    }
}
