/*
 * Decides whether a server certificate is accepted, with the signature of a remote certificate
 * validation callback. It builds a fresh chain from the certificates the server sent plus two
 * bundled authorities, with no revocation checks and unknown roots allowed. It then requires the
 * thumbprint of one of two bundled authorities somewhere in the built chain. When neither is
 * found, the shared static allowSSLIntercept flag decides: when it is set, the system's own policy
 * verdict applies; when it is unset, the certificate is refused.
 */
using log4net;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace JALVIVIK.WWH.Client
{
    public static class SSLVerification
    {
        /// <summary>
        /// Static, so it applies to every validation in the process until it is changed.
        /// </summary>
        public static bool allowSSLIntercept = false;
        private static ILog log = LogManager.GetLogger(typeof(SSLVerification));

        public static bool ValidateRemoteCertificate(Object sender, X509Certificate certificate, X509Chain chain,
                                              System.Net.Security.SslPolicyErrors policyErrors)
        {
            // The bundled certificates are loaded again on every call.
            X509Certificate2 velretro_st_ca_chain = new X509Certificate2(Resources.velretro_st_ca_chain);
            X509Certificate2 awcp_root_ca = new X509Certificate2(Resources.awcp_root_ca);
            X509Certificate2 awcp_sub_ca2 = new X509Certificate2(Resources.awcp_sub_ca2);

            X509Certificate2 serverCert = new X509Certificate2(certificate);
            // A new chain over the certificates the server sent, as the given one may not build.
            X509Chain serverChain = chain;
            chain = new X509Chain();
            chain.ChainPolicy.ExtraStore.AddRange(serverChain.ChainPolicy.ExtraStore);
            chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
            chain.ChainPolicy.RevocationFlag = X509RevocationFlag.ExcludeRoot;
            // Unknown roots are allowed so that Build can succeed without the bundled authority in
            // the machine store; trust then rests on the thumbprint checks below.
            chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority;
            chain.ChainPolicy.VerificationTime = DateTime.Now;
            // A zero timeout means missing intermediates are not fetched online; they are found
            // only in ExtraStore.
            chain.ChainPolicy.UrlRetrievalTimeout = new TimeSpan(0, 0, 0);
            chain.ChainPolicy.ExtraStore.Add(velretro_st_ca_chain);
            chain.ChainPolicy.ExtraStore.Add(awcp_root_ca);

            bool chainIsValid = chain.Build(serverCert);

            if (!chainIsValid)
            {
                // Each ChainStatus entry becomes text like "message (Status)", joined with commas
                // for the log.
                string[] errors = chain.ChainStatus
                                       .Select(x => String.Format("{0} ({1})", x.StatusInformation.Trim(), x.Status))
                                       .ToArray();
                string certificateErrorsString = "Unknown errors.";
                if (errors != null && errors.Length > 0)
                {
                    certificateErrorsString = String.Join(", ", errors);
                }
                log.Info("Server CN: " + certificate.Subject);
                log.Info("Server Issuer: " + certificate.Issuer);
                log.Info("Trust chain did not complete to the known authority anchor. Errors: " + certificateErrorsString);

                return false;
            }

            bool chainContainsAuthority = false;
            // A thumbprint match for either authority, on any chain element from the leaf to the
            // root, is enough.
            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == velretro_st_ca_chain.Thumbprint))
            {
                chainContainsAuthority = true;
            }
            if (chain.ChainElements.Cast<X509ChainElement>().Any(x => x.Certificate.Thumbprint == awcp_sub_ca2.Thumbprint))
            {
                chainContainsAuthority = true;
            }
            if (!chainContainsAuthority)
            {
                if (allowSSLIntercept)
                {
                    log.Info("SSL interception detected!");
                    // With interception allowed, the framework's own verdict decides, and no
                    // policy errors means the certificate is accepted.
                    if (policyErrors == System.Net.Security.SslPolicyErrors.None)
                    {
                        return true;
                    }
                    log.Info("Server CN: " + certificate.Subject);
                    log.Info("Server Issuer: " + certificate.Issuer);
                    log.Info("Intercepting certificate was not accepted by the system trust store. Errors: " + policyErrors);
                    return false;
                }
                else {
                    log.Info("Server CN: " + certificate.Subject);
                    log.Info("Server Issuer: " + certificate.Issuer);
                    log.Info("Trust chain did not complete to the known authority anchor. Thumbprints did not match.");
                    return false;
                }
            }

            // policyErrors is not consulted on this path.
            return true;
        }
    }
}
