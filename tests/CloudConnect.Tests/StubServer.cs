/*
 * Launches the cloud service assembly named in this test assembly's metadata as a child dotnet
 * process on a free loopback port. It blocks until the process's output reports it is listening,
 * then exposes its address as Url. NewAAA points the static AAA.apiInfo at that address with the
 * fixed credentials, and Dispose kills the process. Tests run one at a time because AAA.apiInfo
 * and environment variables are shared by the whole process.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CloudConnect.Entity;
using CloudConnect.Utility;
using log4net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CloudConnect.Tests
{
    /// <summary>
    /// Runs the stand-in cloud service (stubs/CloudService) on a free port for one test class.
    /// </summary>
    public sealed class StubServer : IDisposable
    {
        public const string User = "alice";
        public const string Password = "hashed-password";
        public const string ProgKey = "progkey-of-24-characters";
        public readonly string Url;
        readonly Process process;

        public StubServer() : this("") { }

        internal StubServer(string auxPassword)
        {
            // The port is chosen before launch because it is passed to the child on its command
            // line and also forms Url.
            int port = FreePort();
            string dll = typeof(StubServer).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().First(a => a.Key == "CloudService").Value;
            ManualResetEvent ready = new ManualResetEvent(false);
            // Arguments go in the order port, user, password, program key, auxiliary password; the
            // dll path is quoted so a path with spaces stays one argument.
            process = new Process { StartInfo = new ProcessStartInfo("dotnet", "\"" + dll + "\" " + port + " " + User + " " + Password + " " + ProgKey + " " + auxPassword) { UseShellExecute = false, RedirectStandardOutput = true } };
            process.OutputDataReceived += (s, e) => { if (e.Data != null && e.Data.Contains("listening")) ready.Set(); };
            process.Start();
            // Asynchronous reading must start after Start, or OutputDataReceived never fires and
            // the wait below times out.
            process.BeginOutputReadLine();
            if (!ready.WaitOne(60000)) throw new InvalidOperationException("CloudService did not start");
            Url = "https://localhost:" + port;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port, which is read back and then released.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A new AAA for the stand-in's user, with a fresh AAA.apiInfo
        /// </summary>
        public AAA NewAAA()
        {
            // apiInfo is static, so each call resets the settings seen by every AAA instance.
            AAA.apiInfo = new ApiInfo();
            ILog log = LogManager.GetLogger("test");
            AAA aaa = new AAA("test", ProgKey, ref log);
            AAA.apiInfo.servicePortalURL = Url;
            AAA.apiInfo.userID = User;
            AAA.apiInfo.userPassword = Password;
            return aaa;
        }

        public void Dispose()
        {
            // Waiting for exit frees the port and process before the next test class starts its
            // own server.
            process.Kill();
            process.WaitForExit();
        }
    }
}
