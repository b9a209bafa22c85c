/*
 * Drives certificate enrolment end to end against the sscep and openssl executables under
 * stubs/bin. A ScepManager requests certificates into the current user's personal store. The
 * settings wizard is clicked through by a timer on its own message loop. A missing sscep path must
 * fail at the CA step. Each test builds a common name from the current time, so TakeCertificates
 * can find its certificates by subject, remove them from the store and hand them back for checks.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using JALVIVIK.SCEP;
using JALVIVIK.SCEP.GUI;
using Microsoft.Win32;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// ScepManager with the stand-in sscep/openssl and PKI in stubs/.
    /// </summary>
    public class ScepTests
    {
        private const string ScepUrl = "http://localhost:44381/cgi-bin/pkiclient.exe";

        /// <summary>
        /// The compiler fills source with this file's path, so two GetDirectoryName calls climb
        /// from tests to the project root; callers must pass no argument or the path is lost.
        /// </summary>
        private static string StubBin([CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source)), "stubs", "bin");
        }

        private static X509Certificate2[] TakeCertificates(string cn)
        {
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Matches on a substring of the whole subject, so a certificate whose CN only contains
            // cn (such as cn + "-old") is taken too; ReadWrite is needed because every match is
            // removed.
            var certs = store.Certificates.Cast<X509Certificate2>().Where(c => c.Subject.Contains(cn)).ToArray();
            foreach (var cert in certs)
                store.Remove(cert);
            store.Close();
            return certs;
        }

        // Enrolling the same name again ("Change profile") replaces the certificate of that name, not one
        // whose name only holds it, and leaves no key file behind.
        [Fact]
        public void RequestCertificate_PutsCertificateWithKeyIntoUserStore()
        {
            var bin = StubBin();
            // T followed by eleven digits, month through tenths of a second, so runs a tenth of a
            // second apart get distinct names.
            var cn = "T" + DateTime.Now.ToString("MMddHHmmssf");
            var scep = new ScepManager(ScepUrl, Path.Combine(bin, "sscep.exe"), Path.Combine(bin, "openssl.exe"));
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "scep-" + cn)).FullName;
            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            // Plants a certificate whose name only holds cn; it must survive both enrolments,
            // which is why two certificates come back below.
            store.Add(WWHTests.MakeCert(dir, cn + "-old", false));
            store.Close();
            Directory.Delete(dir, true);

            Assert.Equal(ScepStatus.OK, scep.RequestCertificate(cn));
            // The second enrolment of the same name must replace the first, not sit beside it.
            Assert.Equal(ScepStatus.OK, scep.RequestCertificate(cn));

            var certs = TakeCertificates(cn);
            Assert.Equal(2, certs.Length);
            var cert = certs.Single(c => c.GetNameInfo(X509NameType.SimpleName, false) == cn);
            Assert.True(cert.HasPrivateKey);
            Assert.Contains("SUB CA", cert.Issuer);
            Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), "awcpcert.p12")));
        }

        // The wizard as the settings page shows it: Next, the code, Next. The request runs on its own thread,
        // and the wizard ends on Success with the certificate installed and its name stored.
        [Fact]
        public void Wizard_EnrolsTheCode()
        {
            var cn = "W" + DateTime.Now.ToString("MMddHHmmssf");
            const string BlxKey = @"HKEY_CURRENT_USER\Software\velretro\blx";
            object kept = Registry.GetValue(BlxKey, "CurrentCN", null);
            var wizard = new BlxScepWizard();
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            int ticks = 0;
            timer.Tick += (s, e) =>
            {
                var next = (Button)wizard.Controls.Find("btnNext", true).Single();
                if (wizard.CurrentStep == ScepStep.Welcome)
                {
                    next.PerformClick();
                    wizard.Controls.Find("tbCommonName", true).Single().Text = cn;
                    next.PerformClick();
                }
                else if (wizard.CurrentStep != ScepStep.Request || ++ticks == 300)
                {
                    // Reached once the step has left Request, or after 300 ticks in it, about 30
                    // seconds at 100 ms; ticks only advances while still in Request because the !=
                    // test short-circuits.
                    timer.Stop();
                    wizard.Close();
                }
            };
            timer.Start();
            try
            {
                wizard.ShowDialog();
                Assert.Equal(ScepStep.Success, wizard.CurrentStep);
                Assert.Equal(cn, Registry.GetValue(BlxKey, "CurrentCN", null));
                Assert.Single(TakeCertificates(cn));
            }
            finally
            {
                // Puts the stored name back as it was, deleting it when there was none before.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\velretro\blx"))
                {
                    if (kept == null) key.DeleteValue("CurrentCN", false);
                    else key.SetValue("CurrentCN", kept);
                }
            }
        }

        [Fact]
        public void RequestCertificate_WithoutSscep_FailsOnGetCa()
        {
            var bin = StubBin();
            // The sscep path points into a directory that does not exist, so the very first step,
            // fetching the CA, has to report GET_CA_FAILED.
            var scep = new ScepManager(ScepUrl, Path.Combine(bin, "missing", "sscep.exe"), Path.Combine(bin, "openssl.exe"));

            Assert.Equal(ScepStatus.GET_CA_FAILED, scep.RequestCertificate("ABCDEFGHIJKL"));
        }
    }
}
