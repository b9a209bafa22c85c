/*
 * Asks for the get_iot_server list by a push call; WWHClient.GetIotServerList returns the reply as
 * raw text.
 */
namespace JALVIVIK.WWH.Client
{
    public class GetIotServerListCommand : WWHClientCommand
    {
        public GetIotServerListCommand(SessionContext context)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"get_iot_server\"}]";
        }
    }
}
