/*
 * Sends a push call to extendVm with both integers as JSON strings, so vmId 7 and duration 2
 * become "vmId":"7","duration":"2".
 */
namespace JALVIVIK.WWH.Client
{
    public class ExtendVmCommand : WWHClientCommand
    {
        public ExtendVmCommand(SessionContext context, int vmId, int duration)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"extendVm\",\"vmId\":\"" + vmId + "\",\"duration\":\"" + duration + "\"}]";
        }
    }
}
