/*
 * Requests getUserInfo by a push call; WWHClient.GetUserInfo parses the reply's getUserInfo object
 * into fields.
 */
namespace JALVIVIK.WWH.Client
{
    public class GetUserInfoCommand : WWHClientCommand
    {
        public GetUserInfoCommand(SessionContext context)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"getUserInfo\"}]";
        }
    }
}
