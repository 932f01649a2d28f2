using System;
using System.Collections.Generic;
using System.Text;
using System.Net;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Xml;
using System.Management;
using CloudConnect.Entity;
using CloudConnect.Win32;
using log4net;

namespace CloudConnect.Utility
{
    /// <summary>
    /// Request state is kept per instance: the previous request's URL, timing and length, the proxy
    /// settings and the cached device strings. The sign-in result is kept in the static members
    /// below, which every instance shares.
    /// </summary>
    public class AAA
    {
        /// <summary>
        ///  log
        /// </summary>
        public static ILog log;

        /// <summary>
        ///  user authorization
        /// </summary>
        public static ApiInfo apiInfo = new ApiInfo();
        /// <summary>
        ///  email auth info
        /// </summary>
        public static Dictionary<string, ApiInfo> ApiInfos = new Dictionary<string, ApiInfo>();
        private FileInfo fnormal;
        private FileInfo backup;
        private FileInfo sync;
        private enum LOGCONFIG
        {
            normal = 0,
            backup = 1,
            sync = 2
        }
        private LOGCONFIG config;

        /// <summary>
        ///  Time of last operation
        /// </summary>
        private long lastActionTime;
        /// <summary>
        ///  Time interval of last operation
        /// </summary>
        private long lastActionDelta;
        /// <summary>
        ///  Length of last upload or download data
        /// </summary>
        private long lastActionLength;

        /// <summary>
        /// Auxiliary password
        /// </summary>
        public string userAuxPassword = "";
        /// <summary>
        /// When non-empty, this is sent as the validateid element of a token request, next to any
        /// auxiliary password.
        /// </summary>
        public string userAuxID = "";

        /// <summary>
        /// Access to user language
        /// </summary>
        public string userLanguage = "";

        /// <summary>
        ///  Key to encrypt API
        /// </summary>
        public string encryptedAPI = "";
        /// <summary>
        ///  Past tokens
        /// </summary>
        public string lastTokenString = "";

        /// <summary>
        ///  Proxy Server's IP
        /// </summary>
        public string proxyIP = "";
        /// <summary>
        ///  Proxy Server's Port
        /// </summary>
        public string proxyPort = "";
        /// <summary>
        ///  Proxy Server's ID
        /// </summary>
        public string proxyID = "";
        /// <summary>
        ///  Proxy Server's Password
        /// </summary>
        public string proxyPassword = "";
        /// <summary>
        ///  Proxy Server's Domain
        /// </summary>
        public string proxyDomain = "";
        /// <summary>
        ///  Whether or not to access a third Proxy Server，Y = yes，A = OS setting，other = none
        /// </summary>
        public string enableProxy = "0";

        /// <summary>
        ///  Last implementation of the command be performed
        /// </summary>
        private string lastActionCommand = "";

        /// <summary>
        ///  LINUX's Ethernet card eth0 of MAC17 characters
        /// </summary>
        public string eth0MACAddress = "";

        public string stringUUID = "";
        /// <summary>
        /// Cache filled by GetManufacturer. The cookie reads it directly and is built before the
        /// device headers, so the first request an instance sends has an empty EEE_MANU. The same
        /// holds for stringProductName and EEE_PROD.
        /// </summary>
        public string stringManufacturer = "";
        public string stringProductName = "";
        public string stringSystemSerialNumber = "";

        public string strOS = "";
        /// <summary>
        ///  Det directory
        /// </summary>
        public string reg_prefix = "Software\\";

        /// <summary>
        /// Copied into apiInfo.SID by the constructor and sent as the sid field of every cookie.
        /// </summary>
        private string SID = "";
        /// <summary>
        /// Used in three ways: padded to form the key that encrypts the password, sent as the
        /// progkey element of a token request, and used as the HMAC key of the Authorization
        /// signature.
        /// </summary>
        private string ProgKey = "";

