/*
 * Names of the remote functions, kept as string constants. Their casing differs from entry to
 * entry (SetVmCnt and ShowVmMessage against the lowercase rest), so the values must be kept
 * exactly as written.
 */
namespace JALVIVIK.WWH.Client
{
    public class RemoteFunctionCalls
    {
        public const string ADD_ROUTE = "addroute";
        public const string SHOW_MESSAGE = "showmessage";
        public const string SET_VM_COUNT = "SetVmCnt";
        public const string SHOW_VM_MESSAGE = "ShowVmMessage";
        public const string CONNECT_VPN = "connectvpn";
        public const string DISCONNECT_VPN = "disconnectvpn";
        public const string RECONNECT_VPN = "reconnectvpn";
        public const string START_XREMOTE = "startxremote";
        public const string DO_UPDATE = "doupdate";
    }
}
