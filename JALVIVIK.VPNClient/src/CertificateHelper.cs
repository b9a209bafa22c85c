/*
 * Finds the client certificate for the VPN connection: either a software certificate named in the
 * current user's registry, or one read from a smart card. GetCert picks a subject string by mode:
 * the software name, a configured common name, or one from SubjectHelper. It then returns the last
 * certificate in the current user's personal store whose subject contains that string.
 * GetCertificateSubject keeps the readers whose card ATR matches one of four fixed byte sequences
 * and picks one reader. It then searches that card's CSP key containers for a certificate that
 * passes the key-usage and name checks, and returns its common name. Results are written to
 * GlobalContext, and the static cn field holds the last parsed common name.
 */
using JALVIVIK.VPNClient;
using log4net;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace JALVIVIK.VPNClient
{
    public static class CertificateHelper
    {
        #region Variables

        /// <summary>
        /// Win32 CryptoAPI and PC/SC flag values, passed unchanged to the WinSCard and WinCrypt
        /// wrappers under the same names.
        /// </summary>
        private const uint PROV_RSA_FULL = 0x1;
        private const uint CRYPT_FIRST = 0x1;
        private const uint CRYPT_NEXT = 0x2;
        private const uint PP_ENUMCONTAINERS = 0x2;
        private const uint CRYPT_SILENT = 0x40;
        private const uint KP_CERTIFICATE = 26;
        private const uint PKCS_7_ASN_ENCODING = 0x00010000;
        private const uint X509_ASN_ENCODING = 0x00000001;
        private const uint AT_KEYEXCHANGE = 0x00000001;
        private const uint AT_SIGNATURE = 0x00000002;
        private const uint SCARD_SCOPE_USER = 0x00000000;
        private const uint SCARD_PROVIDER_CSP = 0x00000002;
        private const uint INFINITE = 0xFFFFFFFF;
        private const int SCARD_S_SUCCESS = 0;

        /// <summary>
        /// Shared across calls. GetCertificateSubject fills this from each certificate it examines,
        /// and returns it only when a certificate passes the checks. A value from an earlier
        /// certificate or call can stay here even when null is returned.
        /// </summary>
        private static string cn;
        #endregion

        /// <summary>
        /// Returns the registry's current common name only if a certificate whose subject contains
        /// it exists in the current user's personal store; otherwise it returns "". Every failure
        /// is caught and ends in "".
        /// </summary>
        public static string GetCurrentSoftwareCertCommonName()
        {
            // This local hides the static cn field, so this method neither reads nor changes the
            // shared value.
            string cn = "";

            RegistryKey rkey=null;
            try
            {
                // A missing key or value makes rkey or GetValue return null, and the dereference
                // throws. The catch then leaves cn as "".
                rkey = Registry.CurrentUser.OpenSubKey(@"Software\velretro\blx");
                cn = rkey.GetValue("CurrentCN").ToString();
                rkey.Close();
            }
            catch (Exception)
            {
                // Closes the key only on the failure path; the success path closes it inside the
                // try.
                if (rkey != null)
                    rkey.Close();
            }

            X509Certificate cert=null;
            try
            {
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.OpenExistingOnly);

                // The loop does not break, so a match only sets cert. Only whether some
                // certificate matched matters, because the string returned is cn, not the
                // certificate's subject.
                foreach (X509Certificate c in x509Store.Certificates)
                    if (c.Subject.Contains(cn))
                        cert = c;
                x509Store.Close();
            }
            catch (Exception)
            {
            }

            // A store that cannot be opened also ends here, since its exception is swallowed and
            // cert stays null.
            if (cert == null)
                return "";

            return cn;
        }

        /// <summary>
        /// Returns the last matching certificate from the current user's personal store, or null
        /// when no subject can be found, nothing matches or the store throws.
        /// </summary>
        public static X509Certificate GetCert()
        {
            string certSubject = "";

            // Priority order: software mode uses the registry name, then a non-empty configured
            // common name, and otherwise SubjectHelper.GetCertSubject(true).
            if (GlobalContext.UseSoftwareCertificate())
                certSubject = GetCurrentSoftwareCertCommonName();
            else if (GlobalContext.CertificateCommonName != "")
                certSubject = GlobalContext.CertificateCommonName;
            else
                certSubject = SubjectHelper.GetCertSubject(true);

            // An empty subject string would match every certificate through Contains, so the
            // search is skipped and null is returned.
            if (certSubject == "")
                return null;

            X509Certificate myCert = null;
            try
            {
                X509Store x509Store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
                x509Store.Open(OpenFlags.OpenExistingOnly);

                // With no break, a later match replaces an earlier one, and in smart card mode the
                // PIN call runs once for each match.
                foreach (X509Certificate cert in x509Store.Certificates)
                {
                    if (cert.Subject.Contains(certSubject))
                    {
                        myCert = cert;

                        // Only when using a smartcard cert and not the software cert:
                        if (!GlobalContext.UseSoftwareCertificate())
                            JALVIVIK.VPNClient.Smartcard.PinCryptoHelper.SetPinForSmartcard(certSubject);
                    }
                }
                x509Store.Close();
            }
            catch (Exception)
            {
            }

            return myCert;
        }


        /// <summary>
        /// Returns the common name of the first suitable certificate found on a recognised smart
        /// card, or null. bSilent makes it take the first recognised reader instead of asking the
        /// user when there are several. Side effects go to GlobalContext: SmartcardReader,
        /// IsNextGenSc and SmartcardAvailable.
        /// </summary>
        public static string GetCertificateSubject(bool bSilent)
        {
            ILog iLog = LogManager.GetLogger(typeof(CertificateHelper));

            // Determine supported smart cards..
            IntPtr hContext = IntPtr.Zero;
            IntPtr hCryptProv = IntPtr.Zero;
            IntPtr hUserKey = IntPtr.Zero;
            IntPtr hKey = IntPtr.Zero;
            IntPtr pCertContext = IntPtr.Zero;
            IntPtr pbCertEncoded = IntPtr.Zero;
            string csp = null;
            string adstestcontainer = null;

            // Each card's ATR is compared byte for byte with these four sequences. Only an exact
            // match of the full length counts, and the last two also mark the card as next-gen.
            byte[] ars = new byte[] { 0x3B, 0x95, 0x95, 0x40, 0xFF, 0xAE, 0x01, 0x03, 0x00, 0x00 };
            byte[] eMudri = { 0x3b, 0x9b, 0x95, 0x40, 0xff, 0x61, 0x64, 0x73, 0x74, 0x65, 0x63, 0x42, 0x4c, 0x58, 0x31, 0x30 };
            byte[] nextGenAtr = new byte[] { 0x3b, 0xd5, 0x18, 0xff, 0x81, 0x91, 0xfe, 0x1f, 0xc3, 0x80, 0x73, 0xc8, 0x21, 0x10, 0x0a };
            byte[] nextGenJcopAtr = new byte[] { 0x3b, 0xf9, 0x13, 0x00, 0x00, 0x81, 0x31, 0xfe, 0x45, 0x4a, 0x43, 0x4f, 0x50, 0x32, 0x34, 0x32, 0x52, 0x33, 0xa2 };

            uint lRet;

            // Shared output buffers of 1024 characters, reused for every reader. nRetCount is
            // reset to 1024 before each call that fills one.
            StringBuilder cardName = new StringBuilder(1024);
            StringBuilder provider = new StringBuilder(1024);
            StringBuilder containerName = null;
            List<string> readers = new List<string>();
            // Readers that hold a recognised card, each with its reader name and CSP name. Its
            // order decides the reader chosen in silent mode and the indexes the user chooses
            // from.
            List<WinSCard.SCConfig> goodReader = new List<WinSCard.SCConfig>();
            char nullChar = '\0'; int nPos = -1;
            int nIndex = 0;
            int nRetCount = 0;

            uint dwCertSize = 0;
            uint dwcbName = 0;
            // CRYPT_SILENT is passed to both CryptAcquireContext calls, so the provider is asked
            // not to show its own UI.
            uint dwContainerFlags = CRYPT_SILENT;
            uint PROV_PARAM = PP_ENUMCONTAINERS;
            uint dwEnumContainerFlags = CRYPT_FIRST;
            uint lBufferSize = 0;

            bool foundCertToUse = false;

            bool isOrganizationNameCorrect = false;
            bool isUnitNameCorrect = false;
            X509Certificate2 cert = null;


            WinSCard.SCConfig scConfig = new WinSCard.SCConfig();

            // The context handle is needed by every reader and card query below, and is released
            // once those queries finish, before any CSP call.
            lRet = WinSCard.SCardEstablishContext(SCARD_SCOPE_USER, IntPtr.Zero, IntPtr.Zero, out hContext);
            if (lRet == SCARD_S_SUCCESS)
            {
                // Retrieve the list of readers
                lRet = (uint)WinSCard.SCardListReaders(hContext, null, null, ref lBufferSize);
                if (lRet == SCARD_S_SUCCESS)
                {
                    // The first SCardListReaders call only reported the size; this second call
                    // fills the buffer with the reader names.
                    byte[] readersBuffer = new byte[lBufferSize];
                    lRet = (uint)WinSCard.SCardListReaders(hContext, null, readersBuffer, ref lBufferSize);
                    if (lRet == SCARD_S_SUCCESS)
                    {
                        ASCIIEncoding enc = new ASCIIEncoding();
                        // The buffer is a multi-string: names each ended by a NUL, with one more
                        // NUL after the last name.
                        string buff = enc.GetString(readersBuffer);
                        int byteCnt = (int)lBufferSize;

                        if (byteCnt > 0)
                        {
                            // Each pass cuts off one name and its NUL. Example with 6 bytes
                            // "A\0BB\0\0": the first pass takes "A" and leaves 4 bytes "BB\0\0".
                            // The second takes "BB" and leaves 1 byte "\0". The loop then stops at
                            // the final NUL.
                            while (buff[0] != nullChar)
                            {
                                nPos = buff.IndexOf(nullChar);
                                string sRdr = buff.Substring(0, nPos);
                                readers.Add(sRdr);
                                // Advance the buffer to the next string.
                                byteCnt = byteCnt - (sRdr.Length + 1);
                                buff = buff.Substring(nPos + 1, byteCnt);
                            }
                        }
                        // Every entry starts with state 0 (unaware) and no ATR, so
                        // SCardGetStatusChange reports the current state of each reader at once
                        // instead of waiting.
                        WinSCard.SCARD_READERSTATE[] rsArray = new WinSCard.SCARD_READERSTATE[readers.Count];
                        WinSCard.SCStateInfo scStateInfo = new WinSCard.SCStateInfo();
                        foreach (string rdr in readers)
                        {
                            rsArray[nIndex].szReader = rdr;
                            rsArray[nIndex].pvUserData = IntPtr.Zero;
                            rsArray[nIndex].dwCurrentState = 0;
                            rsArray[nIndex].dwEventState = 0;
                            rsArray[nIndex].cbAtr = 0;
                            rsArray[nIndex].rgbAtr = null;
                            nIndex++;
                        }

                        nIndex = 0;
                        foreach (string rdr in readers)
                        {
                            // nIndex keeps step with this foreach, so rsArray[nIndex] is the entry
                            // for rdr. Each pass queries the whole array but reads only that one
                            // entry.
                            scConfig.sReaderName = rdr;
                            // Wait for card insertion (this will return immediately)
                            lRet = WinSCard.SCardGetStatusChange(hContext, INFINITE, rsArray, (uint)rsArray.Length);
                            if (lRet == SCARD_S_SUCCESS)
                            {
                                // The event state decides the "card present" test below. The ATR
                                // copy gives the exact bytes used for both the CSP lookup and the
                                // ATR comparison.
                                scStateInfo.nEventState = (WinSCard.SCStates)rsArray[nIndex].dwEventState;
                                if ((rsArray[nIndex].cbAtr > 0) && (rsArray[nIndex].rgbAtr != null))
                                {
                                    scStateInfo.vbATR = new byte[rsArray[nIndex].cbAtr];
                                    Buffer.BlockCopy(rsArray[nIndex].rgbAtr, 0, scStateInfo.vbATR, 0, (int)rsArray[nIndex].cbAtr);
                                }
                                else scStateInfo.vbATR = null;

                                // Look up the CSP name
                                nRetCount = 1024;

                                // Asks the smart card database for the card name registered for
                                // this ATR, and then the CSP registered for that card name. On any
                                // failure sCSPName is left as cleared at the end of the last pass.
                                lRet = WinSCard.SCardListCards(hContext, scStateInfo.vbATR, null, 0, cardName, ref nRetCount);
                                if (lRet == SCARD_S_SUCCESS)
                                {
                                    if (cardName != null)
                                    {
                                        string s = cardName.ToString();
                                        nRetCount = 1024;
                                        lRet = WinCrypt.SCardGetCardTypeProviderName(hContext, s, SCARD_PROVIDER_CSP, provider, ref nRetCount);
                                        if (lRet == SCARD_S_SUCCESS)
                                            scConfig.sCSPName = provider.ToString();
                                        else
                                            iLog.ErrorFormat("SCardGetCardTypeProviderName failed ({0:X}).", lRet);
                                    }
                                }
                                else iLog.ErrorFormat("SCardListCards failed ({0:X}).", lRet);
                            }
                            else iLog.ErrorFormat("SCardGetStatusChange failed ({0:X}).", lRet);

                            // A reader counts only when a card is present and its ATR exactly
                            // matches one of the four sequences. A reader with no card, or an
                            // unknown card, is skipped without a log entry.
                            if ((scStateInfo.nEventState & WinSCard.SCStates.Present) != 0)
                            {
                                if (scStateInfo.vbATR != null)
                                {
                                    if (ars.SequenceEqual(scStateInfo.vbATR) || eMudri.SequenceEqual(scStateInfo.vbATR))
                                        goodReader.Add(scConfig);
                                    else if (nextGenAtr.SequenceEqual(scStateInfo.vbATR) || nextGenJcopAtr.SequenceEqual(scStateInfo.vbATR))
                                    {
                                        goodReader.Add(scConfig);
                                        // Set as soon as any next-gen card is seen. This flag
                                        // later picks the key spec and the subject checks through
                                        // GlobalContext.UsesNextGenSc().
                                        GlobalContext.IsNextGenSc = true;
                                    }
                                }
                            }

                            // Cleared so the next reader does not inherit this reader's name or
                            // CSP if its lookups fail.
                            scConfig.sCSPName = null;
                            scConfig.sReaderName = null;
                            nIndex++;
                        }
                    }
                    else iLog.ErrorFormat("SCardListReaders failed ({0:X}) when requesting readers.", lRet);
                }
                else
                {
                    // We're not showstopping on this..
                    if (lRet != 0x8010002e) // 8010002e is "No smartcard reader"
                        iLog.ErrorFormat("SCardListReaders failed ({0:X}) when requesting buffer size.", lRet);
                }
                WinSCard.SCardReleaseContext(hContext);
                hContext = IntPtr.Zero;
            }
            else iLog.ErrorFormat("SCardEstablishContext failed ({0:X}).", lRet);
            // No usable reader, including when no context could be set up, means no certificate;
            // the CSP stage is never reached.
            if (goodReader.Count == 0) return null;
            // With one reader, or in silent mode, the first recognised reader is used without
            // asking.
            if ((goodReader.Count == 1) || (bSilent))
            {
                csp = goodReader[0].sCSPName;
                // Forms the reader prefix "\\.\<reader>\". A container name is appended to it
                // later to address each key container on that card.
                adstestcontainer = "\\\\.\\" + goodReader[0].sReaderName + "\\";
                GlobalContext.SmartcardReader = goodReader[0].sReaderName;
            }
            else
            {
                JALVIVIK.VPNClient.Smartcard.SmartCards smartCards = new JALVIVIK.VPNClient.Smartcard.SmartCards(goodReader);

                // Asks again while the chosen reader has no CSP name. The index returned by
                // AskReader is used directly on goodReader.
                while (csp == null)
                {
                    // Wait for user input.
                    int requestReader = smartCards.AskReader();
                    csp = goodReader[requestReader].sCSPName;
                    iLog.DebugFormat("User selected idx {0}, CSP: {1}", requestReader, goodReader[requestReader].sCSPName);
                    iLog.DebugFormat("Selected reader is {0}", goodReader[requestReader].sReaderName);
                    adstestcontainer = "\\\\.\\" + goodReader[requestReader].sReaderName + "\\";
                    GlobalContext.SmartcardReader = goodReader[requestReader].sReaderName;
                }
            }
            iLog.Info("Container " + adstestcontainer);
            iLog.Info("Provider " + csp);


            // Acquire the provider handle.
            if (WinCrypt.CryptAcquireContext(ref hCryptProv, adstestcontainer, csp, PROV_RSA_FULL, dwContainerFlags))
            {
                dwEnumContainerFlags = CRYPT_FIRST;
                // The first call passes no buffer, so it only returns in dwcbName the size needed
                // for the first container name.
                WinCrypt.CryptGetProvParam(hCryptProv, PROV_PARAM, null, ref dwcbName, dwEnumContainerFlags);

                // Twice the reported size is reserved as capacity. That capacity is later given
                // back to the provider as the buffer size for each following name.
                containerName = new StringBuilder(2 * (int)dwcbName);
                WinCrypt.CryptGetProvParam(hCryptProv, PROV_PARAM, containerName, ref dwcbName, dwEnumContainerFlags);
                // Later calls go on with the enumeration. The loop condition fetches the next
                // container name into containerName after each pass.
                dwEnumContainerFlags = CRYPT_NEXT;

                // The do-while handles the first name fetched above before the loop condition
                // fetches the next. Enumeration ends when CryptGetProvParam returns false, which
                // happens when no names are left or the call fails.
                do
                {
                    iLog.Debug("Param: " + containerName);
                    // Checked at the top, so after a match one more name is fetched before the
                    // loop exits. That name is left unused.
                    if (foundCertToUse)
                        break;
                    // Opens the single container by its full name, reader prefix plus container
                    // name, to read its key and certificate.
                    if (WinCrypt.CryptAcquireContext(ref hUserKey, adstestcontainer + containerName.ToString(), csp,
                        PROV_RSA_FULL, dwContainerFlags))
                    {
                        // Next-gen cards are read through the exchange key, and all other cards
                        // through the signature key.
                        uint ukValue = GlobalContext.UsesNextGenSc() ? AT_KEYEXCHANGE : AT_SIGNATURE;
                        if (WinCrypt.CryptGetUserKey(hUserKey, ukValue, ref hKey))
                        {
                            // Two-step read: the first call with no buffer sets dwCertSize, then
                            // CryptMemAlloc reserves that many bytes and the second call fills
                            // them with the encoded certificate.
                            if (WinCrypt.CryptGetKeyParam(hKey, KP_CERTIFICATE, null, ref dwCertSize, 0))
                            {
                                pbCertEncoded = WinCrypt.CryptMemAlloc((int)dwCertSize);
                                if (WinCrypt.CryptGetKeyParam(hKey, KP_CERTIFICATE, pbCertEncoded, ref dwCertSize, 0))
                                {
                                    // The encoded bytes become a certificate context, which is
                                    // wrapped as an X509Certificate2 so its extensions and names
                                    // can be read.
                                    pCertContext = WinCrypt.CertCreateCertificateContext(X509_ASN_ENCODING | PKCS_7_ASN_ENCODING, pbCertEncoded, (int)dwCertSize);
                                    cert = new X509Certificate2(pCertContext);
                                    // Each certificate passes or fails the checks on its own.
                                    isOrganizationNameCorrect = false;
                                    isUnitNameCorrect = false;

                                    iLog.Debug("Found a certificate");

                                    // Only the key-usage extension is examined. A certificate
                                    // without DigitalSignature usage never sets foundCertToUse.
                                    X509ExtensionEnumerator xee = cert.Extensions.GetEnumerator();
                                    while (xee.MoveNext())
                                    {
                                        X509Extension extension = xee.Current;
                                        if (extension.GetType() == typeof(X509KeyUsageExtension))
                                        {
                                            iLog.Debug("Found an extension, name: " + cert.SubjectName.Name);

                                            // Subject parts come from splitting the distinguished
                                            // name on commas. For example "CN=user01, O=x, OU=y"
                                            // gives "CN=user01", " O=x" and " OU=y", so tests use
                                            // Contains rather than equality.
                                            if ((((X509KeyUsageExtension)(extension)).KeyUsages & X509KeyUsageFlags.DigitalSignature) == X509KeyUsageFlags.DigitalSignature)
                                            {
                                                string[] subjectparts = cert.SubjectName.Name.Split(',');
                                                iLog.Debug("Flag match: DigitalSignature");

                                                // For cards that are not next-gen, the subject must
                                                // include both the expected organisation and unit
                                                // entries. A subject with fewer than two parts is
                                                // skipped through continue, which moves on to the
                                                // next extension.
                                                if (!GlobalContext.UsesNextGenSc())
                                                {
                                                    if (subjectparts.Length < 2)
                                                        continue;

                                                    iLog.Debug("Examining parts..");
                                                    foreach (string s in subjectparts)
                                                    {
                                                        if (s.Contains("O=velretro")) isOrganizationNameCorrect = true;
                                                        if (s.Contains("OU=smartcard")) isUnitNameCorrect = true;
                                                        if (s.Contains("CN=")) cn = s.Replace("CN=", "");
                                                    }
                                                }
                                                else
                                                {
                                                    // For next-gen cards the subject needs no
                                                    // organisation or unit entries; instead the issuer
                                                    // name must contain one of two fixed strings.
                                                    if (!cert.IssuerName.Name.Contains("AWCP") && !cert.IssuerName.Name.Contains("Big-LinX"))
                                                        continue;

                                                    isOrganizationNameCorrect = true;
                                                    isUnitNameCorrect = true;
                                                    foreach (string s in subjectparts)
                                                    {
                                                        // this is where the real username is:
                                                        if (s.Contains("CN=")) cn = s.Replace("CN=", "");
                                                    }
                                                }

                                                // The flags are reset for each certificate, so both
                                                // must be set by this certificate's own subject. The
                                                // non-short-circuit & has the same result here as
                                                // &&.
                                                if (isOrganizationNameCorrect & isUnitNameCorrect)
                                                {
                                                    // Removes the space left after the comma split, so "
                                                    // CN=user01" becomes "user01".
                                                    cn = cn.Trim();
                                                    iLog.Debug("Found: " + cn + ", will now set isFindCert and break out");
                                                    foundCertToUse = true;
                                                    // so we've found it, nothing else to do..
                                                    GlobalContext.SmartcardAvailable = true;
                                                }
                                                else
                                                {
                                                    iLog.Debug("..not for us");
                                                }
                                            }
                                        }
                                    }
                                    // Releases the managed wrapper before the native context is
                                    // freed. The context and then the allocated bytes are freed
                                    // even when the checks fail.
                                    if (cert != null)
                                        cert.Reset();
                                    if (pCertContext != IntPtr.Zero)
                                    {
                                        WinCrypt.CertFreeCertificateContext(pCertContext);
                                        pCertContext = IntPtr.Zero;
                                    }
                                }
                                else iLog.Error("CryptGetKeyParam (2) failed.");

                                if (pbCertEncoded != IntPtr.Zero)
                                {
                                    WinCrypt.CryptMemFree(pbCertEncoded);
                                    pbCertEncoded = IntPtr.Zero;
                                }
                            }
                            else iLog.Error("CryptGetKeyParam (1) failed.");

                            // The key handle, then the container handle, are released on each
                            // pass, so only hCryptProv stays open across the enumeration.
                            if (hKey != IntPtr.Zero)
                            {
                                WinCrypt.CryptDestroyKey(hKey);
                                hKey = IntPtr.Zero;
                            }
                        }
                        else
                        {
                            // GetLastWin32Error can only report the CryptGetUserKey error if the
                            // P/Invoke declaration sets SetLastError.
                            int ec = Marshal.GetLastWin32Error();
                            iLog.Error("CryptGetUserKey failed." + ec);
                        }
                        if (hUserKey != IntPtr.Zero)
                        {
                            WinCrypt.CryptReleaseContext(hUserKey, 0);
                            hUserKey = IntPtr.Zero;
                        }
                    }
                    else iLog.ErrorFormat("CryptAcquireContext (2) failed.");
                    // Each call shrinks dwcbName to the name it returned, so the buffer's full
                    // size is given again for the next name.
                    dwcbName = (uint)containerName.Capacity;
                } while (WinCrypt.CryptGetProvParam(hCryptProv, PROV_PARAM, containerName, ref dwcbName, dwEnumContainerFlags));

                // The provider handle used for enumeration is released after the loop, whether or
                // not a certificate was found.
                if (hCryptProv != IntPtr.Zero)
                {
                    WinCrypt.CryptReleaseContext(hCryptProv, 0);
                    hCryptProv = IntPtr.Zero;
                }
            }
            else
            {
                int ec = Marshal.GetLastWin32Error();
                iLog.ErrorFormat("CryptAcquireContext (1) failed with error {0:X}", ec);
            }

            // The returned name is the static cn, which is also left set for later callers; on
            // failure null is returned even if cn holds a value.
            if (foundCertToUse)
            {
                iLog.InfoFormat("Found certificate with CommonName ({0}).", cn);
                return cn;
            }
            else
                iLog.Info("No certificate found.");
            return null;
        }


        /// <summary>
        /// Refreshes the stored software common name, then asks the VPN and configuration controls
        /// to update.
        /// </summary>
        public static void Update()
        {
            // The name is set first, so both update calls that follow run after the new value is
            // in GlobalContext.
            GlobalContext.CertificateCommonName = CertificateHelper.GetCurrentSoftwareCertCommonName();
            GlobalContext.VpnControl.UpdateCertificateName();
            GlobalContext.ConfigControl.Update();
        }
    }
}
