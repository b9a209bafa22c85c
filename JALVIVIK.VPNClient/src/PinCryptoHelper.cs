using System;
using System.Security.Cryptography;
using System.Text;
using log4net;
using Microsoft.Win32;

namespace JALVIVIK.VPNClient.Smartcard
{
    /// <summary>
    /// Keeps the smartcard PINs of the user, one per certificate common name, under
    /// HKCU\Software\AWCP\Client\Smartcard. Each PIN is protected for the current user (DPAPI) and
    /// never stored in plain text. The common name is trimmed, so " Jane" and "Jane" share a PIN.
    /// </summary>
    public class PinCryptoHelper
    {
        private static ILog log = LogManager.GetLogger(typeof(PinCryptoHelper));

        private const string m_strPinSubKey = @"Software\AWCP\Client\Smartcard";

        private const uint PROV_RSA_FULL = 0x1;
        private const uint CRYPT_SILENT = 0x40;
        private const uint PP_KEYEXCHANGE_PIN = 32;
        private const uint PP_SIGNATURE_PIN = 33;
        private const uint SCARD_SCOPE_USER = 0x00000000;
        private const uint SCARD_PROVIDER_CSP = 0x00000002;
        private const int SCARD_S_SUCCESS = 0;

        /// <summary>
        /// The card context that holds the PIN. It stays open so the provider keeps the PIN while
        /// the client uses the card, and is released when the PIN is set again.
        /// </summary>
        private static IntPtr m_hCardProv = IntPtr.Zero;

        /// <summary>
        /// True when a PIN is stored for the common name.
        /// </summary>
        public bool IsPinAvailable(string cn)
        {
            string pin = GetPin(cn);
            return pin != null && pin.Length > 0;
        }

        /// <summary>
        /// True when a PIN is stored for any common name.
        /// </summary>
        public static bool CheckIfPinsExists()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_strPinSubKey))
                {
                    return key != null && key.GetValueNames().Length > 0;
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read stored PINs: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Stores the PIN for the common name, protected for the current user. An empty PIN removes
        /// the stored one.
        /// </summary>
        public static void SavePin(string cn, string pin)
        {
            string name = (cn ?? "").Trim();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(m_strPinSubKey))
                {
                    if (pin == null || pin.Length == 0)
                    {
                        key.DeleteValue(name, false);
                        log.Info("Removed stored PIN for " + name);
                        return;
                    }
                    byte[] protectedPin = ProtectedData.Protect(Encoding.UTF8.GetBytes(pin), null, DataProtectionScope.CurrentUser);
                    key.SetValue(name, protectedPin, RegistryValueKind.Binary);
                    log.Info("Stored PIN for " + name);
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't store PIN for " + name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Gives the stored PIN of the common name to the card in the current reader
        /// (GlobalContext.SmartcardReader), as the PIN of the key that CertificateHelper reads the
        /// certificate from. Without a stored PIN, or without the smartcard API, nothing is set.
        /// </summary>
        public static void SetPinForSmartcard(string cn)
        {
            string pin = GetPin(cn);
            if (pin == null || pin.Length == 0)
            {
                log.Info("No PIN stored for " + cn);
                return;
            }

            try
            {
                string csp = GetProviderName(GlobalContext.SmartcardReader);
                if (csp == null)
                    return;

                if (m_hCardProv != IntPtr.Zero)
                {
                    WinCrypt.CryptReleaseContext(m_hCardProv, 0);
                    m_hCardProv = IntPtr.Zero;
                }

                string container = "\\\\.\\" + GlobalContext.SmartcardReader + "\\";
                if (!WinCrypt.CryptAcquireContext(ref m_hCardProv, container, csp, PROV_RSA_FULL, CRYPT_SILENT))
                {
                    log.ErrorFormat("CryptAcquireContext failed with error {0:X}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
                    m_hCardProv = IntPtr.Zero;
                    return;
                }

                // Next-gen cards use the key-exchange key, others the signature key (as in
                // CertificateHelper.GetCertificateSubject).
                uint param = GlobalContext.UsesNextGenSc() ? PP_KEYEXCHANGE_PIN : PP_SIGNATURE_PIN;
                if (WinCrypt.CryptSetProvParam(m_hCardProv, param, Encoding.ASCII.GetBytes(pin + "\0"), 0))
                    log.Info("PIN set for smartcard in " + GlobalContext.SmartcardReader);
                else
                    log.ErrorFormat("CryptSetProvParam failed with error {0:X}", System.Runtime.InteropServices.Marshal.GetLastWin32Error());
            }
            catch (Exception ex)
            {
                // DllNotFoundException where the smartcard API is missing: go on without a
                // smartcard.
                log.Error("Smartcard API not available, PIN not set: " + ex.Message);
            }
        }

        /// <summary>
        /// The cryptographic provider of the card in the reader, or null.
        /// </summary>
        private static string GetProviderName(string reader)
        {
            IntPtr hContext = IntPtr.Zero;
            string csp = null;

            uint lRet = WinSCard.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (lRet != SCARD_S_SUCCESS)
            {
                log.ErrorFormat("SCardEstablishContext failed ({0:X}).", lRet);
                return null;
            }

            WinSCard.SCARD_READERSTATE[] rsArray = new WinSCard.SCARD_READERSTATE[1];
            rsArray[0].szReader = reader;
            rsArray[0].dwCurrentState = 0;
            // dwCurrentState 0 makes the call report the present state at once.
            lRet = WinSCard.SCardGetStatusChange(hContext, 0, rsArray, 1);
            if (lRet == SCARD_S_SUCCESS && rsArray[0].cbAtr > 0 && rsArray[0].rgbAtr != null)
            {
                byte[] atr = new byte[rsArray[0].cbAtr];
                Buffer.BlockCopy(rsArray[0].rgbAtr, 0, atr, 0, (int)rsArray[0].cbAtr);

                StringBuilder cardName = new StringBuilder(1024);
                int nRetCount = 1024;
                lRet = WinSCard.SCardListCards(hContext, atr, null, 0, cardName, ref nRetCount);
                if (lRet == SCARD_S_SUCCESS)
                {
                    StringBuilder provider = new StringBuilder(1024);
                    nRetCount = 1024;
                    lRet = WinCrypt.SCardGetCardTypeProviderName(hContext, cardName.ToString(), SCARD_PROVIDER_CSP, provider, ref nRetCount);
                    if (lRet == SCARD_S_SUCCESS)
                        csp = provider.ToString();
                    else
                        log.ErrorFormat("SCardGetCardTypeProviderName failed ({0:X}).", lRet);
                }
                else log.ErrorFormat("SCardListCards failed ({0:X}).", lRet);
            }
            else log.ErrorFormat("No card found in reader {0} ({1:X}).", reader, lRet);

            WinSCard.SCardReleaseContext(hContext);
            return csp;
        }

        /// <summary>
        /// The stored PIN of the common name, or null.
        /// </summary>
        private static string GetPin(string cn)
        {
            string name = (cn ?? "").Trim();
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(m_strPinSubKey))
                {
                    if (key == null)
                        return null;
                    byte[] protectedPin = key.GetValue(name) as byte[];
                    if (protectedPin == null)
                        return null;
                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedPin, null, DataProtectionScope.CurrentUser));
                }
            }
            catch (Exception ex)
            {
                log.Error("Can't read PIN for " + name + ": " + ex.Message);
                return null;
            }
        }
    }
}
