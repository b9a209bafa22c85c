/*
 * Writes a one-time diagnostic snapshot of the machine to the log at startup. DumpSystemToLog
 * walks the smart card registry subtree through Traverse and printValues, asks the Windows
 * Installer for the install state of a fixed list of runtime package product codes, and logs
 * version details of several System32 libraries through printVersionInfo. An exception in these
 * steps is caught and logged, so a failure cuts the snapshot short instead of ending the program,
 * and the closing separator line is written either way.
 */
using System;
using System.Linq;
using log4net;
using System.Diagnostics;
using Microsoft.Win32;
using System.Runtime.InteropServices;


namespace JALVIVIK.VPNClient
{
    public class ServiceHelper
    {
        ILog log = LogManager.GetLogger(typeof(ServiceHelper));

        /// <summary>
        /// Mirrors the Windows Installer install-state values: negative members report errors or
        /// unknown states, and non-negative ones describe how the product is installed.
        /// </summary>
        public enum INSTALLSTATE
        {
            INSTALLSTATE_NOTUSED = -7,  // component disabled
            INSTALLSTATE_BADCONFIG = -6,  // configuration data corrupt
            INSTALLSTATE_INCOMPLETE = -5,  // installation suspended or in progress
            INSTALLSTATE_SOURCEABSENT = -4,  // run from source, source is unavailable
            INSTALLSTATE_MOREDATA = -3,  // return buffer overflow
            INSTALLSTATE_INVALIDARG = -2,  // invalid function argument
            INSTALLSTATE_UNKNOWN = -1,  // unrecognized product or feature
            INSTALLSTATE_BROKEN = 0,  // broken
            INSTALLSTATE_ADVERTISED = 1,  // advertised feature
            INSTALLSTATE_REMOVED = 1,  // component being removed (action state, not settable)
            INSTALLSTATE_ABSENT = 2,  // uninstalled (or action state absent but clients remain)
            INSTALLSTATE_LOCAL = 3,  // installed on local drive
            INSTALLSTATE_SOURCE = 4,  // run from source, CD or net
            INSTALLSTATE_DEFAULT = 5,  // use default, local or source
        }

        /// <summary>
        /// Takes a product code GUID in braces and returns its install state; when the result is
        /// logged, the enum's ToString prints the member name.
        /// </summary>
        [DllImport("msi.dll", SetLastError = true)]
        static extern INSTALLSTATE MsiQueryProductState(string product);

