/*
 * Data types for an update manifest and for download progress: server and client version details,
 * a base URL, the files to fetch with their size, SHA-256 hash and critical flag, the paths to
 * delete, and the figures a progress event reports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;

namespace ObviTia
{
    public class ManifestFileEntry
    {
        public string Path { get; set; }
        public long Size { get; set; }
        public string Sha256 { get; set; }
        public bool Critical { get; set; }
    }

    public class ManifestData
    {
        public string Version { get; set; }
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public string ClientVersion { get; set; }
        public string BaseUrl { get; set; }
        public List<ManifestFileEntry> Files { get; set; }
        public List<string> RemoveFiles { get; set; }

        /// <summary>
        /// Both lists start empty, so a new manifest can be filled without null checks.
        /// </summary>
        public ManifestData()
        {
            Files = new List<ManifestFileEntry>();
            RemoveFiles = new List<string>();
        }
    }

    public class UpdateProgressEventArgs : EventArgs
    {
        public string CurrentFileName { get; set; }
        public int CurrentFileIndex { get; set; }
        public int TotalFiles { get; set; }
        public long BytesDownloaded { get; set; }
        public long TotalBytesToDownload { get; set; }
        public double DownloadSpeedBytesPerSec { get; set; }
        public string StatusMessage { get; set; }
    }
}
