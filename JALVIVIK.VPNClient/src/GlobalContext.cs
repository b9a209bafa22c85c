/*
 * Holds process-wide state that the client's dialogs and controls share, and helpers that read
 * branding and authentication options from the app configuration. The fields are plain statics
 * with no locking, so the last writer wins. Authentication checks make a new SettingsManager on
 * each call and cache nothing. Reset clears only the certificate common name.
 */
using System;
using System.Drawing;
using JALVIVIK.VPN.Client;
using JALVIVIK.WWH.Client;

namespace JALVIVIK.VPNClient
{
    static public class GlobalContext
    {
        static public String CertificateCommonName = "";
        static public bool AuthStatus = false;
        static public String CustomerName = "";
        static public String UserName = "";
        static public Color HeaderColor = Color.Black;
        static public Color HighLightColor = Color.Black;
        static public DlgVPNClient MainDialog = null;
        static public MainControl VpnControl = null;
        static public ConfigControl ConfigControl = null;
        static public UserInfoResponse UserInfo = null;
        static public int DlgX = 0;
        static public int DlgY = 0;
        static public int CurrentTab = 0;
        static public int VmCount = 0;
        static public HeartbeatClient WWHClient = null;
        static public bool SmartcardAvailable = false;
        static public VPNEngine VpnEngine = null;
        static public VpnSessionContext VpnSessionContext = null;
        static public bool IsNextGenSc = false;
        static public String SmartcardReader = "";

        public static bool IsTelsarelClient()
        {
            // Only an exact, case-sensitive match returns true; a missing key yields false.
            string checkPlugin = System.Configuration.ConfigurationManager.AppSettings["UpdateCheckType"];

            if(checkPlugin != null && checkPlugin == "win-lorrorix-client")
            {
                return true;
            }
            return false;
        }

        public static bool IsTeleserviceClient()
        {
            string appName = System.Configuration.ConfigurationManager.AppSettings["NameLabel"];

            // Contains is a case-sensitive substring test, so any NameLabel that holds the word
            // anywhere matches.
            if (appName != null && appName.Contains("Teleservice"))
            {
                return true;
            }
            return false;
        }

        public static bool IsSoftwareCertificateDisabled()
        {
            bool disabled = false;
            // A missing key leaves the software certificate enabled.
            if(System.Configuration.ConfigurationManager.AppSettings["SoftCertDisabled"] == null)
            {
                return false;
            }
            string setting = System.Configuration.ConfigurationManager.AppSettings["SoftCertDisabled"];
            try
            {
                // Convert.ToBoolean accepts only true or false text, ignoring case and surrounding
                // whitespace. Any other text throws, the exception is swallowed, and disabled
                // stays false.
                disabled = Convert.ToBoolean(setting);
            }
            catch (Exception)
            {

            }

            // This query has a side effect: when software certificates are disabled, the
            // authentication type is forced to Smartcard, so later GetAuthenticationType calls go
            // through that stored setting.
            if (disabled)
            {
                SettingsManager settings = new SettingsManager("", "");
                settings.SetAuthenticationType(AuthenticationType.Smartcard);
            }
            
            return disabled;
        }

        public static bool UseSoftwareCertificate()
        {
            if(GetAuthenticationType() == AuthenticationType.SoftwareCertificate)
            {
                return true;
            }
            return false;
        }
        public static bool UsesNextGenSc()
        {
            if (IsNextGenSc)
            {
                return true;
            }
            return false;
        }
        public static AuthenticationType GetAuthenticationType() 
        { 
            // A new SettingsManager with empty arguments is built on every call.
            SettingsManager settings = new SettingsManager("", "");
            return settings.GetAuthenticationType();
        }

        public static void Reset()
        {
            // Every other field keeps its value.
            CertificateCommonName = "";
        }
    }
}
