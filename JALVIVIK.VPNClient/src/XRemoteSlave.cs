using System;
using System.Diagnostics;
using log4net;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Starts the X-Remote slave program (installed in InstallFolder under
    /// HKLM\SOFTWARE\ads-tec\X-RemoteSlave) with the address the server pushed (startxremote).
    /// </summary>
    public class XRemoteSlave
    {
        private ILog log = LogManager.GetLogger(typeof(XRemoteSlave));

        private const string m_strRegKey = "HKEY_LOCAL_MACHINE\\SOFTWARE\\ads-tec\\X-RemoteSlave";
        private const string m_strSlaveExe = "X-RemoteSlave.exe";

        /// <summary>
        /// The slave gets the arguments "ip port iPerfPort". A missing or failing program is only
        /// logged.
        /// </summary>
        public void StartSlave(string ip, string port, string iPerfPort)
        {
            try
            {
                string installFolder = (string)Microsoft.Win32.Registry.GetValue(m_strRegKey, "InstallFolder", null);
                if (installFolder == null)
                {
                    log.Error("X-Remote slave is not installed.");
                    return;
                }

                string slavePath = System.IO.Path.Combine(installFolder, m_strSlaveExe);
                log.Info("Starting " + slavePath + " " + ip + " " + port + " " + iPerfPort);

                ProcessStartInfo startInfo = new ProcessStartInfo(slavePath, ip + " " + port + " " + iPerfPort);
                startInfo.WorkingDirectory = installFolder;
                startInfo.UseShellExecute = false;
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                log.Error("Can't start X-Remote slave: " + ex.Message);
            }
        }
    }
}
