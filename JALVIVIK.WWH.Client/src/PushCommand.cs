/*
 * A command whose constructor sets no context, query string or payload.
 */
using log4net;

namespace JALVIVIK.WWH.Client
{
    public class PushCommand : WWHClientCommand
    {
        
        public PushCommand()
        {
        }

        
    }
}
