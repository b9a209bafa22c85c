/*
 * Launches Internet Explorer with a given URL. The path is built from the 32-bit Program Files
 * folder, and the working directory from HOMEDRIVE plus HOMEPATH. All three are read once in the
 * constructor. Each Start call replaces the Process object kept from the previous call.
 */
using JALVIVIK.WWH.Client;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using log4net;

namespace JALVIVIK.VPNClient
{
    class iexplore
    {
        private ILog log = LogManager.GetLogger(typeof(iexplore));
        private string strProgramsPath;
        private string strHomeDrive;
        private string strHomePath;
        private Process oIExplorerBin;

        public iexplore() {
            strProgramsPath = ProgramFilesx86();
            strHomeDrive = Environment.GetEnvironmentVariable("HOMEDRIVE");
            strHomePath = Environment.GetEnvironmentVariable("HOMEPATH");

            log.Debug("Programfile are located at: " + strProgramsPath);
            log.Debug("Homedrive is: " + strHomeDrive);
            log.Debug("Homepath is: " + strHomePath);

        }


        public bool Start(string url) {
            bool iExplRet = false;
            if (oIExplorerBin != null)
                oIExplorerBin.Dispose();
            oIExplorerBin = new Process();
            oIExplorerBin.StartInfo.FileName = strProgramsPath + "\\Internet Explorer\\iexplore.exe";

            log.Debug("File: " + oIExplorerBin.StartInfo.FileName);

            oIExplorerBin.StartInfo.Arguments = url;

            log.Debug("Arguments:  " + oIExplorerBin.StartInfo.Arguments);

            oIExplorerBin.StartInfo.WorkingDirectory = strHomeDrive + strHomePath;

            log.Debug("Working dir is: " + oIExplorerBin.StartInfo.WorkingDirectory);

            oIExplorerBin.StartInfo.CreateNoWindow = false;
            try
            {
                // The result is assigned inside the test, so false is returned both when Start
                // reports no new process and when a Win32Exception, such as a missing executable,
                // is caught.
                if (iExplRet = oIExplorerBin.Start())
                {
                    log.Info("Internet Explorer started with url " + url);
                }
                else
                {
                    log.Error("Failed to start Internet Explorer");
                }
            }
            catch (Win32Exception ex)
            {
                log.Info("Exception occured: ", ex);
            }


            return iExplRet;
        }

        private static string ProgramFilesx86() {
            // An 8-byte pointer means a 64-bit process. PROCESSOR_ARCHITEW6432 is set for a 32-bit
            // process on 64-bit Windows. In either case the x86 folder holds 32-bit programs;
            // otherwise ProgramFiles is used.
            if ((8 == IntPtr.Size) 
                || (!String.IsNullOrEmpty(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432")))) {
                return Environment.GetEnvironmentVariable("ProgramFiles(x86)");
            }
            return Environment.GetEnvironmentVariable("ProgramFiles");
        }
    }
}
