/*
 * Runs the client as separate processes or builds its pages in the test process, then checks the
 * single-instance lock, the proxy settings round trip, connecting without a TAP adapter and saving
 * a language. Each test puts back what it changes in finally blocks: registry values, a password
 * file in HOME and global page state. This matters because GlobalContext and the registry are
 * shared by all tests.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Resources;
using System.Threading;
using System.Windows.Forms;
using JALVIVIK.VPNClient;
using Microsoft.Win32;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// The client's start, its VPN page and its settings page. Needs a display (xvfb), the
    /// seeded registry (stubs/seed-registry) and the native stand-ins (LD_LIBRARY_PATH=stubs/lib).
    /// Runs outside a private network namespace, where no TAP adapter can be made.
    /// </summary>
    public class ClientTests
    {
        private static readonly ResourceManager Texts = new ResourceManager("JALVIVIK.VPNClient.Language", typeof(MainControl).Assembly);
        /// <summary>
        /// The registry value that the language test saves, reads back and restores.
        /// </summary>
        private const string LanguageKey = "HKEY_CURRENT_USER\\Software\\MELLARA\\Client";

        private static T Find<T>(Control parent, string name) where T : Control
        {
            return (T)parent.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// While one instance runs, a second start of the client ends by itself.
        /// </summary>
        [Fact]
        public void SecondStart_Ends()
        {
            // Each run gets its own temp directory, passed to both processes through the
            // environment, so they share one lock file that no other run touches.
            string temp = Path.Combine(Path.GetTempPath(), "clienttests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            using (Process first = StartClient(temp))
            {
                try
                {
                    // Polls up to 300 times at 100 ms, about 30 seconds, for the first instance to
                    // hold the lock; if it never does, the second start goes ahead anyway.
                    for (int i = 0; i < 300 && !IsLocked(Path.Combine(temp, "JALVIVIK.VPNClient.lock")); i++)
                        Thread.Sleep(100);
                    using (Process second = StartClient(temp))
                    {
                        // Waits up to 60 seconds; a second process still running is killed so it
                        // cannot outlive the test, and the assertion then fails.
                        bool ended = second.WaitForExit(60000);
                        if (!ended)
                            second.Kill();
                        Assert.True(ended, "the second instance kept running");
                    }
                    Assert.False(first.HasExited);
                }
                finally
                {
                    if (!first.HasExited)
                        first.Kill();
                    Directory.Delete(temp, true);
                }
            }
        }

        private static Process StartClient(string temp)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "JALVIVIK.VPNClient.exe");
            // Under Mono the exe is run through the mono host with its path quoted; otherwise it
            // starts directly with no arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            var psi = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\"" : "");
            psi.UseShellExecute = false;
            // All three variables are set so the temp path points at the test directory whichever
            // one the runtime reads.
            psi.EnvironmentVariables["TMPDIR"] = temp;
            psi.EnvironmentVariables["TMP"] = temp;
            psi.EnvironmentVariables["TEMP"] = temp;
            return Process.Start(psi);
        }

        private static bool IsLocked(string path)
        {
            if (!File.Exists(path))
                return false;
            try
            {
                // Any IOException, from opening or from locking the first byte, counts as locked;
                // a lock that succeeds is released at once and means the file is free.
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
                {
                    stream.Lock(0, 1);
                    stream.Unlock(0, 1);
                    return false;
                }
            }
            catch (IOException)
            {
                return true;
            }
        }

        /// <summary>
        /// Proxy settings saved by SettingsManager load again, the password through usrhelpr.
        /// </summary>
        [Fact]
        public void ProxySettings_SaveAndLoad()
        {
            string passwordFile = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? ".", ".usrhelpr-proxy");
            // The existing password file is kept in memory and written back afterwards, or deleted
            // if there was none.
            byte[] kept = File.Exists(passwordFile) ? File.ReadAllBytes(passwordFile) : null;
            // A unique key per run isolates the saved settings; the finally block strips the hive
            // prefix to delete the whole subtree.
            string key = "HKEY_CURRENT_USER\\Software\\velretro\\ClientTests" + Guid.NewGuid().ToString("N");
            try
            {
                SettingsManager sm = new SettingsManager(key, "");
                VPNClientParameters saved = sm.Load();
                saved.bProxy = true;
                saved.strProxyNameIP = "proxy.example";
                saved.strProxyPort = "3128";
                saved.strUsername = "DOMAIN\\bob";
                // Non-ASCII characters check that the password survives encoding on the way out
                // and back.
                saved.strPassword = "pässwörd";
                saved.strMethod = "basic";
                sm.Save(saved);

                VPNClientParameters loaded = new SettingsManager(key, "").Load();
                Assert.True(loaded.bProxy);
                Assert.Equal("proxy.example", loaded.strProxyNameIP);
                Assert.Equal("3128", loaded.strProxyPort);
                Assert.Equal("DOMAIN\\bob", loaded.strUsername);
                Assert.Equal("pässwörd", loaded.strPassword);
                Assert.Equal("basic", loaded.strMethod);
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(key.Substring("HKEY_CURRENT_USER\\".Length), false);
                if (kept != null)
                    File.WriteAllBytes(passwordFile, kept);
                else
                    File.Delete(passwordFile);
            }
        }

        /// <summary>
        /// Connect checks the TAP adapter first: without one (and no way to install it outside a
        /// private network namespace) the page shows the TAP error and OpenVPN is not started.
        /// </summary>
        [Fact]
        public void Connect_WithoutTap_ShowsTapErrorAndStartsNoEngine()
        {
            // Cleared first so the final null check shows that this connect attempt created no
            // engine.
            GlobalContext.VpnEngine = null;
            using (MainControl page = new MainControl())
            {
                page.InvokeConnect();
                ClientError error = null;
                // The error arrives later, so the handler is polled for up to about ten seconds in
                // 100 ms steps.
                for (int i = 0; i < 100 && error == null; i++)
                {
                    Thread.Sleep(100);
                    error = ClientErrorHandler.GetCurrentError();
                }
                Assert.NotNull(error);
                Assert.Equal(ClientErrorType.Tap, error.Type);
                Assert.Equal(Texts.GetString("TapInstallFailed"), error.Message);
                Assert.Null(GlobalContext.VpnEngine);
                Assert.False(page.IsOpenVPNActive);
                // Reset so later tests that read the current error do not see it.
                ClientErrorHandler.ResetError(ClientErrorType.Tap);
            }
        }

        /// <summary>
        /// Saving another language on the settings page stores it and raises LanguageChangedEvent,
        /// on which Program builds the window again.
        /// </summary>
        [Fact]
        public void SavingAnotherLanguage_RaisesLanguageChanged()
        {
            object kept = Registry.GetValue(LanguageKey, "Language", null);
            // Storing en-EN first makes choosing index 0, stored as de-DE, a real change that
            // raises the event.
            Registry.SetValue(LanguageKey, "Language", "en-EN");
            // Set before the window is built, so it opens on the tab holding ConfigControl; put
            // back to 0 in the finally block.
            GlobalContext.CurrentTab = 1;
            DlgVPNClient dialog = new DlgVPNClient(false);
            try
            {
                bool raised = false;
                dialog.LanguageChangedEvent += (s, e) => raised = true;
                dialog.Show();
                // Processes pending messages so the shown window finishes building its pages
                // before controls are looked up.
                Application.DoEvents();

                ComboBox language = Find<ComboBox>(GlobalContext.ConfigControl, "cbLanguage");
                language.SelectedIndex = 0;
                Find<Button>(GlobalContext.ConfigControl, "btnSave").PerformClick();

                Assert.True(raised);
                Assert.Equal("de-DE", Registry.GetValue(LanguageKey, "Language", null));
            }
            finally
            {
                GlobalContext.VpnControl.StopWWH();
                dialog.Dispose();
                GlobalContext.CurrentTab = 0;
                // A missing value is written back as an empty string rather than deleted.
                Registry.SetValue(LanguageKey, "Language", kept ?? "");
            }
        }
    }
}
