/*
 * Declares P/Invoke entry points for the Windows CryptoAPI in advapi32 and crypt32 and one smart
 * card lookup in winscard; the class holds no state and adds no logic. The usual CryptoAPI order
 * acquires a provider context, reads or sets provider parameters, gets a user key and its
 * parameters, then destroys the key and releases the context. Certificate contexts and
 * CryptMemAlloc blocks need their matching free calls. SetLastError lets callers read the Win32
 * error after a false return.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// CryptoAPI calls (advapi32, crypt32) and the smartcard provider lookup (WinSCard) that
    /// CertificateHelper and PinCryptoHelper use to reach the key containers on a smartcard.
    /// </summary>
    public sealed class WinCrypt
    {
        #region Imported CryptoAPI Commands

        [DllImport("advapi32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool CryptAcquireContext(ref IntPtr hProv, string pszContainer, string pszProvider, uint dwProvType, uint dwFlags);

        /// <summary>
        /// Ansi marshalling into a StringBuilder suits provider parameters returned as narrow
        /// strings; pdwDataLen is a byte count, passed in and updated.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        internal static extern bool CryptGetProvParam(IntPtr hProv, uint dwParam, StringBuilder pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptSetProvParam(IntPtr hProv, uint dwParam, [In] byte[] pbData, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetUserKey(IntPtr hProv, uint dwKeySpec, ref IntPtr phUserKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, [Out] byte[] pbData, ref uint pdwDataLen, uint dwFlags);

        /// <summary>
        /// This overload lets the caller pass native memory, such as a CryptMemAlloc block, instead
        /// of a managed array.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptGetKeyParam(IntPtr hKey, uint dwParam, IntPtr pbData, ref uint pdwDataLen, uint dwFlags);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptDestroyKey(IntPtr hKey);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CryptReleaseContext(IntPtr hProv, uint dwFlags);

        [DllImport("crypt32.dll")]
        internal static extern IntPtr CryptMemAlloc(int cbSize);

        [DllImport("crypt32.dll")]
        internal static extern void CryptMemFree(IntPtr pv);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern IntPtr CertCreateCertificateContext(uint dwCertEncodingType, IntPtr pbCertEncoded, int cbCertEncoded);

        [DllImport("crypt32.dll", SetLastError = true)]
        internal static extern bool CertFreeCertificateContext(IntPtr pCertContext);

        /// <summary>
        /// Returns a status code instead of a bool and records no last error; pcchProvider is a
        /// character count, passed in and updated.
        /// </summary>
        [DllImport("WINSCARD.DLL", CharSet = CharSet.Auto)]
        internal static extern uint SCardGetCardTypeProviderName(IntPtr hContext, string szCardName, uint dwProviderId, StringBuilder szProvider, ref int pcchProvider);

        #endregion
    }
}
