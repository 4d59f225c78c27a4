/*
 * Keeps a local game client directory in step with a remote manifest. FetchManifest downloads the
 * manifest text, and ParseManifestJson pulls out host, port, version, base URL, file entries and a
 * removal list with regular expressions rather than a JSON parser. VerifyFiles first deletes the
 * listed legacy files. It then checks each entry against disk by existence, size and, for chosen
 * kinds, SHA-256, and returns the entries to fetch. DownloadFiles streams those into .tmp files,
 * checks size and hash, and swaps them into place, renaming the running executable aside when it
 * is the target. Progress and log text go out through two events, Cancel sets a flag that both
 * loops poll, and EnsureClassicUOSettings rewrites the client settings JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Text.RegularExpressions;

namespace ObviTia
{
    public class UpdaterEngine
    {
        public event EventHandler<UpdateProgressEventArgs> ProgressChanged;
        public event EventHandler<string> LogMessage;

        private readonly string m_ClientDirectory;
        /// <summary>
        /// Set by Cancel from any thread and read between files and between 64 KB chunks.
        /// Cancellation therefore takes effect at the next check rather than interrupting a
        /// blocking network read.
        /// </summary>
        private volatile bool m_CancelRequested;

        /// <summary>
        /// Becomes true once DownloadFiles has replaced the executable this process runs from. The
        /// previous image is left beside it with an .old suffix, so the caller can decide whether
        /// to restart.
        /// </summary>
        public bool SelfUpdated { get; private set; }

        public UpdaterEngine(string clientDirectory)
        {
            m_ClientDirectory = clientDirectory;
        }

        public void Cancel()
        {
            m_CancelRequested = true;
        }

        private void OnLog(string message)
        {
            // Handlers run synchronously on whichever thread runs the verify or download loop, so
            // a Windows Forms subscriber has to marshal to its own thread before touching
            // controls.
            if (LogMessage != null) LogMessage(this, message);
        }

        private void OnProgress(string status, string fileName, int fileIdx, int totalFiles, long downloadedBytes, long totalBytes, double speed)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new UpdateProgressEventArgs
                {
                    StatusMessage = status,
                    CurrentFileName = fileName,
                    CurrentFileIndex = fileIdx,
                    TotalFiles = totalFiles,
                    BytesDownloaded = downloadedBytes,
                    TotalBytesToDownload = totalBytes,
                    DownloadSpeedBytesPerSec = speed
                });
            }
        }

        // Fetches the update manifest from the remote URL
        public ManifestData FetchManifest()
        {
            OnLog("Fetching update manifest from the server...");
            try
            {
                // Uses a ten-second timeout. Any failure, including an HTTP error status or an
                // exception thrown while parsing, is logged and turned into a null return, so
                // callers treat null as no manifest available.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(LauncherConfig.ManifestUrl);
                request.Timeout = 10000;
                request.UserAgent = "BrameroUOLauncher/1.0";

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                {
                    string json = reader.ReadToEnd();
                    return ParseManifestJson(json);
                }
            }
            catch (Exception ex)
            {
                OnLog("Warning: Could not download manifest (" + ex.Message + ")");
                return null;
            }
        }

        public ManifestData ParseManifestJson(string json)
        {
            // Each top-level field comes from the first regex match anywhere in the text. A key
            // that is absent leaves the ManifestData default in place.
            ManifestData manifest = new ManifestData();

            // Parse server host
            Match mHost = Regex.Match(json, @"""server_host""\s*:\s*""([^""]+)""");
            if (mHost.Success) manifest.ServerHost = UnescapeJsonString(mHost.Groups[1].Value);

            // Parse server port
            Match mPort = Regex.Match(json, @"""server_port""\s*:\s*(\d+)");
            // \d+ admits only unsigned digits. A value too large for int throws OverflowException,
            // which FetchManifest catches and reports as a failed download.
            if (mPort.Success) manifest.ServerPort = int.Parse(mPort.Groups[1].Value);

            // Parse client version
            Match mVersion = Regex.Match(json, @"""client_version""\s*:\s*""([^""]+)""");
            if (mVersion.Success) manifest.ClientVersion = UnescapeJsonString(mVersion.Groups[1].Value);

            // Parse base url
            Match mBase = Regex.Match(json, @"""base_url""\s*:\s*""([^""]+)""");
            if (mBase.Success) manifest.BaseUrl = UnescapeJsonString(mBase.Groups[1].Value);

            // Parse individual file entries using regex matching
            Regex reFile = new Regex(@"\{\s*""path""\s*:\s*""([^""]+)""\s*,\s*""size""\s*:\s*(\d+)\s*,\s*""sha256""\s*:\s*""([^""]+)""\s*(?:,\s*""critical""\s*:\s*(true|false))?\s*\}", RegexOptions.IgnoreCase);
            MatchCollection fileMatches = reFile.Matches(json);

            foreach (Match fmatch in fileMatches)
            {
                ManifestFileEntry entry = new ManifestFileEntry
                {
                    Path = UnescapeJsonString(fmatch.Groups[1].Value).Replace('\\', '/'),
                    Size = long.Parse(fmatch.Groups[2].Value),
                    Sha256 = fmatch.Groups[3].Value.ToLowerInvariant(),
                    Critical = fmatch.Groups[4].Success && bool.Parse(fmatch.Groups[4].Value)
                };
                manifest.Files.Add(entry);
            }

            // Parse legacy file removals
            Match mRemove = Regex.Match(json, @"""remove_files""\s*:\s*\[(.*?)\]", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (mRemove.Success)
            {
                MatchCollection removeMatches = Regex.Matches(mRemove.Groups[1].Value, @"""((?:\\.|[^""])*)""");
                foreach (Match rm in removeMatches)
                {
                    manifest.RemoveFiles.Add(UnescapeJsonString(rm.Groups[1].Value).Replace('\\', '/'));
                }
            }

            return manifest;
        }

        private static string UnescapeJsonString(string input)
        {
            if (string.IsNullOrEmpty(input)) return input;
            return Regex.Replace(input, @"\\u([0-9a-fA-F]{4})", match =>
                ((char)int.Parse(match.Groups[1].Value, System.Globalization.NumberStyles.HexNumber)).ToString())
                .Replace(@"\/", "/")
                .Replace(@"\\", @"\")
                .Replace(@"\""", @"""");
        }

        /// <summary>
        /// Paths accepted here belong to the player. VerifyFiles downloads them only when missing,
        /// and RemoveManifestRequestedFiles never deletes them. Leading slashes and backslashes are
        /// normalised first, and every comparison ignores case.
        /// </summary>
        public static bool IsUserConfigFile(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return false;
            string normalized = relativePath.Replace('\\', '/').TrimStart('/');

            if (normalized.Equals("ClassicUO/settings.json", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/Profiles/", StringComparison.OrdinalIgnoreCase) ||
                IsPlayerProfileFile(normalized) ||
                normalized.StartsWith("ClassicUO/Data/Plugins/RazorEnhanced/Profiles/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/Data/Plugins/RazorEnhanced/Backup/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/Data/Plugins/RazorEnhanced/Scripts/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/Logs/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/CrashLogs/", StringComparison.OrdinalIgnoreCase) ||
                normalized.StartsWith("ClassicUO/Screenshots/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (normalized.Equals("pritavel.ini", StringComparison.OrdinalIgnoreCase) ||
                normalized.Equals("aresuo-profiles.xml", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Every folder under the data Profiles directory except DefaultProfile counts as a
        /// player's own profile. VerifyFiles skips these entirely and does not restore them even
        /// when they are missing.
        /// </summary>
        private static bool IsPlayerProfileFile(string normalizedPath)
        {
            return normalizedPath.StartsWith("ClassicUO/Data/Profiles/", StringComparison.OrdinalIgnoreCase) &&
                   !normalizedPath.StartsWith("ClassicUO/Data/Profiles/DefaultProfile/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Default profile files are the exception. VerifyFiles always hashes them, so they track
        /// the manifest exactly.
        /// </summary>
        private static bool IsDefaultProfileFile(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return false;
            string normalized = relativePath.Replace('\\', '/').TrimStart('/');
            return normalized.StartsWith("ClassicUO/Data/Profiles/DefaultProfile/", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsMissingOnlyFile(string relativePath)
        {
            if (string.IsNullOrEmpty(relativePath)) return false;
            return false;
        }

        public void RemoveManifestRequestedFiles(ManifestData manifest)
        {
            // Runs only when there is something to remove and the client directory exists.
            if (manifest == null || manifest.RemoveFiles == null || manifest.RemoveFiles.Count == 0)
                return;

            if (!Directory.Exists(m_ClientDirectory))
                return;

            // Appending the separator to form the prefix makes a sibling folder such as Client2
            // fail the test for root Client. The root path itself also fails.
            string rootFull = Path.GetFullPath(m_ClientDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string rootPrefix = rootFull + Path.DirectorySeparatorChar;
            int removed = 0;

            foreach (string rel in manifest.RemoveFiles)
            {
                string normalized = (rel ?? "").Replace('\\', '/').TrimStart('/');
                // Empty names, names starting with ../ or containing /../, rooted paths and user
                // config paths are dropped before any file access. The full-path prefix test below
                // catches what still escapes. Example: "a/.." resolves to the root itself and is
                // skipped.
                if (normalized.Length == 0 ||
                    normalized.StartsWith("../") ||
                    normalized.Contains("/../") ||
                    Path.IsPathRooted(normalized) ||
                    IsUserConfigFile(normalized))
                {
                    continue;
                }

                // A failure on one file, such as a locked file or denied access, is logged, and
                // the loop moves on to the rest.
                try
                {
                    string fullPath = Path.GetFullPath(Path.Combine(rootFull, normalized.Replace('/', Path.DirectorySeparatorChar)));
                    if (!fullPath.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
                        continue;

                    // Folders are never removed. A listed path that names a folder fails
                    // File.Exists and is ignored.
                    if (File.Exists(fullPath))
                    {
                        File.Delete(fullPath);
                        removed++;
                        OnLog("Removed legacy client file: " + normalized);
                    }
                }
                catch (Exception ex)
                {
                    OnLog("Warning: Could not remove legacy file " + normalized + " (" + ex.Message + ")");
                }
            }

            if (removed > 0)
                OnLog(string.Format("Removed {0} legacy client file(s).", removed));
        }

        // Verifies files against the manifest and returns a list of files requiring action (updates)
        public List<ManifestFileEntry> VerifyFiles(ManifestData manifest, bool fullCheckAllFiles)
        {
            List<ManifestFileEntry> toDownload = new List<ManifestFileEntry>();
            // A manifest with no file entries returns before legacy removal runs, so its
            // remove_files list has no effect.
            if (manifest == null || manifest.Files == null || manifest.Files.Count == 0)
                return toDownload;

            // Removal runs before any check. A path listed both in remove_files and among the
            // files is deleted and then queued again as missing.
            RemoveManifestRequestedFiles(manifest);

            OnLog(string.Format("Verifying files ({0} files in manifest)...", manifest.Files.Count));

            // One hasher is reused for every file, and ComputeHash reinitialises it after each
            // call.
            using (SHA256 sha256 = SHA256.Create())
            {
                int totalFiles = manifest.Files.Count;
                for (int i = 0; i < totalFiles; i++)
                {
                    // Cancelling stops verification but still returns the entries gathered so far,
                    // so the caller receives a partial list rather than an error.
                    if (m_CancelRequested) break;

                    ManifestFileEntry entry = manifest.Files[i];
                    string localPath = Path.Combine(m_ClientDirectory, entry.Path.Replace('/', Path.DirectorySeparatorChar));

                    OnProgress("Verifying files...", entry.Path, i + 1, totalFiles, 0, 0, 0);

                    // An entry whose path resolves outside the client root, for example
                    // "../x.dll", is reported and left out of the result.
                    if (!IsInsideClientDirectory(localPath))
                    {
                        OnLog("Skipped manifest entry outside the client directory: " + entry.Path);
                        continue;
                    }

                    string normalized = entry.Path.Replace('\\', '/').TrimStart('/');
                    if (IsPlayerProfileFile(normalized))
                        continue;

                    // User config files are downloaded only when absent. An existing copy is kept
                    // whatever its size or content.
                    if (IsUserConfigFile(entry.Path) || IsMissingOnlyFile(entry.Path))
                    {
                        if (!File.Exists(localPath))
                            toDownload.Add(entry);
                        continue;
                    }

                    if (!File.Exists(localPath))
                    {
                        toDownload.Add(entry);
                        continue;
                    }

                    FileInfo fi = new FileInfo(localPath);
                    // The size comparison is cheap and runs for every remaining file. A size
                    // mismatch queues the file without hashing it.
                    if (fi.Length != entry.Size)
                    {
                        toDownload.Add(entry);
                        continue;
                    }

                    // With fullCheckAllFiles false, only critical entries, .mul, .uop, .exe and
                    // .dll files, and default profile files are hashed. Other files of the right
                    // size are taken as current. Example: a .txt file with matching size but
                    // changed content is fetched again only on a full check.
                    bool shouldCheckChecksum = fullCheckAllFiles ||
                                               entry.Critical ||
                                               entry.Path.EndsWith(".mul", StringComparison.OrdinalIgnoreCase) ||
                                               entry.Path.EndsWith(".uop", StringComparison.OrdinalIgnoreCase) ||
                                               entry.Path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                                               entry.Path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                                               IsDefaultProfileFile(entry.Path);

                    if (shouldCheckChecksum)
                    {
                        string localHash = ComputeSha256(localPath, sha256);
                        // ComputeSha256 returns null when the file cannot be opened. Null never
                        // equals the manifest hash, so an unreadable file is queued for download.
                        if (!string.Equals(localHash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            OnLog(string.Format("File is damaged or changed: {0} (checksum mismatch)", entry.Path));
                            toDownload.Add(entry);
                        }
                    }
                }
            }

            return toDownload;
        }

        /// <summary>
        /// Both paths are resolved to absolute form, so ".." segments collapse before the prefix
        /// comparison. An empty client directory means the current directory, and any exception
        /// from an invalid path counts as outside.
        /// </summary>
        private bool IsInsideClientDirectory(string localPath)
        {
            try
            {
                string rootFull = Path.GetFullPath(string.IsNullOrEmpty(m_ClientDirectory) ? "." : m_ClientDirectory)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullPath = Path.GetFullPath(localPath);
                return fullPath.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }

        private string ComputeSha256(string filePath, SHA256 sha256)
        {
            try
            {
                // FileShare.ReadWrite lets hashing proceed while another process holds the file
                // open for writing. The result is 64 lowercase hex characters, matching the
                // lowercased manifest form.
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 65536))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
                }
            }
            catch
            {
                return null;
            }
        }

        // Downloads the specified files, writing chunks directly to disk
        public bool DownloadFiles(List<ManifestFileEntry> filesToDownload, string baseUrl)
        {
            if (filesToDownload == null || filesToDownload.Count == 0)
                return true;

            // The total is the sum of manifest sizes and serves as the denominator for overall
            // progress. It is not reduced when an entry is skipped.
            long totalBytesToDownload = 0;
            foreach (var f in filesToDownload)
                totalBytesToDownload += f.Size;

            long downloadedBytes = 0;
            int currentFileIdx = 0;
            int totalFiles = filesToDownload.Count;

            OnLog(string.Format("Starting download: {0} files ({1:F2} MB)...", totalFiles, totalBytesToDownload / (1024.0 * 1024.0)));

            // An empty base URL falls back to the configured default, and a trailing slash is then
            // ensured. Example: base files becomes files/ and joins Data/a.mul as
            // files/Data/a.mul.
            if (string.IsNullOrEmpty(baseUrl))
            {
                baseUrl = LauncherConfig.BaseDownloadUrl;
            }

            // Ensure trailing slash
            if (!baseUrl.EndsWith("/"))
            {
                baseUrl += "/";
            }

            // One 64 KB buffer is shared by every file and every attempt, since downloads run one
            // at a time.
            byte[] buffer = new byte[64 * 1024]; // 64KB buffer

            foreach (ManifestFileEntry entry in filesToDownload)
            {
                if (m_CancelRequested)
                    return false;

                currentFileIdx++;
                string safeRelative = entry.Path.Replace('\\', '/');
                string localFilePath = Path.Combine(m_ClientDirectory, safeRelative.Replace('/', Path.DirectorySeparatorChar));
                // Skipped entries do not fail the batch, so the method can still return true.
                if (!IsInsideClientDirectory(localFilePath))
                {
                    OnLog("Skipped manifest entry outside the client directory: " + safeRelative);
                    continue;
                }
                string localDir = Path.GetDirectoryName(localFilePath);

                if (!Directory.Exists(localDir))
                {
                    Directory.CreateDirectory(localDir);
                }

                // EscapeUriString percent-encodes spaces and similar characters but leaves '/'
                // intact, so the folder structure carries over into the URL.
                string downloadUrl = baseUrl + Uri.EscapeUriString(safeRelative);
                bool downloaded = false;
                // Each file gets up to three attempts, and each failure waits one second before
                // the next.
                int retries = 3;

                while (retries > 0 && !downloaded && !m_CancelRequested)
                {
                    // Data goes to a .tmp sibling first, so an interrupted or rejected download
                    // never replaces the existing file.
                    string tempPath = localFilePath + ".tmp";
                    long fileDownloadedBytes = 0;
                    try
                    {
                        HttpWebRequest req = (HttpWebRequest)WebRequest.Create(downloadUrl);
                        req.Timeout = 15000;
                        req.ReadWriteTimeout = 30000;
                        req.UserAgent = "BrameroUOLauncher/1.0";

                        DateTime startTime = DateTime.UtcNow;

                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        using (System.IO.Stream respStream = resp.GetResponseStream())
                        using (FileStream fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
                        {
                            int read;
                            while ((read = respStream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // A cancel during the stream breaks out of the read loop. The
                                // handles then close, and the partial temp file is removed below
                                // before returning false.
                                if (m_CancelRequested) break;

                                fileStream.Write(buffer, 0, read);
                                fileDownloadedBytes += read;
                                downloadedBytes += read;

                                double elapsedSec = (DateTime.UtcNow - startTime).TotalSeconds;
                                // Speed is this file's bytes per second since the request was
                                // built, so connection setup time lowers it.
                                double speed = elapsedSec > 0 ? (fileDownloadedBytes / elapsedSec) : 0;

                                OnProgress("Downloading files...", safeRelative, currentFileIdx, totalFiles, downloadedBytes, totalBytesToDownload, speed);
                            }
                        }

                        if (m_CancelRequested)
                        {
                            if (File.Exists(tempPath)) File.Delete(tempPath);
                            return false;
                        }

                        // A file is installed only when it is the one the manifest lists.
                        if (fileDownloadedBytes != entry.Size)
                            throw new InvalidDataException(string.Format("size {0} instead of {1}", fileDownloadedBytes, entry.Size));
                        // A hash mismatch throws into the catch below and uses up a retry just
                        // like a network error. The next attempt's FileMode.Create overwrites the
                        // temp file.
                        using (SHA256 sha256 = SHA256.Create())
                        {
                            if (!string.Equals(ComputeSha256(tempPath, sha256), entry.Sha256, StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("checksum mismatch");
                        }

                        // Windows lets a running executable be renamed but not deleted or
                        // overwritten. When the target is this process's own executable, it is
                        // moved to .old and the new file moved into its place. If the path
                        // comparison throws, the file is handled as an ordinary one.
                        bool launcherBeingUpdated = false;
                        try
                        {
                            string currentExe = Path.GetFullPath(Application.ExecutablePath);
                            string targetPath = Path.GetFullPath(localFilePath);
                            launcherBeingUpdated = string.Equals(currentExe, targetPath, StringComparison.OrdinalIgnoreCase);
                        }
                        catch { }

                        if (launcherBeingUpdated)
                        {
                            string oldPath = localFilePath + ".old";
                            if (File.Exists(oldPath))
                            {
                                try { File.Delete(oldPath); } catch { }
                            }

                            File.Move(localFilePath, oldPath);
                            File.Move(tempPath, localFilePath);
                            SelfUpdated = true;
                        }
                        else
                        {
                            // File.Move fails when the destination exists, hence the delete first.
                            if (File.Exists(localFilePath))
                                File.Delete(localFilePath);

                            File.Move(tempPath, localFilePath);
                        }
                        downloaded = true;

                        OnLog(string.Format("Downloaded: {0} ({1:F2} MB)", safeRelative, entry.Size / (1024.0 * 1024.0)));
                    }
                    catch (Exception ex)
                    {
                        // A failure at any step, including the size check and the final moves,
                        // costs one retry.
                        retries--;
                        // The next attempt counts this file's bytes again.
                        downloadedBytes -= fileDownloadedBytes;
                        OnLog(string.Format("Download error for {0}: {1}. Retries remaining: {2}", safeRelative, ex.Message, retries));
                        Thread.Sleep(1000);
                    }
                }

                // Any file that exhausts its retries aborts the whole batch with false. Files
                // already moved into place stay.
                if (!downloaded)
                {
                    OnLog(string.Format("Critical error: Could not download file {0}", safeRelative));
                    return false;
                }
            }

            return true;
        }

        // Helper method: Ensures ClassicUO settings.json points to our active host and local client directory
        public void EnsureClassicUOSettings(AccountProfile profile)
        {
            try
            {
                // Nothing is written unless the client subfolder already exists.
                string classicUoDir = Path.Combine(m_ClientDirectory, "ClassicUO");
                if (!Directory.Exists(classicUoDir))
                    return;

                string settingsPath = Path.Combine(classicUoDir, "settings.json");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Dictionary<string, object> dict = new Dictionary<string, object>();

                // Existing settings are loaded and only the keys below are changed, so the user's
                // other settings survive. If the file does not hold a JSON object, a fresh
                // dictionary is used. A parse error lands in the catch, and nothing is written.
                if (File.Exists(settingsPath))
                {
                    string existingJson = File.ReadAllText(settingsPath);
                    Dictionary<string, object> existing = serializer.DeserializeObject(existingJson) as Dictionary<string, object>;
                    if (existing != null)
                    {
                        dict = existing;
                    }
                }

                // Core launcher properties:
                // Keep server/client paths local, but preserve the user's other settings.
                dict["ip"] = LauncherConfig.ServerHost;
                // These values come from LauncherConfig, not from the manifest that
                // ParseManifestJson returns.
                dict["port"] = LauncherConfig.ServerPort;
                dict["ultimaonlinedirectory"] = m_ClientDirectory;
                dict["clientversion"] = LauncherConfig.RequiredClientVersion;
                dict["last_server_name"] = "Bramero UO";
                EnsureRazorPluginPath(dict, classicUoDir);

                // Apply per-account details
                if (profile != null)
                {
                    dict["username"] = profile.Account ?? string.Empty;
                    // The account name is written, but a password key carried over from the
                    // existing file is dropped.
                    dict.Remove("password");
                    dict["saveaccount"] = profile.SavePassword;
                    dict["autologin"] = profile.AutoLogin;
                }

                string newJson = serializer.Serialize(dict);
                // UTF8Encoding(false) writes the file without a byte order mark.
                File.WriteAllText(settingsPath, newJson, new UTF8Encoding(false));
            }
            catch (Exception ex)
            {
                OnLog("Warning while writing ClassicUO settings: " + ex.Message);
            }
        }

        /// <summary>
        /// Acts only when the bundled plugin executable exists. Existing plugins entries with that
        /// same file name are dropped and the others kept in order, then the local path is appended
        /// last, so repeated calls leave exactly one such entry. Example: [a/x.dll, old/&lt;same
        /// name&gt;] becomes [a/x.dll, local path].
        /// </summary>
        private static void EnsureRazorPluginPath(Dictionary<string, object> settings, string classicUoDir)
        {
            string razorPath = Path.Combine(classicUoDir, "Data", "Plugins", "RazorEnhanced", "RazorEnhanced.exe");
            if (!File.Exists(razorPath))
                return;

            List<string> plugins = new List<string>();
            object existing;
            System.Collections.IEnumerable enumerable =
                settings.TryGetValue("plugins", out existing)
                    ? existing as System.Collections.IEnumerable
                    : null;

            // A string is itself an IEnumerable of chars, so a plugins value stored as one string
            // is discarded rather than walked character by character.
            if (enumerable != null && !(existing is string))
            {
                foreach (object item in enumerable)
                {
                    string path = item as string;
                    if (string.IsNullOrWhiteSpace(path))
                        continue;

                    if (!string.Equals(Path.GetFileName(path), "RazorEnhanced.exe", StringComparison.OrdinalIgnoreCase))
                        plugins.Add(path);
                }
            }

            plugins.Add(razorPath);
            settings["plugins"] = plugins.ToArray();
        }
    }
}
