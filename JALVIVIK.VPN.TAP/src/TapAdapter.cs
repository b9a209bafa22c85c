/*
 * Holds one adapter's properties together with its .NET NetworkInterface and its WMI
 * ManagementObject, which the WMI rename and enable paths in TapFactory need.
 */
using System.Management;
using System.Net.NetworkInformation;

namespace JALVIVIK.VPN.TAP
{
  public class TapAdapter
  {
    public string Version = "";
    public string Name = "";
    public string Description = "";
    public string NetConnectionID = "";
    public string HardwareID = "";
    public int NetConnectionStatus;
    public NetworkInterface NetworkInterface;
    public ManagementObject ManagementObject;
  }
}
