// A stand-in for the add-in's update server, not that server: an HTTP server on 127.0.0.1 that answers
// the update check from a folder of releases laid out as <folder>/<revit version>/<installer file>,
// with the version in the file's name (for example 2024/LookTool-Setup-0.3.0.exe) and release notes in
// a .txt of the same name beside it.
//
//   mono UpdateServer.exe <port> <releases folder>
//
// GET /api/update?revit=V answers the newest release for V; GET /download/V/<file> sends the file.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace UpdateServer
{
    [DataContract]
    internal class UpdateAnswer
    {
        [DataMember(Name = "available")]
        public bool Available { get; set; }

        [DataMember(Name = "latestVersion", EmitDefaultValue = false)]
        public string LatestVersion { get; set; }

        [DataMember(Name = "downloadUrl", EmitDefaultValue = false)]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "downloadSha256", EmitDefaultValue = false)]
        public string DownloadSha256 { get; set; }

        [DataMember(Name = "releaseNotes", EmitDefaultValue = false)]
        public string ReleaseNotes { get; set; }
    }

    public static class Server
    {
        private const string DownloadPath = "/download/";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length != 2 || !int.TryParse(args[0], out port) || !Directory.Exists(args[1]))
            {
                Console.Error.WriteLine("usage: UpdateServer.exe <port> <releases folder>");
                return 2;
            }
            Start(port, args[1]);
            Console.WriteLine("Serving " + Path.GetFullPath(args[1]) + " at http://127.0.0.1:" + port + "/ (Ctrl+C stops)");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>Answers requests on a background thread until the listener is closed.</summary>
        public static HttpListener Start(int port, string releasesFolder)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = listener.GetContext();
                    }
                    catch (Exception)
                    {
                        return;
                    }
                    Answer(context, releasesFolder);
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context, string releasesFolder)
        {
            Console.WriteLine("UpdateServer: " + context.Request.HttpMethod + " " + context.Request.RawUrl);
            using (HttpListenerResponse response = context.Response)
            {
                string path = context.Request.Url.AbsolutePath;
                if (path == "/api/update")
                {
                    string revitVersion = context.Request.QueryString["revit"] ?? "";
                    UpdateAnswer answer = FindUpdate(releasesFolder, revitVersion, context.Request.Url.GetLeftPart(UriPartial.Authority));
                    response.ContentType = "application/json";
                    new DataContractJsonSerializer(typeof(UpdateAnswer)).WriteObject(response.OutputStream, answer);
                    return;
                }
                string file = path.StartsWith(DownloadPath) ? Path.Combine(releasesFolder, Uri.UnescapeDataString(path.Substring(DownloadPath.Length))) : null;
                if (file == null || !File.Exists(file))
                {
                    response.StatusCode = 404;
                    return;
                }
                byte[] bytes = File.ReadAllBytes(file);
                response.ContentType = "application/octet-stream";
                response.OutputStream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>The release with the highest version in the folder of that Revit version, if any.</summary>
        private static UpdateAnswer FindUpdate(string releasesFolder, string revitVersion, string address)
        {
            string folder = Path.Combine(releasesFolder, revitVersion);
            var latest = (Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0])
                .Where(file => !file.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                .Select(file => new { File = file, Version = VersionIn(file) })
                .Where(release => release.Version != null)
                .OrderByDescending(release => release.Version)
                .FirstOrDefault();
            if (latest == null)
            {
                return new UpdateAnswer();
            }
            string notes = Path.ChangeExtension(latest.File, ".txt");
            using (SHA256 sha = SHA256.Create())
            {
                return new UpdateAnswer
                {
                    Available = true,
                    LatestVersion = latest.Version.ToString(),
                    DownloadUrl = address + DownloadPath + Uri.EscapeDataString(revitVersion) + "/" + Uri.EscapeDataString(Path.GetFileName(latest.File)),
                    DownloadSha256 = string.Concat(sha.ComputeHash(File.ReadAllBytes(latest.File)).Select(b => b.ToString("x2"))),
                    ReleaseNotes = File.Exists(notes) ? File.ReadAllText(notes) : null
                };
            }
        }

        /// <summary>The last dotted number in the file's name, such as 0.3.0 in LookTool-Setup-0.3.0.exe.</summary>
        private static Version VersionIn(string file)
        {
            Match match = Regex.Matches(Path.GetFileNameWithoutExtension(file), @"\d+(\.\d+){1,3}").Cast<Match>().LastOrDefault();
            Version version;
            return match != null && Version.TryParse(match.Value, out version) ? version : null;
        }
    }
}
