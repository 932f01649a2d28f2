/*
 * Two string helpers. One returns an HMAC-SHA1 signature as Base64, with the key and data both
 * taken as UTF-8. The other percent-encodes the UTF-8 bytes of a string: letters, digits and -_.~
 * stay as they are, and every other byte becomes %XX in upper-case hex.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace CloudConnect.Utility
{
    public class Crypto
    {
        /// <summary>
        /// HMAC-SHA1 signature of data, Base64
        /// </summary>
        public static string doHMacSH1(string data, string key)
        {
            using (HMACSHA1 hmac = new HMACSHA1(Encoding.UTF8.GetBytes(key)))
            {
                return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(data)));
            }
        }

        /// <summary>
        /// percent-encoding with upper-case hex digits
        /// </summary>
        public static string UrlEncodeUpperCase(string value)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in Encoding.UTF8.GetBytes(value))
            {
                // Casting a byte to char keeps its value, so bytes 0x80 and above never fall in
                // the kept set: é becomes %C3%A9 and a space becomes %20.
                char c = (char)b;
                if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || "-_.~".IndexOf(c) >= 0)
                {
                    sb.Append(c);
                }
                else
                {
                    sb.Append('%').Append(b.ToString("X2"));
                }
            }
            return sb.ToString();
        }
    }
}
