/*
 * Defines the data VPN client callers see: status-change and error event arguments, a server
 * description and a connection snapshot. It also defines VPNEngine, a thin front over one
 * OpenVPNConnection. The engine builds that connection from the session context in its
 * constructor, then forwards start, stop, event subscription, log, state and last-error requests
 * to it. Subscribers get VPNStatusChangedEventArg and VPNErrorArg through the delegates declared
 * in the sibling files. The current server is read from the context, not from the connection.
 */
using log4net;
using System;
using System.Collections.Concurrent;
using System.Management;
using System.Threading;




namespace JALVIVIK.VPN.Client
{
	/// <summary>
	/// Carries the before and after VpnConnectionState of one transition; both are fixed at
	/// construction and exposed read-only.
	/// </summary>
	public class VPNStatusChangedEventArg : EventArgs
	{
		private VpnConnectionState newStatus;
		private VpnConnectionState oldStatus;
        public VPNStatusChangedEventArg(VpnConnectionState newStatus, VpnConnectionState oldStatus)
        {
            this.newStatus = newStatus;
            this.oldStatus = oldStatus;
        }
        public VpnConnectionState NewStatus { get { return this.newStatus; } }
        public VpnConnectionState OldStatus { get { return this.oldStatus; } }
    }

    /// <summary>
    /// Each member has an explicit value, so reordering members does not change the integer a
    /// stored or compared ErrorType means.
    /// </summary>
    public enum ErrorType
    {
        AuthenticationFailed = 0,
        OpenVpnExited = 1,
        NoCertificate = 2,
        OpenVpnNotFound = 3,
        CAFileNotFound = 4,
        TapActivateFailed = 5,
        TapInstallFailed = 6,
        OpenVPNStartFailed = 7,
        NotInActiveConsoleSession = 8,
        TapNotFound = 9,
        CertificateNotFound = 10,
        StaticIpFound = 11
    }

    /// <summary>
    /// Wraps one ErrorType for VPNErrorEventHandler subscribers; the value cannot change after
    /// construction.
    /// </summary>
    public class VPNErrorArg : EventArgs
    {
        private ErrorType error;

        public VPNErrorArg(ErrorType error)
        {
            this.error = error;
        }

        public ErrorType Error => error;
    }

    /// <summary>
    /// Read-only description of one server. Every field is a string, the port included. The empty
    /// defaults are always overwritten by the constructor with whatever it is passed, null
    /// included.
    /// </summary>
    public class VPNServer
    {
        private string host = "";
        private string ip = "";
        private string port = "";
        private string protocol = "";
        private string parameter = "";
        private string id = "";
        private string name = "";

        public VPNServer(string host, string ip, string port, string protocol, string parameter, string id, string name)
        {
            this.host = host;
            this.ip = ip;
            this.port = port;
            this.protocol = protocol;
            this.parameter = parameter;
            this.id = id;
            this.name = name;
        }

        public string Host => host;

        public string IP => ip;

        public string Port => port;

        public string Protocol => protocol;

        public string Parameter => parameter;

        public string ID => id;

        public string Name => name;
    };

    /// <summary>
    /// Snapshot of a connection: elapsed time, byte counters, state and both addresses. Do not
    /// confuse it with the VpnConnectionState enum, which differs only in letter case and is
    /// exposed here as State.
    /// </summary>
    public class VPNConnectionState
    {
        
        private TimeSpan duration;
        private long receivedBytes;
        private long sendBytes;
        private VpnConnectionState state;
        private string clientIp;
        private string serverIp;

        public VPNConnectionState(TimeSpan duration, long receivedBytes, long sendBytes, VpnConnectionState state, string clientIp, string serverIp)
        {
            this.duration = duration;
            this.receivedBytes = receivedBytes;
            this.sendBytes = sendBytes;
            this.state = state;
            this.clientIp = clientIp;
            this.serverIp = serverIp;
        }

        public TimeSpan Duration => duration;

        public long ReceivedBytes => receivedBytes;

        public long SendBytes => sendBytes;

        public VpnConnectionState State => state;

        public string ClientIp => clientIp;

        public string ServerIp => serverIp;
    }

    public class VPNEngine
    {
        /// <summary>
        /// The connection is created once here and never reassigned, so any engine built through
        /// this constructor holds a non-null vpnConnection.
        /// </summary>
        public VPNEngine(VpnSessionContext context)
        {
            this.context = context;
            vpnConnection = new OpenVPNConnection(this.context);

        }

        /// <summary>
        /// Returns true whatever StartOpenVPN does, unless it throws; it does not report whether
        /// the tunnel came up.
        /// </summary>
        public bool StartVPN()
        {
            vpnConnection.StartOpenVPN();
            return true;
        }

        /// <summary>
        /// Like StartVPN, returns true unless StopOpenVPN throws.
        /// </summary>
        public bool StopVPN()
        {
            vpnConnection.StopOpenVPN();
            return true;
        }

        /// <summary>
        /// A null handler yields false without reaching the connection; otherwise the connection's
        /// own result is passed back.
        /// </summary>
        public bool SubscribeVpnStatusChangedEvent(VPNStatusChangedEventHandler handler)
        {
            if (handler == null || vpnConnection == null)
            { return false; }

            return this.vpnConnection.SubscribeVpnStatusChangedEvent(handler);
        }

        /// <summary>
        /// Same guard as subscribing; a null handler gives false.
        /// </summary>
        public bool UnsubscribeVpnStatusChangedEvent(VPNStatusChangedEventHandler handler)
        {
            if (handler == null || vpnConnection == null)
            { return false; }

            return this.vpnConnection.UnsubscribeVpnStatusChangedEvent(handler);
        }

        /// <summary>
        /// Error subscriptions follow the same guard-then-forward pattern as status subscriptions.
        /// </summary>
        public bool SubscribeErrorCallbackEvent(VPNErrorEventHandler handler)
        {
            if (handler == null || vpnConnection == null)
            { return false; }

            return this.vpnConnection.SubscribeErrorCallbackEvent(handler);
        }

        public bool UnsubscribeErrorCallbackEvent(VPNErrorEventHandler handler)
        {
            if (handler == null || vpnConnection == null)
            { return false; }

            return this.vpnConnection.UnsubscribeErrorCallbackEvent(handler);
        }

        /// <summary>
        /// Falls back to an empty string, not null, when there is no connection.
        /// </summary>
        public string OpenVPNLog
        {
            get { if (vpnConnection == null) return ""; return vpnConnection.OpenVPNLog; }
        }
        /// <summary>
        /// Taken from the shared session context, so it reflects whatever server the context holds,
        /// independent of connection state.
        /// </summary>
        public VPNServer GetCurrentServer
        {
            get
            {
                if (context == null)
                    return null;
                return context.CurrentServer;
            }
        }

        

        /// <summary>
        /// Null when there is no connection; otherwise the connection's own snapshot.
        /// </summary>
        public VPNConnectionState CurrentState { get { if (vpnConnection == null) return null; return vpnConnection.CurrentState; } }

        public VpnError GetLastError()
        {
            return vpnConnection.GetLastError();
        }

        /// <summary>
        /// context and vpnConnection are set once, in the constructor.
        /// </summary>
        private VpnSessionContext context = null;
        private OpenVPNConnection vpnConnection = null;
        private AutoResetEvent evtWwhThreadStop = new AutoResetEvent(false);
        private ILog log = LogManager.GetLogger(typeof(VPNEngine));
    }
}
