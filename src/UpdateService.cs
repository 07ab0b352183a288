/*
 * Checks a remote update endpoint at most once per six-hour interval and offers to download a
 * newer installer; the interval is tracked by a timestamp file under local application data.
 * NotifyIfUpdateAvailable drives the flow: ShouldCheck gates it, GetUpdate fetches and
 * deserializes an UpdateResponse, SaveStamp records the check, and IsNewerVersion compares
 * versions. On the user's OK, DownloadInstaller fetches the file and verifies its SHA-256, and
 * Explorer then opens with the installer selected. Each step writes to a debug log, and failures
 * during the check are logged instead of being thrown to the host.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using Autodesk.Revit.UI;

namespace LookToolAddin
{
    /// <summary>
    /// Data contract for the JSON update reply. Each property maps to the key named in its
    /// DataMember, and keys missing from the reply leave the defaults, false or null.
    /// </summary>
    [DataContract]
    internal class UpdateResponse
    {
        [DataMember(Name = "available")]
        public bool Available { get; set; }

        [DataMember(Name = "latestVersion")]
        public string LatestVersion { get; set; }

        [DataMember(Name = "requiredMinimumVersion")]
        public string RequiredMinimumVersion { get; set; }

        [DataMember(Name = "downloadUrl")]
        public string DownloadUrl { get; set; }

        [DataMember(Name = "downloadSha256")]
        public string DownloadSha256 { get; set; }

        [DataMember(Name = "releaseNotes")]
        public string ReleaseNotes { get; set; }
    }

    internal class UpdateService
    {
        /// <summary>
        /// Read on every access, so an environment variable can point requests at another server;
        /// otherwise the built-in default is used.
        /// </summary>
        private static string ApiBaseUrl => Environment.GetEnvironmentVariable("LOOKTOOL_UPDATE_URL") ?? "https://tool.updates.example";
        /// <summary>
        /// Checks are spaced more than six hours apart, measured from the last time GetUpdate
        /// returned, because SaveStamp runs only after it.
        /// </summary>
        private static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// The server's latestVersion must be strictly newer than this value before the prompt
        /// appears.
        /// </summary>
        private const string CurrentVersion = "0.2.16";
        /// <summary>
        /// The stamp and log files share one folder under local application data, and the stamp
        /// holds a single round-trip timestamp.
        /// </summary>
        private readonly string _stampPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LookTool",
            "update-check.txt");
        private readonly string _logPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LookTool",
            "update-debug.log");

        public void NotifyIfUpdateAvailable(string revitVersion)
        {
            if (!ShouldCheck())
            {
                Log("Skip update check because interval has not elapsed.");
                return;
            }

            try
            {
                Log("Checking update for Revit " + revitVersion + " with current version " + CurrentVersion + ".");
                var update = GetUpdate(revitVersion);
                // The stamp is written before the availability checks, so a reply saying no update
                // still counts as a check. A failed request throws before this line, so the next
                // call tries again at once.
                SaveStamp();
                Log("Server response: available=" + (update != null && update.Available) + ", latest=" + (update != null ? update.LatestVersion : null) + ", url=" + (update != null ? update.DownloadUrl : null));
                // Ends quietly when there is no reply object, the update isn't available, the
                // latest version is blank, unparsable or not newer, or there is no download URL.
                if (update == null || !update.Available || string.IsNullOrWhiteSpace(update.LatestVersion) ||
                    !IsNewerVersion(update.LatestVersion, CurrentVersion) ||
                    string.IsNullOrWhiteSpace(update.DownloadUrl))
                {
                    Log("No newer update to show.");
                    return;
                }

                var dialog = new TaskDialog("LookTool Update")
                {
                    MainInstruction = "LookTool " + update.LatestVersion + " is available.",
                    MainContent = "Press OK to download the new installer. Please close Revit before installing the update.",
                    ExpandedContent = string.IsNullOrWhiteSpace(update.ReleaseNotes) ? "" : update.ReleaseNotes,
                    CommonButtons = TaskDialogCommonButtons.Ok | TaskDialogCommonButtons.Cancel,
                    DefaultButton = TaskDialogResult.Ok,
                    AllowCancellation = true
                };

                var result = dialog.Show();
                Log("Update dialog result: " + result);
                if (result == TaskDialogResult.Ok)
                {
                    var installerPath = DownloadInstaller(update);
                    // Opens Explorer with the verified installer selected instead of running it,
                    // leaving installation to the user after Revit is closed.
                    Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + installerPath + "\"") { UseShellExecute = true });
                    TaskDialog.Show("LookTool Update", "The new installer was downloaded successfully. Please close Revit and run the installer.");
                    Log("Downloaded installer to: " + installerPath);
                }
            }
            catch (Exception ex)
            {
                Log("Update check failed: " + (ex == null ? null : ex.ToString()));
            }
        }

        /// <summary>
        /// Returns true when no stamp exists, when the stamp can't be read or parsed, or when more
        /// than CheckInterval has passed. For example, a stamp from seven hours ago allows a check,
        /// while one from five hours ago does not.
        /// </summary>
        private bool ShouldCheck()
        {
            try
            {
                if (!File.Exists(_stampPath))
                {
                    return true;
                }

                DateTimeOffset checkedAt;
                var raw = File.ReadAllText(_stampPath).Trim();
                return !DateTimeOffset.TryParse(raw, out checkedAt) ||
                    DateTimeOffset.Now - checkedAt > CheckInterval;
            }
            catch
            {
                return true;
            }
        }

        private void SaveStamp()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_stampPath));
            // The round-trip "O" format keeps the offset, so TryParse in ShouldCheck reads back
            // the same instant.
            File.WriteAllText(_stampPath, DateTimeOffset.Now.ToString("O"));
        }

        /// <summary>
        /// Appends one timestamped line and swallows every error, so it can be called outside try
        /// blocks without throwing.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_logPath));
                File.AppendAllText(_logPath, DateTimeOffset.Now.ToString("O") + " | " + message + Environment.NewLine);
            }
            catch
            {
            }
        }

        private static UpdateResponse GetUpdate(string revitVersion)
        {
            // revitVersion is escaped as a query value, and null becomes an empty parameter.
            var request = (HttpWebRequest)WebRequest.Create(ApiBaseUrl + "/api/update?revit=" + Uri.EscapeDataString(revitVersion ?? ""));
            request.Method = "GET";
            request.Accept = "application/json";
            // Timeout is in milliseconds, giving the request ten seconds.
            request.Timeout = 10000;

            using (var response = request.GetResponse())
            using (var stream = response.GetResponseStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(UpdateResponse));
                // When the result isn't an UpdateResponse, "as" gives null, and the caller treats
                // null as no update.
                return serializer.ReadObject(stream) as UpdateResponse;
            }
        }

        private string DownloadInstaller(UpdateResponse update)
        {
            // Uses the last path segment of the URL as the file name; for example, a URL ending in
            // /files/Setup.exe saves as Setup.exe. A URL with no file segment falls back to the
            // default name, and a malformed URL throws here and is logged by the caller.
            var fileName = Path.GetFileName(new Uri(update.DownloadUrl).LocalPath);
            if (string.IsNullOrWhiteSpace(fileName))
            {
                fileName = "LookTool-Setup.exe";
            }

            var folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LookTool",
                "Downloads");
            Directory.CreateDirectory(folder);

            // A checksum is required before any download starts, and it is upper-cased to match
            // the X2 output of ComputeSha256.
            var expected = (update.DownloadSha256 ?? "").Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(expected))
            {
                throw new InvalidOperationException("Update response does not include an installer checksum.");
            }

            // Saves into the Downloads subfolder, where DownloadFile replaces any file of the same
            // name.
            var destination = Path.Combine(folder, fileName);
            using (var client = new WebClient())
            {
                client.DownloadFile(update.DownloadUrl, destination);
            }

            var actual = ComputeSha256(destination);
            if (!string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase))
            {
                // Deletes a mismatched file on a best-effort basis, so no unverified installer
                // stays behind for the user to run.
                try { File.Delete(destination); } catch { }
                throw new InvalidOperationException("Downloaded installer failed integrity verification.");
            }

            return destination;
        }

        private static string ComputeSha256(string filePath)
        {
            using (var sha256 = SHA256.Create())
            using (var stream = File.OpenRead(filePath))
            {
                // Hashes the file as a stream and renders the 32 bytes as 64 uppercase hex
                // characters.
                var bytes = sha256.ComputeHash(stream);
                var sb = new StringBuilder(bytes.Length * 2);
                foreach (var item in bytes)
                {
                    sb.Append(item.ToString("X2"));
                }

                return sb.ToString();
            }
        }

        private static bool IsNewerVersion(string latestVersion, string currentVersion)
        {
            var latest = ParseVersion(latestVersion);
            var current = ParseVersion(currentVersion);
            // An unparsable version on either side counts as not newer.
            return latest != null && current != null && latest > current;
        }

        private static Version ParseVersion(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            // Two-part versions get a third part so that 1.2 compares as 1.2.0. Version ranks a
            // missing build part below 0, so without this 1.2 would sort below 1.2.0.
            if (value.Trim().Split('.').Length == 2)
            {
                value += ".0";
            }

            Version version;
            // TryParse accepts two to four numeric parts, and anything else yields null.
            if (!Version.TryParse(value, out version))
            {
                return null;
            }

            return version;
        }
    }
}
