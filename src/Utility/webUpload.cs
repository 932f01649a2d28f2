/*
 * Moves files between this machine and a web relay service over HTTP, and keeps upload progress
 * and resume state in the current user's registry. A caller fills the public fields (paths, IDs,
 * names, flags) and then calls uploadAFile or downloadFile; results come back in
 * returnResponseXML, not as return values. uploadAFile hashes the file with SHA-512, looks up a
 * saved transaction, asks the relay to start the upload, streams the remaining bytes through
 * UploadBinaryFile and then finishes the transaction. Each request chooses its proxy from the same
 * registry values, and most send device headers from the cached Get* helpers and record timing in
 * the shared AAA.apiInfo object. Progress is mainly published as a registry Percentage string,
 * which setPercentage clears to empty when an operation ends.
 */
using System;
using System.Collections.Specialized;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using System.Net.Security;
using System.Threading;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;

using System.Security.Principal;
using System.Management;
using System.Security;

using System.Linq;


namespace CloudConnect.Utility
{
	/// <summary>
	/// Each instance carries the state of one transfer in its public fields. The device-description
	/// values are cached per instance after their first successful lookup.
	/// </summary>
	public class webUpload
	{
		private enum LOGCONFIG
		{
			normal,
			backup,
			sync
		}

		/// <summary>
		/// Reference point for AAA.apiInfo.lastActionTime, which is the number of whole seconds
		/// from this value to the local finish time of a request.
		/// </summary>
		private DateTime unix_start_time = new DateTime(1970, 1, 1);
		/// <summary>
		/// Inputs of downloadFile: downloadFileID names the relay file, and downloadPath receives
		/// it, rewritten from the first byte.
		/// </summary>
		public string downloadPath = "";
		public string downloadFileID = "";

		/// <summary>
		/// Outcome of the last uploadAFile. It holds the relay's reply, a built finishbinaryupload
		/// reply on dedup, or &lt;status&gt;999&lt;/status&gt; when sending the bytes fails.
		/// downloadFile writes a negative status here when it fails.
		/// </summary>
		public string returnResponseXML = "";
		/// <summary>
		/// Used for the current-ID lookup after status 214 and as the filename of the multipart
		/// part in UploadFileEx.
		/// </summary>
		public string fileName = "";
		public string parentFolderID = "";
		/// <summary>
		/// Sent escaped as the at parameter of initbinaryupload.
		/// </summary>
		public string attributeString = "";
		/// <summary>
		/// Relay ID of a file already known to the relay. Empty or system.new means a new file, and
		/// then the fi and lsg parameters are left out. uploadAFile may replace this value after
		/// status 214.
		/// </summary>
		public string fileID = "";
		/// <summary>
		/// filePath is the file whose bytes are hashed and sent. originalFilePath keys the resume
		/// transaction, chooses the sync-folder progress key, and is the path checked for existence
		/// during upload. The two can differ.
		/// </summary>
		public string filePath = "";
		public string originalFilePath = "";
		/// <summary>
		/// userID is part of every per-user registry path and of the propfind request.
		/// base64FileName is sent escaped as na. mainSyncFolderPath is the prefix that marks a file
		/// as part of the sync folder.
		/// </summary>
		public string userID = "", base64FileName = "", mainSyncFolderPath = "";
		
		public string[] specialFolderLastChangeSeq = new string[100];
		public string[] specialFolderIDList = new string[100];
		public string[] specialFolderDisplayList = new string[100];
		public string[] specialFolderLocalPathList = new string[100];

		 FileInfo fnormal;
		 FileInfo backup;
		 FileInfo sync;

		 string etagString = "";
		/// <summary>
		/// Set to 100 by the general exception handler of UploadBinaryFile and by the handler of
		/// UploadFileEx.
		/// </summary>
		public int progressValue = 0;
		/// <summary>
		/// isBackup adds bk=1 to the init request and sends progress to the backup registry key
		/// instead of the sync-folder key.
		/// </summary>
		public bool isBackup = false, isFileDedup = false;
		public int specialFolderListCount = 0;

		/// <summary>
		/// Cached header values. An empty string means not yet found, so a lookup that failed is
		/// tried again on the next request.
		/// </summary>
		string nowSystemWinVersionName = "";
		string inMachineName = "";
		string stringManufacturer = "";
		string stringProductName = "";

		/// <summary>
		/// Adds ir=1 to the init request.
		/// </summary>
		public bool isLostFile = false;

		private static readonly log4net.ILog log = log4net.LogManager.GetLogger("webUpload");

