/*
 * Runs one Triple DES encryption in ECB mode with PKCS7 padding. ECB uses no IV, so iv does not
 * change the output, and 5 bytes of data come back as one 8-byte block.
 */
using System.Security.Cryptography;

namespace CloudConnect.Utility
{
    public class Des3
    {
        /// <summary>
        /// Triple DES encrypt in ECB mode
        /// </summary>
        public static byte[] Des3EncodeECB(byte[] key, byte[] iv, byte[] data)
        {
            using (TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider())
            {
                des3.Mode = CipherMode.ECB;
                des3.Padding = PaddingMode.PKCS7;
                return des3.CreateEncryptor(key, iv).TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
