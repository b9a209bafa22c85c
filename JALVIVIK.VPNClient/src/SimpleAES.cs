using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace JALVIVIK.VPNClient
{
    /// <summary>
    /// Decrypts values the client stored with its own AES key, such as the proxy password that
    /// ConfigControl migrates. The text is Base64 of the AES-256-CBC (PKCS7) encrypted UTF-8 bytes.
    /// </summary>
    public class SimpleAES
    {
        private static readonly byte[] Key = { 254, 38, 91, 116, 227, 218, 233, 156, 70, 211, 237, 177, 17, 142, 160, 202, 68, 149, 149, 73, 246, 88, 11, 102, 162, 60, 232, 95, 131, 58, 100, 94 };
        private static readonly byte[] Vector = { 181, 235, 229, 14, 66, 79, 232, 18, 253, 190, 219, 134, 33, 43, 40, 26 };

        /// <summary>
        /// Throws on text that is not Base64 or was not encrypted with this key.
        /// </summary>
        public string DecryptString(string encrypted)
        {
            byte[] encryptedBytes = Convert.FromBase64String(encrypted);
            using (RijndaelManaged rm = new RijndaelManaged())
            using (ICryptoTransform decryptor = rm.CreateDecryptor(Key, Vector))
            using (MemoryStream memoryStream = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Write))
                {
                    cs.Write(encryptedBytes, 0, encryptedBytes.Length);
                }
                return Encoding.UTF8.GetString(memoryStream.ToArray());
            }
        }
    }
}
