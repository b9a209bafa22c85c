/*
 * Launches the OpenVPN executable as a child process and follows it over its TCP management
 * interface on the loopback address from a background thread. StartOpenVPN checks the files and
 * certificate it needs, picks a free local port and starts the process with --management-hold. It
 * then hands the process and port to FollowManagement, which connects, reads notification lines
 * and turns them into state changes through HandleManagementLine and HandleState. The handshake
 * runs in a fixed order: hold notice, "state on", its SUCCESS reply, "hold release", then the
 * CONNECTED state, "bytecount 1" and its reply. State, byte counts, IPs and connect time are
 * guarded by stateLock and the management writer by writerLock, and events are raised on whichever
 * thread made the change.
 */
using log4net;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace JALVIVIK.VPN.Client
{
    /// <summary>
    /// Starts the OpenVPN program with a command line built from the session context and follows
    /// it through its management interface; state changes and errors are raised as events.
    /// </summary>
    public class OpenVPNConnection
    {
        /// <summary>
        /// Appended directly to context.OpenVPNPath with no separator in between, so that path must
        /// end with a directory separator.
        /// </summary>
        private const string OpenVPNExe = "openvpn.exe";
        /// <summary>
        /// Milliseconds ConnectManagement keeps retrying; with 100 ms between failed attempts that
        /// is at most about 100 attempts.
        /// </summary>
        private const int ManagementConnectTimeout = 10000;
        /// <summary>
        /// Milliseconds for each bounded wait: process exit after SIGTERM, after Kill, the
        /// management thread join, and the exit wait in FollowManagement.
        /// </summary>
        private const int ExitTimeout = 10000;

        public OpenVPNConnection(VpnSessionContext context)
        {
            // Only the reference is kept; BuildArguments and the checks read the context again on
            // every start, so changes to it apply to the next StartOpenVPN.
            this.context = context;
        }

        /// <summary>
        /// Checks what OpenVPN needs, starts it and returns; the outcome arrives through the
        /// status and error events.
        /// </summary>
        public void StartOpenVPN()
        {
            // A call while the previous process still runs is ignored instead of starting a second
            // instance.
            if (process != null && !process.HasExited)
            {
                log.Warn("OpenVPN is already running (pid " + process.Id + ")");
                return;
            }

            // Per-run results are reset so values from an earlier connection do not show up in
            // CurrentState or GetLastError.
            lastError = VpnError.UNKOWN;
            receivedBytes = 0;
            sendBytes = 0;
            clientIp = "";
            serverIp = "";
            stopRequested = false;

            string openVPNExe = context.OpenVPNPath + OpenVPNExe;
            if (!File.Exists(openVPNExe))
            {
                log.Error("OpenVPN not found: " + openVPNExe);
                RaiseError(ErrorType.OpenVpnNotFound);
                return;
            }
            // A null or empty CAFile counts as missing, the same as a path that does not exist.
            if (string.IsNullOrEmpty(context.CAFile) || !File.Exists(context.CAFile))
            {
                log.Error("CA file not found: " + context.CAFile);
                RaiseError(ErrorType.CAFileNotFound);
                return;
            }
            if (context.Certificate == null)
            {
                log.Error("No certificate to connect with");
                RaiseError(ErrorType.NoCertificate);
                return;
            }

            int managementPort = GetFreePort();
            string arguments = BuildArguments(managementPort);
            log.Info("Starting " + openVPNExe + " " + arguments);

            Process proc;
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo(openVPNExe, arguments);
                // CreateNoWindow only takes effect with UseShellExecute false; the working
                // directory lets relative paths OpenVPN opens resolve against its own folder.
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;
                startInfo.WorkingDirectory = context.OpenVPNPath;
                proc = Process.Start(startInfo);
            }
            catch (Exception e)
            {
                // Any exception from Process.Start becomes OpenVPNStartFailed, and the process
                // field is left untouched.
                log.Error("Start of OpenVPN failed: " + e.Message);
                RaiseError(ErrorType.OpenVPNStartFailed);
                return;
            }
            // Set only after a successful start, so StopOpenVPN and the running check see no
            // process when the start failed.
            process = proc;
            log.Info("OpenVPN started, pid " + proc.Id);

            // The lambda captures proc and the port, so the thread keeps following this process
            // even after StopOpenVPN clears the process field.
            managementThread = new Thread(() => FollowManagement(proc, managementPort));
            // A background thread does not keep the application alive if it exits while OpenVPN
            // still runs.
            managementThread.IsBackground = true;
            managementThread.Name = "OpenVPN management";
            managementThread.Start();
        }

        /// <summary>
        /// Asks OpenVPN to end through the management interface and waits for the process; it is
        /// killed only when it does not end in time.
        /// </summary>
        public void StopOpenVPN()
        {
            // Read into a local once so the rest of the method works on one process even if the
            // field is cleared meanwhile.
            Process proc = process;
            if (proc == null)
            {
                return;
            }
            // Set before signalling so FollowManagement, seeing the connection close, skips the
            // OpenVpnExited error.
            stopRequested = true;

            if (!proc.HasExited)
            {
                // SendCommand returns false while no management connection exists, so then the
                // process is killed at once; otherwise it gets ExitTimeout ms to end after
                // SIGTERM.
                if (!SendCommand("signal SIGTERM") || !proc.WaitForExit(ExitTimeout))
                {
                    log.Warn("OpenVPN did not end, killing it");
                    try
                    {
                        proc.Kill();
                        proc.WaitForExit(ExitTimeout);
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception while killing OpenVPN: " + e.Message);
                    }
                }
            }

            if (managementThread != null)
            {
                managementThread.Join(ExitTimeout);
            }
            // SetState ignores a repeat, so if the management thread already reported EXITED no
            // second event is raised.
            SetState(VpnConnectionState.EXITED);
            process = null;
        }

        public bool SubscribeVpnStatusChangedEvent(VPNStatusChangedEventHandler handler)
        {
            // All four subscribe and unsubscribe methods always return true.
            statusChanged += handler;
            return true;
        }

        public bool UnsubscribeVpnStatusChangedEvent(VPNStatusChangedEventHandler handler)
        {
            statusChanged -= handler;
            return true;
        }

        public bool SubscribeErrorCallbackEvent(VPNErrorEventHandler handler)
        {
            errorCallback += handler;
            return true;
        }

        public bool UnsubscribeErrorCallbackEvent(VPNErrorEventHandler handler)
        {
            errorCallback -= handler;
            return true;
        }

        /// <summary>
        /// The text OpenVPN has written to its log file so far; empty when there is none.
        /// </summary>
        public string OpenVPNLog
        {
            get
            {
                try
                {
                    // FileShare.ReadWrite and Delete let the file be read while OpenVPN still
                    // holds it open for writing; any failure, such as a missing file, yields an
                    // empty string.
                    using (FileStream stream = new FileStream(context.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
                catch (Exception e)
                {
                    log.Debug("OpenVPN log not readable: " + e.Message);
                    return "";
                }
            }
        }

        public VPNConnectionState CurrentState
        {
            get
            {
                lock (stateLock)
                {
                    // Duration counts only while CONNECTED and starts at the bytecount reply, not
                    // at OpenVPN's CONNECTED state; connected at 10:00:00 and read at 10:05:30
                    // gives 5 min 30 s.
                    TimeSpan duration = state == VpnConnectionState.CONNECTED ? DateTime.Now - connectedSince : TimeSpan.Zero;
                    return new VPNConnectionState(duration, receivedBytes, sendBytes, state, clientIp, serverIp);
                }
            }
        }

        public VpnError GetLastError()
        {
            return lastError;
        }

        private string BuildArguments(int managementPort)
        {
            VPNServer server = context.CurrentServer;
            // Host is preferred; an empty Host falls back to the server's IP.
            string host = server.Host != "" ? server.Host : server.IP;

            StringBuilder args = new StringBuilder();
            args.Append("--client --dev tap");
            args.Append(" --dev-node " + Quote(context.NetworkAdapter));
            args.Append(" --remote " + host + " " + server.Port + " " + server.Protocol);
            args.Append(" --ca " + Quote(context.CAFile));
            // Key direction 1 is the client side of tls-auth.
            args.Append(" --tls-auth " + Quote(context.TlsAuthKeyFile) + " 1");
            // OpenVPN picks the client certificate from the Windows certificate store by this
            // thumbprint.
            args.Append(" --cryptoapicert " + Quote("THUMB:" + context.Certificate.Thumbprint));
            if (context.UseProxy)
            {
                args.Append(" --http-proxy " + context.ProxyHost + " " + context.ProxyPort);
                // The proxy credentials are asked for through the management interface, so the
                // password never lands in a file.
                if (HasProxyCredentials())
                {
                    // Placed right after host and port so "stdin" and the method become the
                    // auth-file and auth-method arguments of --http-proxy; OpenVPN then asks with
                    // ">PASSWORD:Need 'HTTP Proxy'", answered in HandleManagementLine.
                    args.Append(" stdin " + context.ProxyAuthMethod + " --management-query-passwords");
                }
                if (context.ProxyRetry)
                {
                    args.Append(" --http-proxy-retry");
                }
            }
            args.Append(" --log " + Quote(context.LogFile));
            args.Append(" --verb " + context.Verbose);
            // With --management-hold OpenVPN waits until "hold release", so no connection attempt
            // starts before the management thread has turned on state notifications.
            args.Append(" --management 127.0.0.1 " + managementPort + " --management-hold");
            if (!string.IsNullOrEmpty(server.Parameter))
            {
                // Appended unquoted at the end, so it may hold several extra options.
                args.Append(" " + server.Parameter);
            }
            return args.ToString();
        }

        private bool HasProxyCredentials()
        {
            // Credentials are sent only with both a user name and a method other than "none".
            return !string.IsNullOrEmpty(context.ProxyUser) && context.ProxyAuthMethod != "none";
        }

        private static string Quote(string value)
        {
            return "\"" + value + "\"";
        }

        /// <summary>
        /// Escapes a value for a quoted management command argument.
        /// </summary>
        private static string QuoteManagement(string value)
        {
            // Backslashes are doubled first so the ones added before quotes are not doubled again:
            // a\b"c becomes "a\\b\"c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        private static int GetFreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped again so OpenVPN
            // can bind that port.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Runs on its own thread for one OpenVPN process: connects to its management interface,
        /// reads the notifications until the process ends and then reports the end.
        /// </summary>
        private void FollowManagement(Process proc, int managementPort)
        {
            // Null when the deadline passed, a stop was requested or the process ended before it
            // accepted a connection.
            TcpClient client = ConnectManagement(proc, managementPort);
            if (client == null)
            {
                // After a requested stop the missing connection is expected and the thread ends
                // quietly.
                if (!stopRequested)
                {
                    log.Error("No connection to the OpenVPN management interface");
                    try
                    {
                        if (!proc.HasExited)
                        {
                            proc.Kill();
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("Exception while killing OpenVPN: " + e.Message);
                    }
                    // EXITED is set before the error, so listeners see the state change first.
                    SetState(VpnConnectionState.EXITED);
                    RaiseError(ErrorType.OpenVPNStartFailed);
                }
                return;
            }

            try
            {
                using (client)
                using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
                {
                    lock (writerLock)
                    {
                        // Published under writerLock so SendCommand on other threads sees it; no
                        // BOM so the first command is not prefixed, "\n" line ends, and AutoFlush
                        // sends each command at once.
                        writer = new StreamWriter(client.GetStream(), new UTF8Encoding(false));
                        writer.NewLine = "\n";
                        writer.AutoFlush = true;
                    }

                    string line;
                    // ReadLine returns null once OpenVPN closes the connection, as when it exits;
                    // socket errors end the loop through the catch.
                    while ((line = reader.ReadLine()) != null)
                    {
                        HandleManagementLine(line);
                    }
                }
            }
            catch (Exception e)
            {
                log.Warn("Management connection ended: " + e.Message);
            }
            lock (writerLock)
            {
                // Cleared so later SendCommand calls, including from StopOpenVPN, return false
                // instead of writing to a closed stream.
                writer = null;
            }

            proc.WaitForExit(ExitTimeout);
            log.Info("OpenVPN ended");
            SetState(VpnConnectionState.EXITED);
            if (!stopRequested)
            {
                RaiseError(ErrorType.OpenVpnExited);
            }
        }

        private TcpClient ConnectManagement(Process proc, int managementPort)
        {
            // The deadline is checked together with stopRequested and process exit, so retries end
            // early on either.
            DateTime deadline = DateTime.Now.AddMilliseconds(ManagementConnectTimeout);
            while (DateTime.Now < deadline && !stopRequested && !proc.HasExited)
            {
                TcpClient client = new TcpClient();
                try
                {
                    client.Connect(IPAddress.Loopback, managementPort);
                    log.Info("Connected to OpenVPN management on port " + managementPort);
                    return client;
                }
                catch (SocketException)
                {
                    // Refused while OpenVPN is not listening yet; the failed client is closed and
                    // the attempt repeated after 100 ms.
                    client.Close();
                    Thread.Sleep(100);
                }
            }
            return null;
        }

        private void HandleManagementLine(string line)
        {
            log.Debug("OpenVPN: " + line);

            if (line.StartsWith(">HOLD:"))
            {
                // First step of the handshake: OpenVPN waits in hold, so notifications are turned
                // on before it is released.
                SetState(VpnConnectionState.HOLDRELEASE);
                SendCommand("state on");
            }
            else if (line.StartsWith("SUCCESS: real-time state notification set to ON"))
            {
                // Release is sent only after the "state on" reply, so no state change can be
                // missed.
                SetState(VpnConnectionState.HOLDRELEASE2);
                SendCommand("hold release");
            }
            else if (line.StartsWith(">STATE:"))
            {
                HandleState(line.Substring(">STATE:".Length).Split(','));
            }
            else if (line.StartsWith("SUCCESS: bytecount interval changed"))
            {
                lock (stateLock)
                {
                    // The reply to "bytecount 1" marks the connection usable; the duration in
                    // CurrentState counts from here.
                    connectedSince = DateTime.Now;
                }
                lastError = VpnError.OK;
                SetState(VpnConnectionState.CONNECTED);
            }
            else if (line.StartsWith(">BYTECOUNT:"))
            {
                // ">BYTECOUNT:1024,2048" gives receivedBytes 1024 and sendBytes 2048; a count that
                // does not parse becomes 0.
                string[] counts = line.Substring(">BYTECOUNT:".Length).Split(',');
                lock (stateLock)
                {
                    long.TryParse(counts[0], out receivedBytes);
                    if (counts.Length > 1)
                    {
                        long.TryParse(counts[1], out sendBytes);
                    }
                }
            }
            else if (line.StartsWith(">PASSWORD:Need 'HTTP Proxy'"))
            {
                // The password is sent with logging off so it never reaches the log; a null
                // password is sent as empty.
                SendCommand("username \"HTTP Proxy\" " + QuoteManagement(context.ProxyUser));
                SendCommand("password \"HTTP Proxy\" " + QuoteManagement(context.ProxyPassword ?? ""), false);
            }
            else if (line.StartsWith(">PASSWORD:Verification Failed"))
            {
                log.Error("OpenVPN: " + line);
                // The "'HTTP Proxy'" realm in the line separates proxy authentication failures
                // from VPN ones.
                lastError = line.Contains("'HTTP Proxy'") ? VpnError.PROXY_AUTH_FAILED : VpnError.AUTH_FAILED;
                RaiseError(ErrorType.AuthenticationFailed);
            }
            else if (line.StartsWith(">FATAL:"))
            {
                log.Error("OpenVPN: " + line);
                // Only fatal lines naming TAP set an error code; others are just logged.
                if (line.Contains("TAP"))
                {
                    lastError = VpnError.TAP_INVALID;
                }
            }
        }

        /// <summary>
        /// Maps one OpenVPN state (time,name,description,local ip,remote ip,...) onto the
        /// connection states.
        /// </summary>
        private void HandleState(string[] fields)
        {
            // Lines with fewer than two fields carry no state name and are ignored.
            if (fields.Length < 2)
            {
                return;
            }
            switch (fields[1])
            {
                case "CONNECTING":
                case "RESOLVE":
                case "TCP_CONNECT":
                case "WAIT":
                    SetState(VpnConnectionState.CONNECTING);
                    break;
                case "RECONNECTING":
                    log.Warn("OpenVPN reconnecting: " + (fields.Length > 2 ? fields[2] : ""));
                    // CONNECT_FAILED is set only when no more specific error, such as AUTH_FAILED
                    // or TAP_INVALID, is already recorded.
                    if (lastError == VpnError.UNKOWN || lastError == VpnError.OK)
                    {
                        lastError = VpnError.CONNECT_FAILED;
                    }
                    SetState(VpnConnectionState.CONNECTING);
                    break;
                case "AUTH":
                    SetState(VpnConnectionState.AUTHENTICATING);
                    break;
                case "GET_CONFIG":
                    SetState(VpnConnectionState.GET_CONFIG);
                    break;
                case "ASSIGN_IP":
                case "ADD_ROUTES":
                    SetState(VpnConnectionState.ASSIGN_IP);
                    break;
                case "CONNECTED":
                    lock (stateLock)
                    {
                        // Fields 3 and 4 hold the local and remote IP; missing fields leave empty
                        // strings.
                        clientIp = fields.Length > 3 ? fields[3] : "";
                        serverIp = fields.Length > 4 ? fields[4] : "";
                    }
                    log.Info("OpenVPN connected, client ip " + clientIp + ", server ip " + serverIp);
                    // CONNECTED_WAIT_BC holds until the bytecount reply; "bytecount 1" asks for
                    // counts every second.
                    SetState(VpnConnectionState.CONNECTED_WAIT_BC);
                    SendCommand("bytecount 1");
                    break;
                case "EXITING":
                    SetState(VpnConnectionState.EXITING);
                    break;
            }
        }

        private bool SendCommand(string command)
        {
            return SendCommand(command, true);
        }

        /// <summary>
        /// The lock serializes writes from the management thread and StopOpenVPN; logCommand false
        /// keeps secrets such as the proxy password out of the log.
        /// </summary>
        private bool SendCommand(string command, bool logCommand)
        {
            lock (writerLock)
            {
                if (writer == null)
                {
                    return false;
                }
                if (logCommand)
                {
                    log.Debug("To OpenVPN: " + command);
                }
                try
                {
                    writer.WriteLine(command);
                    return true;
                }
                catch (Exception e)
                {
                    log.Warn("Management command failed: " + e.Message);
                    return false;
                }
            }
        }

        private void SetState(VpnConnectionState newState)
        {
            VpnConnectionState oldState;
            // Compare and set happen under the lock so two threads cannot both report the same
            // change.
            lock (stateLock)
            {
                oldState = state;
                if (oldState == newState)
                {
                    return;
                }
                state = newState;
            }
            log.Info("VPN state " + oldState + " -> " + newState);

            // The handler is copied and called outside the lock, and its exceptions are logged and
            // swallowed so they cannot end the management thread.
            VPNStatusChangedEventHandler handler = statusChanged;
            if (handler != null)
            {
                try
                {
                    handler(new VPNStatusChangedEventArg(newState, oldState));
                }
                catch (Exception e)
                {
                    log.Error("Exception in status handler: " + e.Message);
                }
            }
        }

        private void RaiseError(ErrorType error)
        {
            log.Error("VPN error " + error);
            // Like SetState, a copied handler and swallowed exceptions, so a failing listener does
            // not stop the caller.
            VPNErrorEventHandler handler = errorCallback;
            if (handler != null)
            {
                try
                {
                    handler(new VPNErrorArg(error));
                }
                catch (Exception e)
                {
                    log.Error("Exception in error handler: " + e.Message);
                }
            }
        }

        private VpnSessionContext context = null;
        private Process process = null;
        private Thread managementThread = null;
        private StreamWriter writer = null;
        private object writerLock = new object();
        private object stateLock = new object();
        /// <summary>
        /// Volatile because it is written by StopOpenVPN and read by the management thread.
        /// </summary>
        private volatile bool stopRequested = false;
        private volatile VpnError lastError = VpnError.UNKOWN;
        /// <summary>
        /// Read and written only under stateLock, together with connectedSince, the byte counts and
        /// the IPs.
        /// </summary>
        private VpnConnectionState state = VpnConnectionState.DISCONNECTED;
        private DateTime connectedSince = DateTime.MinValue;
        private long receivedBytes = 0;
        private long sendBytes = 0;
        private string clientIp = "";
        private string serverIp = "";
        private event VPNStatusChangedEventHandler statusChanged;
        private event VPNErrorEventHandler errorCallback;
        private ILog log = LogManager.GetLogger(typeof(OpenVPNConnection));
    }
}
