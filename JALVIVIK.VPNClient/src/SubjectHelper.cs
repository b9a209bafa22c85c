/*
 * Chooses where the current user's certificate subject name comes from: the software certificate's
 * common name, or the general certificate subject lookup.
 */
using System.Configuration;
using System.Windows.Forms;
using log4net;


namespace JALVIVIK.VPNClient
{
    public static class SubjectHelper
    {
        private static ILog log = LogManager.GetLogger(typeof(MainControl));
        public static string GetCertSubject(bool bSilent)
        {
            // Any UseUnlockCode entry in the app settings, whatever its value, selects the
            // software certificate; bSilent is passed on only in the last branch.
            if (ConfigurationManager.AppSettings["UseUnlockCode"] != null)
            {
                return CertificateHelper.GetCurrentSoftwareCertCommonName();
            }
            else
            {
                if (GlobalContext.GetAuthenticationType() == AuthenticationType.SoftwareCertificate)
                {
                    return CertificateHelper.GetCurrentSoftwareCertCommonName();
                }
                else
                {
                    return CertificateHelper.GetCertificateSubject(bSilent);
                }                
            }
        }
        
    }
}
