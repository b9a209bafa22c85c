/*
 * Posts the body [] with ?init=1 and allows only 10000 ms beyond the server delay.
 */
namespace  JALVIVIK.WWH.Client
{
    public class InitCommand : WWHClientCommand
    {
        public InitCommand(SessionContext context)
        {
            this.context = context;
            queryString = "?init=1";
            addDelay = 10000;
        }
    }
}
