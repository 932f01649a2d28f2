using System;
using Microsoft.Win32;

namespace CloudConnect.Win32
{
    /// <summary>
    /// All values live under the single current-user key APPKEY. CreateSubKey creates it if absent,
    /// so reads do not fail for a missing key.
    /// </summary>
    public class RegistryHandler
    {
        static public string APPKEY = @"Software\OBSAZA\OmniStore\RemoteDrive";

        /// <summary>
        /// get welcome flag from registry
        /// </summary>
        public static string getShowWelcomePage()
        {
            return getString("ShowWelcomePage", "");
        }

        /// <summary>
        /// set progress
        /// </summary>
        public static void setPercentage(string msg)
        {
            setString("Percentage", msg);
        }
        /// <summary>
        /// get uid from registry
        /// </summary>
        public static string GetUid(string pcid)
        {
            // Any exception from decryption yields "". The pcid argument is not read.
            string uidCript = getString("USERID");
            try
            {
                return CloudConnect.Utility.SimpleEncrypt.StringDecrypt(uidCript, true);
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// get pwd from registry
        /// </summary>
        public static string GetPwd(string pcid)
        {
            string pwdCript = getString("USERPASSWORD");

            try
            {
                return CloudConnect.Utility.SimpleEncrypt.StringDecrypt(pwdCript, true);
            }
            catch ( Exception e ){
                return "";
            }
        }
        /// <summary>
        /// get domain from registry
        /// </summary>
        public static string GetDomain()
        {
            return getString("DOMAIN");
        }

        /// <summary>
        /// save uid,pwd,gw to registry
        /// </summary>
        public static void PutUidPwd(String uid, String pwd, String pcid , string sgw)
        {
            // uid and pwd are stored encrypted. sgw is stored as plain text under DOMAIN and read
            // back by GetDomain.
            setString("USERID", CloudConnect.Utility.SimpleEncrypt.StringEncrypt(uid, true));
            setString("USERPASSWORD", CloudConnect.Utility.SimpleEncrypt.StringEncrypt(pwd, true));
            setString("DOMAIN", sgw);
        }

        /// <summary>
        /// get specify string from registry
        /// </summary>
        public static string getString(string key)
        {
            return getString(key, null);
        }
        /// <summary>
        /// get specify string from registry
        /// </summary>
        public static string getString(string key, string def)
        {
            // Without a default, a missing value returns null. A value that is not a string makes
            // the cast throw.
            RegistryKey tmp = Registry.CurrentUser.CreateSubKey(APPKEY);
            object val = tmp.GetValue(key, def);
            tmp.Close();
            if (val == null) return null;
            return (string)val;
        }
        /// <summary>
        /// set specify string to registry
        /// </summary>
        private static void setString(string key, string val)
        {
            RegistryKey tmp = Registry.CurrentUser.CreateSubKey(APPKEY);
            tmp.SetValue(key, val);
            tmp.Close();
        }

        /// <summary>
        /// get specify string array from registry
        /// </summary>
        public static string[] getStringArr(string key, string[] def)
        {
            RegistryKey tmp = Registry.CurrentUser.CreateSubKey(APPKEY);
            object val = tmp.GetValue(key, def);
            tmp.Close();
            if (val == null) return null;
            // The cast succeeds only for a multi-string value; any other kind throws.
            return (string[])val;
        }
    }
}
