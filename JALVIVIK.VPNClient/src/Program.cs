/*
 * Starts the client: it configures logging, reads the --start-minimized switch, refuses to run a
 * second instance, logs system details and ends any openvpn process left by an earlier session. It
 * then shows the main dialog in a loop. A language change sets the restart flag and closes the
 * dialog, so the loop builds a fresh dialog under the newly chosen culture; any other close leaves
 * the flag false and ends the program.
 */
namespace JALVIVIK.VPNClient
{
    using System;
    using System.Windows.Forms;
	using log4net;
    using log4net.Config;
    using System.Linq;
    using System.Globalization;
    using System.Threading;

    static class Program
    {
        const string START_MINIMIZED = "start-minimized";
        const string ARG_PREFIX = "--";

        static ILog log = LogManager.GetLogger(typeof(Program));
        /// <summary>
        /// Restart flag shared by Main's loop and LanguageChangedEventHandler; true means build the
        /// dialog again after it closes.
        /// </summary>
        static bool doNotExit = true;

        static DlgVPNClient dlgVPNClient = null;

        [STAThread]
        static void Main()
        {
            XmlConfigurator.Configure();
            ILog log = LogManager.GetLogger(typeof(Program));

            bool bStartMinimized = false;

            log.Info("");
            log.Info("*********************************************************************");


            // process any args
            string[] args = System.Environment.GetCommandLineArgs();
            if (args.Contains(ARG_PREFIX + START_MINIMIZED))
            {
                bStartMinimized = true;
            }

            
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

            // IntPtr.Size is 8 in a 64-bit process and 4 in a 32-bit one.
            log.InfoFormat("VPN Client started, 64bit: {0}", (IntPtr.Size == 8) ? "yes" : "no");
			log.InfoFormat("Version: {0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            if (GlobalContext.IsSoftwareCertificateDisabled())
            {
                log.Info("Software certificates disabled");
            }

            if (!SingleInstance.Check())
            {
                log.Warn("Another instance is  already running");
                return;
            }
            new ServiceHelper().DumpSystemToLog();
            // Runs before any dialog exists, so a process ID saved by an earlier session is dealt
            // with before a new connection can start.
            OVProcessCleanup.KillByID();
            do
            {
                // GetUserLanguage() reads the language the user picked from the dropdown box; empty if it was never changed
                string language = GetUserLanguage();
                log.Info("OS culture: " + Application.CurrentCulture.ToString());
                log.Info("User selected culture: " + language);
                if (language.Length != 0)
                {
                    // CreateSpecificCulture turns a neutral name such as "de" into a specific
                    // culture such as "de-DE"; setting both cultures makes formatting and resource
                    // lookup follow the choice.
                    Thread.CurrentThread.CurrentCulture = CultureInfo.CreateSpecificCulture(language);
                    Thread.CurrentThread.CurrentUICulture = CultureInfo.CreateSpecificCulture(language);
                }

                dlgVPNClient = new DlgVPNClient(bStartMinimized);

                // Cleared before Run so that a normal close ends the loop; only the language
                // handler sets it again while the dialog is open.
                doNotExit = false;
                dlgVPNClient.LanguageChangedEvent += LanguageChangedEventHandler;

                // Blocks until the dialog closes.
                Application.Run(dlgVPNClient);
                log.Info("Restarting dialog");
            }
            while (doNotExit);

            log.Info("Application exiting!");
        }

        public static void LanguageChangedEventHandler(object sender, EventArgs e)
        {
            // doNotExit - defind as restart flag!
            doNotExit = true;
            // Closing the dialog makes Application.Run return in Main, which then sees the flag
            // and loops.
            dlgVPNClient.Close();
        }

	    private static string GetUserLanguage()
	    {
		    string lang = "";
		    try
		    {
                // GetValue returns null when the key is missing and the empty default when only
                // the value is missing; either way, and on any exception, the result is an empty
                // string, which Main treats as keeping the OS culture.
                object ob = Microsoft.Win32.Registry.GetValue("HKEY_CURRENT_USER\\Software\\MELLARA\\Client", "Language", "");
			    if (ob != null)
			    {
				    lang = ob.ToString();
			    }
		    }
		    catch (Exception)
		    {
			    
		    }
            return lang;
	    }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
			CHandleUnhandledException.CurrentDomain_UnhandledException(sender, e, log);
        }
    }
}
