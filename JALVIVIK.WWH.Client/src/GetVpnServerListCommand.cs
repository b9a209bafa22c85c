/*
 * Asks for the get_win_vpn_client_server list by a push call; WWHClient returns the reply as raw
 * text.
 */
namespace JALVIVIK.WWH.Client
{
    public class GetVpnServerListCommand : WWHClientCommand
    {
        public GetVpnServerListCommand(SessionContext context)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"get_win_vpn_client_server\"}]";
        }
    }
}
