/*
 * Handles an exception that nothing else caught. It logs the message and stack trace as fatal and
 * flushes every buffering log4net appender so those entries are written out. It then tells the
 * user in a message box and ends the process.
 */
using log4net;
using System;
using System.Windows.Forms;

namespace JALVIVIK.VPNClient {
    public class CHandleUnhandledException
    {
        /// <summary>
        /// The extra logger parameter means this cannot be attached to AppDomain.UnhandledException
        /// directly; it has to be wrapped in a delegate that supplies the logger.
        /// </summary>
        public static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e, ILog log)
        {
            Exception currentException = (Exception)e.ExceptionObject;
            log.Fatal("Unhandled exception: " + currentException.Message);
            log.Fatal("Unhandled exception Stacktrace: " + currentException.StackTrace);

            // Simple way to flush logging
            foreach (var appender in log4net.LogManager.GetRepository().GetAppenders())
            {
                var bufferingAppender = appender as log4net.Appender.BufferingAppenderSkeleton;
                if (bufferingAppender != null)
                {
                    bufferingAppender.Flush();
                }
            }

            MessageBox.Show("Application crash detected. Closing client!");
            Environment.Exit(0);
        }
    }
}