		/// <summary>
		/// Runs one upload to completion or failure. It returns nothing and catches all exceptions.
		/// The hash must exist before the transaction lookup and the init call. The transaction
		/// must be stored before any bytes go out, so an interrupted transfer can send tx again
		/// next time and continue from the offset the relay reports.
		/// </summary>
		public void uploadAFile()
		{
			WebClient pageData;
			try
			{
				debugLog("INFO", "upload a file start:" + originalFilePath);

				string responseText;
				string fi = "";
				string latestchecksum = "";
				Int64 offset = 0;
				string transactionID = "";


				XmlDocument initbinaryuploadXML = new System.Xml.XmlDocument();

				// Marks the file as being indexed while the hash is computed; the mark goes back
				// to 0 once hashing ends. If hashing throws, the outer handler runs and the mark
				// stays at 1.
				updateIndexingStatus("1");

				SHA512Managed sha512 = new SHA512Managed();

				XmlNodeList nodes;



				// FileShare.ReadWrite lets the file be hashed while another program has it open
				// for writing.
				FileStream stream = new FileStream(filePath, FileMode.Open,FileAccess.Read,FileShare.ReadWrite);
				byte[] hashValue = sha512.ComputeHash(stream);



				updateIndexingStatus("0");

				// Gives lower-case hex with no dashes: the 64 hash bytes become 128 characters.
				// This form goes into the sg parameter and into the resume key.
				string sha512Value = BitConverter.ToString(hashValue).Replace("-", "").ToLower();

				stream.Close();


				// An empty result means no transaction is saved, and the tx parameter is then left
				// out of the init request.
				transactionID = getTransID(originalFilePath, sha512Value);

				debugLog("INFO", "got transaction ID:" + transactionID);


				pageData = new WebClient();

				WebProxy proxy;


				RegistryKey checkKey;
				checkKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");

				int uploadspeed = 0;
				String userProxy = "", ProxyUID = "", ProxyPassword = "", ProxyUrl = "", ProxyPort = "", ProxyDomain = "" ;

				try
				{
					// A missing value casts to null, and Convert.ToInt32 turns a null string into
					// 0. A value that is not a string, or not a number, throws, and then every
					// setting takes its fallback.
					uploadspeed = Convert.ToInt32((String)checkKey.GetValue("UploadSpeedInKbps"));
					userProxy = (String)checkKey.GetValue("UseProxy", "A");
					ProxyUID = (String)checkKey.GetValue("ProxyUID", "");
					ProxyPassword = (String)checkKey.GetValue("ProxyPassword");
					ProxyUrl = (String)checkKey.GetValue("ProxyUrl");
					ProxyPort = (String)checkKey.GetValue("ProxyPort");
				}
				catch
				{
					userProxy = "A";
					ProxyUID = "";
					ProxyPassword = "";
					ProxyUrl = "";
					ProxyPort = "";
				}
				checkKey.Close();

				// "Y" uses the proxy stored by the application, "A" follows the Internet Settings
				// proxy, and anything else connects directly. A missing value or a read failure
				// falls back to "A".
				if (userProxy == "Y")
				{
					// Expect100Continue is a process-wide ServicePointManager setting, so
					// switching it off here affects every later request in the process.
					System.Net.ServicePointManager.Expect100Continue = false;
					proxy = new System.Net.WebProxy("http://" + ProxyUrl + ":" + ProxyPort + "/");

					// Credentials are attached only when a user name is stored. ProxyDomain stays
					// empty in this method, so no domain is ever set.
					if ( ProxyUID.Length > 0 )
					{
						System.Net.NetworkCredential creds = new NetworkCredential(ProxyUID, ProxyPassword);
						if ( ProxyDomain.Length > 0 ) {	creds.Domain = ProxyDomain; }
						proxy.Credentials = creds;
					}
					pageData.Proxy = proxy;
				}
				else if (userProxy == "A")
				{
					RegistryKey IERegistry;
					int proxyEnable = 0;
					String proxyServer = "";
					IERegistry = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						// A missing ProxyEnable makes the unboxing cast throw, which counts as no
						// proxy. If ProxyEnable is 1 but ProxyServer is missing, Split throws, and
						// the catch also turns the proxy off.
						proxyEnable = (Int32)IERegistry.GetValue("ProxyEnable");
						proxyServer = (String)IERegistry.GetValue("ProxyServer");
						// ProxyServer holds either one host:port or a semicolon list of
						// scheme=host:port entries. The loop keeps the text after http= from the
						// last entry that contains it, and a plain host:port is used as it is.
						// Example: ftp=a:21;http=b:80 gives b:80.
						String[] proxyServer2 = proxyServer.Split(';');
						for (int i = 0; i < proxyServer2.Length; i++)
						{
							if (proxyServer2[i].IndexOf("http=") >= 0)
							{
								proxyServer = proxyServer2[i].Substring(proxyServer2[i].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						proxyEnable = 0;
						proxyServer = "";
					}
					IERegistry.Close();
					if (proxyEnable == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy = new WebProxy(proxyServer);
						// The system proxy is authenticated with the logged-on user's credentials.
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						pageData.Proxy = proxy;
					}
					else
					{
						// A null Proxy sends the request straight to the relay and bypasses the
						// system default proxy.
						pageData.Proxy = null;
					}
				}
				else
				{
						pageData.Proxy = null;
				}



				string fiPart, transIDPart, bkPart, irPart;

				fiPart = "";
				// fi is sent only for a file the relay already knows. system.new counts as a new
				// file.
				if ((fileID != "") && (fileID != "system.new"))
				{
					fiPart = "&fi=" + fileID;
				}

				transIDPart = "";
				if (transactionID != "")
				{
					transIDPart = "&tx=" + transactionID;
				}

				bkPart = "";
				if (isBackup == true)
				{
					bkPart = "&bk=1";
				}

				irPart = "";

				if (isLostFile == true)
				{
					debugLog("INFO", "L files:" + fileID);
					irPart = "&ir=1";
				}

				// Headers shared by the relay requests: the session cookie, then the device
				// details from the cached helpers.
				pageData.Headers.Add("Cookie", AAA.apiInfo.cookieheader);
				pageData.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
				pageData.Headers.Add("x-asc-sid-version", AAA.apiInfo.versionString);
				pageData.Headers.Add("x-asc-device-name", this.GetMachineName());
				pageData.Headers.Add("x-asc-device-maker", this.GetManufacturer());
				pageData.Headers.Add("x-asc-device-model", this.GetProductName());
				// Asks the relay to start or resume the upload. The file size is read again here,
				// after hashing. The reply is loaded as XML at once, so a reply that is not XML
				// throws into the outer handler. Status codes are matched as substrings of the raw
				// text.
				responseText = pageData.DownloadString(AAA.apiInfo.webRelayURL + "/webrelay/initbinaryupload/?tk=" + AAA.apiInfo.tokenString + "&na=" + Uri.EscapeDataString(base64FileName) + "&at=" + Uri.EscapeDataString(attributeString) + "&fs=" + Convert.ToString(getFileSize(filePath)) + "&pa=" + parentFolderID + "&sg=" + sha512Value + fiPart + bkPart + transIDPart + irPart);
				initbinaryuploadXML.LoadXml(responseText);


				//status:214 , file version changes

				if (responseText.IndexOf("<status>214</status>") != -1)
				{
					// Status 214 triggers a lookup of the file's current ID and one retry of init.
					// fiPart is replaced only when the lookup returns a usable ID, so otherwise
					// the retry sends the same fi as before. A network error keeps fileID as it was.
					string currentFileID = getCurrentFileID(parentFolderID, this.fileName);
					if (currentFileID != "NETWORK_ERROR") fileID = currentFileID;
					if ((fileID != "") && (fileID != "system.new"))
					{
						fiPart = "&fi=" + fileID;
					}

					// The retry keeps the same transaction and flags. Its reply replaces the first
					// one, so any status other than 0, including a second 214, fails below.
					responseText = pageData.DownloadString(AAA.apiInfo.webRelayURL + "/webrelay/initbinaryupload/?tk=" + AAA.apiInfo.tokenString + "&na=" + Uri.EscapeDataString(base64FileName) + "&at=" + Uri.EscapeDataString(attributeString) + "&fs=" + Convert.ToString(getFileSize(filePath)) + "&pa=" + parentFolderID + "&sg=" + sha512Value + fiPart + bkPart + transIDPart + irPart);
					initbinaryuploadXML.LoadXml(responseText);

				}



				// For any status other than 0, the saved transaction is dropped so the next
				// attempt starts a new one, and the relay's reply is handed back unchanged.
				if (responseText.IndexOf("<status>0</status>") == -1)
				{
					debugLog("ERROR", "init error:" + responseText);
					setTransID(originalFilePath, sha512Value, "");


					pageData = null;
					setPercentage("");
					returnResponseXML = responseText;
					return;
				}



				debugLog("INFO", "init ok");

				// Fields come from the initbinaryupload root element. A missing fileid or offset
				// falls back to empty or zero, but a missing transid throws into the outer
				// handler.
				nodes = initbinaryuploadXML.SelectNodes("initbinaryupload");
				try
				{
					fi = nodes.Item(0).SelectNodes("fileid").Item(0).InnerText;
				}
				catch
				{
					fi = "";
				}
				//file dedup returns the file id
				if (fi != "")
				{
					debugLog("INFO", "file dedup");

					// A fileid in the init reply means the relay already has this content. No
					// bytes are sent and no finish request is made. The reply is built in the same
					// shape as a real finish reply, so callers read a single format.
					responseText = "<finishbinaryupload><status>0</status><fileid>" + fi + "</fileid></finishbinaryupload>";

					pageData = null;
					setPercentage("");
					returnResponseXML = responseText;
					return;
				}

				//binary content
				try
				{
					offset = Convert.ToInt64(nodes.Item(0).SelectNodes("offset").Item(0).InnerText);
				}
				catch
				{
					offset = 0;
				}

				transactionID = nodes.Item(0).SelectNodes("transid").Item(0).InnerText;

				// latestchecksum is read only for an existing file, and it is sent back as lsg in
				// the finish request.
				if ((fileID != "") && (fileID != "system.new"))
				{
					try
					{
						latestchecksum = nodes.Item(0).SelectNodes("latestchecksum").Item(0).InnerText;
					}
					catch
					{
						latestchecksum = "";
					}
				}


				// Saved before any bytes are sent, under the original path and hash, so an
				// interruption after this point can resume with the same transaction.
				setTransID(originalFilePath, sha512Value, transactionID);
				debugLog("INFO", "set transaction ok");

				long fileSize = getFileSize(filePath);
				// Bytes are sent when the relay reports no progress or only part of the file.
				// Example: with fileSize 5000 and offset 3000, the last 2000 bytes are sent. With
				// offset 5000, the upload goes straight to the finish request.
				if ((offset == 0) || (fileSize > offset))
				{
					responseText = UploadBinaryFile(filePath, AAA.apiInfo.webRelayURL + "/webrelay/resumebinaryupload/?tk=" + AAA.apiInfo.tokenString + "&tx=" + transactionID, offset, fileSize);

					// null means the original file disappeared during the transfer. The saved
					// transaction is kept in this case, and in the failure below, so a later call
					// can resume.
					if (responseText == null)
					{
						pageData = null;
						setPercentage("");
						returnResponseXML = "<status>999</status>";
						return;
					}
					
					// An empty string from UploadBinaryFile also lands here, because it contains
					// no status 0.
					if (responseText.IndexOf("<status>0</status>") == -1)
					{
						debugLog("ERROR", "resumebinaryupload error:" + responseText);
						pageData = null;
						setPercentage("");
						returnResponseXML = "<status>999</status>";
						return;
					}



				}
				debugLog("INFO", "resume ok");

				//finish
				string lscPart;
				lscPart = "";
				if ((fileID != "") && (fileID != "system.new"))
				{
					lscPart = "&lsg=" + latestchecksum;
				}

				// Clearing first keeps each header from being added a second time to the same
				// WebClient.
				pageData.Headers.Clear();
				pageData.Headers.Add("Cookie", AAA.apiInfo.cookieheader);
				pageData.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
				pageData.Headers.Add("x-asc-sid-version", AAA.apiInfo.versionString);
				pageData.Headers.Add("x-asc-device-name", this.GetMachineName());
				pageData.Headers.Add("x-asc-device-maker", this.GetManufacturer());
				pageData.Headers.Add("x-asc-device-model", this.GetProductName());

				// Only a successful finish drops the saved transaction. After a failed finish the
				// transaction stays, so the next upload of the same content sends it again as tx.
				responseText = pageData.DownloadString(AAA.apiInfo.webRelayURL + "/webrelay/finishbinaryupload/?tk=" + AAA.apiInfo.tokenString + "&tx=" + transactionID + lscPart);
				if (responseText.IndexOf("<status>0</status>") != -1)
				{
					debugLog("INFO", "finish ok");
					setTransID(originalFilePath, sha512Value, "");
				}
				else
				{
					debugLog("ERROR", "finish error:" + responseText);
				}
				pageData = null;

				returnResponseXML = responseText;

			}
			catch (Exception err)
			{
				debugLog("ERROR", "UploadAFile Error!" + err.Message + "\n" + err.StackTrace);
				// A System source changes only the log text. The method still returns normally,
				// and returnResponseXML keeps whatever it held before.
				if (err.Source == "System")
				{
					debugLog("ERROR", "Source is System, application exit!");
				}
				setPercentage("");
				pageData = null;
			}

		}
		/// <summary>
		/// Looks up the relay ID of currentFileName inside currentFolderID with a propfind post. It
		/// returns the ID; NETWORK_ERROR when postData reports a transport failure; or an empty
		/// string for no token, status 2, any other non-zero status, or an unreadable reply. Status
		/// 2 also clears the shared token, so later calls that check the token return early.
		/// </summary>
		public string getCurrentFileID(string currentFolderID, string currentFileName)
		{
			string postText, responseText;
			string searchScrip = "";


			if (String.IsNullOrEmpty(AAA.apiInfo.tokenString))
			{
				return "";
			}

			// searchScrip starts empty, so the request always carries system.new as scrip.
			if (searchScrip == "")
			{
				searchScrip = "system.new";
			}

			XmlDocument xmlGet = new System.Xml.XmlDocument();

			// Values go into the XML as raw text. Only the file name is passed through
			// SimpleBase64.Encode.
			postText = "<propfind><token>" + AAA.apiInfo.tokenString + "</token><scrip>" + searchScrip + "</scrip><userid>" + userID + "</userid><parent>" + currentFolderID + "</parent><find>" + SimpleBase64.Encode(currentFileName) + "</find><type>system.file</type></propfind>";

			responseText = postData(AAA.apiInfo.infoRelayURL + "/find/propfind/", postText);


			if (responseText.IndexOf("<status>2</status>") != -1)
			{
				AAA.apiInfo.tokenString = "";
				xmlGet = null;
				return "";
			}

			if (responseText.IndexOf("<status>999</status>") != -1)
			{
				//networkError
				xmlGet = null;
				return "NETWORK_ERROR";
			}

			if (responseText.IndexOf("<status>0</status>") == -1)
			{
				xmlGet = null;
				return "";
			}


			try
			{
				xmlGet.LoadXml(responseText);
				XmlNodeList nodes = xmlGet.SelectNodes("propfind");

				// scrip and type must be present as well. If either element is missing, the lookup
				// throws and the method returns an empty string.
				searchScrip = nodes.Item(0).SelectNodes("scrip").Item(0).InnerText;
				string fileType = nodes.Item(0).SelectNodes("type").Item(0).InnerText;
				string currentFileID = nodes.Item(0).SelectNodes("id").Item(0).InnerText;
				return currentFileID;
			}
			catch
			{
				debugLog("ERROR", "getCurrentFileID: Invalid XML.");
				return "";
			}
		}
	
		/// <summary>
		/// Writes status to the Indexing value of the general upload key. It also writes to the
		/// backup key, or to the sync-folder key when originalFilePath starts with
		/// mainSyncFolderPath. A file that is neither updates only the general key. The prefix test
		/// ignores case.
		/// </summary>
		private void updateIndexingStatus(String status)
		{
			updateOnProcessingFileValue("OnProcessingUploadFile", "Indexing", status);

			var displayName = fileName;
			if (displayName.Length > 30)
			{
				displayName = displayName.Substring(0, 30) + "...";
			}

			if (isBackup)
			{
				updateOnProcessingFileValue("OnProcessingBackupFile", "Indexing", status);
			}
			else if (originalFilePath.ToLower().StartsWith(mainSyncFolderPath.ToLower()))
			{
				updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "Indexing", status);
			}
		}

		/// <summary>
		/// Reads the ProductName of the installed Windows from the registry, or the major version
		/// number when that value is absent, and caches it. If the key cannot be opened, the
		/// exception is swallowed, an empty header is sent, and the lookup runs again next time.
		/// </summary>
		private string GetWindowsVersionName()
		{
			if (String.IsNullOrEmpty(nowSystemWinVersionName))
			{
				try
				{
					//Get Operating system information.
					OperatingSystem os = Environment.OSVersion;
					nowSystemWinVersionName = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", false).GetValue("ProductName", os.Version.Major).ToString();
				}
				catch (Exception ex) { }
			}
			return nowSystemWinVersionName;
		}

		/// <summary>
		/// Cuts the machine name to 20 characters and Base64-encodes its UTF-8 bytes, so the header
		/// carries only Base64 characters. A 20-character ASCII name becomes 28 characters.
		/// </summary>
		private string GetMachineName()
		{
			if (String.IsNullOrEmpty(inMachineName))
			{
				string realMachineName = "";

				realMachineName = System.Environment.MachineName;
				try
				{
					if (realMachineName.Length > 20)
					{
						realMachineName = realMachineName.Substring(0, 20);
					}
					realMachineName = System.Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(realMachineName));
					inMachineName = realMachineName;
				}
				catch (Exception ex) { }
			}
			return inMachineName;
		}

