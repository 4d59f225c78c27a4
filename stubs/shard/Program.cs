// Stand-in for the shard's servers, as the launcher's code calls them: the update server (manifest
// and client files), the status API, the launcher authorization, the game login and the voice
// server. stubs/start.sh starts it once for the main shard and once for the local one, bound only
// to the addresses given on its command line:
//   --name N --log FILE --accounts FILE (account:password lines) --secret S [--require-auth]
//   --game IP:PORT [--http IP:PORT ...] [--https IP:PORT ... --cert PEM --key PEM]
//   [--files DIR --base-url URL [--remove FILE (one path a line)]] [--rtc-url URL]
// Game login line (from the game client stand-in): "LOGIN account password"; answer "OK" or
// "ERROR reason"; the connection counts as a character in game while it stays open.
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace ShardStandIn
{
    internal sealed class VoiceSession
    {
        public uint Id;
        public WebSocket Socket;
        public string Account;
        public bool Legacy = true;
        public bool MicEnabled;
        public int Relayed;
        public readonly SemaphoreSlim SendLock = new SemaphoreSlim(1, 1);
    }

    internal static class Program
    {
        private const string ClientVersion = "7.0.20.0";
        private static readonly TimeSpan AuthorizationLifetime = TimeSpan.FromMinutes(5);

        private static readonly object m_LogSync = new object();
        private static readonly ConcurrentDictionary<TcpClient, string> m_InGame = new ConcurrentDictionary<TcpClient, string>();
        private static readonly ConcurrentDictionary<string, DateTime> m_Nonces = new ConcurrentDictionary<string, DateTime>();
        private static readonly ConcurrentDictionary<IPAddress, DateTime> m_Authorized = new ConcurrentDictionary<IPAddress, DateTime>();
        private static readonly ConcurrentDictionary<uint, VoiceSession> m_Voice = new ConcurrentDictionary<uint, VoiceSession>();
        private static Dictionary<string, List<string>> m_Options;
        private static Dictionary<string, string> m_Accounts;
        private static string m_Name, m_LogPath, m_Secret, m_FilesDirectory, m_RtcUrl;
        private static IPEndPoint m_GameEndPoint;
        private static int m_NextSessionId;

        private static void Main(string[] args)
        {
            m_Options = ParseOptions(args);
            m_Name = Option("name") ?? "shard";
            m_LogPath = Option("log");
            m_Secret = Option("secret") ?? "";
            m_RtcUrl = Option("rtc-url");
            m_FilesDirectory = Option("files") == null ? null : Path.GetFullPath(Option("files"));
            m_Accounts = File.ReadAllLines(Option("accounts"))
                .Where(line => !line.StartsWith("#"))
                .Select(line => line.Trim().Split(':', 2))
                .Where(parts => parts.Length == 2)
                .ToDictionary(parts => parts[0], parts => parts[1]);
            m_GameEndPoint = IPEndPoint.Parse(Option("game"));

            TcpListener gameListener = new TcpListener(m_GameEndPoint);
            gameListener.Start();
            _ = AcceptGameLoginsAsync(gameListener);

            WebApplicationBuilder builder = WebApplication.CreateBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.ConfigureKestrel(kestrel =>
            {
                foreach (string endPoint in Options("http"))
                    kestrel.Listen(IPEndPoint.Parse(endPoint));
                foreach (string endPoint in Options("https"))
                {
                    X509Certificate2 certificate = X509Certificate2.CreateFromPemFile(Option("cert"), Option("key"));
                    kestrel.Listen(IPEndPoint.Parse(endPoint), listen => listen.UseHttps(certificate));
                }
            });

            WebApplication app = builder.Build();
            app.Use(async (context, next) =>
            {
                await next();
                if (!context.WebSockets.IsWebSocketRequest)
                    Log("{0} {1}{2} -> {3} (from {4})", context.Request.Method, context.Request.Host, context.Request.Path,
                        context.Response.StatusCode, context.Connection.RemoteIpAddress);
            });
            app.UseWebSockets();
            app.MapGet("/client/manifest.json", () => m_FilesDirectory == null
                ? Results.NotFound()
                : Results.Text(BuildManifest(), "application/json"));
            app.MapGet("/client/{**path}", (string path) => ServeClientFile(path));
            app.MapGet("/api/server-status.php", () => Results.Json(new { online = true, players = m_InGame.Count }));
            app.MapPost("/auth/", (Delegate)AuthorizeAsync);
            app.MapPost("/api/launcher-auth.php", (Delegate)AuthorizeAsync);
            app.Map("/voice/", VoiceAsync);

            app.Start();
            Log("ready: game login {0}, web {1}, rtc url {2}, launcher authorization {3}", m_GameEndPoint,
                string.Join(" ", app.Urls), m_RtcUrl ?? "none", Option("require-auth") != null ? "required" : "not required");
            app.WaitForShutdown();
        }

        private static Dictionary<string, List<string>> ParseOptions(string[] args)
        {
            Dictionary<string, List<string>> options = new Dictionary<string, List<string>>();
            for (int i = 0; i < args.Length; i++)
            {
                if (!args[i].StartsWith("--"))
                    continue;
                string key = args[i].Substring(2);
                string value = i + 1 < args.Length && !args[i + 1].StartsWith("--") ? args[++i] : "true";
                if (!options.ContainsKey(key))
                    options[key] = new List<string>();
                options[key].Add(value);
            }
            return options;
        }

        private static IEnumerable<string> Options(string key)
        {
            List<string> values;
            return m_Options.TryGetValue(key, out values) ? values : new List<string>();
        }

        private static string Option(string key)
        {
            return Options(key).LastOrDefault();
        }

        private static void Log(string format, params object[] args)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff") + " [" + m_Name + "] " + string.Format(format, args);
            lock (m_LogSync)
            {
                Console.WriteLine(line);
                if (m_LogPath != null)
                    File.AppendAllText(m_LogPath, line + Environment.NewLine);
            }
        }

        /// <summary>
        /// Read anew for every request, so a changed served file or remove list shows at once.
        /// Keys come in the order UpdaterEngine.ParseManifestJson's regexes read them.
        /// </summary>
        private static string BuildManifest()
        {
            List<object> files = new List<object>();
            foreach (string path in Directory.GetFiles(m_FilesDirectory, "*", SearchOption.AllDirectories).OrderBy(p => p, StringComparer.Ordinal))
            {
                string relative = Path.GetRelativePath(m_FilesDirectory, path).Replace('\\', '/');
                using (FileStream stream = File.OpenRead(path))
                {
                    files.Add(new
                    {
                        path = relative,
                        size = stream.Length,
                        sha256 = Convert.ToHexStringLower(SHA256.HashData(stream)),
                        critical = relative.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    });
                }
            }

            string removeList = Option("remove");
            string[] removeFiles = removeList != null && File.Exists(removeList)
                ? File.ReadAllLines(removeList).Select(l => l.Trim()).Where(l => l.Length > 0).ToArray()
                : new string[0];
            Log("manifest: {0} files, remove_files [{1}]", files.Count, string.Join(", ", removeFiles));
            return JsonSerializer.Serialize(new
            {
                server_host = m_GameEndPoint.Address.ToString(),
                server_port = m_GameEndPoint.Port,
                client_version = ClientVersion,
                base_url = Option("base-url"),
                files,
                remove_files = removeFiles
            }, new JsonSerializerOptions { WriteIndented = true });
        }

        private static IResult ServeClientFile(string path)
        {
            if (m_FilesDirectory == null)
                return Results.NotFound();
            string fullPath = Path.GetFullPath(Path.Combine(m_FilesDirectory, path ?? ""));
            if (!fullPath.StartsWith(m_FilesDirectory + Path.DirectorySeparatorChar, StringComparison.Ordinal) || !File.Exists(fullPath))
                return Results.NotFound();
            return Results.File(fullPath, "application/octet-stream");
        }

        /// <summary>
        /// Checks what AuthClient.PerformHandshake sends: the HMAC-SHA256 signature of
        /// "client_version|timestamp|nonce" keyed with the shared secret, the client version, a
        /// timestamp within 5 minutes and a nonce not seen before.
        /// </summary>
        private static async Task<IResult> AuthorizeAsync(HttpContext context)
        {
            IPAddress address = context.Connection.RemoteIpAddress;
            string error = null;
            try
            {
                using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body))
                {
                    JsonElement root = body.RootElement;
                    string version = root.GetProperty("client_version").GetString();
                    long timestamp = root.GetProperty("timestamp").GetInt64();
                    string nonce = root.GetProperty("nonce").GetString();
                    string signature = root.GetProperty("signature").GetString() ?? "";
                    string expected = Convert.ToHexStringLower(HMACSHA256.HashData(Encoding.UTF8.GetBytes(m_Secret),
                        Encoding.UTF8.GetBytes(version + "|" + timestamp + "|" + nonce)));

                    foreach (KeyValuePair<string, DateTime> seen in m_Nonces)
                    {
                        if (DateTime.UtcNow - seen.Value > TimeSpan.FromMinutes(10))
                            m_Nonces.TryRemove(seen.Key, out _);
                    }

                    if (!CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(expected), Encoding.ASCII.GetBytes(signature)))
                        error = "invalid signature";
                    else if (version != ClientVersion)
                        error = "unsupported client version " + version;
                    else if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - timestamp) > 300)
                        error = "timestamp expired";
                    else if (string.IsNullOrEmpty(nonce) || !m_Nonces.TryAdd(nonce, DateTime.UtcNow))
                        error = "nonce already used";
                }
            }
            catch (Exception ex) when (ex is JsonException || ex is KeyNotFoundException || ex is InvalidOperationException)
            {
                error = "malformed request";
            }

            if (error != null)
            {
                Log("launcher authorization refused for {0}: {1}", address, error);
                return Results.Json(new { success = false, error });
            }
            m_Authorized[address] = DateTime.UtcNow + AuthorizationLifetime;
            Log("launcher authorization ok for {0}", address);
            return Results.Json(new { success = true });
        }

        private static async Task AcceptGameLoginsAsync(TcpListener listener)
        {
            while (true)
            {
                TcpClient client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(() => HandleGameLoginAsync(client));
            }
        }

        private static async Task HandleGameLoginAsync(TcpClient client)
        {
            IPAddress address = ((IPEndPoint)client.Client.RemoteEndPoint).Address;
            using (client)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    string line = await reader.ReadLineAsync();
                    // The launcher's status check for the Local Server opens and closes a connection.
                    if (line == null)
                        return;

                    string[] parts = line.Split(' ', 3);
                    string password, error = null;
                    DateTime until;
                    if (parts.Length != 3 || parts[0] != "LOGIN")
                        error = "bad login line";
                    else if (!m_Accounts.TryGetValue(parts[1], out password) || password != parts[2])
                        error = "wrong account or password";
                    else if (Option("require-auth") != null && !(m_Authorized.TryGetValue(address, out until) && until > DateTime.UtcNow))
                        error = "launcher not authorized";

                    if (error != null)
                    {
                        Log("game login refused for {0} from {1}: {2}", parts.Length > 1 ? parts[1] : "?", address, error);
                        await writer.WriteLineAsync("ERROR " + error);
                        return;
                    }

                    m_InGame[client] = parts[1];
                    Log("game login: {0} from {1} is in game (players: {2})", parts[1], address, m_InGame.Count);
                    await writer.WriteLineAsync("OK");
                    while (await reader.ReadLineAsync() != null)
                    {
                    }
                }
                catch (IOException)
                {
                }
                finally
                {
                    string account;
                    if (m_InGame.TryRemove(client, out account))
                        Log("game logout: {0} (players: {1})", account, m_InGame.Count);
                }
            }
        }

        private static bool IsInGame(string account)
        {
            return account != null && m_InGame.Values.Contains(account);
        }

        /// <summary>
        /// The voice protocol of MicroDVoiceClient: auth first, then mic, snapshot, speaking and
        /// rtc_token text messages, and binary Opus packets relayed to the other in-game legacy clients.
        /// </summary>
        private static async Task VoiceAsync(HttpContext context)
        {
            if (!context.WebSockets.IsWebSocketRequest)
            {
                context.Response.StatusCode = 400;
                return;
            }

            VoiceSession session = new VoiceSession
            {
                Id = (uint)Interlocked.Increment(ref m_NextSessionId),
                Socket = await context.WebSockets.AcceptWebSocketAsync()
            };
            Log("voice: session {0} connected from {1}", session.Id, context.Connection.RemoteIpAddress);
            byte[] buffer = new byte[4096];
            MemoryStream message = new MemoryStream();
            try
            {
                while (session.Socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await session.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    byte[] complete = message.ToArray();
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Binary)
                        await RelayAsync(session, complete);
                    else if (!await HandleVoiceTextAsync(session, Encoding.UTF8.GetString(complete)))
                        break;
                }
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                m_Voice.TryRemove(session.Id, out _);
                Log("voice: session {0} ({1}) closed", session.Id, session.Account ?? "not authenticated");
                session.Socket.Dispose();
            }
        }

        /// <summary>
        /// False ends the session.
        /// </summary>
        private static async Task<bool> HandleVoiceTextAsync(VoiceSession session, string text)
        {
            JsonDocument document;
            try
            {
                document = JsonDocument.Parse(text);
            }
            catch (JsonException)
            {
                await SendJsonAsync(session, new { type = "error", error = "invalid_json" });
                return true;
            }

            using (document)
                return await HandleVoiceMessageAsync(session, document.RootElement);
        }

        private static async Task<bool> HandleVoiceMessageAsync(VoiceSession session, JsonElement root)
        {
            string type = root.TryGetProperty("type", out JsonElement typeValue) ? typeValue.GetString() : null;
            if (session.Account == null)
            {
                string username = root.TryGetProperty("username", out JsonElement u) ? u.GetString() : null;
                string password = root.TryGetProperty("password", out JsonElement p) ? p.GetString() : null;
                if (type != "auth" || username == null || !m_Accounts.TryGetValue(username, out string expected) || expected != password)
                {
                    Log("voice: session {0} auth refused for {1}", session.Id, username ?? "?");
                    await SendJsonAsync(session, new { type = "error", error = type == "auth" ? "invalid_credentials" : "auth_required" });
                    await session.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "auth failed", CancellationToken.None);
                    return false;
                }

                bool wantsRtc = root.TryGetProperty("engine", out JsonElement engine) && engine.GetString() == "webrtc";
                session.Legacy = !(wantsRtc && m_RtcUrl != null);
                session.Account = username;
                m_Voice[session.Id] = session;
                Log("voice: session {0} auth ok for {1}, asked {2}, engine {3}", session.Id, username, wantsRtc ? "webrtc" : "legacy",
                    session.Legacy ? "legacy" : "webrtc");
                await SendJsonAsync(session, new { type = "auth", engine = session.Legacy ? "legacy" : "webrtc" });
                return true;
            }

            switch (type)
            {
                case "mic":
                    session.MicEnabled = root.TryGetProperty("enabled", out JsonElement enabled) && enabled.ValueKind == JsonValueKind.True;
                    Log("voice: {0} microphone {1}", session.Account, session.MicEnabled ? "on" : "off");
                    break;
                case "snapshot":
                    if (!IsInGame(session.Account))
                    {
                        await SendJsonAsync(session, new { type = "status", status = "waiting_for_character" });
                        break;
                    }
                    object[] peers = m_Voice.Values
                        .Select(s => s.Account)
                        .Where(a => a != session.Account && IsInGame(a))
                        .Distinct()
                        .Select(a => (object)new { name = a, volume = 100 })
                        .ToArray();
                    await SendJsonAsync(session, new { type = "snapshot", data = new { NearbyVoiceVolume = 100 }, peers });
                    break;
                case "rtc_token":
                    if (m_RtcUrl == null)
                    {
                        await SendJsonAsync(session, new { type = "error", error = "rtc_not_configured" });
                        break;
                    }
                    Log("voice: rtc token for {0}, url {1}", session.Account, m_RtcUrl);
                    await SendJsonAsync(session, new { type = "rtc", url = m_RtcUrl, token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)) });
                    break;
            }
            return true;
        }

        private static async Task RelayAsync(VoiceSession session, byte[] payload)
        {
            if (session.Account == null || !session.Legacy || !session.MicEnabled || !IsInGame(session.Account))
                return;

            byte[] packet = new byte[payload.Length + 5];
            BitConverter.TryWriteBytes(new Span<byte>(packet, 0, 4), session.Id);
            if (!BitConverter.IsLittleEndian)
                Array.Reverse(packet, 0, 4);
            packet[4] = 100;
            Buffer.BlockCopy(payload, 0, packet, 5, payload.Length);

            int receivers = 0;
            foreach (VoiceSession other in m_Voice.Values)
            {
                if (other == session || !other.Legacy || !IsInGame(other.Account))
                    continue;
                receivers++;
                await SendAsync(other, packet, WebSocketMessageType.Binary);
            }
            if (++session.Relayed % 50 == 1)
                Log("voice: packet {0} from {1} ({2} bytes) relayed to {3} client(s)", session.Relayed, session.Account, payload.Length, receivers);
        }

        private static Task SendJsonAsync(VoiceSession session, object value)
        {
            return SendAsync(session, Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value)), WebSocketMessageType.Text);
        }

        private static async Task SendAsync(VoiceSession session, byte[] bytes, WebSocketMessageType type)
        {
            await session.SendLock.WaitAsync();
            try
            {
                if (session.Socket.State == WebSocketState.Open)
                    await session.Socket.SendAsync(new ArraySegment<byte>(bytes), type, true, CancellationToken.None);
            }
            catch (WebSocketException)
            {
            }
            finally
            {
                session.SendLock.Release();
            }
        }
    }
}
