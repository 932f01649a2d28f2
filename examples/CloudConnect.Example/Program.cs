// Signs in to the cloud service whose portal URL it is given, uploads a file, finds it, downloads
// it back beside it (as <file>.downloaded) and signs out, printing each result.
// mono CloudConnect.Example.exe <portal URL> <user> <hashed password> <progkey> <file>
using System;
using System.IO;
using CloudConnect.Utility;
using log4net;

namespace CloudConnect.Example
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 5)
            {
                Console.Error.WriteLine("usage: CloudConnect.Example.exe <portal URL> <user> <hashed password> <progkey> <file>");
                return 2;
            }
            ILog log = LogManager.GetLogger("example");
            AAA aaa = new AAA("example", args[3], ref log);
            AAA.apiInfo.servicePortalURL = args[0];
            AAA.apiInfo.userID = args[1];
            AAA.apiInfo.userPassword = args[2];
            string status = aaa.requestToken();
            Console.WriteLine("sign in: " + status);
            if (status != "0") return 1;

            string path = Path.GetFullPath(args[4]);
            string name = Path.GetFileName(path);
            webUpload upload = new webUpload();
            upload.userID = args[1];
            upload.filePath = path;
            upload.originalFilePath = path;
            upload.fileName = name;
            upload.base64FileName = SimpleBase64.Encode(name);
            upload.parentFolderID = "root";
            upload.uploadAFile();
            Console.WriteLine("upload: " + upload.returnResponseXML);

            string id = upload.getCurrentFileID("root", name);
            Console.WriteLine("find: " + id);

            upload.downloadFileID = id;
            upload.downloadPath = path + ".downloaded";
            upload.downloadFile();
            Console.WriteLine("download: " + (File.Exists(upload.downloadPath) ? new FileInfo(upload.downloadPath).Length + " bytes to " + upload.downloadPath : "failed"));

            Console.WriteLine("sign out: " + aaa.releaseToken());
            return 0;
        }
    }
}