        public void DumpSystemToLog()
        {
            log.Info("== System Information ==");
            try
            {
                using (RegistryKey cardKeys = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography\\Calais\\SmartCards"))
                {
                    // Smart card entries are skipped for the Telsarel client, and also when
                    // OpenSubKey returns null because the key is absent.
                    if (!GlobalContext.IsTelsarelClient() && cardKeys != null)
                    {
                        Traverse(cardKeys, 0);
                    }
                }
                log.Info("");
                // Each product code is paired with the label in the log line after it, so a
                // package is added or removed by changing both lines together.
                INSTALLSTATE c = MsiQueryProductState(@"{FF66E9F6-83E7-3A3E-AF14-8DE9A809A6A4}");
                log.Info("Visual C++ 2008 Redistributable Package (x86) " + c);
                c = MsiQueryProductState(@"{350AA351-21FA-3270-8B7A-835434E766AD}");
                log.Info("Visual C++ 2008 Redistributable Package (x64) " + c);
                c = MsiQueryProductState(@"{9A25302D-30C0-39D9-BD6F-21E6EC160475}");
                log.Info("Visual C++ 2008 SP1 Redistributable Package (x86) " + c);
                c = MsiQueryProductState(@"{8220EEFE-38CD-377E-8595-13398D740ACE}");
                log.Info("Visual C++ 2008 SP1 Redistributable Package (x64) " + c);
                c = MsiQueryProductState(@"{1F1C2DFC-2D24-3E06-BCB8-725134ADF989}");
                log.Info("Visual C++ 2008 SP1 ATL Security Update Redistributable Package (x86) " + c);
                c = MsiQueryProductState(@"{4B6C7001-C7D6-3710-913E-5BC23FCE91E6}");
                log.Info("Visual C++ 2008 SP1 ATL Security Update Redistributable Package (x64) " + c);
                c = MsiQueryProductState(@"{9BE518E6-ECC6-35A9-88E4-87755C07200F}");
                log.Info("Visual C++ 2008 SP1 MFC Security Update Redistributable Package (x86) " + c);
                c = MsiQueryProductState(@"{5FCE6D76-F5DC-37AB-B2B8-22AB8CEDB1D4}");
                log.Info("Visual C++ 2008 SP1 MFC Security Update Redistributable Package (x64) " + c);
                log.Info("");

                // Built from the windir environment variable; for example C:\Windows gives
                // C:\Windows\System32\, whose trailing separator the file names below rely on.
                string sys32dir =
                    Environment.GetEnvironmentVariable("windir") + "\\System32\\";

                if (!GlobalContext.IsTelsarelClient())
                {
                    printVersionInfo(sys32dir + "Axaltocm.dll");
                    printVersionInfo(sys32dir + "Bcsprsrc.dll");
                    printVersionInfo(sys32dir + "Basecsp.dll");
                    printVersionInfo(sys32dir + "Ifxcardm.dll");
                }
            }
            catch (Exception e)
            {
                log.ErrorFormat("Error {0} while dumping info to log.", e.Message);
            }
            log.Info("========================");
        }

        /// <summary>
        /// Logs FileVersionInfo.ToString for one file, or a warning if the file is absent or
        /// reading it throws, so one bad file does not stop the remaining ones.
        /// </summary>
        private void printVersionInfo(string file)
        {
            
            try
            {
                if (!System.IO.File.Exists(file))
                {
                    log.WarnFormat("No file {0}", file);
                    return;
                }

                FileVersionInfo info = FileVersionInfo.GetVersionInfo(file);
                if (info != null)
                {
                    log.Info(info.ToString());
                }
                else
                {
                    log.WarnFormat("No file version for {0}", file);
                }
            }
            catch (Exception exc2)
            {
                log.Warn("Can't print file info for " + file + ". Error: " + exc2.Message);
            }
        }

        /// <summary>
        /// Depth-first walk that logs each key name at Debug level; a key without subkeys has its
        /// values printed and ends that branch of the recursion.
        /// </summary>
        private void Traverse(RegistryKey key, int indent)
        {
            log.Debug(key.Name);
            string[] subkeys = key.GetSubKeyNames();
            if (subkeys.Length == 0)
            {
                printValues(key);
                return;
            }
            
            foreach (string s in subkeys)
            {
                // The try sits inside the loop, so an unreadable or vanished subkey is skipped and
                // its siblings are still visited.
                try
                {
                    printValues(key);
                    using (RegistryKey subkey = key.OpenSubKey(s))
                        Traverse(subkey, indent++);
                }
                catch {}
            }
        }

        /// <summary>
        /// Only string and binary values are turned into text; values of any other registry type
        /// are logged with nothing after the colon.
        /// </summary>
        private void printValues(RegistryKey key)
        {
            foreach (string value in key.GetValueNames())
            {
                object o = key.GetValue(value);
                string val = "";

                switch (o.GetType().Name)
                {
                    case "String":
                        val = key.GetValue(value).ToString();
                        break;
                    case "Byte[]":
                        byte[] binary = ((byte[])key.GetValue(value));
                        val = "";
                        // Each byte is written as uppercase hex without zero padding, followed by
                        // a space, so the bytes 0x0A and 0xFF give "A FF ".
                        foreach (byte b in binary)
                        {
                            val += string.Format("{0:X} ", b);
                        }
                        break;
                }
                log.Debug(value + ":" + val);
            }    
        }
    }
}
