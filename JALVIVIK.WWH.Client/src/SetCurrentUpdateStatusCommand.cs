/*
 * Sends a push call to setUpdateStatus with both integers as bare JSON numbers, so status 2 and
 * progress 40 give "currentStatus":2,"progress":40.
 */
namespace JALVIVIK.WWH.Client
{
    public class SetCurrentUpdateStatusCommand : WWHClientCommand
    {
        public SetCurrentUpdateStatusCommand(SessionContext context, int currentStatus, int progress)
        {
            this.context = context;
            queryString = "?push=1";
            clientResponse = "[{\"action\":\"call\",\"function\":\"setUpdateStatus\",\"currentStatus\":" + currentStatus +",\"progress\":"+ progress + "}]";
        }
    }
}
