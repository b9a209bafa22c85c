/*
 * Sends a push call naming deleteAllVms, with no arguments; WWHClient.DeleteAllVms checks the
 * reply text.
 */
namespace JALVIVIK.WWH.Client
{
    public class DeleteAllVmsCommand : WWHClientCommand
    {
        public DeleteAllVmsCommand(SessionContext context)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"deleteAllVms\"}]";
        }
    }
}