		/// <summary>
		/// Queries WMI Win32_ComputerSystem; when there are several instances, the last one wins.
		/// Any failure, including a null Manufacturer, returns unknow without caching it, so the
		/// query runs again on the next call.
		/// </summary>
		private string GetManufacturer()
		{
			try
			{
				if (String.IsNullOrEmpty(stringManufacturer))
				{
					String manufacturer1 = "";
					if (manufacturer1 == "")
					{
						ManagementClass computerSystemClass1 = new ManagementClass("Win32_ComputerSystem");
						foreach (ManagementObject managementObj1 in computerSystemClass1.GetInstances())
						{
							manufacturer1 = managementObj1.Properties["Manufacturer"].Value.ToString();
						}
					}
					// A value longer than 50 characters is cut to its first 49. A value of exactly
					// 50 is kept.
					if (manufacturer1.Length > 50)
					{
						manufacturer1 = manufacturer1.Substring(0, 49);
					}
					stringManufacturer = manufacturer1;
				}
			}
			catch
			{
				return "unknow";
			}
			return stringManufacturer;
		}

		/// <summary>
		/// Same steps as GetManufacturer, applied to the Model property.
		/// </summary>
		private string GetProductName()
		{
			try
			{
				if (String.IsNullOrEmpty(stringProductName))
				{
					String productName1 = "";
					if (productName1 == "")
					{
						ManagementClass computerSystemClass1 = new ManagementClass("Win32_ComputerSystem");
						foreach (ManagementObject managementObj1 in computerSystemClass1.GetInstances())
						{
							productName1 = managementObj1.Properties["Model"].Value.ToString();
						}
					}
					if (productName1.Length > 50)
					{
						productName1 = productName1.Substring(0, 49);
					}
					stringProductName = productName1;
				}
			}
			catch
			{
				return "unknow";
			}
			return stringProductName;
		}

