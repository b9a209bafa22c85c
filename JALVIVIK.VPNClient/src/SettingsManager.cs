/*
 * Loads and stores the VPN client's settings in the Windows registry. Load resolves each named
 * value in order: the current-user key, then the local-machine key, then a built-in template, then
 * the caller's default. When asked, it copies the fallback into the current-user key so the next
 * read finds it there. Certificate and TLS key paths come from the OpenVPN install settings path,
 * and the proxy password goes through a native helper DLL rather than the registry. The other
 * getters read single flags from a fixed current-user client subkey and usually write a value
 * back, so a missing entry gets created on first read.
 */
using System;
using System.Linq;
using log4net;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.IO;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Field initializers run before the constructor body, so both BLXCRegistry key names are
    /// always fetched and may then be replaced by the overrides.
    /// </summary>
    public class SettingsManager
    {
        /// <summary>
        /// Import the proxy settings helper DLL
        /// </summary>
        [DllImport("usrhelpr.dll", EntryPoint = "MigrateProxySettings", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = false)]
        private static extern uint MigrateProxySettings([MarshalAs(UnmanagedType.LPTStr)] string strPwd);

        /// <summary>
        /// Returns a native Unicode string that the caller must release with LocalFree after
        /// copying it, or IntPtr.Zero when there is nothing stored.
        /// </summary>
        [DllImport("usrhelpr.dll", EntryPoint = "GetProxySettings", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = false)]
        private static extern IntPtr GetProxySettings();
        
        /// <summary>
        /// Releases the buffer handed back by GetProxySettings.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "LocalFree", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
        public static extern IntPtr LocalFree(IntPtr p);

        /// <summary>
        /// Logging helper Object
        /// </summary>
        private ILog log = LogManager.GetLogger(typeof(SettingsManager));

        /// <summary>
        /// Contains the registry key name for the general purpose settings
        /// </summary>
        private string userKeyName = BLXCRegistry.GetUserKeyName();

        /// <summary>
        /// Contains the registry key name for the VPN server settings
        /// </summary>
        private string localMachineKeyName = BLXCRegistry.GetLocalMachineKeyName();

        /// <summary>
        /// An empty override keeps the default key name from BLXCRegistry; a null override throws
        /// NullReferenceException on the Length check.
        /// </summary>
        public SettingsManager(string strUserKeyNameOverride, string strLocalMachineKeyNameOverride)
        {
            if (strUserKeyNameOverride.Length > 0)
            {
                userKeyName = strUserKeyNameOverride;
            }
            if (strLocalMachineKeyNameOverride.Length > 0)
            {
                localMachineKeyName = strLocalMachineKeyNameOverride;
            }
        }

        /// <summary>
        /// Try to restore previously saved proxy password (decrypt).
        /// </summary>
        /// <returns>password</returns>
        private string GetProxyPassword()
        {
            // Stays empty when the helper returns no pointer or when any exception is thrown, for
            // example when the DLL cannot be loaded.
            string password = "";
            try
            {
                IntPtr szwPassword = GetProxySettings();
                if (IntPtr.Zero != szwPassword)
                {
                    // The string must be copied into managed memory before the native buffer is
                    // freed on the next line; reversing the two would read freed memory.
                    password = Marshal.PtrToStringUni(szwPassword);
                    LocalFree(szwPassword);
                }
            }
            catch (Exception)
            {
            }
            return password;
        }

        private uint SaveProxyPassword(string strPwd)
        {
            uint uiRes = 0;
            try
            {
                uiRes = MigrateProxySettings(strPwd);
            }
            catch ( Exception )
            {
                // Any failure to call the helper is reported as this fixed code instead of a
                // helper result, so callers never see an exception from here.
                uiRes = 0x80020009;
            }
            return uiRes;
        }

        /// <summary>
        /// Loads a string value for the given valueName from registry. In case of any error the default value will be returned.
        /// </summary>
        /// <param name="valueName">The key containing the requested settings value.</param>
        /// <param name="defaultValue">The default value if the key could not be found in the registry.</param>
        /// <param name="bSave">Tells if the newly read value, or the defaultValue should be written back into the registry or not.</param>
        /// <returns>current value loaded from registry if exist, else default value</returns>
        private object loadSingleParameter(string valueName, object defaultValue, bool bSave)
        {
            // Registry.GetValue returns null both when the key is missing and when the value is
            // missing, because null is passed as its default, so the fallbacks below cover both
            // cases.
            object returnValue = null;
            try
            {
                // Read current user registry, that's where client auth uses it.
                returnValue = Registry.GetValue(userKeyName, valueName, null);
                // A value already present under the user key is returned as is and never
                // rewritten.
                if (returnValue == null)
                {
                    // Import old values from local machine registry, just once.
                    returnValue = Registry.GetValue(localMachineKeyName, valueName, null);
                    if (returnValue == null)
                    {
                        // The template takes precedence over defaultValue. For example,
                        // "ProxyRetry" missing from both keys yields template value 1, not the
                        // caller's 0, so Load sets bRetry to true.
                        returnValue = loadFromTemplate(valueName, defaultValue);
                    }
                    // Writing back here means the local-machine or template value is copied into
                    // the user key once, and later calls take the first branch.
                    if (bSave)
                    {
                        saveSingleParameter(valueName, returnValue);
                    }
                }
            }
            catch (Exception)
            {
                // Reached when a registry read or the write-back throws, for example on a
                // malformed key name. The template value is used and the save is retried on its
                // own, with its failure ignored.
                returnValue = loadFromTemplate(valueName, defaultValue);
                try
                {
                    if (bSave)
                    {
                        saveSingleParameter(valueName, returnValue);
                    }
                }
                catch (Exception)
                {
                }
            }
            // defaultValue is only reached for names the template does not know, since the
            // template returns a non-null value for every name it lists.
            if (returnValue == null)
            {
                returnValue = defaultValue;
            }
            return returnValue;
        }

        /// <summary>
        /// Always resets the output to empty first, so a missing settings path, a missing value or
        /// a read error all produce "".
        /// </summary>
        private void LoadStringFromVPNSettingsPath(ref string str, string strValueName)
        {
            str = "";
            string strSettings = BLXCRegistry.GetOpenVPNInstallSettingsPath();
            object o = null;
            try
            {
                // Registry.GetValue throws when the path does not start with a valid registry
                // root; that is swallowed and treated as a missing value.
                o = Registry.GetValue(strSettings, strValueName, null);
            }
            catch (Exception)
            {
            }
            if ( o != null)
            {
                str = o.ToString();
            }
        }

        private void LoadPemPath(ref string strPath)
        {
            LoadStringFromVPNSettingsPath(ref strPath, "PEMPath");
        }

        private void LoadTlsAuthPath(ref string strPath)
        {
            LoadStringFromVPNSettingsPath(ref strPath, "TlsAuthKeyPath");
            // An empty result falls back to tlsauth.key in the process's current directory, which
            // depends on where the client was started from.
            if (strPath == "")
            {
                strPath = System.Environment.CurrentDirectory + "\\tlsauth.key";
            }
        }

        /// <summary>
        /// Loads current values from registry or the internal template in case of missing ones.
        /// </summary>
        /// <returns>the VPNClientParameters holding the loaded values</returns>
        public VPNClientParameters Load()
        {
            VPNClientParameters oVCP = new VPNClientParameters();

            // This array is passed as the default, but "RemoteServers" is listed in the template,
            // so a missing value resolves to the static default server instead.
            string[] tmp = { "vpn-gateway.example 443 tcp" };
            // The cast assumes the value read is a string array, such as a multi-string registry
            // value; any other type throws InvalidCastException out of Load.
            oVCP.strRemoteServers = (string[])loadSingleParameter("RemoteServers", tmp, false);
            LoadPemPath(ref oVCP.m_strCertCA);
            LoadTlsAuthPath(ref oVCP.m_strTlsAuthKey);
            // The unboxing cast needs a DWORD value; a string stored under UseProxy or ProxyRetry
            // throws InvalidCastException. Only the value 1 means true.
            oVCP.bProxy = ((int)loadSingleParameter("UseProxy", 0, true) == 1) ? true : false;
            oVCP.bRetry = ((int)loadSingleParameter("ProxyRetry", 0, true) == 1) ? true : false;
            oVCP.strProxyNameIP = (string)loadSingleParameter("ProxyIP", "", true);
            oVCP.strProxyPort = (string)loadSingleParameter("ProxyPort", "", true);
            oVCP.strUsername = (string)loadSingleParameter("ProxyUser", "", true);
            // The password is fetched from the native helper, not from the registry, and is ""
            // when nothing is stored or the helper fails.
            oVCP.strPassword = GetProxyPassword();
            // With bSave true, every proxy field that is missing from the user key is written
            // there during Load, so loading also changes the registry.
            oVCP.strMethod = (string)loadSingleParameter("ProxyAuthMethod", "ntlm", true);
            oVCP.strLogFile = (string)loadSingleParameter("LogFile", "", false);
            // The template returns "" for LogFile, so a missing value ends up here. GetTempPath
            // ends with a backslash, giving a path like C:\Temp\openvpn.log.
            if (oVCP.strLogFile.Length == 0)
            {
                oVCP.strLogFile = System.IO.Path.GetTempPath() + @"openvpn.log";
            }
            // RemoteServers and LogFile are loaded with bSave false and are not written by Save,
            // so they are read from whichever fallback is present each time.
            oVCP.strVerbose = (string)loadSingleParameter("Verbose", "3", true);
            return oVCP;
        }
        
        /// <summary>
        /// Saves current settings to the users's registry
        /// </summary>
        /// <param name="oVCP">reference to the VPNClientParameters to save in regsitry</param>

        public void Save(VPNClientParameters oVCP)
        {
            // Proxy button state
            try
            {
                // Booleans are stored as DWORD 1 or 0, matching the int casts in Load. Writes
                // happen in order, so an exception partway leaves the earlier values saved and the
                // rest unchanged.
                Registry.SetValue(userKeyName, "UseProxy", oVCP.bProxy ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue(userKeyName, "ProxyRetry", oVCP.bRetry ? 1 : 0, RegistryValueKind.DWord);
                Registry.SetValue(userKeyName, "ProxyIP", oVCP.strProxyNameIP);
                Registry.SetValue(userKeyName, "ProxyPort", oVCP.strProxyPort);
                Registry.SetValue(userKeyName, "ProxyUser", oVCP.strUsername);
                // The password is stored through the native helper, and its result code does not
                // affect whether the save is logged as successful.
                SaveProxyPassword(oVCP.strPassword);
                Registry.SetValue(userKeyName, "ProxyAuthMethod", oVCP.strMethod);
                Registry.SetValue(userKeyName, "Verbose", oVCP.strVerbose);
                log.Info("Saved to registry");
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so callers cannot tell a failed save from a
                // successful one.
                log.Error("Can't save settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves a single parameter value to the user's registry
        /// </summary>
        /// <param name="valueName">key name of the registry entry to save the value to</param>
        /// <param name="obj">the value to save</param>
        public void saveSingleParameter(string valueName, object obj)
        {
            // Exceptions propagate to the caller; loadSingleParameter catches them.
            Registry.SetValue(userKeyName, valueName, obj);
        }

        /// <summary>
        /// Fills every field with the same template values that loadFromTemplate returns per name,
        /// plus "tlsauth.key" as a plain file name for the TLS key.
        /// </summary>
        private void LoadFromTemplate(ref VPNClientParameters oVCP)
        {
            oVCP.strRemoteServers = new string[1];
            oVCP.strRemoteServers[0] = m_strDefaultRemoteServer;
            oVCP.m_strCertCA = "velretro-st-ca-chain.pem";
            oVCP.m_strTlsAuthKey = "tlsauth.key";
            oVCP.bProxy = false;
            oVCP.bRetry = true;
            oVCP.strProxyNameIP = "";
            oVCP.strProxyPort = "";
            oVCP.strUsername = "";
            oVCP.strPassword = "";
            oVCP.strMethod = "ntlm";
            oVCP.strLogFile = "";
            oVCP.strVerbose = "3";
        }

        /// <summary>
        /// Maps a setting name to its built-in value. Names not listed, including the certificate
        /// and TLS key path names, fall through to the caller's default.
        /// </summary>
        private object loadFromTemplate(string valueName, object defaultValue)
        {
            switch (valueName)
            {
                case "RemoteServers": return new string[] { m_strDefaultRemoteServer };
                case "CA": return "velretro-st-ca-chain.pem";
                // UseProxy and ProxyRetry are boxed ints so that Load's int casts succeed.
                case "UseProxy": return 0;
                case "ProxyRetry": return 1;
                case "ProxyIP": return "";
                case "ProxyPort": return "";
                case "ProxyUser": return "";
                case "ProxyPassword": return "";
                case "ProxyAuthMethod": return "ntlm";
                case "LogFile": return "";
                case "Verbose": return "3";
                default: return defaultValue;
            }
        }

        /// <summary>
        /// When the value cannot be read (missing key, missing value, wrong type), the method
        /// returns Unkown for this call. It also stores a choice so the next call finds a value.
        /// The precedence is: Telsarel client, then software certificate; an available smartcard,
        /// then smartcard; stored PINs, then smartcard; otherwise software certificate.
        /// </summary>
        public AuthenticationType GetAuthenticationType()
        {
            // Returned as Unkown whenever the read fails, even though a choice is stored in the
            // catch block; only the next call sees that stored value.
            AuthenticationType type = AuthenticationType.Unkown;
            try
            {

                // A missing subkey makes OpenSubKey return null, and the GetValue call then
                // throws, which leads into the fallback branch.
                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\AWCP\\Client");
                object value = key.GetValue("AuthenticationType");
                key.Close();
                // Unboxing works only when the stored value is an int, such as a DWORD. A missing
                // value (null) or a string throws and also leads to the fallback.
                type = (AuthenticationType)value;

            }
            catch (Exception)
            {
                type = AuthenticationType.Unkown;



                // Each branch writes exactly one DWORD under the same value name; none of these
                // writes is guarded, so a failure here escapes the method.
                if (GlobalContext.IsTelsarelClient())
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.SoftwareCertificate, RegistryValueKind.DWord);

                }
                else
                {
                    if (GlobalContext.SmartcardAvailable)
                    {
                        Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.Smartcard, RegistryValueKind.DWord);
                    }
                    else
                    {
                        // Stored PINs lead to Smartcard even when no card is currently available.
                        if (JALVIVIK.VPNClient.Smartcard.PinCryptoHelper.CheckIfPinsExists())
                        {
                            Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.Smartcard, RegistryValueKind.DWord);
                        }
                        else
                        {
                            Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.SoftwareCertificate, RegistryValueKind.DWord);
                        }
                    }
                }
            }

            return type;
        }

        /// <summary>
        /// Toggles the Authentication type key value and set it to the given type
        /// </summary>
        /// <param name="type">Authentication type to switch to</param>
        public bool SetAuthenticationType(AuthenticationType type)
        {
            try
            {
                // Only Smartcard and SoftwareCertificate write anything; any other value leaves
                // the registry untouched and still returns true.
                switch (type)
                {
                    case AuthenticationType.Smartcard:
                        {
                            Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.Smartcard, RegistryValueKind.DWord);
                            break;
                        }
                    case AuthenticationType.SoftwareCertificate:
                        {
                            Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AuthenticationType", (int)AuthenticationType.SoftwareCertificate, RegistryValueKind.DWord);
                            break;
                        }

                }
            }
            catch (Exception ex)
            {
                log.Error("Can't switch authentication mode: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any nonzero stored DWORD counts as allowed, so the index 2 used by
        /// GetRemoteVpnEnabledSelectedIndex also reads as true.
        /// </summary>
        public bool IsRemoteVpnEnableAllowed()
        {
            bool isAllowed = false;
            try
            {

                RegistryKey key = Registry.CurrentUser.OpenSubKey("Software\\AWCP\\Client");
                // A missing value is created as 1 before it is read again through the same key.
                if (key.GetValue("RemoteVpnEnable") == null)
                    SetRemoteVpnAllowed(true);
                 isAllowed = Convert.ToBoolean(key.GetValue("RemoteVpnEnable"));
                key.Close();

            }
            catch (Exception)
            {
                // When the subkey is missing, the key is null and the read throws. The value is
                // then written as 1, but this call still returns false.
                SetRemoteVpnAllowed(true);
            }

            return isAllowed;
        }

        public void SetRemoteVpnAllowed(bool allowed)
        {
            if(allowed)
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "RemoteVpnEnable", 1, RegistryValueKind.DWord);
            else
                Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "RemoteVpnEnable", 0, RegistryValueKind.DWord);
        }


        /// <summary>
        /// Each call writes the value it read back through SetAutoStartOnSystemStartUp, so the Run
        /// entry is rebuilt with the current executable path every time.
        /// </summary>
        public bool IsAutoStartOnSystemStartUp()
        {
            RegistryKey key = null;
            bool isAutoStart = false;
            try
            {

                key = Registry.CurrentUser.OpenSubKey("Software\\AWCP\\Client");
                if (key.GetValue("AutoStartOnStartUp") != null)
                {
                    isAutoStart = Convert.ToBoolean(key.GetValue("AutoStartOnStartUp"));
                    // Writing back true refreshes the Run command, so a moved executable is picked
                    // up on the next check.
                    SetAutoStartOnSystemStartUp(isAutoStart);
                }
                else
                {
                    SetAutoStartOnSystemStartUp(false);
                    isAutoStart = false;
                }
                key.Close();

            }
            catch (Exception)
            {
                // If the read fails before a value is obtained, isAutoStart is still false, so
                // autostart is switched off.
                SetAutoStartOnSystemStartUp(isAutoStart);
            }

            return isAutoStart;
        }

        public void SetAutoStartOnSystemStartUp(bool allowed)
        {
            try
            {

                if (allowed)
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AutoStartOnStartUp", 1, RegistryValueKind.DWord);

                    // The Run command quotes the assembly path so paths with spaces work, and
                    // passes --start-minimized to the client.
                    Registry.SetValue("HKEY_CURRENT_USER\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run", "AWCP-Vpn-Client",
                        "\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\" --start-minimized", RegistryValueKind.String);
                }
                else
                {
                    Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "AutoStartOnStartUp", 0, RegistryValueKind.DWord);

                    string runKeyPath = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Run";
                    // The Run key is opened writable because DeleteValue needs write access. If
                    // the key does not exist, the null key throws and the error is logged.
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(runKeyPath, true);
                    // Passing false makes a missing value a no-op instead of an exception.
                    key.DeleteValue("AWCP-Vpn-Client", false);
                    key.Close();
                }
            }
            catch (Exception ex)
            {
                log.Error("Failed to update autostart settings: " + ex.Message);
            }

        }

        /// <summary>
        /// The list index is stored unchecked as the same RemoteVpnEnable DWORD that
        /// IsRemoteVpnEnableAllowed reads as a boolean.
        /// </summary>
        public void SetRemoteVpnEnabled(int selectedItemIndex)
        {
            Registry.SetValue("HKEY_CURRENT_USER\\Software\\AWCP\\Client", "RemoteVpnEnable", selectedItemIndex, RegistryValueKind.DWord);
        }

        public int GetRemoteVpnEnabledSelectedIndex()
        {
            RegistryKey key = null;
            int enabledIndex = 0;
            try
            {

                key = Registry.CurrentUser.OpenSubKey("Software\\AWCP\\Client");
                if (key.GetValue("RemoteVpnEnable") != null)
                {
                    enabledIndex = Convert.ToInt32(key.GetValue("RemoteVpnEnable"));
                    // Valid indexes are 0 to 2. Anything else is reset to 1 and written back, for
                    // example a stored 5 becomes 1.
                    if (enabledIndex < 0 || enabledIndex > 2)
                        enabledIndex = 1;

                    SetRemoteVpnEnabled(enabledIndex);
                }
                else
                {
                    // A missing value defaults to index 1, and that default is persisted.
                    SetRemoteVpnEnabled(1);
                    enabledIndex = 1;
                }
                key.Close();

            }
            catch (Exception)
            {
                // Writes whatever index was reached. When the subkey is missing, the method writes
                // and returns 0 rather than the default 1.
                SetRemoteVpnEnabled(enabledIndex);
            }

            return enabledIndex;
        }

        /// <summary>
        /// Read-only: unlike the other getters it never writes a default back.
        /// </summary>
        public int GetBandwidthLimit()
        {
            RegistryKey key = null;
            int limit = 0;
            try
            {

                key = Registry.CurrentUser.OpenSubKey("Software\\AWCP\\Client");
                if (key.GetValue("OutgoingBandwidthLimit") != null)
                {
                    limit = Convert.ToInt32(key.GetValue("OutgoingBandwidthLimit"));
                    // Zero, negative, missing and unreadable values all collapse to -1, so callers
                    // only see a positive limit or -1.
                    if(limit <= 0)
                        limit = -1;
                } else
                    limit = -1;
                key.Close();

            }
            catch (Exception)
            {
                // A missing subkey (null key) or a non-numeric value also gives -1.
                limit = -1;
            }

            return limit;
        }

        /// <summary>
        /// The default remote server for VPN connection
        /// </summary>
        static string 
            m_strDefaultRemoteServer = "vpn-default.example 443 tcp";
    }
}
