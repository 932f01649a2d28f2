using System;
using System.Text;

namespace CloudConnect.Utility
{
    public class SimpleBase64
    {
        /// <summary>
        /// Base64 of the UTF-8 bytes
        /// </summary>
        public static string Encode(string value)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }
    }
}
