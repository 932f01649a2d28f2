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
            return transform(key, iv, data, true);
        }

        /// <summary>
        /// Triple DES decrypt in ECB mode
        /// </summary>
        public static byte[] Des3DecodeECB(byte[] key, byte[] iv, byte[] data)
        {
            return transform(key, iv, data, false);
        }

        private static byte[] transform(byte[] key, byte[] iv, byte[] data, bool encode)
        {
            using (TripleDESCryptoServiceProvider des3 = new TripleDESCryptoServiceProvider())
            {
                des3.Mode = CipherMode.ECB;
                des3.Padding = PaddingMode.PKCS7;
                ICryptoTransform transform = encode ? des3.CreateEncryptor(key, iv) : des3.CreateDecryptor(key, iv);
                return transform.TransformFinalBlock(data, 0, data.Length);
            }
        }
    }
}
