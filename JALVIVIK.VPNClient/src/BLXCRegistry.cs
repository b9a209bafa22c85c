using System;
using Microsoft.Win32;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Builds full registry paths as text, including the hive name, for the client's OpenVPN
    /// settings.
    /// </summary>
    static public class BLXCRegistry
    {
        private const string userRoot = "HKEY_CURRENT_USER\\Software";
        private const string localMachineRoot = "HKEY_LOCAL_MACHINE\\Software";
        private const string subkey1 = "velretro";
        private const string subkey2 = "OpenVPNSettings";
        private const string subkey3 = "ServiceSettings";


        /// <summary>
        /// The user path has no Wow6432Node branch, unlike the machine paths below.
        /// </summary>
        static public string GetUserKeyName()
        {
            return userRoot + "\\" + subkey1 + "\\" + subkey2;
        }

        static private string GetMachineSoftwareRoot()
        {
            // An 8-byte IntPtr means a 64-bit process, which names Wow6432Node directly so it
            // reaches the same keys a 32-bit process is redirected to.
            if (8 == IntPtr.Size)
            {
                return "HKEY_LOCAL_MACHINE\\Software\\Wow6432Node";
            }

            return localMachineRoot;
        }

        static public string GetLocalMachineKeyName()
        {
            return GetMachineSoftwareRoot() + "\\" + subkey1 + "\\" + subkey2;
        }

        static public string GetLocalMachineServiceKeyName()
        {
            return GetMachineSoftwareRoot() + "\\" + subkey1 + "\\" + subkey2 + "\\" + subkey3;
        }

        static public string GetOpenVPNInstallSettingsPath()
        {
            return GetMachineSoftwareRoot() + "\\" + subkey1 + "\\" + "OpenVPN";
        }
    }
}