		/// <summary>
		/// Sends dataStr as a UTF-8 POST body, or a GET when dataStr is empty, through the
		/// configured proxy with the device headers, and returns the reply text. Any exception
		/// becomes &lt;status&gt;999&lt;/status&gt;, the string that getCurrentFileID treats as a
		/// network error. A successful call records time, duration, URL and body length in
		/// AAA.apiInfo.
		/// </summary>
		public string postData(string rUrl, string dataStr)
		{
			String reAns1 = "";

			try
			{
				DateTime Start;
				WebRequest myHttpWebRequest1 = WebRequest.Create(rUrl);


				if (dataStr.Length > 0)
				{
					myHttpWebRequest1.Method = "POST";
				}
				else
				{
					myHttpWebRequest1.Method = "GET";
				}

				WebProxy proxy1;

				int uploadspeed = 0;
				String userProxy1 = "", ProxyUID1 = "", ProxyPassword1 = "", ProxyUrl1 = "", ProxyPort1 = "", ProxyDomain1 = "";

				RegistryKey checkKey1;
				checkKey1 = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");

				//browse, change log and search do not update the system tray action time
				if (rUrl.IndexOf("/browse") < 0 && rUrl.IndexOf("/getallchangeseq") < 0 && rUrl.IndexOf("/propfind") < 0)
				{
					// Written as year/month/day hour:minute:second with no zero padding, in local
					// time.
					checkKey1.SetValue("SystemTrayStatus", DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second);
				}
				try
				{
					uploadspeed = Convert.ToInt32((String)checkKey1.GetValue("UploadSpeedInKbps"));
					userProxy1 = (String)checkKey1.GetValue("UseProxy", "A");
					ProxyUID1 = (String)checkKey1.GetValue("ProxyUID", "");
					ProxyPassword1 = (String)checkKey1.GetValue("ProxyPassword");
					ProxyUrl1 = (String)checkKey1.GetValue("ProxyUrl");
					ProxyPort1 = (String)checkKey1.GetValue("ProxyPort");

					//0 means no limit
				}
				catch
				{
					uploadspeed = 0;
					userProxy1 = "A";
					ProxyUID1 = "";
					ProxyPassword1 = "";
					ProxyUrl1 = "";
					ProxyPort1 = "";
					// Unlike the other proxy readers, this one logs a failed read. The fallbacks
					// are the same.
					debugLog("Error", "postData: Read proxy setting failed.");

				}
				checkKey1.Close();
				checkKey1 = null;

				if (userProxy1 == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					proxy1 = new System.Net.WebProxy("http://" + ProxyUrl1 + ":" + ProxyPort1 + "/");

					if (ProxyUID1.Length > 0)
					{
						System.Net.NetworkCredential creds = new NetworkCredential(ProxyUID1, ProxyPassword1);
						if (ProxyDomain1.Length > 0) { creds.Domain = ProxyDomain1; }
						proxy1.Credentials = creds;
					}
					myHttpWebRequest1.Proxy = proxy1;
				}
				else if (userProxy1 == "A")
				{
					RegistryKey IERegistry;
					int proxyEnable = 0;
					String proxyServer = "";
					IERegistry = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						proxyEnable = (Int32)IERegistry.GetValue("ProxyEnable");
						proxyServer = (String)IERegistry.GetValue("ProxyServer");
						String[] proxyServer2 = proxyServer.Split(';');
						for (int i = 0; i < proxyServer2.Length; i++)
						{
							if (proxyServer2[i].IndexOf("http=") >= 0)
							{
								proxyServer = proxyServer2[i].Substring(proxyServer2[i].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						proxyEnable = 0;
						proxyServer = "";
					}
					IERegistry.Close();
					if (proxyEnable == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy1 = new WebProxy(proxyServer);
						proxy1.Credentials = CredentialCache.DefaultNetworkCredentials;
						myHttpWebRequest1.Proxy = proxy1;
					}
					else
					{
						myHttpWebRequest1.Proxy = null;
					}
				}
				else
				{
					myHttpWebRequest1.Proxy = null;
				}




				myHttpWebRequest1.Headers.Add("Cookie", AAA.apiInfo.cookieheader);
				myHttpWebRequest1.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
				myHttpWebRequest1.Headers.Add("x-asc-sid-version", AAA.apiInfo.versionString);
				myHttpWebRequest1.Headers.Add("x-asc-device-name", this.GetMachineName());
				myHttpWebRequest1.Headers.Add("x-asc-device-maker", this.GetManufacturer());
				myHttpWebRequest1.Headers.Add("x-asc-device-model", this.GetProductName());

				System.Text.UTF8Encoding encoding1 = new System.Text.UTF8Encoding();
				byte[] data1 = encoding1.GetBytes(dataStr);

				Start = System.DateTime.Now;

				// A GET (empty dataStr) has no body: setting a length or opening a request stream
				// for it throws.
				if (data1.Length > 0)
				{
					myHttpWebRequest1.ContentLength = data1.Length;

					System.IO.Stream myHttp1 = myHttpWebRequest1.GetRequestStream();
					// With a limit set, the body goes out in 1024-byte pieces with a pause of
					// 1000/uploadspeed milliseconds after each, using integer division. A limit of
					// 8 gives 125 ms per piece, and a limit above 1000 gives no pause.
					if (uploadspeed > 0)
					{
						for (int ii = 0; ii < data1.Length; ii += 1024)
						{
							// The last piece carries whatever is left, for example 904 bytes of a
							// 5000-byte body.
							if ((data1.Length - ii) < 1024)
							{
								myHttp1.Write(data1, ii, data1.Length - ii);
							}
							else
							{
								myHttp1.Write(data1, ii, 1024);
							}
							System.Threading.Thread.Sleep(1000 / uploadspeed);
						}
					}
					else
					{
						myHttp1.Write(data1, 0, data1.Length);
					}

					myHttp1.Close();
				}
				System.Net.WebResponse myWebResponse1 = myHttpWebRequest1.GetResponse();
				System.IO.StreamReader myStreamReader2 = new System.IO.StreamReader(myWebResponse1.GetResponseStream(), encoding1);

				// Reads the reply 256 characters at a time and appends each piece, decoding as
				// UTF-8.
				char[] bufRead1 = new char[257];
				int in1 = myStreamReader2.Read(bufRead1, 0, 256);
				while (in1 > 0)
				{
					String outstr1 = new String(bufRead1, 0, in1);
					reAns1 = reAns1 + outstr1;
					in1 = myStreamReader2.Read(bufRead1, 0, 256);
					outstr1 = null;
				}
				myWebResponse1.Close();

				DateTime finishTime = DateTime.Now;


				// lastActionLength counts the characters of dataStr, so for non-ASCII text it can
				// be smaller than the bytes sent.
				AAA.apiInfo.lastActionTime = Convert.ToInt64(finishTime.Subtract(unix_start_time).TotalSeconds);
				AAA.apiInfo.lastActionDelta = (Int64)(finishTime - Start).TotalMilliseconds;
				AAA.apiInfo.lastActionCommand = rUrl;
				AAA.apiInfo.lastActionLength = dataStr.Length;

				encoding1 = null;
				myStreamReader2.Close();
				myStreamReader2 = null;
				bufRead1 = null;
				return reAns1;
			}
			catch (System.Net.WebException we1)
			{
				debugLog("ERROR", "postData WebException error, url = " + rUrl + ", error message = " + we1.Message + ", stack trace = " + we1.StackTrace);
				return "<status>999</status>";
			}
			catch (System.Exception e)
			{
				debugLog("ERROR", "postData Exception error, url = " + rUrl + ", error message = " + e.Message + ", stack trace = " + e.StackTrace);
				return "<status>999</status>";
			}
		}

		/// <summary>
		/// FileInfo.Length throws FileNotFoundException when the file does not exist. In
		/// uploadAFile that exception reaches the outer handler.
		/// </summary>
		private long getFileSize(String path)
		{
			FileInfo fileInfo1 = new System.IO.FileInfo(path);
			return fileInfo1.Length;
		}

		/// <summary>
		/// Writes one string value under the per-user File subkey named by key, creating keys as
		/// needed. An empty value is written as an empty string, not deleted.
		/// </summary>
		private void updateOnProcessingFileValue(String key, String name, String value)
		{
			RegistryKey ram_key = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin\\" + userID + "\\File\\" + key);
			if (value == "")
			{
				ram_key.SetValue(name, "");
			}
			else
			{
				ram_key.SetValue(name, value);
			}

			ram_key.Close();
			ram_key = null;
		}

		/// <summary>
		/// Builds the resume key from the path and content hash. Backslashes and slashes become
		/// underscores because either would split a registry key name into nested keys (Mono keeps
		/// the registry as folders). The path is cut to
		/// 100 characters, so with the 128 hex characters of a SHA-512 value the key is at most 228
		/// characters, under the 255-character limit for registry key names. Two paths that share
		/// their first 100 characters and have identical content map to the same key.
		/// </summary>
		private String getTransID(String filePath, String hashValue)
		{
			string tmpTransID = "";

			//transaction ID是轉拼成文件名，有以下特殊character需替換局：
			//\ and / to _ ,replace

			filePath = filePath.Replace(@"\", "_").Replace("/", "_");

			if (filePath.Length > 100)
			{
				filePath = filePath.Substring(0, 100);
			}



			RegistryKey regKey1 = null;
			RegistryKey regSubKey1 = null;

			regKey1 = Registry.CurrentUser.OpenSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin\\" + userID + "\\UploadTransaction\\");
			// Each missing level, whether the parent key, the transaction subkey or the TransID
			// value, gives an empty string, which uploadAFile treats as no saved transaction.
			if (regKey1 == null) { return ""; }

			regSubKey1 = regKey1.OpenSubKey(filePath + hashValue);
			if (regSubKey1 == null) { regKey1.Close(); return ""; }

			tmpTransID = (String)regSubKey1.GetValue("TransID");

			if (tmpTransID == null)
			{
				regKey1.Close();
				regSubKey1.Close();
				return "";
			}
			else
			{
				regKey1.Close();
				regSubKey1.Close();
				regKey1 = null;
				regSubKey1 = null;
				return tmpTransID;
			}
		}

		/// <summary>
		/// Stores or clears the resume transaction under the same key rule as getTransID. An empty
		/// transactionID deletes the key. Deleting a key that does not exist does nothing, so
		/// clearing is safe to repeat.
		/// </summary>
		private void setTransID(String filePath, String hashValue, String transactionID)
		{
			try
			{
				//transaction ID是轉拼成文件名，有以下特殊character需替換局：
				//\ and / to _ ,replace

				filePath = filePath.Replace(@"\", "_").Replace("/", "_");
				if (filePath.Length > 100)
				{
					filePath = filePath.Substring(0, 100);
				}



				RegistryKey regKey1 = null;
				if (transactionID == "")
				{
					RegistryKey temp1 = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin\\" + userID + "\\UploadTransaction");
					temp1.DeleteSubKeyTree(filePath + hashValue, false);
					temp1.Close();
					return;
				}
				RegistryKey regKey2 = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin\\" + userID + "\\UploadTransaction\\");
				regKey1 = regKey2.CreateSubKey(filePath + hashValue);
				regKey1.SetValue("TransID", transactionID);
				// Time is written only when absent, so it keeps the moment of the first save while
				// TransID changes on later saves. SetValue stores the DateTime in its string form,
				// which is why it is read back as a string.
				if ((string)regKey1.GetValue("Time") == null)
				{
					regKey1.SetValue("Time", DateTime.Now);
				}
				regKey1.Close();
				regKey2.Close();
				regKey1 = null;
			}
			catch { }
		
		}

		/// <summary>
		/// 上传远端文件
		/// </summary>
		/// <param name="uploadfile">本地文件路径</param>
		/// <param name="url">远端接收文件处理页面</param>
		/// <param name="offset">offset</param>
		/// <param name="fileSize">文件大小</param>
		/// <returns></returns>
		public string UploadBinaryFile(string uploadfile, string url, Int64 offset, Int64 fileSize)
		{
			FileStream fileStream = null;

			try
			{

				DateTime Start;
				HttpWebRequest httpWebReq = (HttpWebRequest)WebRequest.Create(new Uri(url));
				httpWebReq.Headers.Add("Cookie", AAA.apiInfo.cookieheader);
				httpWebReq.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
				httpWebReq.Headers.Add("x-asc-sid-version", AAA.apiInfo.versionString);
				httpWebReq.Headers.Add("x-asc-device-name", this.GetMachineName());
				httpWebReq.Headers.Add("x-asc-device-maker", this.GetManufacturer());
				httpWebReq.Headers.Add("x-asc-device-model", this.GetProductName());
				httpWebReq.Method = "POST";
				// A long upload is not cut off by the default request timeout.
				httpWebReq.Timeout = Timeout.Infinite;
				RegistryKey checkKey;
				checkKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");

				int uploadspeed = 0;
				String userProxy = "", ProxyUID = "", ProxyPassword = "", ProxyUrl = "", ProxyPort = "", ProxyDomain = "";
				WebProxy proxy;

				try
				{
					uploadspeed = Convert.ToInt32((String)checkKey.GetValue("UploadSpeedInKbps"));
					userProxy = (String)checkKey.GetValue("UseProxy", "A");
					ProxyUID = (String)checkKey.GetValue("ProxyUID", "");
					ProxyPassword = (String)checkKey.GetValue("ProxyPassword");
					ProxyUrl = (String)checkKey.GetValue("ProxyUrl");
					ProxyPort = (String)checkKey.GetValue("ProxyPort");

					//0 means no limit
				}
				catch
				{
					uploadspeed = 0;
					userProxy = "A";
					ProxyUID = "";
					ProxyPassword = "";
					ProxyUrl = "";
					ProxyPort = "";
				}

				if (userProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					proxy = new System.Net.WebProxy("http://" + ProxyUrl + ":" + ProxyPort + "/");

					if (ProxyUID.Length > 0)
					{
						System.Net.NetworkCredential creds = new NetworkCredential(ProxyUID, ProxyPassword);
						if (ProxyDomain.Length > 0) { creds.Domain = ProxyDomain; }
						proxy.Credentials = creds;
					}
					httpWebReq.Proxy = proxy;
				}
				else if (userProxy == "A")
				{
					RegistryKey IERegistry;
					int proxyEnable = 0;
					String proxyServer = "";
					IERegistry = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						proxyEnable = (Int32)IERegistry.GetValue("ProxyEnable");
						proxyServer = (String)IERegistry.GetValue("ProxyServer");
						String[] proxyServer2 = proxyServer.Split(';');
						for (int i = 0; i < proxyServer2.Length; i++)
						{
							if (proxyServer2[i].IndexOf("http=") >= 0)
							{
								proxyServer = proxyServer2[i].Substring(proxyServer2[i].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						proxyEnable = 0;
						proxyServer = "";
					}
					IERegistry.Close();
					if (proxyEnable == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy = new WebProxy(proxyServer);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						httpWebReq.Proxy = proxy;
					}
					else
					{
						httpWebReq.Proxy = null;
					}
				}
				else
				{
					httpWebReq.Proxy = null;
				}

				//打开流
				fileStream = new System.IO.FileStream(uploadfile, System.IO.FileMode.Open, System.IO.FileAccess.Read, System.IO.FileShare.ReadWrite);

				Int64 fileLength = fileStream.Length;
				// With write buffering off, the length must be set before streaming, and the body
				// must hold exactly fileLength - offset bytes. A 5000-byte file resumed at 3000
				// declares 2000.
				httpWebReq.ContentLength = fileLength - offset;
				httpWebReq.AllowWriteStreamBuffering = false;

				System.IO.Stream myHttp;
				myHttp = httpWebReq.GetRequestStream();

				int count = 0;
				// The buffer holds at most 4096 bytes; a smaller file gets a buffer of its own
				// size. An empty file gets a zero-length buffer, so the loop ends at once and the
				// call goes on to read the reply when fileSize is 0.
				byte[] buffer = new byte[(int)Math.Min(4096L, fileStream.Length)];
				count = 0;
				// This local hides the progressValue field for the rest of the try block. The
				// assignment of 100 after a successful transfer changes only the local; the
				// general catch sets the field.
				int progressValue = 0;
				// Starts at offset, so it matches the absolute file position and can be compared
				// with fileSize at the end.
				Int64 bytesReadCount = offset;
				Int64 bytesCountForHook = bytesReadCount;

				//set the offset position
				fileStream.Position = offset;


				int bytesSinceCheck = 0;

				Start = System.DateTime.Now;
				DateTime lastActionSentTime = System.DateTime.Now;
				while ((count = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					//added 2013-03-20, for user cancel file upload or what if the file was deleted during upload....
					bytesReadCount = bytesReadCount + count;

					// Each time more than 102400 bytes have been read since the last check, the
					// original file is checked and the speed limit is read again, so a changed
					// limit applies mid-transfer. With 4096-byte chunks this is every 26th chunk,
					// because 25 chunks come to exactly 102400.
					if (bytesReadCount - bytesCountForHook > (1024 * 100)) //100k
					{
						bytesCountForHook = bytesReadCount;//write back.....
						if (System.IO.File.Exists(originalFilePath) == false)
						{
							fileStream.Close();
							checkKey.Close();
							httpWebReq.Abort();
							return null; //This will lead to setPercentage => setting Percentage_value to "".
						} else
						{
							//while waiting, maybe user changed 
							try
							{
								uploadspeed = Convert.ToInt32((String)checkKey.GetValue("UploadSpeedInKbps"));
							}
							catch
							{
								uploadspeed = 0;
							}
						}

					}

					if (uploadspeed > 0)
					{
						// Pauses 4096/uploadspeed milliseconds before each chunk, using integer
						// division. A limit of 64 gives 64 ms, and a limit above 4096 gives no
						// pause.
						System.Threading.Thread.Sleep(4096 / uploadspeed);
					}

					try
					{
						myHttp.Write(buffer, 0, count);

						bytesSinceCheck += count;
						// Runs about every 20 chunks. It resets bytesSinceCheck and checks the
						// original file again. A vanish found here returns an empty string, not
						// null.
						if (bytesSinceCheck >= (count * 20))
						{
							//speedlimiting after every 20 x buffer count to check speed and speedlimit
							DateTime receivedFileTime = DateTime.Now;
							float calculatedSpeed1 = ((count * 20 * 8) / 1024) / (((float)(receivedFileTime - lastActionSentTime).TotalMilliseconds) / 1000);
							if (calculatedSpeed1 > (1024)) { calculatedSpeed1 = 1024; }
							else if (calculatedSpeed1 < 256) { calculatedSpeed1 = 256; }
							else { calculatedSpeed1 = 512; }

							lastActionSentTime = System.DateTime.Now;

							bytesSinceCheck = 0;


							//also check the file which is being uploaded is exist or not, if not, break,.
							if (System.IO.File.Exists(originalFilePath) == false)
							{
								fileStream.Close();
								checkKey.Close();
								httpWebReq.Abort();
								return "";
							}
						}
					}
					catch
					{
						fileStream.Close();
						return "";
					}

					// The percentage covers the whole file, including the part sent before a
					// resume. Offset 3000 plus one 2000-byte chunk of a 5000-byte file gives 100.
					int perSize = Convert.ToInt32((bytesReadCount * 100) / fileStream.Length);



					setPercentage(Convert.ToString(perSize));
				}

				//清除掉进度显示
				setPercentage("");

				// A file that grew or shrank after fileSize was measured ends here with an empty
				// string, before the reply is read.
				if (bytesReadCount != fileSize)
				{
					//close the source 
					fileStream.Close();
					return "";
				}


				//return response....
				System.IO.StreamReader myStreamReader = new StreamReader(httpWebReq.GetResponse().GetResponseStream());

				DateTime finishTime = DateTime.Now;
				AAA.apiInfo.lastActionTime = Convert.ToInt64(finishTime.Subtract(unix_start_time).TotalSeconds);
				AAA.apiInfo.lastActionDelta = (Int64)(finishTime - Start).TotalMilliseconds;
				AAA.apiInfo.lastActionCommand = url;
				// Records only the bytes sent in this call, not the resumed part.
				AAA.apiInfo.lastActionLength = bytesReadCount - offset;

				progressValue = 100;
				fileStream.Close();


				//recyle the registry handle.....
				checkKey.Close();
				checkKey = null;

				string reply = myStreamReader.ReadToEnd();
				myStreamReader.Close();
				return reply;
			}
			catch (System.Net.WebException webErr)
			{
				debugLog("ERROR", "UploadBinaryFile Error!" + webErr.Message);
				if (fileStream != null)
				{
					fileStream.Close();
				}
				return "";
			}
			catch (Exception err)
			{
				debugLog("ERROR", "UploadBinaryFile Error!" + err.Message);
				if (fileStream != null)
				{
					fileStream.Close();
				}
				progressValue = 100;
				return "";
			}
		}
	
		/// <summary>
		/// Publishes progress as the Percentage string value. Callers pass 0 to 100 as text, or an
		/// empty string when no transfer is running.
		/// </summary>
		private void setPercentage(String msg)
		{
			RegistryKey regKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");
			regKey.SetValue("Percentage", msg);
			regKey.Close();
		}

		/// <summary>
		/// 上传远端文件
		/// </summary>
		/// <param name="uploadfile">本地文件路径</param>
		/// <param name="url">远端接收文件处理页面</param>
		/// <param name="fileFormName">dom中input的name</param>
		/// <param name="contenttype">上传文件类型</param>
		/// <param name="querystring">附带的HTTP查询信息</param>
		/// <param name="cookies">随同HTTP上传的附加cookies</param>
		/// <returns></returns>
		public string UploadFileEx(string uploadfile, string url, string fileFormName, string contenttype, NameValueCollection querystring, CookieContainer cookies)
		{
			FileStream fileStream = null;

			try
			{
				if ((fileFormName == null) ||
						(fileFormName.Length == 0))
				{
					fileFormName = "file";
				}

				if ((contenttype == null) ||
						(contenttype.Length == 0))
				{
					contenttype = "application/octet-stream";
				}

				string querystrings = "?";

				if (querystring != null)
				{
					foreach (string key in querystring.Keys)
					{
						querystrings += key + "=" + querystring.Get(key) + "&";
					}
				}


				Uri uri = new Uri(url);
				// The boundary is ten dashes followed by the current tick count in hex, so calls
				// made at different ticks use different boundaries.
				string boundary = "----------" + DateTime.Now.Ticks.ToString("x");

				HttpWebRequest httpWebReq = (HttpWebRequest)WebRequest.Create(uri);


				httpWebReq.CookieContainer = cookies;
				httpWebReq.ContentType = "multipart/form-data; boundary=" + boundary;
				httpWebReq.Method = "POST";
				httpWebReq.Timeout = Timeout.Infinite;

				// ProxyDomain stays empty, so stored proxy credentials never carry a domain.
				string UseProxy, ProxyUID, ProxyPassword, ProxyUrl, ProxyPort, ProxyDomain = "";
				UseProxy = "";
				ProxyUID = "";
				ProxyPassword = "";
				ProxyUrl = "";
				ProxyPort = "";

				RegistryKey checkKey;
				checkKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");
				try
				{
					int uploadspeed = Convert.ToInt32((String)checkKey.GetValue("UploadSpeedInKbps"));
					UseProxy = (String)checkKey.GetValue("UseProxy", "A");
					ProxyUID = (String)checkKey.GetValue("ProxyUID", "");
					ProxyPassword = (String)checkKey.GetValue("ProxyPassword");
					ProxyUrl = (String)checkKey.GetValue("ProxyUrl");
					ProxyPort = (String)checkKey.GetValue("ProxyPort");
				}
				catch
				{
					UseProxy = "A";
					ProxyUID = "";
					ProxyPassword = "";
					ProxyUrl = "";
					ProxyPort = "";
				}

				WebProxy proxy;
				if (UseProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					proxy = new System.Net.WebProxy("http://" + ProxyUrl + ":" + ProxyPort + "/");

					if (ProxyUID.Length > 0)
					{
						System.Net.NetworkCredential creds = new NetworkCredential(ProxyUID, ProxyPassword);
						if (ProxyDomain.Length > 0) { creds.Domain = ProxyDomain; }
						proxy.Credentials = creds;
					}
					httpWebReq.Proxy = proxy;
				}
				else if (UseProxy == "A")
				{
					RegistryKey IERegistry;
					int proxyEnable = 0;
					String proxyServer = "";
					IERegistry = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						proxyEnable = (Int32)IERegistry.GetValue("ProxyEnable");
						proxyServer = (String)IERegistry.GetValue("ProxyServer");
						String[] proxyServer2 = proxyServer.Split(';');
						for (int i = 0; i < proxyServer2.Length; i++)
						{
							if (proxyServer2[i].IndexOf("http=") >= 0)
							{
								proxyServer = proxyServer2[i].Substring(proxyServer2[i].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						proxyEnable = 0;
						proxyServer = "";
					}
					IERegistry.Close();
					if (proxyEnable == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy = new WebProxy(proxyServer);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						httpWebReq.Proxy = proxy;
					}
					else
					{
						httpWebReq.Proxy = null;
					}
				}
				else
				{
					httpWebReq.Proxy = null;
				}


				StringBuilder sb = new StringBuilder();

				if (querystring != null)
				{
					foreach (string key in querystring.Keys)
					{
						sb.Append("--");
						sb.Append(boundary);
						sb.Append("\r\n");
						sb.Append("Content-Disposition: form-data; name=\"");
						sb.Append(key);
						sb.Append("\"");
						sb.Append("\r\n\r\n");
						sb.Append(querystring.Get(key));
						sb.Append("\r\n");
					}
				}

				sb.Append("--");
				sb.Append(boundary);
				sb.Append("\r\n");
				sb.Append("Content-Disposition: form-data; name=\"");
				sb.Append(fileFormName);
				sb.Append("\"; filename=\"");
				sb.Append(fileName);
				sb.Append("\"");
				sb.Append("\r\n");
				sb.Append("Content-Type: ");
				sb.Append(contenttype);
				sb.Append("\r\n");
				sb.Append("\r\n");

				string postHeader = sb.ToString();
				byte[] postHeaderBytes = Encoding.UTF8.GetBytes(postHeader);


				// Build the trailing boundary string as a byte array
				// ensuring the boundary appears on a line by itself

				byte[] boundaryBytes = System.Text.Encoding.ASCII.GetBytes("\r\n--" + boundary + "\r\n");

				// Without ReadWrite sharing, a file that another program holds open for writing
				// fails to open, and the method returns null.
				fileStream = new FileStream(uploadfile, FileMode.Open, FileAccess.Read);
				// The declared length must match the bytes written. For example, a 180-byte
				// header, a 1000-byte file and a 30-byte closing boundary give 1210.
				long length = postHeaderBytes.Length + fileStream.Length + boundaryBytes.Length;
				httpWebReq.ContentLength = length;


				System.IO.Stream myHttp = httpWebReq.GetRequestStream();


				myHttp.Write(postHeaderBytes, 0, postHeaderBytes.Length);


				int count = 0;
				int c = 0;
				byte[] buffer = new byte[(int)Math.Min(4096, fileStream.Length)];
				count = 0;
				int bytesReadCount = 0;
				int tmpBytesRead = 0;


				while ((count = fileStream.Read(buffer, 0, buffer.Length)) != 0)
				{
					bytesReadCount = bytesReadCount + count;
					// Checks for the original file once more than 102400 bytes have been sent
					// since the last check.
					if (bytesReadCount - tmpBytesRead > (1024 * 100)) //100k
					{
						tmpBytesRead = bytesReadCount;
						if (System.IO.File.Exists(originalFilePath) == false)
						{
							fileStream.Close();
							checkKey.Close();
							httpWebReq.Abort();
							return null;
						}
					}

					myHttp.Write(buffer, 0, count);

					c = (bytesReadCount * 100) / (int)fileStream.Length;

					//1 update job status
					checkKey.SetValue("SystemTrayStatus", DateTime.Now.Year + "/" + DateTime.Now.Month + "/" + DateTime.Now.Day + " " + DateTime.Now.Hour + ":" + DateTime.Now.Minute + ":" + DateTime.Now.Second);

					//2. UpdateOnProcessingFile
					this.updateOnProcessingFileValue("OnProcessingUploadFile", "ProcessedSize", bytesReadCount.ToString());
					if (isBackup)
					{
						this.updateOnProcessingFileValue("OnProcessingBackupFile", "ProcessedSize", bytesReadCount.ToString());
					}
					else
					{
						this.updateOnProcessingFileValue("OnProcessingMySyncFolderFile", "ProcessedSize", bytesReadCount.ToString());

					}

				}
				// The closing boundary goes after the file bytes, and its length is already part
				// of ContentLength.
				myHttp.Write(boundaryBytes, 0, boundaryBytes.Length);

				System.IO.StreamReader myStreamReader = new StreamReader(httpWebReq.GetResponse().GetResponseStream());

				fileStream.Close();
				checkKey.Close();
				checkKey = null;

				string reply = myStreamReader.ReadToEnd();
				myStreamReader.Close();
				return reply;
			}
			catch
			{
				if (fileStream != null)
				{
					fileStream.Close();
				}
				this.progressValue = 100;
				return null;
			}
		}

		private void debugLog(string type, string strLog)
		{
		}


		/// <summary>
		/// Downloads downloadFileID to downloadPath from the start. downloadFileFromWeb reports its
		/// own failures as negative return values, which are left in returnResponseXML as the
		/// status, so this catch only sees other errors.
		/// </summary>
		public void downloadFile()
		{
			// Without a token, no request is made and returnResponseXML is left untouched.
			if (String.IsNullOrEmpty(AAA.apiInfo.tokenString))
			{
				setPercentage("");
				return;
			}

			if (etagString == "")
			{
				etagString = "system.new";
			}

			string ifNoneMatchStr = "";
			long fileLength = 0;

			XmlDocument xmlGet = new System.Xml.XmlDocument();
			try
			{
				// Offset 0 makes downloadFileFromWeb create or truncate downloadPath. A negative
				// result is an error code, not a byte count.
				fileLength = downloadFileFromWeb(AAA.apiInfo.webRelayURL + "/webrelay/directdownload/" + AAA.apiInfo.tokenString + "/?fi=" + downloadFileID + ifNoneMatchStr, downloadPath, downloadPath, 0);
				if (fileLength < 0)
				{
					debugLog("ERROR", "downloadFile: download failed:" + fileLength);
					returnResponseXML = "<status>" + fileLength + "</status>";
					setPercentage("");
					return;
				}
				debugLog("INFO", "download file ok!:" + downloadPath);

				setPercentage("");
				return;
			}
			catch (Exception)
			{
				debugLog("ERROR","downloadFile: Unexpected Error.");
				
				setPercentage("");
				return;
			}
		}

		/// <summary>
		/// Downloads remoteFilename into localFilename, creating the file when offset is 0 and
		/// appending otherwise. It returns offset plus the bytes received, -888 after a
		/// WebException, or -999 after any other error.
		/// </summary>
		public Int64 downloadFileFromWeb(String remoteFilename, String localFilename, String originalFilename, Int64 offset)
		{
			Int64 retval = offset;
			Stream st = null;
			FileStream fileStream = null;
			WebResponse response = null;

			try
			{
				// Create a new HttpWebRequest object.
				HttpWebRequest wrequest = (HttpWebRequest)WebRequest.Create(remoteFilename);
				// The full cookie header is sent only when the last recorded action was itself a
				// directdownload; otherwise cookieshort is used. lastActionCommand must not be
				// null here, or Contains throws and the method returns -999.
				if(AAA.apiInfo.lastActionCommand.Contains("/webrelay/directdownload"))
				{
					wrequest.Headers.Add("Cookie", AAA.apiInfo.cookieheader);
				} else
				{
					wrequest.Headers.Add("Cookie", AAA.apiInfo.cookieshort);
				}
				wrequest.Headers.Add("x-asc-os-version", this.GetWindowsVersionName());
				wrequest.Headers.Add("x-asc-sid-version", AAA.apiInfo.versionString);
				wrequest.Headers.Add("x-asc-device-name", this.GetMachineName());
				wrequest.Headers.Add("x-asc-device-maker", this.GetManufacturer());
				wrequest.Headers.Add("x-asc-device-model", this.GetProductName());

				RegistryKey checkKey;

				int uploadspeed = 0;
				String userProxy = "", ProxyUID = "", ProxyPassword = "", ProxyUrl = "", ProxyPort = "", ProxyDomain = "";
				WebProxy proxy;

				checkKey = Registry.CurrentUser.CreateSubKey("Software\\OBSAZA\\OmniStore\\OfficeAddin");
				try
				{
					uploadspeed = Convert.ToInt32((String)checkKey.GetValue("UploadSpeedInKbps"));
					// There is no fallback value here. A missing UseProxy gives null, which
					// matches neither Y nor A and connects directly. A failed read sets N, with
					// the same effect.
					userProxy = (String)checkKey.GetValue("UseProxy");
					ProxyUID = (String)checkKey.GetValue("ProxyUID", "");
					ProxyPassword = (String)checkKey.GetValue("ProxyPassword");
					ProxyUrl = (String)checkKey.GetValue("ProxyUrl");
					ProxyPort = (String)checkKey.GetValue("ProxyPort");
				}
				catch (Exception e)
				{
					userProxy = "N";
					ProxyUID = "";
					ProxyPassword = "";
					ProxyUrl = "";
					ProxyPort = "";
				}

				if (userProxy == "Y")
				{
					System.Net.ServicePointManager.Expect100Continue = false;
					proxy = new System.Net.WebProxy("http://" + ProxyUrl + ":" + ProxyPort + "/");

					if (ProxyUID.Length > 0)
					{
						System.Net.NetworkCredential creds = new NetworkCredential(ProxyUID, ProxyPassword);
						if (ProxyDomain.Length > 0) { creds.Domain = ProxyDomain; }
						proxy.Credentials = creds;
					}
					wrequest.Proxy = proxy;
				}
				else if (userProxy == "A")
				{
					RegistryKey IERegistry;
					int proxyEnable = 0;
					String proxyServer = "";
					IERegistry = Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings\\");
					try
					{
						proxyEnable = (Int32)IERegistry.GetValue("ProxyEnable");
						proxyServer = (String)IERegistry.GetValue("ProxyServer");
						String[] proxyServer2 = proxyServer.Split(';');
						for (int i = 0; i < proxyServer2.Length; i++)
						{
							if (proxyServer2[i].IndexOf("http=") >= 0 )
							{
								proxyServer = proxyServer2[i].Substring(proxyServer2[i].IndexOf("http=") + 5);
							}
						}
					}
					catch
					{
						proxyEnable = 0;
						proxyServer = "";
					}
					IERegistry.Close();
					if (proxyEnable == 1)
					{
						System.Net.ServicePointManager.Expect100Continue = false;
						proxy = new WebProxy(proxyServer);
						proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
						wrequest.Proxy = proxy;
					}
					else
					{
						wrequest.Proxy = null;
					}
				}
				else
				{
					wrequest.Proxy = null;
				}
				wrequest.UserAgent = "Mozilla 5.0";


				DateTime Start = System.DateTime.Now;
				if (wrequest != null)
				{
					response = wrequest.GetResponse();
					// ContentLength is -1 when the server sends no length, and the percentage then
					// stays 0.
					Int64 totalBytes = response.ContentLength;
					if (response != null)
					{
						st = response.GetResponseStream();

						//write the content in st to a local file
						if (offset == 0)
						{
							fileStream = System.IO.File.Create(localFilename);
						}
						else
						{
							fileStream = new System.IO.FileStream(localFilename, System.IO.FileMode.Append);
						}


						byte[] tempStr = new byte[1024];
						int tempLen = -1;
						// The final Read returns 0 and writes zero bytes before the loop ends, so
						// every received byte is written and counted exactly once.
						do
						{
							tempLen = st.Read(tempStr, 0, tempStr.Length);
							fileStream.Write(tempStr, 0, tempLen);
							retval += tempLen;

							int perSize = 0;
							if (totalBytes > 0)
							{
								// For example, with offset 0 and totalBytes 2048, the first
								// 1024-byte read gives 50.
								perSize = Convert.ToInt32(retval * 100 / totalBytes);
							}



							setPercentage(Convert.ToString(perSize));
						} while (tempLen > 0);

					}
					DateTime finishTime = DateTime.Now;
					AAA.apiInfo.lastActionTime = Convert.ToInt64(finishTime.Subtract(unix_start_time).TotalSeconds);
					AAA.apiInfo.lastActionDelta =  (Int64)(finishTime - Start).TotalMilliseconds;
					// Recording this URL makes the next download send the full cookie header.
					AAA.apiInfo.lastActionCommand = remoteFilename;
					AAA.apiInfo.lastActionLength = retval;
				}

				// The response, stream and file are closed only on the normal path; each handler
				// below closes whichever of them was opened.
				if (response != null)
				{
					response.Close();
				}
				if (st != null)
				{
					st.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}

				checkKey.Close();
				checkKey = null;
				return retval;

			}
			catch (System.Net.WebException webErr)
			{
				debugLog("ERROR", "downloadFileFromWeb web error, message = " + webErr.Message + ", stack trace = " + webErr.StackTrace);
				if (response != null)
				{
					response.Close();
				}
				if (st != null)
				{
					st.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}
				// downloadFile turns this code into <status>-888</status> in returnResponseXML.
				return -888;

			}
			catch (System.Exception err)
			{
				debugLog("ERROR", "downloadFileFromWeb error, message = " + err.Message + ", stack trace = " + err.StackTrace);

				if (response != null)
				{
						response.Close();
				}
				if (st != null)
				{
					st.Close();
				}
				if (fileStream != null)
				{
					fileStream.Close();
				}

				return -999;
			}
		}

		/// <summary>
		/// ICertificatePolicy callback. It accepts a server certificate only when problem is 0,
		/// meaning the framework reported no validation problem, and rejects it otherwise.
		/// </summary>
		internal class TrustAllCertificatePolicy : ICertificatePolicy
		{
			public bool CheckValidationResult(ServicePoint sp, X509Certificate cert, WebRequest req, int problem)
			{
				return problem == 0;
			}
		}

	}
}
