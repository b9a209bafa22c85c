using System;
using System.IO;
using log4net;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Keeps a lock on a file in the temp folder for the life of the process; a second instance
    /// cannot take the lock. The lock is released by the system when the process ends, however it
    /// ends.
    /// </summary>
    public static class SingleInstance
    {
        private static ILog log = LogManager.GetLogger(typeof(SingleInstance));
        private static FileStream lockFile = null;

        /// <summary>
        /// False when another instance holds the lock.
        /// </summary>
        public static bool Check()
        {
            if (lockFile != null)
            {
                return true;
            }
            string path = Path.Combine(Path.GetTempPath(), "JALVIVIK.VPNClient.lock");
            FileStream stream = null;
            try
            {
                stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                stream.Lock(0, 1);
                lockFile = stream;
                return true;
            }
            catch (IOException e)
            {
                log.Info("Instance lock " + path + " is held: " + e.Message);
                if (stream != null)
                {
                    stream.Close();
                }
                return false;
            }
        }
    }
}
