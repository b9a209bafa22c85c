/*
 * Builds full registry key path strings for the client's settings under the current-user or
 * local-machine Software hive. All machine-wide paths go through one shared root helper, so they
 * move together when the process is 64-bit.
 */
using System;
using Microsoft.Win32;

namespace JALVIVIK.VPNClient
{
    static public class BLXCRegistry
    {
        private const string userRoot = "HKEY_CURRENT_USER\\Software";
        private const string localMachineRoot = "HKEY_LOCAL_MACHINE\\Software";
        private const string vendorSubkey = "velretro";
        private const string settingsSubkey = "OpenVPNSettings";
        private const string serviceSubkey = "ServiceSettings";


        static public string GetUserKeyName()
        {
            return userRoot + "\\" + vendorSubkey + "\\" + settingsSubkey;
        }

        static private string GetMachineSoftwareRoot()
        {
            // A 64-bit process is given the Wow6432Node branch, which is the key a 32-bit process
            // sees under HKLM Software.
            if (8 == IntPtr.Size)
            {
                return "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node";
            }

            return localMachineRoot;
        }

        static public string GetLocalMachineKeyName()
        {
            return GetMachineSoftwareRoot() + "\\" + vendorSubkey + "\\" + settingsSubkey;
        }

        static public string GetLocalMachineServiceKeyName()
        {
            // Service settings sit one level below the machine settings key.
            return GetMachineSoftwareRoot() + "\\" + vendorSubkey + "\\" + settingsSubkey + "\\" + serviceSubkey;
        }

        static public string GetOpenVPNInstallSettingsPath()
        {
            return GetMachineSoftwareRoot() + "\\" + vendorSubkey + "\\" + "OpenVPN";
        }
    }
}
