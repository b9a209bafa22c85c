namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// The client's VPN and proxy settings as SettingsManager loads and saves them.
    /// </summary>
    public class VPNClientParameters
    {
        /// <summary>
        /// Each entry is "host port proto".
        /// </summary>
        public string[] strRemoteServers;
        public string m_strCertCA = "";
        public string m_strTlsAuthKey = "";
        public bool bProxy = false;
        public bool bRetry = false;
        public string strProxyNameIP = "";
        public string strProxyPort = "";
        public string strUsername = "";
        public string strPassword = "";
        public string strMethod = "";
        public string strLogFile = "";
        public string strVerbose = "";
    }
}
