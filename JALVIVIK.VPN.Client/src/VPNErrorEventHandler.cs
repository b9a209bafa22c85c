/*
 * Declares the callback signature for VPN error notifications carrying a VPNErrorArg.
 */
namespace JALVIVIK.VPN.Client
{
    public delegate void VPNErrorEventHandler(VPNErrorArg arg);
}
