/*
 * xUnit tests of webUpload against the service that the shared StubServer fixture runs. Every test
 * signs in first and works in its own temp folder of random files. They cover upload with download
 * back, resuming a transaction begun by hand, skipping content the service already holds,
 * recovering from a stale file id, find by name, failed download and multipart form upload.
 * Results are read from AAA.apiInfo, from registry values under the add-in key and from the reply
 * XML that webUpload keeps.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Xml;
using CloudConnect.Utility;
using Microsoft.Win32;
using Xunit;

namespace CloudConnect.Tests
{
    /// <summary>
    /// IClassFixture shares one StubServer across the class, while xUnit builds a new instance for
    /// each test, so the constructor and Dispose run around every test.
    /// </summary>
    public class FileJobTests : IClassFixture<StubServer>, IDisposable
    {
        const string AddinKey = @"Software\OBSAZA\OmniStore\OfficeAddin";
        /// <summary>
        /// A fresh folder for each test instance, for example cc-1a2b3c4d under temp, which Dispose
        /// deletes together with its files.
        /// </summary>
        readonly string folder = Path.Combine(Path.GetTempPath(), "cc-" + Guid.NewGuid().ToString("N").Substring(0, 8));
        readonly Random random = new Random();

        public FileJobTests(StubServer server)
        {
            Directory.CreateDirectory(folder);
            // Signing in here gives every test a live token and relay URLs in AAA.apiInfo. It also
            // resets any relay URL that an earlier test changed, because parseXml rewrites them.
            Assert.Equal("0", server.NewAAA().requestToken());
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }

        string NewFile(string name, int size)
        {
            byte[] data = new byte[size];
            // Random bytes make each file's SHA-512 differ from every stored file, so no test
            // takes the service's held-content shortcut unless it copies a file on purpose.
            random.NextBytes(data);
            string path = Path.Combine(folder, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        static webUpload Uploader(string path)
        {
            return new webUpload
            {
                userID = StubServer.User,
                filePath = path,
                originalFilePath = path,
                fileName = Path.GetFileName(path),
                base64FileName = SimpleBase64.Encode(Path.GetFileName(path)),
                parentFolderID = "root"
            };
        }

        static string FileId(string replyXml)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(replyXml);
            // Asserting status 0 first makes a failed reply fail the test here instead of at a
            // missing fileid node.
            Assert.Equal("0", doc.DocumentElement.SelectSingleNode("status").InnerText);
            return doc.DocumentElement.SelectSingleNode("fileid").InnerText;
        }

        static string Upload(webUpload upload)
        {
            upload.uploadAFile();
            return FileId(upload.returnResponseXML);
        }

        static byte[] Download(string id, string path)
        {
            webUpload download = new webUpload { downloadFileID = id, downloadPath = path };
            download.downloadFile();
            return File.ReadAllBytes(path);
        }

        [Fact]
        public void UploadStoresTheFileAndClearsProgress()
        {
            string path = NewFile("upload.bin", 300000);
            string id = Upload(Uploader(path));

            Assert.Equal(File.ReadAllBytes(path), Download(id, path + ".back"));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinKey))
            {
                // After a finished upload, the progress value under the add-in key is an empty
                // string and the user's Indexing flag for the upload is 0.
                Assert.Equal("", key.GetValue("Percentage"));
            }
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AddinKey + @"\" + StubServer.User + @"\File\OnProcessingUploadFile"))
            {
                Assert.Equal("0", key.GetValue("Indexing"));
            }
        }

        [Fact]
        public void ResumeSendsOnlyTheRest()
        {
            string path = NewFile("resume.bin", 200000);
            byte[] data = File.ReadAllBytes(path);
            // Lower-case hex SHA-512, the same form the service computes in Finish and compares
            // with sg.
            string sha = BitConverter.ToString(SHA512.Create().ComputeHash(data)).Replace("-", "").ToLower();
            string relay = AAA.apiInfo.webRelayURL + "/webrelay/";
            string tk = "?tk=" + AAA.apiInfo.tokenString;

            // a transaction that holds the first 50000 bytes, recorded under the key getTransID reads
            WebClient client = new WebClient();
            XmlDocument init = new XmlDocument();
            // Opens a transaction for all 200000 bytes. The Base64 name is escaped for the query
            // because it may contain +, / or =.
            init.LoadXml(client.DownloadString(relay + "initbinaryupload/" + tk + "&na=" + Uri.EscapeDataString(SimpleBase64.Encode("resume.bin")) + "&at=&fs=200000&pa=root&sg=" + sha));
            string tx = init.DocumentElement.SelectSingleNode("transid").InnerText;
            byte[] part = new byte[50000];
            Array.Copy(data, part, part.Length);
            // The service appends these 50000 bytes, which leaves the transaction at offset 50000.
            client.UploadData(relay + "resumebinaryupload/" + tk + "&tx=" + tx, part);
            // The key name is the file path with each / turned into _, followed by the hash:
            // /tmp/cc-x/resume.bin becomes _tmp_cc-x_resume.bin and then the hex digits.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AddinKey + @"\" + StubServer.User + @"\UploadTransaction\" + path.Replace("/", "_") + sha))
            {
                key.SetValue("TransID", tx);
            }

            string id = Upload(Uploader(path));

            // 200000 − 50000 = 150000: the upload resumed at offset 50000, and the last action
            // length counts only the bytes sent after that.
            Assert.Equal(150000, AAA.apiInfo.lastActionLength);
            Assert.Equal(data, Download(id, path + ".back"));
        }

        [Fact]
        public void HeldContentIsNotSentAgain()
        {
            string first = NewFile("first.bin", 1000);
            string id = Upload(Uploader(first));
            string second = Path.Combine(folder, "second.bin");
            File.Copy(first, second);
            // Cleared so that the assertion below can show no transfer was recorded for the copy.
            AAA.apiInfo.lastActionCommand = "";

            webUpload upload = Uploader(second);
            upload.uploadAFile();

            // Init finds the copy's SHA-512 already stored and answers with the first file's id,
            // so the copy gets that id. The reply webUpload keeps is expected in
            // finishbinaryupload form.
            Assert.Equal("<finishbinaryupload><status>0</status><fileid>" + id + "</fileid></finishbinaryupload>", upload.returnResponseXML);
            Assert.Equal("", AAA.apiInfo.lastActionCommand);
        }

        [Fact]
        public void StaleFileIdIsLookedUpAndInitRetried()
        {
            string path = NewFile("versioned.bin", 1000);
            string id = Upload(Uploader(path));
            // Rewrites the same path with 2000 new bytes, so the upload below sends a new version
            // of a known name.
            NewFile("versioned.bin", 2000);

            webUpload upload = Uploader(path);
            // An id the service does not hold: init answers 214, and the test expects webUpload to
            // look up the name's real id and call init again.
            upload.fileID = "stale-id";

            // The service keeps a name's id across versions, so the new content comes back under
            // the first id.
            Assert.Equal(id, Upload(upload));
            Assert.Equal(id, upload.fileID);
            Assert.Equal(File.ReadAllBytes(path), Download(id, path + ".back"));
        }

        [Fact]
        public void FindGivesTheIdOfAName()
        {
            string path = NewFile("find.bin", 100);
            webUpload upload = Uploader(path);
            string id = Upload(upload);

            Assert.Equal(id, upload.getCurrentFileID("root", "find.bin"));
            // A name the service does not hold gives an empty string rather than an error.
            Assert.Equal("", upload.getCurrentFileID("root", "missing.bin"));
            // Points the info relay at a port where nothing listens, so the lookup cannot connect.
            // The next test's constructor signs in again, which restores the relay.
            AAA.apiInfo.infoRelayURL = "https://localhost:" + StubServer.FreePort();
            Assert.Equal("NETWORK_ERROR", upload.getCurrentFileID("root", "find.bin"));
        }

        [Fact]
        public void DownloadWritesTheFileOrGivesMinus888()
        {
            string path = NewFile("download.bin", 5000);
            string id = Upload(Uploader(path));

            Assert.Equal(File.ReadAllBytes(path), Download(id, path + ".back"));
            // The service answers 404 for an id it does not hold, and the test expects webUpload
            // to record <status>-888</status>.
            webUpload failed = new webUpload { downloadFileID = "unknown", downloadPath = path + ".none" };
            failed.downloadFile();
            Assert.Equal("<status>-888</status>", failed.returnResponseXML);
        }

        [Fact]
        public void FormUploadPostsFileAndFields()
        {
            string path = NewFile("form.bin", 150000);
            // The service takes pa as the folder, which is why the lookup below searches forms
            // rather than root.
            NameValueCollection fields = new NameValueCollection { { "tk", AAA.apiInfo.tokenString }, { "pa", "forms" } };

            string reply = Uploader(path).UploadFileEx(path, AAA.apiInfo.webRelayURL + "/webrelay/formupload/", "file", null, fields, null);

            string id = FileId(reply);
            Assert.Equal(id, Uploader(path).getCurrentFileID("forms", "form.bin"));
            Assert.Equal(File.ReadAllBytes(path), Download(id, path + ".back"));
        }
    }
}
