/*
 * Sends a push call to deleteVm with the id as a JSON string, so vmId 7 is sent as "vmId":"7".
 */
namespace JALVIVIK.WWH.Client
{
    public class DeleteVmCommand : WWHClientCommand
    {
        public DeleteVmCommand(SessionContext context, int vmId)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"deleteVm\",\"vmId\":\"" + vmId + "\"}]";
        }
    }
}
