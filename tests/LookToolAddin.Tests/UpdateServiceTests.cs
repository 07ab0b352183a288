/*
 * Exercises the update check from start to finish. Each test starts by deleting the stamp file and
 * the Downloads folder under the local application data LookTool folder, and captures console
 * output. It then serves one installer from a scratch folder on a free loopback port and points
 * LOOKTOOL_UPDATE_URL at it. The dialog's answer is fed through standard input, and the test
 * checks the downloaded bytes, the stamp file and the captured text. Dispose restores the console,
 * closes the server and clears the variable.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace LookToolAddin.Tests
{
    /// <summary>
    /// The update check against the stand-in update server on a free loopback port, with the
    /// Explorer stand-in of stubs/ on PATH and the dialog's answer given on standard input.
    /// </summary>
    public class UpdateServiceTests : IDisposable
    {
        private static readonly string LookToolFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LookTool");
        private static readonly string StampPath = Path.Combine(LookToolFolder, "update-check.txt");
        private static readonly string Downloads = Path.Combine(LookToolFolder, "Downloads");
        private readonly Scratch _scratch = new Scratch();
        private readonly TextWriter _console = Console.Out;
        private readonly StringWriter _output = new StringWriter();
        private HttpListener _server;

        /// <summary>Puts the repository's stubs/ folder, with Explorer's stand-in, on PATH once.</summary>
        static UpdateServiceTests()
        {
            string root = Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory);
            while (!File.Exists(Path.Combine(root, "stubs", "explorer.exe"))) root = Path.GetDirectoryName(root);
            Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public UpdateServiceTests()
        {
            // Removing the stamp means no earlier test's check can make this one wait out the
            // six-hour interval.
            File.Delete(StampPath);
            if (Directory.Exists(Downloads)) Directory.Delete(Downloads, true);
            // Redirected for every test so assertions can search the service's messages in
            // _output.
            Console.SetOut(_output);
        }

        public void Dispose()
        {
            Console.SetOut(_console);
            _server?.Close();
            Environment.SetEnvironmentVariable("LOOKTOOL_UPDATE_URL", null);
        }

        /// <summary>Serves one installer of that version for Revit 2024 and points the check at it.</summary>
        private byte[] Serve(string version)
        {
            // A 3000-byte pattern whose values wrap, so i = 37 gives 259, stored as 3; the test
            // compares the download with it byte for byte.
            byte[] installer = Enumerable.Range(0, 3000).Select(i => (byte)(i * 7)).ToArray();
            Directory.CreateDirectory(_scratch.PathOf("2024"));
            File.WriteAllBytes(_scratch.PathOf("2024/LookTool-Setup-" + version + ".exe"), installer);
            // Port 0 makes the system choose a free port; stopping the probe releases it so the
            // server can bind the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The server roots at the scratch folder, so the installer sits under its 2024
            // subfolder.
            _server = UpdateServer.Server.Start(port, _scratch.Folder);
            Environment.SetEnvironmentVariable("LOOKTOOL_UPDATE_URL", "http://127.0.0.1:" + port);
            return installer;
        }

        private static void Check(string answer)
        {
            // The trailing newline lets a line-based read of standard input return the answer.
            Console.SetIn(new StringReader(answer + "\n"));
            new UpdateService().NotifyIfUpdateAvailable("2024");
        }

        [Fact]
        public void NotifyIfUpdateAvailable_DownloadsTheNewerInstallerAfterOk()
        {
            byte[] installer = Serve("0.3.0");

            Check("Ok");

            Assert.Equal(installer, File.ReadAllBytes(Path.Combine(Downloads, "LookTool-Setup-0.3.0.exe")));
            Assert.True(File.Exists(StampPath));
            Assert.Contains("LookTool 0.3.0 is available.", _output.ToString());
            Assert.Contains("The new installer was downloaded successfully.", _output.ToString());
        }

        [Fact]
        public void NotifyIfUpdateAvailable_CancelDownloadsNothingAndTheNextCallWaitsSixHours()
        {
            Serve("0.3.0");

            Check("Cancel");
            Assert.Contains("LookTool 0.3.0 is available.", _output.ToString());
            Assert.False(Directory.Exists(Downloads));
            string stamp = File.ReadAllText(StampPath);

            // A second call right after Cancel must leave the stamp unchanged and download
            // nothing, even when the answer is Ok.
            Check("Ok");
            Assert.Equal(stamp, File.ReadAllText(StampPath));
            Assert.False(Directory.Exists(Downloads));
        }

        [Fact]
        public void NotifyIfUpdateAvailable_ShowsNothingWhenTheNewestReleaseIsNotNewer()
        {
            Serve("0.2.16");

            Check("Ok");

            Assert.True(File.Exists(StampPath));
            Assert.DoesNotContain("is available", _output.ToString());
            Assert.False(Directory.Exists(Downloads));
        }
    }
}