        /// <summary>
        /// AAA constructor
        /// </summary>
        public AAA(string SID, string ProgKey, ref ILog inlog)
        {
            // Writes to the static apiInfo, so constructing a second instance replaces the SID
            // seen by every existing instance.
            apiInfo.SID = SID;
            this.SID = SID;
            this.ProgKey = ProgKey;
            log = inlog;
        }
        /// <summary>
        /// Get New API
        /// </summary>
        public void requestServiceGateway()
        {
            string requestString = "";
            string responeString = "";
            log.Info("start requestServiceGateway");
            try
            {
                // Credentials must already be stored on apiInfo. An empty ID or password, or the
                // literal ID "user", sets status and lastError to "2" without any network call.
                if ((apiInfo.userID == "") || (apiInfo.userPassword == "") || (apiInfo.userID == "user"))
                {

                    apiInfo.status = "2";
                    apiInfo.lastError = "2";
                    log.Error("requestServiceGateway userID or userPassword null");
                    return;
                }

                try
                {//create request token xml
                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("requestservicegateway");
                    doc.AppendChild(root);
                    XmlElement node = doc.CreateElement("userid", "");
                    // The body carries the user ID with autoDomain appended, the password as
                    // stored in apiInfo, the UI language, a fixed service "1", the local time and
                    // a fixed ignoredomain "1".
                    node.InnerText = apiInfo.userID + apiInfo.autoDomain;
                    root.AppendChild(node);
                    node = doc.CreateElement("hashpwd", ""); ;
                    node.InnerText = apiInfo.userPassword;
                    root.AppendChild(node);
                    node = doc.CreateElement("language", ""); ;
                    node.InnerText = userLanguage;
                    root.AppendChild(node);
                    node = doc.CreateElement("service", ""); ;
                    node.InnerText = "1";
                    root.AppendChild(node);
                    node = doc.CreateElement("time", ""); ;
                    // Convert.ToString on a DateTime uses the current culture's format, so the
                    // text of this element depends on the machine's regional settings.
                    node.InnerText = Convert.ToString(DateTime.Now);
                    root.AppendChild(node);
                    node = doc.CreateElement("ignoredomain", ""); ;
                    node.InnerText = "1";
                    root.AppendChild(node);

                    requestString = doc.OuterXml;
                    node = null;
                    root = null;
                    doc = null;
                }
                catch (Exception e)
                {
                    // If building the XML fails, requestString stays empty, and postData turns an
                    // empty body into a GET request.
                    log.Error("requestServiceGateway xml" + e.Message);
                }

                apiInfo.serviceGatewayURL = @"https://sg.service.example/sgssl";
                //receive respone string
                responeString = postData(apiInfo.servicePortalURL + "/member/requestservicegateway/", requestString);
                // Status 2 is found by a substring search before any parsing, so it is recognised
                // even in a reply that would not parse as XML.
                if (responeString.IndexOf("<status>2</status>") != -1)
                {
                    log.Error("requestServiceGateway Status = 2");
                    apiInfo.status = "2";
                    apiInfo.lastError = "2";
                    return;
                }

                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(responeString);
                try
                {//set apiInfo.serviceGatewayURL

                    // The reply is expected to have a requestservicegateway root holding status,
                    // servicegateway and, optionally, wesservicegateway.
                    XmlNodeList xnl = xmlDoc.SelectNodes("requestservicegateway");
                    log.Info("serviceGatewayURL status = " + xnl.Item(0).SelectNodes("status").Item(0).InnerText);
                    try
                    {
                        apiInfo.serviceGatewayURL = xnl.Item(0).SelectNodes("servicegateway").Item(0).InnerText;
                    }
                    catch (Exception e)
                    {
                        // A missing servicegateway element makes Item(0) null and throws. The
                        // catch clears the URL so that the wesservicegateway lookup below is tried
                        // next.
                        log.Error("requestServiceGateway serviceGatewayURL = null");
                        apiInfo.serviceGatewayURL = "";
                    }
                    try
                    {
                        // The second element is read only when the first lookup produced nothing.
                        if (String.IsNullOrEmpty(apiInfo.serviceGatewayURL))
                        {
                            apiInfo.serviceGatewayURL = xnl.Item(0).SelectNodes("wesservicegateway").Item(0).InnerText;
                            log.Info("private serviceGatewayURL" + apiInfo.serviceGatewayURL);
                        }
                    }
                    catch (Exception e)
                    {
                        log.Error("requestServiceGateway XML2 err:" + e.Message);
                        apiInfo.serviceGatewayURL = "";
                    }

                    log.Info("serviceGatewayURL = " + apiInfo.serviceGatewayURL);
                }
                catch (Exception e1)
                {
                    log.Error("requestServiceGateway err1:" + e1.Message);
                }

                // If neither element produced a host, status "999" is recorded and nothing is
                // prefixed.
                if (String.IsNullOrEmpty(apiInfo.serviceGatewayURL))
                {
                    apiInfo.status = "999";
                    apiInfo.lastError = "999";
                    log.Error("requestServiceGateway err 999:apiInfo.serviceGatewayURL null");
                    return;
                }

                //create url
                apiInfo.serviceGatewayURL = "https://" + apiInfo.serviceGatewayURL;

                xmlDoc = null;
            }
            catch (Exception e)
            {
                log.Error("requestServiceGateway error : " + e.Message);
                // Any unexpected failure, including a reply that is not XML, clears the gateway
                // URL, so the next requestToken call runs discovery again.
                apiInfo.status = "999";
                apiInfo.lastError = "999";
                apiInfo.serviceGatewayURL = "";
            }
        }
        /// <summary>
        /// Get Token
        /// </summary>
        public  string requestToken()
        {
            // Returns the reply's status text. "0" means apiInfo was filled from the reply and
            // "508" means apiInfo.url508 now holds a URL for an extra check. "" means no gateway
            // could be found, and "999" means an exception occurred here. Other values pass
            // through as the server sent them.
            string requestString = "";
            string rtnString = null;
            XmlDocument xmlDoc = new XmlDocument();
            log.Info("start requesttoken");
            try
            {
                // The gateway is discovered lazily, so the first token request of a session also
                // makes the portal request.
                if (String.IsNullOrEmpty(apiInfo.serviceGatewayURL))
                {
                    log.Info("serviceGatewayURL is null");
                    requestServiceGateway();
                    if (apiInfo.serviceGatewayURL == "")
                    {
                        log.Info("start requesttoken requestServiceGateway fail");

                        // Copies the discovery error into status, so status then reads "2" or
                        // "999" from that attempt.
                        apiInfo.status = apiInfo.lastError;
                        return "";
                    }
                }

                System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
                string tStr = ProgKey;
                // The key text is always made exactly 24 characters long. For example, a
                // 10-character ProgKey gets 14 U+0000 characters appended, and a 30-character one
                // loses its last 6.
                if (tStr.Length > 24)
                {
                    tStr = tStr.Substring(0, 24);
                }
                else if (tStr.Length < 24)
                {
                    while (tStr.Length < 24)
                        tStr += System.Char.ConvertFromUtf32(0);
                }
		        // With UTF-8, an ASCII key gives 24 bytes. Each non-ASCII character adds extra
		        // bytes beyond that.
		        byte[] key = (new System.Text.UTF8Encoding()).GetBytes(tStr);

		        byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8};

		        // The password as stored in apiInfo is encrypted with this key and sent in Base64
		        // form as symmetrypwd.
		        byte[] srcbytes = utf8.GetBytes(apiInfo.userPassword);

		        byte[] encbytes = Des3.Des3EncodeECB(key, iv, srcbytes);

                string symmetrypwd = Convert.ToBase64String(encbytes);

                try
                {//create request token xml
                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("aaa");
                    doc.AppendChild(root);
                    //create  node
                    XmlElement node = doc.CreateElement("userid", "");
                    node.InnerText = apiInfo.userID + apiInfo.autoDomain;
                    root.AppendChild(node);
                    node = doc.CreateElement("symmetrypwd", ""); ;
                    node.InnerText = symmetrypwd;
                    root.AppendChild(node);
                    node = doc.CreateElement("progkey", ""); ;
                    node.InnerText = ProgKey;
                    root.AppendChild(node);

                    // A previous token is sent only when lastTokenString has been set. An empty
                    // string leaves the element out.
                    if (lastTokenString != "")
                    {
                        node = doc.CreateElement("token", ""); ;
                        node.InnerText = lastTokenString;
                        root.AppendChild(node);
                    }

                    //It's an aux password passed in by UI: reuse the <auxpassword> element
                    if (!String.IsNullOrEmpty( userAuxPassword ))
                    {
                        node = doc.CreateElement("auxpassword", ""); ;
                        node.InnerText = userAuxPassword;
                        root.AppendChild(node);
                    }

                    if (!String.IsNullOrEmpty( userAuxID))
                    {
                        node = doc.CreateElement("validateid", ""); ;
                        node.InnerText = userAuxID;
                        root.AppendChild(node);
                    }

                    node = doc.CreateElement("time", ""); ;
                    // Unlike the gateway request, time here is Environment.TickCount, the
                    // milliseconds since the system started, not a clock time.
                    node.InnerText = Convert.ToString(System.Environment.TickCount);
                    root.AppendChild(node);

                    requestString = doc.OuterXml;
                    node = null;
                    root = null;
                    doc = null;
                    rtnString = postData(apiInfo.serviceGatewayURL + "/member/requesttoken/", requestString);
                }
                catch { }
                // Each known status is matched as a substring of the raw reply, in this order. The
                // reply is parsed as XML only for 0 and 508.
                if (rtnString.IndexOf("<status>2</status>") != -1)
                {
                    apiInfo.status = "2";
                    apiInfo.lastError = "2";
                    log.Error("start requesttoken status 2");
                    return "2";
                }
                // The success reply is handed whole to apiInfo.parseXml, which fills the shared
                // sign-in state.
                if (rtnString.IndexOf("<status>0</status>") > 0)
                {
                    xmlDoc.LoadXml(rtnString);
                    apiInfo.parseXml(xmlDoc);          //Analysis of status=0 ContentReceiver
                    log.Info("start requesttoken status 0");
                    return "0";
                }
                if (rtnString.IndexOf("<status>508</status>") > 0)
                {
                    xmlDoc.LoadXml(rtnString);
                    XmlNode xnl = xmlDoc.DocumentElement; 
                    // The URL arrives percent-encoded and is decoded here; for example, "%2F"
                    // becomes "/". If the auxpasswordurl element is missing, this line throws, and
                    // the method returns "999" through the outer catch.
                    string url508Encoded = xnl.SelectSingleNode("auxpasswordurl").InnerText;
                    apiInfo.url508 = Uri.UnescapeDataString( url508Encoded ) ;
                    try
                    {
                        // validateid is optional. When it is absent, url508_ID keeps its earlier
                        // value.
                        apiInfo.url508_ID = xnl.SelectSingleNode("validateid").InnerText;
                    }
                    catch { }
                    // This branch runs only when auxpasswordurl is present but empty. captchaURL
                    // is then passed through EscapeUriString rather than being decoded.
                    if (String.IsNullOrEmpty(apiInfo.url508))
                    {
                        //There is no auxpasswordurl, maybe it's a captcha.
                        try
                        {
                            url508Encoded = xnl.SelectSingleNode("captchaURL").InnerText;
                            apiInfo.url508 = Uri.EscapeUriString(url508Encoded);
                        }
                        catch { }
                    }
                    log.Error("start requesttoken status 508");
                    return "508";
                }
                if (rtnString.IndexOf("<status>-999</status>") > 0)
                {
                    log.Error("start requesttoken net error");
                    return  "-999";
                }

                // Any other status is returned as the text inside the first status element.
                // postData's own error strings begin with the tag, so their index is 0 and they
                // fail the "> 0" tests above. They arrive here and come back as "-999" or "999".
                System.Text.RegularExpressions.Regex r = new System.Text.RegularExpressions.Regex("<status>(.*?)</status>");
                
                System.Text.RegularExpressions.Match m = r.Match(rtnString);
                log.Error("start requesttoken status " + m.Groups[1].ToString());
                return m.Groups[1].ToString();
               
            }
            catch (Exception e)
            {
                log.Error("requesttoken error:" + e.Message);
                // A failure clears both the token and the gateway URL, so the next call starts
                // again from gateway discovery.
                apiInfo.status = "999";
                apiInfo.lastError = "999";
                apiInfo.tokenString = "";
                apiInfo.serviceGatewayURL = "";
                return apiInfo.status;
            }
        }
        /// <summary>
        /// release Token
        /// </summary>
        public bool releaseToken()
        {
            // Returns true as soon as the release has been posted, whatever the gateway answered,
            // because postData's reply is not read. Returns false when no gateway URL is stored or
            // when building the request throws.
            string requestString = "";
            XmlDocument xmlDoc = new XmlDocument();
            log.Info("start releaseToken");
            try
            {

                // Unlike requestToken, no gateway discovery is attempted here; without a known
                // gateway nothing is sent.
                if (String.IsNullOrEmpty(apiInfo.serviceGatewayURL))
                {
                    log.Info("serviceGatewayURL is null"); 
                    return false;
                }
 
                // Derives the key and encrypts the password in the same way as requestToken.
                System.Text.Encoding utf8 = System.Text.Encoding.UTF8;
                string tStr = ProgKey;
                if (tStr.Length > 24)
                {
                    tStr = tStr.Substring(0, 24);
                }
                else if (tStr.Length < 24)
                {
                    while (tStr.Length < 24)
                        tStr += System.Char.ConvertFromUtf32(0);
                }
                byte[] key = (new System.Text.UTF8Encoding()).GetBytes(tStr);

                byte[] iv = new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 };

                byte[] srcbytes = utf8.GetBytes(apiInfo.userPassword);

                byte[] encbytes = Des3.Des3EncodeECB(key, iv, srcbytes);

                string symmetrypwd = Convert.ToBase64String(encbytes);

                try
                {//create request token xml
                    XmlDocument doc = new XmlDocument();
                    XmlElement root = doc.CreateElement("releasetoken");
                    doc.AppendChild(root);
                    XmlElement node = doc.CreateElement("userid", ""); ;
                    node.InnerText = apiInfo.userID + apiInfo.autoDomain;
                    root.AppendChild(node);
                    node = doc.CreateElement("symmetrypwd", ""); ;
                    node.InnerText = symmetrypwd;
                    root.AppendChild(node);
                    // The release request carries no progkey or validateid, only the user ID, the
                    // encrypted password, the optional token and auxiliary password, and the time.
                    if (lastTokenString != "")
                    {
                        node = doc.CreateElement("token", ""); ;
                        node.InnerText = lastTokenString;
                        root.AppendChild(node);
                    }
                    if (!String.IsNullOrEmpty(userAuxPassword))
                    {
                        node = doc.CreateElement("auxpassword", ""); ;
                        node.InnerText = userAuxPassword;
                        root.AppendChild(node);
                    }

                    node = doc.CreateElement("time", ""); ;
                    node.InnerText = Convert.ToString(System.Environment.TickCount);
                    root.AppendChild(node);

                    requestString = doc.OuterXml;
                    node = null;
                    root = null;
                    doc = null;
                    postData(apiInfo.serviceGatewayURL + "/member/releasetoken/", requestString);
                    return true;
                }
                catch (Exception e)
                {
                    log.Error("releasetoken 1 error:" + e.Message);
                    return false;
                }
            }
            catch (Exception e)
            {
                log.Error("releasetoken 2 error:" + e.Message);
                return false;
            }
        }
        /// <summary>
        /// Cache for GetWindowsVersionName; it stays empty until a registry read succeeds.
        /// </summary>
        string nowSystemWinVersionName = "";
        /// <summary>
        /// get versionName of windows
        /// </summary>
        private string GetWindowsVersionName()
        {
            if (String.IsNullOrEmpty(nowSystemWinVersionName))
            {
                try
                {
                    // Reads the registry ProductName and falls back to the major OS version number
                    // when the value is missing. If the key itself is missing, OpenSubKey returns
                    // null and the call throws, which leaves the cache empty so the read is tried
                    // again on the next call.
                    nowSystemWinVersionName = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", false).GetValue("ProductName", Environment.OSVersion.Version.Major).ToString();
                }
                catch (Exception e)
                {
                }
            }
            return nowSystemWinVersionName;
        }
        /// <summary>
        /// Cache for GetMachineName, which holds the Base64 form of the name rather than the raw
        /// machine name.
        /// </summary>
        string inMachineName = "";
        /// <summary>
        /// get machine's name
        /// </summary>
        private string GetMachineName()
        {
            if (String.IsNullOrEmpty(inMachineName))
            {
                string realMachineName = "";
                realMachineName = System.Environment.MachineName;
                try
                {
                    // The name is cut to 20 characters and then Base64-encoded from UTF-8, which
                    // keeps the header value ASCII even for non-ASCII names. For example,
                    // "OFFICE-PC" becomes "T0ZGSUNFLVBD".
                    if (realMachineName.Length > 20)
                    {
                        realMachineName = realMachineName.Substring(0, 20);
                    }
                    realMachineName = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(realMachineName));
                    inMachineName = realMachineName;
                }
                catch (Exception e)
                {
                }
            }
            return inMachineName;
        }
        /// <summary>
        /// get systems Manufacturer
        /// </summary>
        private string GetManufacturer()
        {
            try
            {
                if (String.IsNullOrEmpty(stringManufacturer))
                {
                    string tmpRtn = "";

                    if (tmpRtn == "")
                    {
                        // Reads Manufacturer from every Win32_ComputerSystem instance, so the last
                        // one wins. An empty result leaves the cache empty and the query runs
                        // again on the next call.
                        ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                        ManagementObjectCollection moc = mc.GetInstances();
                        foreach (ManagementObject mo in moc)
                        {
                            tmpRtn = mo.Properties["Manufacturer"].Value.ToString();
                        }
                    }

                    if (tmpRtn.Length > 50)
                    {
                        tmpRtn = tmpRtn.Substring(0, 49);
                    }
                    stringManufacturer = tmpRtn;
                }
            }
            catch
            {
                // A null property or a WMI failure returns "unknow" without caching it, so the
                // next call queries again.
                return "unknow";
            }
            return stringManufacturer;
        }
        /// <summary>
        /// get Product's name
        /// </summary>
        private System.String GetProductName()
        {
            try
            {
                if (String.IsNullOrEmpty(stringProductName))
                {
                    string tmpRtn = "";

                    if (tmpRtn == "")
                    {
                        // Same pattern as GetManufacturer, but reading the Model property.
                        // Failures return "unknow" without caching.
                        ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
                        ManagementObjectCollection moc = mc.GetInstances();
                        foreach (ManagementObject mo in moc)
                        {
                            tmpRtn = mo.Properties["Model"].Value.ToString();
                        }
                    }

                    if (tmpRtn.Length > 50)
                    {
                        tmpRtn = tmpRtn.Substring(0, 49);
                    }
                    stringProductName = tmpRtn;
                }
            }
            catch
            {
                return "unknow";
            }
            return stringProductName;
        }
        /// <summary>
        /// send http data
        /// </summary>
        private string postData(string rUrl, string dataStr)
        {
            // Zero means no throttling. A missing registry value converts to 0, because
            // Convert.ToInt32 of a null string returns 0.
            int uploadSpeed = 0;
            string rtnString = ""; //return string
            try
            {
                DateTime t1, t2;

                WebRequest wReq = WebRequest.Create(rUrl);

                // An empty body selects GET. Every caller in this class passes a non-empty XML
                // body unless building that XML failed.
                if (dataStr.Length > 0)
                {
                    wReq.Method = "POST"; //POST or GET
                }
                else
                {
                    wReq.Method = "GET";
                }

                string regVal;
                // CreateSubKey opens the key, or creates it when absent. Each request stamps the
                // current local time into SystemTrayStatus, without zero padding.
                RegistryKey regKey = Registry.CurrentUser.CreateSubKey(@"Software\OBSAZA\OmniStore\OfficeAddin");
                regKey.SetValue("SystemTrayStatus", (DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second));
                try
                {
                    // Settings are read again on every request, so registry changes take effect
                    // without a restart. A value stored with a non-string type makes its cast
                    // throw, and the catch then resets every setting to the defaults.
                    uploadSpeed = System.Convert.ToInt32((String)regKey.GetValue("UploadSpeedInKbps"));
                    regVal = (String)regKey.GetValue("UseProxy", "A");
                    enableProxy = regVal;
                    regVal = (String)regKey.GetValue("ProxyUID", "");
                    proxyID = regVal;
                    regVal = (String)regKey.GetValue("ProxyPassword");
                    proxyPassword = regVal;
                    regVal = (String)regKey.GetValue("ProxyUrl");
                    proxyIP = regVal;
                    regVal = (String)regKey.GetValue("ProxyPort");
                    proxyPort = regVal;
                    
                }
                catch { //no config set yet
                    uploadSpeed = 0;
                    enableProxy = "A"; //default use OS setting
                    proxyID = "";
                    proxyPassword = "";
                    proxyIP = "";
                    proxyPort = "";
                }
                regKey.Close();
                regKey = null;

                UTF8Encoding encoding = new UTF8Encoding();
                byte[] byteData = encoding.GetBytes(dataStr);

                //set Proxy

                if (enableProxy == "Y")
                {
                    //Use trid party's proxy server
                    System.Net.ServicePointManager.Expect100Continue = false;
                    // "Y" builds the proxy address from the registry host and port. Credentials
                    // are attached only when ProxyUID is non-empty; proxyDomain is never read from
                    // the registry, so a domain is used only if set from outside.
                    WebProxy proxyObject = new WebProxy("http://" + proxyIP + ":" + proxyPort + "/");
                    if (proxyID.Length > 0)
                    {
                        NetworkCredential myNetworkCredential = new NetworkCredential(proxyID, proxyPassword);
                        if (proxyDomain.Length > 0) { myNetworkCredential.Domain = proxyDomain; }
                        proxyObject.Credentials = myNetworkCredential;
                    }
                    wReq.Proxy = proxyObject;
                }
                else if (enableProxy == "A")
                {
                    //Auto Detect Proxy
                    log.Info("Auto detect proxy");

                    System.Int32 proxyEnable = 0;
                    System.String proxyServer = "";
                    RegistryKey regCU;
                    // The Internet Settings ProxyServer value is either "host:port" or a
                    // per-protocol list. The loop keeps the http= entry, so
                    // "http=proxy:8080;https=proxy:8443" gives "proxy:8080". A missing ProxyEnable
                    // fails to unbox and turns auto-detection off.
                    regCU = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Internet Settings\");
                    try
                    {
                        proxyEnable = (System.Int32)regCU.GetValue("ProxyEnable");
                        proxyServer = (String)regCU.GetValue("ProxyServer");
                        string[] sList = proxyServer.Split(new char[] { ';' });
                        for (int i = 0; i < sList.Length; i++)
                        {

                            if (sList[i].IndexOf("http=") >= 0)
                            {
                                proxyServer = sList[i].Substring(sList[i].IndexOf("http=") + 5);
                            }
                        }
                        log.Info("ProxyEnable = " + System.Convert.ToString(proxyEnable));
                        log.Info("proxyServer = " + proxyServer);
                    }
                    catch
                    {
                        proxyEnable = 0;
                        proxyServer = "";
                    }
                    regCU.Close();
                    if (proxyEnable == 1)
                    {
                        // ServicePointManager is process-wide, so after any proxied request, later
                        // requests in the process also skip the 100-continue handshake.
                        System.Net.ServicePointManager.Expect100Continue = false;

                        WebProxy proxyObject = new WebProxy(proxyServer);
                        // The auto-detected proxy authenticates with the logged-on user's default
                        // network credentials.
                        proxyObject.Credentials = CredentialCache.DefaultNetworkCredentials;

                        wReq.Proxy = proxyObject;

                        log.Info("proxy setting ok!");

                    }
                    else
                    {
                        // A null proxy forces a direct connection and ignores any default proxy
                        // configured for the process.
                        wReq.Proxy = null;
                    }
                }
                else
                {
                    wReq.Proxy = null;
                }

                //prepare HTTP request information 
                wReq.Headers.Add("Cookie", cookie);	//for HTTP Cookie header
                wReq.Headers.Add("Authorization", authorization);		//for HTTP authorization header
                wReq.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
                wReq.Headers.Add("x-asc-sid-version", apiInfo.versionString);
                wReq.Headers.Add("x-asc-device-name", this.GetMachineName());
                wReq.Headers.Add("x-asc-device-maker", this.GetManufacturer());
                wReq.Headers.Add("x-asc-device-model", this.GetProductName());

            
                wReq.ContentLength = byteData.Length;

                Stream reqStream = wReq.GetRequestStream();
                // Throttling writes 1024-byte chunks with a pause of 1000/uploadSpeed ms after
                // each. For example, 4 gives 250 ms per chunk, about 4 KB/s. With integer
                // division, any value above 1000 gives a pause of 0.
                if (uploadSpeed > 0)
                {
                    for (int i = 0; i < byteData.Length; i = i + 1024)
                    {
                        if ((byteData.Length - i) < 1024)
                        {
                            reqStream.Write(byteData, i, byteData.Length - i);
                        }
                        else
                        {
                            reqStream.Write(byteData, i, 1024);
                        }
                        System.Threading.Thread.Sleep(1000 / uploadSpeed);
                    }
                }
                else
                {
                    reqStream.Write(byteData, 0, byteData.Length);
                }
                reqStream.Close();
                  
                // t1 is taken after the body has been written, so lastActionDelta measures waiting
                // for and reading the reply, not the upload.
                t1 = DateTime.Now;

                WebResponse wResp = wReq.GetResponse();
                System.IO.StreamReader sr = new System.IO.StreamReader(wResp.GetResponseStream(), encoding);
                //Response
                Char[] read = new Char[256 + 1];

                // The reply is read in blocks of up to 256 decoded characters and appended until
                // Read returns 0.
                int count = sr.Read(read, 0, 256);
                while (count > 0)
                {
                    String str = new String(read, 0, count);
                    rtnString += str;										//Save response data string
                    count = sr.Read(read, 0, 256);
                    str = null;
                }
                wResp.Close();

                t2 = DateTime.Now;
                // lastActionTime is DateTime ticks, in 100 ns units. lastActionLength is the body
                // length in characters, not bytes. The cookie of the next request reads these
                // fields.
                lastActionTime = t2.Ticks;
                lastActionDelta = (long)(t2 - t1).TotalMilliseconds;
                lastActionCommand = rUrl;
                lastActionLength = dataStr.Length;

                encoding = null;
                sr = null;
                read = null;
                return rtnString;
            }
            catch (WebException e1)
            {
                log.Error(rUrl + " err:" + e1.Message);
                // WebException covers connection and proxy failures and also HTTP error statuses,
                // since GetResponse throws on those. The caller receives a status -999 string
                // instead of an exception.
                return "<status>-999</status>";
            }
            catch (Exception e)
            {
                log.Error(rUrl + " err:" + e.Message);
                // Every other failure is reported as a status 999 string, in the same form as a
                // server reply, so callers parse both alike.
                return "<status>999</status>";
            }

        }

        private string cookie
        {
            get
            {
                // The header value itself begins with "Cookie=". The c field is always 0, and
                // OS_VER is the major and minor version separated by a space. For the first
                // request of an instance, a is empty and t, d and l are 0.
                return    
                    ( "Cookie="
                    + "OMNISTORE_VER=1_0;a="
                    + this.lastActionCommand + ";t="
                    + this.lastActionTime + ";d="
                    + this.lastActionDelta + ";l="
                    + this.lastActionLength + ";c="
                    + 0	//Checksum
                    + ";v="
                    + apiInfo.versionString + ";EEE_MANU="
                    + this.stringManufacturer + ";EEE_PROD="
                    + this.stringProductName + ";OS_VER="
                    + System.Convert.ToString(System.Environment.OSVersion.Version.Major)
                    + " " + System.Convert.ToString(System.Environment.OSVersion.Version.Minor)
                    + ";sid=" + this.SID
                    );
            }
        }

        private string authorization
        {
            get
            {
                //Authorization:OAuth signature="ABCDEFG1234567",
                //signature_method="HMAC-SHA1",timestamp="1234567890",nonce="66660000"
                //Get the sign
                string signatureMethod = "HMAC-SHA1";// this is the only accepted method

                //Converts the number of seconds elapsed in the timestamp, January 1, 1970 since
                String timeStamp = System.Convert.ToString(CloudConnect.Utility.Times.GetTimestamp(System.DateTime.Now));

                // The nonce is the timestamp itself, so both carry the same value in the signed
                // string and in the header.
                String nonce = timeStamp;

                //Get OAuth signature
                StringBuilder normalizedString = new StringBuilder();
                // The parameters are joined in alphabetical order as name=value pairs, for example
                // "nonce=N&signature_method=HMAC-SHA1&timestamp=N". The string is URL-encoded and
                // then signed with ProgKey as the key.
                normalizedString.Append("nonce=").Append(nonce).Append("&signature_method=")
                    .Append(signatureMethod).Append("&timestamp=")
                    .Append(timeStamp);
                String oauthSignature = Crypto.doHMacSH1(Crypto.UrlEncodeUpperCase(normalizedString.ToString()), ProgKey);


                StringBuilder oAuthString = new StringBuilder();
                // The header value lists the method, timestamp, nonce and signature as quoted
                // name="value" pairs separated by commas.
                oAuthString.Append("signature_method=\"").Append(signatureMethod).Append("\",")
                            .Append("timestamp=\"").Append(timeStamp).Append("\",")
                            .Append("nonce=\"").Append(nonce).Append("\",")
                            .Append("signature=\"").Append(oauthSignature).Append("\"");
                return oAuthString.ToString();

            }
        }
    }
}
