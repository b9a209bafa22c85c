using System.Security.Cryptography.X509Certificates;

namespace JALVIVIK.VPN.Client
{
    /// <summary>
    /// What one OpenVPN session needs: the server, the TAP adapter and the settings for the
    /// command line. The client fills it from its settings and the registry; OpenVPNConnection
    /// only reads it.
    /// </summary>
    public class VpnSessionContext
    {
        public VPNServer CurrentServer { get; set; }

        /// <summary>
        /// Connection name of the TAP adapter OpenVPN opens (--dev-node).
        /// </summary>
        public string NetworkAdapter { get; set; }

        /// <summary>
        /// The OpenVPN install folder (registry value Path), ending with a separator.
        /// </summary>
        public string OpenVPNPath { get; set; }

        public string CAFile { get; set; }

        public string TlsAuthKeyFile { get; set; }

        /// <summary>
        /// The user's certificate; OpenVPN finds it in the store by its thumbprint.
        /// </summary>
        public X509Certificate2 Certificate { get; set; }

        public string LogFile { get; set; }

        public string Verbose { get; set; }

        public bool UseProxy { get; set; }

        public bool ProxyRetry { get; set; }

        public string ProxyHost { get; set; }

        public string ProxyPort { get; set; }

        public string ProxyUser { get; set; }

        public string ProxyPassword { get; set; }

        public string ProxyAuthMethod { get; set; }
    }
}
