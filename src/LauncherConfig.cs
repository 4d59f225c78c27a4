/*
 * Holds the launcher's connection, download, voice and language settings in static fields. The
 * fields start from compiled defaults and are overridden by key=value lines from pritavel.ini in
 * the client directory. LoadConfig reads the whole file in one pass. Each Save method updates its
 * field in memory first, then rewrites one key through SaveConfigValue, so the next LoadConfig
 * sees the same value. GetVoiceEndpoint builds a WebSocket address from the voice settings and
 * ServerHost, using IsAllowedInsecureLocalEndpoint to decide when plain ws is accepted. File
 * errors are swallowed in both directions, so the in-memory fields can differ from the file.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace ObviTia
{
    /// <summary>
    /// Process-wide launcher settings: fields start at the defaults, LoadConfig overrides them from
    /// pritavel.ini, and the Save methods update a field and rewrite its key in the same file.
    /// </summary>
    public static class LauncherConfig
    {
        public const string ShardName = "PritaVel";
        public const string MainServerName = "PritaVel Main";
        public const string DefaultServerHost = "203.0.113.10";
        public const int DefaultServerPort = 2593;
        
        public const string LocalServerName = "Local Server";
        public const string LocalServerHost = "127.0.0.1";
        public const string LocalServerLanHost = "192.168.1.175";
        public const int LocalServerPort = 2593;

        /// <summary>
        /// ServerHost and ServerPort start at the main defaults. LoadConfig accepts either
        /// ServerHost or Host, and either ServerPort or Port, as their keys. GetVoiceEndpoint
        /// inspects ServerHost to choose a local voice address.
        /// </summary>
        public static string ServerHost = DefaultServerHost;
        public static int ServerPort = DefaultServerPort;
        public const int DefaultAuthPort = 2594;
        public static int AuthPort = DefaultAuthPort;
        public const int DefaultVoicePort = 8766;

        public const string RequiredClientVersion = "7.0.20.0";
        public const string SharedSecret = "REPLACE_WITH_SHARED_SECRET";

        public const string DefaultManifestUrl = "https://shard.example/client/manifest.json";
        public const string DefaultBaseDownloadUrl = "https://shard.example/client/";
        public static string ManifestUrl = DefaultManifestUrl;
        public static string BaseDownloadUrl = DefaultBaseDownloadUrl;

        public const string ServerStatusUrl = "https://shard.example/api/server-status.php";
        public const string DefaultAuthUrl = "https://203.0.113.10:2594/auth/";
        public static string AuthUrl = DefaultAuthUrl;
        public static string VoiceUrl = "";
        public const string DefaultPortalAuthUrl = "https://203.0.113.10/api/launcher-auth.php";
        public static string PortalAuthUrl = DefaultPortalAuthUrl;

        // Voice
        public static string SelectedMicrophoneName = "";
        public static string SelectedOutputDeviceName = "";
        public static bool MicrophoneEnabled = true;
        public static string PushToTalkHotkey = "";
        /// <summary>
        /// VoiceEngine only ever holds legacy or webrtc, and Language only en or ru. LoadConfig,
        /// SaveVoiceSettings and SaveLanguage map any other text to legacy or en.
        /// </summary>
        public static string VoiceEngine = "legacy";
        public static string Language = "en";

        public static bool RequireSelectedServerAuthRoute = false;
        public static bool SkipLauncherAuthorization = false;
        /// <summary>
        /// Null means no server has been chosen yet. LoadConfig can still set an empty string from
        /// a bare SelectedServer= line, while SaveSelectedServer refuses to store one.
        /// </summary>
        public static string SelectedServerName = null;

        public static void LoadConfig(string clientDirectory)
        {
            // When the file is missing, the method returns with every field unchanged. Fields are
            // never reset, so keys absent from the file keep whatever value they already had.
            string path = Path.Combine(clientDirectory, "pritavel.ini");
            if (!File.Exists(path))
                return;

            try
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    string trimmed = line.Trim();
                    // Lines are trimmed first, so indented comment lines are skipped too. Lines
                    // without an equals sign are ignored rather than treated as errors.
                    if (trimmed.StartsWith("#") || trimmed.StartsWith(";") || !trimmed.Contains("="))
                        continue;

                    // Splitting at the first equals sign keeps any later ones in the value, so
                    // a=b=c gives key a and value b=c.
                    string[] parts = trimmed.Split(new[] { '=' }, 2);
                    string key = parts[0].Trim();
                    string value = parts[1].Trim();

                    // Keys match case-insensitively, and later lines overwrite earlier ones, so
                    // the last occurrence of a key wins; that is the line SaveConfigValue edits.
                    // Unknown keys fall through and are ignored.
                    switch (key.ToLowerInvariant())
                    {
                        case "serverhost":
                        case "host":
                            ServerHost = value;
                            break;
                        case "serverport":
                        case "port":
                            int portOut;
                            // A non-numeric port such as Port=abc leaves ServerPort at its
                            // previous value instead of failing the load.
                            if (int.TryParse(value, out portOut))
                                ServerPort = portOut;
                            break;
                        case "authport":
                            int authPortOut;
                            if (int.TryParse(value, out authPortOut))
                                AuthPort = authPortOut;
                            break;
                        case "manifesturl":
                            ManifestUrl = value;
                            break;
                        case "basedownloadurl":
                            BaseDownloadUrl = value;
                            break;
                        case "authurl":
                            AuthUrl = value;
                            break;
                        case "voiceurl":
                            VoiceUrl = value;
                            break;
                        case "voiceengine":
                            VoiceEngine = string.Equals(value, "webrtc", StringComparison.OrdinalIgnoreCase)
                                ? "webrtc"
                                : "legacy";
                            break;
                        case "selectedserver":
                            SelectedServerName = value;
                            break;
                        case "microphonedevice":
                            SelectedMicrophoneName = value;
                            break;
                        case "microphoneoutputdevice":
                            SelectedOutputDeviceName = value;
                            break;
                        case "microphoneenabled":
                            bool enabledOut;
                            // bool.TryParse accepts true or false in any letter case. Anything
                            // else, such as 1 or yes, leaves MicrophoneEnabled unchanged.
                            if (bool.TryParse(value, out enabledOut))
                                MicrophoneEnabled = enabledOut;
                            break;
                        case "pushtotalkhotkey":
                            PushToTalkHotkey = value;
                            break;
                        case "language":
                            Language = string.Equals(value, "ru", StringComparison.OrdinalIgnoreCase)
                                ? "ru"
                                : "en";
                            break;
                    }
                }
            }
            catch { }
        }

        public static void SaveSelectedServer(string clientDirectory, string serverName)
        {
            // A null or empty name changes neither the field nor the file.
            if (string.IsNullOrEmpty(serverName)) return;
            SelectedServerName = serverName;
            SaveConfigValue(clientDirectory, "SelectedServer", serverName);
        }

        public static void SaveMicrophoneDevice(string clientDirectory, string deviceName)
        {
            // Null is stored and written as an empty string. This gives a MicrophoneDevice= line,
            // which LoadConfig reads back as empty.
            SelectedMicrophoneName = deviceName ?? "";
            SaveConfigValue(clientDirectory, "MicrophoneDevice", SelectedMicrophoneName);
        }

        public static void SaveOutputDevice(string clientDirectory, string deviceName)
        {
            SelectedOutputDeviceName = deviceName ?? "";
            SaveConfigValue(clientDirectory, "MicrophoneOutputDevice", SelectedOutputDeviceName);
        }

        public static void SaveMicrophoneEnabled(string clientDirectory, bool enabled)
        {
            MicrophoneEnabled = enabled;
            SaveConfigValue(clientDirectory, "MicrophoneEnabled", enabled ? "true" : "false");
        }

        public static void SavePushToTalkHotkey(string clientDirectory, string hotkey)
        {
            PushToTalkHotkey = hotkey ?? "";
            SaveConfigValue(clientDirectory, "PushToTalkHotkey", PushToTalkHotkey);
        }

        public static void SaveVoiceSettings(string clientDirectory, string engine, string voiceUrl)
        {
            VoiceEngine = string.Equals(engine, "webrtc", StringComparison.OrdinalIgnoreCase)
                ? "webrtc"
                : "legacy";
            VoiceUrl = voiceUrl ?? "";
            // Each key is a separate read and rewrite of the file. If the second write fails, the
            // file holds the new engine with the old URL, while memory holds both new values.
            SaveConfigValue(clientDirectory, "VoiceEngine", VoiceEngine);
            SaveConfigValue(clientDirectory, "VoiceUrl", VoiceUrl);
        }

        public static void SaveLanguage(string clientDirectory, string language)
        {
            Language = string.Equals(language, "ru", StringComparison.OrdinalIgnoreCase)
                ? "ru"
                : "en";
            SaveConfigValue(clientDirectory, "Language", Language);
        }

        public static Uri GetVoiceEndpoint()
        {
            IPAddress voiceAddress;

            // An explicit VoiceUrl takes precedence, and new Uri throws for a relative or
            // malformed value. The scheme check accepts wss for any host, and ws only where
            // IsAllowedInsecureLocalEndpoint approves, so http or https also throw here.
            if (!string.IsNullOrWhiteSpace(VoiceUrl))
            {
                Uri endpoint = new Uri(VoiceUrl, UriKind.Absolute);
                bool secureRemote = string.Equals(
                    endpoint.Scheme,
                    "wss",
                    StringComparison.OrdinalIgnoreCase);
                bool local = IsAllowedInsecureLocalEndpoint(endpoint);

                if (!secureRemote && !local)
                    throw new InvalidOperationException("VoiceUrl must use wss, or ws on loopback/private LAN only.");

                return endpoint;
            }

            // Without VoiceUrl, a server at localhost or a loopback IP gets plain ws on that same
            // host, at DefaultVoicePort with path /voice/. Private LAN addresses are not treated
            // as local in this test.
            if (string.Equals(ServerHost, "localhost", StringComparison.OrdinalIgnoreCase)
                || (IPAddress.TryParse(ServerHost, out voiceAddress) && IPAddress.IsLoopback(voiceAddress)))
            {
                return new UriBuilder("ws", ServerHost, DefaultVoicePort, "/voice/").Uri;
            }

            // Every other ServerHost, including a LAN address, falls back to the fixed wss host on
            // port 443 rather than to ServerHost.
            return new UriBuilder("wss", "shard.example", 443, "/voice/").Uri;
        }

        internal static bool IsAllowedInsecureLocalEndpoint(Uri endpoint)
        {
            // Only the ws scheme can qualify. Null or any other scheme returns false, so wss
            // endpoints never pass through this check.
            if (endpoint == null
                || !string.Equals(endpoint.Scheme, "ws", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Uri.IsLoopback covers localhost and loopback IPs, including IPv6, before the
            // IPv4-only range checks run.
            if (endpoint.IsLoopback)
                return true;

            IPAddress host;
            // Only parsed IPv4 addresses reach the range test. Non-loopback host names and every
            // non-loopback IPv6 address are rejected here.
            if (!IPAddress.TryParse(endpoint.Host, out host)
                || host.AddressFamily != AddressFamily.InterNetwork)
            {
                return false;
            }

            byte[] bytes = host.GetAddressBytes();
            return bytes[0] == 10
                || (bytes[0] == 172 && bytes[1] >= 16 && bytes[1] <= 31)
                || (bytes[0] == 192 && bytes[1] == 168);
        }

        /// <summary>
        /// The file is rewritten in place: the last matching key line, the one LoadConfig reads, is
        /// replaced and its key is normalised to this spelling, and a missing key is appended.
        /// Comments and other lines keep their order.
        /// </summary>
        private static void SaveConfigValue(string clientDirectory, string key, string value)
        {
            // Without a directory nothing is written, although the calling Save method has already
            // updated its in-memory field.
            if (string.IsNullOrEmpty(clientDirectory)) return;
            string path = Path.Combine(clientDirectory, "pritavel.ini");
            try
            {
                // A missing file starts as an empty list, so the first save creates pritavel.ini
                // containing just this key.
                List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
                bool found = false;
                // Scanning backwards finds the last match first. Earlier duplicates stay in the
                // file, but this line overrides them when loaded.
                for (int i = lines.Count - 1; i >= 0; i--)
                {
                    string li = lines[i].Trim();
                    if (!li.StartsWith("#") && !li.StartsWith(";") && li.Contains("="))
                    {
                        string k = li.Split(new[] { '=' }, 2)[0].Trim();
                        if (string.Equals(k, key, StringComparison.OrdinalIgnoreCase))
                        {
                            // The replacement drops the old line's indentation and any spacing
                            // around the equals sign.
                            lines[i] = key + "=" + value;
                            found = true;
                            break;
                        }
                    }
                }
                if (!found)
                {
                    lines.Add(key + "=" + value);
                }
                // A write failure is swallowed by the catch below, leaving the earlier file
                // content in place.
                File.WriteAllLines(path, lines.ToArray());
            }
            catch { }
        }
    }
}
