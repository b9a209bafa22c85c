/*
 * Sends a payload supplied by the caller, with an empty query string and the default extra
 * timeout.
 */
namespace JALVIVIK.WWH.Client
{
    public class InitAckCommand : WWHClientCommand
    {
        public InitAckCommand(SessionContext context, string initResponse)
        {
            this.context = context;
            clientResponse = initResponse;
        }
    }
}
