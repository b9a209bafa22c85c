/*
 * Remembers the process ID of an openvpn process in a per-user registry value named OVPID, so a
 * later run can end that process if it is still alive. WriteID stores the ID, ReadID turns a
 * missing or unreadable value into -1, and KillByID uses the stored ID and then clears it.
 */
using System;
using Microsoft.Win32;
using log4net;
using System.Diagnostics;

namespace JALVIVIK.VPNClient
{
    public static class OVProcessCleanup
    {
        static ILog log = LogManager.GetLogger(typeof(OVProcessCleanup));
        static string userKeyName = BLXCRegistry.GetUserKeyName();

        public static void WriteID(int id)
        {
            Registry.SetValue(userKeyName,"OVPID", id);
        }

        public static int ReadID()
        {
            try
            {
                // A missing value yields the -1 default; a missing key yields null, and the cast
                // then throws into the catch below, which also returns -1.
                return (int)Registry.GetValue(userKeyName,"OVPID",-1);
            }
            catch (Exception)
            {
                return -1;
            }
        }

        public static void KillByID()
        {
            int pID = ReadID();
            if (-1 == pID) return;
                   
            foreach (Process process in Process.GetProcesses())
            {
                // The name prefix and the ID must both match, so an unrelated process that reuses
                // the stored ID is left running.
                if (process.ProcessName.StartsWith("openvpn") && process.Id == pID)
                {

                    try
                    {
                        process.Kill();
                    }
                    catch (Exception e2)
                    {
                        log.Error("Exception while killing process: " + e2.Message);
                    }
                    break;
                }
            }
            // Reset even when no process matched, so a stale ID is tried only once.
            WriteID(-1);
        }
    }
}
