using System;
using System.Security.Cryptography;
using System.Text;

namespace CloudConnect.Utility
{
    public class SimpleEncrypt
    {
        /// <summary>
        /// encrypt with the data protection API, current user's scope or the machine's
        /// </summary>
        public static string StringEncrypt(string value, bool currentUser)
        {
            byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, scope(currentUser));
            return Convert.ToBase64String(data);
        }

        /// <summary>
        /// decrypt what StringEncrypt gave, throws on any other value
        /// </summary>
        public static string StringDecrypt(string value, bool currentUser)
        {
            byte[] data = ProtectedData.Unprotect(Convert.FromBase64String(value), null, scope(currentUser));
            return Encoding.UTF8.GetString(data);
        }

        private static DataProtectionScope scope(bool currentUser)
        {
            return currentUser ? DataProtectionScope.CurrentUser : DataProtectionScope.LocalMachine;
        }
    }
}
