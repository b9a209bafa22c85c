/*
 * Declares the connection states a VPN session moves through, and the error codes a connection
 * reports.
 */
namespace JALVIVIK.VPN.Client
{
	public enum VpnConnectionState
	{
		DISCONNECTED,
		HOLDRELEASE,
		HOLDRELEASE2,
		CONNECTING,
		AUTHENTICATING,
		GET_CONFIG,
		ASSIGN_IP,
		CONNECTED_WAIT_BC,
		CONNECTED,
		EXITING,
		EXITED,
	}

	public enum VpnError
	{
		UNKOWN,  // unknown error code
		OK,
		CONNECT_FAILED,
		AUTH_FAILED,
		PROXY_AUTH_FAILED,
		TAP_INVALID,
	}
}
