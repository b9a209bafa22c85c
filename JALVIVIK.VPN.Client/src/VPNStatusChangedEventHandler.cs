/*
 * Declares the callback signature for VPN status changes carrying old and new states.
 */
namespace JALVIVIK.VPN.Client
{
    public delegate void VPNStatusChangedEventHandler(VPNStatusChangedEventArg arg);
}
