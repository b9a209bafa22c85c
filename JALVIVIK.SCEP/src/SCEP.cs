/*
 * Enrolls a certificate for a common name over SCEP by running an sscep executable and an OpenSSL
 * executable as child processes, passing data between them through fixed files in the user's temp
 * folder. RequestCertificate runs the steps in a fixed order: remove old files, fetch the CA
 * certificates, write a CSR config, create a key and CSR, enroll, verify the issued certificate's
 * chain, then bundle key and certificate into a PKCS#12 file and add it to the current user's
 * personal store. Each step reports failure as false, which RequestCertificate turns into a
 * ScepStatus before cleaning up. GetCa also sets v3Mode and the per-role CA paths that later steps
 * read, so it must run first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JALVIVIK.SCEP
{
    /// <summary>
    /// Result of RequestCertificate: OK only when every step passed, otherwise the first step that
    /// failed; CSR_FAILED covers both the config-file step and the key and CSR step.
    /// </summary>
    public enum ScepStatus
    {
        OK,
        GET_CA_FAILED,
        CSR_FAILED,
        ENROLL_FAILED,
        INIT_FAILED,
        IMPORT_FAILED,
        CERTIFICAT_INVALID
    }

    public enum ScepStep
    {
        Welcome,
        Setup,
        Request,
        Error,
        Success
    }

    /// <summary>
    /// All working files have fixed names in the temp folder, so requests in this or another
    /// instance share them and must run one at a time.
    /// </summary>
    public class ScepManager
    {
        /// <summary>
        /// Thumbprint of the expected CA certificate.
        /// </summary>
        private const string pkiv2Thumbprint = "b794b571c522337c54e2b322af3bfd2836038944";

        private String opensslExc = String.Empty;
        private String sscepExc = String.Empty;
        private String scepUrl = String.Empty;

        /// <summary>
        /// Set by GetCa when sscep wrote numbered CA files instead of one file;
        /// CreateLocalCSRConfigFile, EnrollCertificate and CheckCertificate read it to choose their
        /// multi-certificate variant.
        /// </summary>
        private bool v3Mode = false;

        private log4net.ILog log = log4net.LogManager.GetLogger(typeof(ScepManager));
        private string caFile = Path.GetTempPath() + "awcpscepca.pem";
        /// <summary>
        /// These start equal to caFile and only change when GetCa sorts the numbered files into
        /// roles by their subjects.
        /// </summary>
        private string caFileV3 = Path.GetTempPath() + "awcpscepca.pem";
        private string subCaFileV3 = Path.GetTempPath() + "awcpscepca.pem";
        private string ra1FileV3 = Path.GetTempPath() + "awcpscepca.pem";
        private string ra2FileV3 = Path.GetTempPath() + "awcpscepca.pem";
        private string privateKeyFile = Path.GetTempPath() + "awcpsceppk.pem";
        private string csrFile = Path.GetTempPath() + "awcpscepcsr.pem";
        private string certFile = Path.GetTempPath() + "awcpscepcert.pem";
        private string csrConfigFile = Path.GetTempPath() + "awcpscepconfig.txt";

        private string p12File = Path.GetTempPath() + "awcpcert.p12";

        /// <summary>
        /// Used both to export the PKCS#12 file and to load it back in ImportCertificate, so the
        /// two uses must match.
        /// </summary>
        private string passphrase = "PLACEHOLDER_P12_PASSPHRASE";

        /// <summary>
        /// Nothing here is checked; a wrong executable path only shows up when Process.Start
        /// throws, which the step methods catch and turn into false.
        /// </summary>
        public ScepManager(String scepUrl, String sscepExc, String opensslExc)
        {

            this.scepUrl = scepUrl;
            this.sscepExc = sscepExc;
            this.opensslExc = opensslExc;
        }

        void Init()
        {
            // Setting an empty value removes CLASSICSCEP from this process's environment, which
            // the sscep and OpenSSL children started later inherit.
            Environment.SetEnvironmentVariable("CLASSICSCEP", string.Empty);
        }

        public void CleanUp()
        {
            // File.Delete does nothing for a missing file, so CleanUp can run at the start of a
            // request before any of these files exist.
            File.Delete(caFile);
            File.Delete(privateKeyFile);
            File.Delete(csrFile);
            File.Delete(certFile);
            File.Delete(csrConfigFile);
            File.Delete(p12File);
        }

        public bool GetCa()
        {
            log.Info("Getting CA...");
            Process p = new Process();
            p.StartInfo.FileName = sscepExc;
            // The checks below accept either a single file at caFile or four numbered files
            // caFile-0 to caFile-3; -v makes sscep print detail that is logged.
            p.StartInfo.Arguments = string.Format("getca -u {0} -c \"{1}\" -v", scepUrl, caFile);
            p.StartInfo.WorkingDirectory = "";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;

            try
            {
                log.InfoFormat("Starting sscep with arguments {0}", p.StartInfo.Arguments);
                p.Start();
                string stdout = string.Empty;
                // Reading while the child runs keeps the redirected output pipe from filling and
                // stalling sscep; whatever is left after exit is read by ReadToEnd.
                while (!p.HasExited)
                {
                    stdout = stdout + p.StandardOutput.ReadLine() + "\r\n";
                }
                p.WaitForExit();
                stdout = stdout + p.StandardOutput.ReadToEnd();
                log.Info("Getting CA output: " + stdout);
            }
            catch (Exception ex)
            {
                log.Error("Getting CA failed: " + ex.Message);
                return false;
            }

            // Single-file case: the certificate must match the pinned thumbprint; Thumbprint is
            // upper-case hex, so it is lowered before the comparison.
            if (File.Exists(caFile))
            {
                try
                {
                    var cert = new X509Certificate2(caFile);
                    if (cert.Thumbprint.ToLower() != pkiv2Thumbprint)
                    {
                        log.Error("CA has wrong thumbrint!");
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("CA parse error: " + ex.Message);
                    return false;
                }
            }
            else if (File.Exists(caFile + "-0"))
            {
                v3Mode = true;

                if (!File.Exists(caFile + "-0") || !File.Exists(caFile + "-1") || !File.Exists(caFile + "-2") || !File.Exists(caFile + "-3"))
                {
                    log.Error("CA files missing!");
                    return false;
                }

                // Each numbered file is given a role by a case-sensitive substring of its subject,
                // tested as RA, then SUB, then Root, so a subject holding two of these takes the
                // first. RA files at -0 or -2 go to ra1FileV3 and at -1 or -3 to ra2FileV3.
                // Example: RA, RA, Root, SUB in order gives ra1 = -0, ra2 = -1, caFileV3 = -2,
                // subCaFileV3 = -3. A subject matching none leaves every path unchanged.
                var cert = new X509Certificate2(caFile + "-0");
                if (cert.Subject.Contains("RA"))
                {
                    ra1FileV3 = caFile + "-0";
                }
                else if (cert.Subject.Contains("SUB"))
                {
                    subCaFileV3 = caFile + "-0";
                }
                else if (cert.Subject.Contains("Root"))
                {
                    caFileV3 = caFile + "-0";
                }

                cert = new X509Certificate2(caFile + "-1");
                if (cert.Subject.Contains("RA"))
                {
                    ra2FileV3 = caFile + "-1";
                }
                else if (cert.Subject.Contains("SUB"))
                {
                    subCaFileV3 = caFile + "-1";
                }
                else if (cert.Subject.Contains("Root"))
                {
                    caFileV3 = caFile + "-1";
                }

                cert = new X509Certificate2(caFile + "-2");
                if (cert.Subject.Contains("RA"))
                {
                    ra1FileV3 = caFile + "-2";
                }
                else if (cert.Subject.Contains("SUB"))
                {
                    subCaFileV3 = caFile + "-2";
                }
                else if (cert.Subject.Contains("Root"))
                {
                    caFileV3 = caFile + "-2";
                }

                cert = new X509Certificate2(caFile + "-3");
                if (cert.Subject.Contains("RA"))
                {
                    ra2FileV3 = caFile + "-3";
                }
                else if (cert.Subject.Contains("SUB"))
                {
                    subCaFileV3 = caFile + "-3";
                }
                else if (cert.Subject.Contains("Root"))
                {
                    caFileV3 = caFile + "-3";
                }
            }
            else
            {
                // Neither the single file nor the numbered set was produced.
                log.Error("CA file missing!");
                return false;
            }
            log.Info("Getting CA... OK");
            return true;
        }

        /// <summary>
        /// Each step reads the files the step before it wrote (config, then key and CSR, then
        /// certificate, then p12), so the order cannot change; the chain check precedes the import
        /// so only a certificate that passes it reaches the store.
        /// </summary>
        public ScepStatus RequestCertificate(String commonName)
        {
            log.InfoFormat("Request new certificate for {0}", commonName);
            // Removing leftovers first keeps a key, certificate or p12 from an earlier run from
            // passing this run's File.Exists checks.
            CleanUp();
            Init();
            if (!GetCa())
            {
                CleanUp();
                return ScepStatus.GET_CA_FAILED;
            }

            if (!CreateLocalCSRConfigFile(commonName))
            {
                CleanUp();
                return ScepStatus.CSR_FAILED;
            }

            if (!CreateLocalCSRFile(commonName))
            {
                CleanUp();
                return ScepStatus.CSR_FAILED;
            }

            if (!EnrollCertificate(commonName))
            {
                CleanUp();
                return ScepStatus.ENROLL_FAILED;
            }

            if (!CheckCertificate())
            {
                CleanUp();
                return ScepStatus.CERTIFICAT_INVALID;
            }

            if (!ImportCertificate(commonName))
            {
                CleanUp();
                return ScepStatus.IMPORT_FAILED;
            }

            CleanUp();

            return ScepStatus.OK;
        }

        private bool CreateLocalCSRConfigFile(String commonName)
        {
            log.Info("Creating local csr config file...");
            // The template comes from the embedded resources; string.Format puts commonName at
            // {0}, so any literal braces in the template must be written doubled.
            ResourceManager rm = new ResourceManager("JALVIVIK.SCEP.Properties.Resources", Assembly.GetExecutingAssembly());
            string config = string.Empty;
            if (v3Mode)
            {
                config = rm.GetString("SCEP_CONFIG_FILE_V3", CultureInfo.CurrentCulture);
            } else
            {
                config = rm.GetString("SCEP_CONFIG_FILE", CultureInfo.CurrentCulture);
            }
            var filecontent = string.Format(config, commonName);

            try
            {
                File.WriteAllText(csrConfigFile, filecontent);
            }
            catch (Exception ex)
            {
                log.Error("Can't write csr config file: " + ex.Message);
                return false;
            }
            log.Info("Creating local csr config file... OK");
            return true;
        }

        private bool CreateLocalCSRFile(String commonName)
        {
            log.Info("Creating local csr...");
            Process p = new Process();
            p.StartInfo.FileName = opensslExc;

            // OpenSSL creates a fresh 2048-bit RSA key with the CSR; -nodes leaves the key
            // unencrypted so sscep and the later pkcs12 export can read it without a passphrase.
            p.StartInfo.Arguments = string.Format("req -config \"{0}\" -newkey rsa:2048 -keyout \"{1}\" -out \"{2}\" -nodes", csrConfigFile, privateKeyFile, csrFile);
            p.StartInfo.WorkingDirectory = "";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;

            try
            {
                p.Start();
                // The output is read only to drain the pipe; success is judged solely by both
                // files existing, which after CleanUp means this run wrote them.
                p.WaitForExit();
                p.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
                log.Error("Creating local csr file failed: " + ex.Message);
                return false;
            }

            if (!File.Exists(privateKeyFile))
            {
                log.Error("Private key file missing!");
                return false;
            }

            if (!File.Exists(csrFile))
            {
                log.Error("CSR file missing!");
                return false;
            }

            log.Info("Creating local csr... ok");
            return true;
        }

        private bool EnrollCertificate(String commonName)
        {
            log.Info("Enroll certificate...");
            Process p = new Process();
            p.StartInfo.FileName = sscepExc;

            if (v3Mode)
            {
                // In v3Mode the two RA certificates go to -c and -e; otherwise the single CA file
                // is used for -c. Both variants ask for 3DES encryption and SHA-256 signing and
                // write the issued certificate to certFile.
                p.StartInfo.Arguments = string.Format("enroll -u {0} -E 3des -S sha256 -c \"{1}\" -e \"{2}\" -k \"{3}\" -r \"{4}\" -l \"{5}\" -v", scepUrl, ra1FileV3, ra2FileV3, privateKeyFile, csrFile, certFile);
            }
            else
            {
                p.StartInfo.Arguments = string.Format("enroll -u {0} -E 3des -S sha256 -c \"{1}\" -k \"{2}\" -r \"{3}\" -l \"{4}\" -v", scepUrl, caFile, privateKeyFile, csrFile, certFile);
            }
            p.StartInfo.WorkingDirectory = "";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;

            try
            {
                p.Start();
                string stdout = string.Empty;
                while (!p.HasExited)
                {
                    // ReadToEnd blocks until sscep closes its output, so this normally collects
                    // the whole output in one pass.
                    stdout += p.StandardOutput.ReadToEnd();
                }
                p.WaitForExit();

                // The result is taken from sscep's printed pkistatus: FAILURE, or output with no
                // SUCCESS marker at all, returns false without a log entry.
                if (stdout.Contains("pkistatus: FAILURE"))
                {
                    return false;
                }
                else if (!stdout.Contains("pkistatus: SUCCESS"))
                {
                    return false;
                }

            }
            catch (Exception ex)
            {
                log.Error("Failed to enroll certificate: " + ex.Message);
                return false;
            }

            if (!File.Exists(certFile))
            {
                log.Error("Failed to enroll certificate. File missing!");
                return false;
            }

            log.Info("Enroll certificate... ok");
            return true;
        }

        private bool ImportCertificate(String commonName)
        {
            log.Info("Import certificate...");
            Process p = new Process();
            p.StartInfo.FileName = opensslExc;
            // Combines the unencrypted key and the issued certificate into one PKCS#12 file
            // protected by passphrase.
            p.StartInfo.Arguments = string.Format("pkcs12 -export -out \"{0}\" -inkey \"{1}\" -in \"{2}\" -passout pass:{3}", p12File, privateKeyFile, certFile, passphrase);
            p.StartInfo.WorkingDirectory = "";
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.CreateNoWindow = true;
            p.StartInfo.RedirectStandardOutput = true;

            try
            {
                p.Start();
                p.WaitForExit();
                p.StandardOutput.ReadToEnd();
            }
            catch (Exception ex)
            {
                log.Error("Creating local p12 file failed: " + ex.Message);
                return false;
            }

            if (!File.Exists(p12File))
            {
                log.Error("p12 file missing!");
                return false;
            }

            X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);

                // The new certificate is loaded first, so a p12 that fails to load keeps the old one.
                var realCert = new X509Certificate2(p12File, passphrase, X509KeyStorageFlags.PersistKeySet);
                // Every certificate whose simple name equals commonName exactly, with case
                // mattering, is removed, so after the add the store holds one certificate for that
                // name.
                foreach (var cert in new X509Certificate2Collection(store.Certificates))
                {
                    if (cert.GetNameInfo(X509NameType.SimpleName, false) == commonName)
                    {
                        store.Remove(cert);
                    }
                }
                // realCert was loaded with PersistKeySet, so its private key stays in the key
                // store after CleanUp deletes the p12 file.
                store.Add(realCert);
            }
            catch (Exception ex)
            {

                log.Error("Can't import certificate into store: " + ex.Message);
                return false;
            }
            finally
            {
                // Runs on every path, including when loading or adding throws.
                store.Close();
            }
            log.Info("Import certificate... ok");
            return true;
        }

        private bool CheckCertificate()
        {
            X509Certificate2 ca;
            // In v3Mode the certificate finally held in ca and added to the chain's extra store is
            // the one loaded from subCaFileV3.
            if (!v3Mode)
            {
                ca = new X509Certificate2(caFile);
            } else
            {
                ca = new X509Certificate2(caFileV3);
                ca = new X509Certificate2(subCaFileV3);
            }
            
            X509Certificate2 cert = new X509Certificate2(certFile);

            // A NotBefore later than the local clock would fail the validity check, so the thread
            // sleeps until about 5 seconds past it. Example: NotBefore 12.3 s ahead gives
            // (int)(17.3) = 17, times 1000 = 17000 ms.
            if (DateTime.Now < cert.NotBefore)
            {
                System.Threading.Thread.Sleep((int)(cert.NotBefore.Subtract(DateTime.Now).TotalSeconds + 5) * 1000);
            }

            // VerificationTime is read after any sleep. Revocation is not checked, a zero
            // retrieval timeout avoids fetching anything over the network, and
            // AllowUnknownCertificateAuthority lets Build succeed when the root is not in the
            // machine's trusted stores.
            var chain = new X509Chain
            {
                ChainPolicy =
                {
                    RevocationMode = X509RevocationMode.NoCheck,
                    RevocationFlag = X509RevocationFlag.ExcludeRoot,
                    VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority,
                    VerificationTime = DateTime.Now,
                    UrlRetrievalTimeout = new TimeSpan(0, 0, 0),
                    ExtraStore =
                    {
                        ca
                    }
                }
            };
            return chain.Build(cert);
        }
    }
}
