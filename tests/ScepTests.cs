using System;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using JALVIVIK.SCEP;
using Xunit;

namespace JALVIVIK.Tests
{
    /// <summary>
    /// ScepManager with the stand-in sscep/openssl and PKI in stubs/.
    /// </summary>
    public class ScepTests
    {
        private const string ScepUrl = "http://localhost:44381/cgi-bin/pkiclient.exe";

        private static string StubBin([CallerFilePath] string source = "")
        {
            return Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(source)), "stubs", "bin");
        }

        // Enrolling the same name again ("Change profile") replaces the certificate.
        [Fact]
        public void RequestCertificate_PutsCertificateWithKeyIntoUserStore()
        {
            var bin = StubBin();
            var cn = "T" + DateTime.Now.ToString("MMddHHmmssf");
            var scep = new ScepManager(ScepUrl, Path.Combine(bin, "sscep.exe"), Path.Combine(bin, "openssl.exe"));

            Assert.Equal(ScepStatus.OK, scep.RequestCertificate(cn));
            Assert.Equal(ScepStatus.OK, scep.RequestCertificate(cn));

            var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadWrite);
            var cert = store.Certificates.Cast<X509Certificate2>().Single(c => c.Subject.Contains(cn));
            store.Remove(cert);
            store.Close();
            Assert.True(cert.HasPrivateKey);
            Assert.Contains("SUB CA", cert.Issuer);
        }

        [Fact]
        public void RequestCertificate_WithoutSscep_FailsOnGetCa()
        {
            var bin = StubBin();
            var scep = new ScepManager(ScepUrl, Path.Combine(bin, "missing", "sscep.exe"), Path.Combine(bin, "openssl.exe"));

            Assert.Equal(ScepStatus.GET_CA_FAILED, scep.RequestCertificate("ABCDEFGHIJKL"));
        }
    }
}
