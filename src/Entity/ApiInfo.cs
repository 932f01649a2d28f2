using System;
using System.Xml;

namespace CloudConnect.Entity
{
    public class ApiInfo
    {
        /// <summary>
        ///  program's SID
        /// </summary>
        public string SID = "";
        public string userID = "";
        /// <summary>
        ///  hashed password the service knows
        /// </summary>
        public string userPassword = "";
        public string autoDomain = "";
        public string status = "";
        public string lastError = "";
        /// <summary>
        ///  portal URL, set by the caller
        /// </summary>
        public string servicePortalURL = "";
        public string serviceGatewayURL = "";
        public string tokenString = "";
        public string webRelayURL = "";
        public string infoRelayURL = "";
        /// <summary>
        ///  auxiliary password URL and its validate ID (status 508)
        /// </summary>
        public string url508 = "";
        public string url508_ID = "";
        public string versionString = "";

        /// <summary>
        ///  last operation: time, time interval, length and command
        /// </summary>
        public long lastActionTime;
        public long lastActionDelta;
        public long lastActionLength;
        public string lastActionCommand = "";

        /// <summary>
        /// read the status 0 reply of requesttoken
        /// </summary>
        public void parseXml(XmlDocument xmlDoc)
        {
            XmlNode root = xmlDoc.DocumentElement;
            status = root.SelectSingleNode("status").InnerText;
            tokenString = root.SelectSingleNode("token").InnerText;
            webRelayURL = root.SelectSingleNode("webrelay").InnerText;
            infoRelayURL = root.SelectSingleNode("inforelay").InnerText;
        }

        /// <summary>
        ///  cookie with the last action
        /// </summary>
        public string cookieheader
        {
            get
            {
                return "Cookie=OMNISTORE_VER=1_0;a=" + lastActionCommand
                    + ";t=" + lastActionTime
                    + ";d=" + lastActionDelta
                    + ";l=" + lastActionLength
                    + cookieTail;
            }
        }

        /// <summary>
        ///  cookie without the last action
        /// </summary>
        public string cookieshort
        {
            get
            {
                return "Cookie=OMNISTORE_VER=1_0" + cookieTail;
            }
        }

        private string cookieTail
        {
            get
            {
                return ";c=0;v=" + versionString
                    + ";OS_VER=" + Environment.OSVersion.Version.Major + " " + Environment.OSVersion.Version.Minor
                    + ";sid=" + SID;
            }
        }
    }
}
