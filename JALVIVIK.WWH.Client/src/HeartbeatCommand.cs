/*
 * Posts the body [] with an empty query string, keeping every base default.
 */
namespace JALVIVIK.WWH.Client
{
    public class HeartbeatCommand : WWHClientCommand
    {
        public HeartbeatCommand(SessionContext context)
        {
            this.context = context;
        }
    }
}
