/*
 * Reads only the first command-line argument and passes it to one TapManager operation: cleanup,
 * cleanup of all, check-and-repair, or check. With no arguments it prints usage text and exits
 * before calling the manager.
 */
using JALVIVIK.VPN.TAP;
namespace JALVIVIK.VPNClient
{
    class Program
    {
        static void Main(string[] args )
        {
            log4net.Config.XmlConfigurator.Configure();
            System.Console.Out.WriteLine("Updating network adapter. Please do not close this application!");
            System.Console.Out.WriteLine("Please wait...");
            TapManager tapManager=new TapManager();
            if (args.Length == 0)
            {
                System.Console.WriteLine("TapRepair Tool by Northwind Labs");
                System.Console.WriteLine("Please use -repair to check for errors and repair the adapter");
                System.Console.WriteLine("Please use -cleanup to delete the tap adapter for this product");
                System.Console.WriteLine("Please use -check to look for errors");
                return;
            }
            // Matching below is exact and case-sensitive, so a mode such as "-Repair" is echoed
            // here but runs nothing. Any arguments after the first are ignored.
            System.Console.WriteLine("Using mode: "+args[0]);

            
            // There is no return here, but control falls through to comparisons that cannot match
            // "-cleanup", so only CleanUp runs.
            if (args[0] == "-cleanup")
            {
                tapManager.CleanUp();
            }
            if (args[0] == "-cleanupall")
            {
                tapManager.CleanUpAll();
                return;
            }
            if (args[0] == "-repair")
            {
                tapManager.CheckAndRepair();
                return;
            }
            if (args[0] == "-check")
            {
                tapManager.Check();
                return;
            }
        }
    }
}
