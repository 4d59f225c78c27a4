/*
 * Keeps a reconnecting WebSocket session to a voice server. It authenticates, reports microphone
 * state and requests a snapshot every 500 ms. It then either plays and sends Opus audio over the
 * socket itself or, when both the RTC host and the server choose WebRTC, passes peers and a token
 * to that host. Start runs RunAsync on the thread pool, which connects, authenticates, starts
 * SendSnapshotsAsync and stays in ReceiveMessagesAsync until the socket ends, waiting 2.5 s
 * between attempts. Incoming text messages set the volatile flags m_UseRtc and
 * m_CharacterConnected and the interlocked m_RtcActive, which the public setters and
 * SendAudioFrame read from other threads. Every socket write in the class waits on m_SendLock.
 */
using System;
using System.Net.WebSockets;
using System.Text;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ObviTia
{
    /// <summary>
    /// Owns the socket loop, the audio player, the encoder and the cancellation source; Dispose
    /// releases all four.
    /// </summary>
    sealed class MicroDVoiceClient : IDisposable
    {
        /// <summary>
        /// Shared by every instance, so each Serialize and Deserialize call takes
        /// JsonSerializerSync first.
        /// </summary>
        private static readonly JavaScriptSerializer JsonSerializer = new JavaScriptSerializer();
        private static readonly object JsonSerializerSync = new object();
        /// <summary>
        /// Upper bound for one reassembled incoming message, checked before each received fragment
        /// is appended.
        /// </summary>
        private const int MaximumMessageBytes = 65536;

        private readonly Uri m_ServerUri;
        private readonly string m_Username;
        /// <summary>
        /// Not readonly because Dispose sets it to null.
        /// </summary>
        private string m_Password;
        private readonly Action<string> m_StatusChanged;
        /// <summary>
        /// Replaced by SetOutputDevice and used from the receive loop, so every access holds
        /// m_AudioPlayerSync.
        /// </summary>
        private PcmAudioPlayer m_AudioPlayer;
        private readonly OpusVoiceEncoder m_OpusEncoder = new OpusVoiceEncoder();
        private readonly object m_AudioPlayerSync = new object();
        /// <summary>
        /// Single-slot semaphore that serializes writes, because ClientWebSocket allows only one
        /// send in progress at a time.
        /// </summary>
        private readonly SemaphoreSlim m_SendLock = new SemaphoreSlim(1, 1);
        private CancellationTokenSource m_Cancellation;
        private Task m_RunTask;
        /// <summary>
        /// Set only after ConnectAsync succeeds, and cleared in RunAsync's finally only while it
        /// still refers to that attempt's socket.
        /// </summary>
        private volatile ClientWebSocket m_Socket;
        private volatile bool m_MicrophoneEnabled;
        private volatile bool m_VoiceMuted;
        private volatile bool m_TransmitPressed;
        private volatile bool m_CharacterConnected;
        /// <summary>
        /// 0 or 1, switched with Interlocked so at most one encoded batch is being sent; frames
        /// that arrive while it is 1 are dropped.
        /// </summary>
        private int m_AudioSendPending;
        private string m_LastStatus;
        private bool m_Disposed;
        /// <summary>
        /// Count of RTC error states, reset by a "connected" state, at which OnRtcStateChanged
        /// falls back to the socket audio path.
        /// </summary>
        private const int MaximumRtcFailures = 3;
        private readonly IRtcHost m_RtcHost;
        private volatile bool m_UseRtc;
        private volatile bool m_ForceLegacy;
        private volatile string m_LastRtcFailure = "";
        /// <summary>
        /// 1 while an RTC token request or session is in progress. Snapshot handling sets it with
        /// CompareExchange, and every failure or stop path sets it back to 0 so that the next
        /// snapshot asks for a new token.
        /// </summary>
        private int m_RtcActive;
        private int m_RtcFailures;
        /// <summary>
        /// UTC ticks of the last rtc_token request, used to keep requests at least 2.5 s apart.
        /// </summary>
        private long m_LastTokenRequestTicks;
        private volatile string m_InputName = "";
        private volatile string m_OutputName = "";
        private uint m_OutputDeviceId;

        /// <summary>
        /// True while an RTC host exists and no fallback has happened; it selects the "engine"
        /// value sent in the auth message.
        /// </summary>
        private bool WantRtc { get { return m_RtcHost != null && !m_ForceLegacy; } }

        /// <summary>
        /// Passes a null RTC host, so WantRtc is false and the client always uses the socket audio
        /// path.
        /// </summary>
        public MicroDVoiceClient(Uri serverUri,
                                 string username,
                                 string password,
                                 uint outputDeviceId,
                                 Action<string> statusChanged) : this(serverUri, username, password, outputDeviceId, statusChanged, null, "", "")
        {
        }

        public MicroDVoiceClient(Uri serverUri,
                                 string username,
                                 string password,
                                 uint outputDeviceId,
                                 Action<string> statusChanged,
                                 IRtcHost rtcHost,
                                 string inputName,
                                 string outputName)
        {
            if (serverUri == null)
                throw new ArgumentNullException("serverUri");
            // Username must contain a non-whitespace character; password only has to be non-empty.
            if (string.IsNullOrWhiteSpace(username) || string.IsNullOrEmpty(password))
                throw new ArgumentException("A launcher account and password are required for voice authentication.");

            m_ServerUri = serverUri;
            m_Username = username;
            m_Password = password;
            m_OutputDeviceId = outputDeviceId;
            // The player opens on the chosen device at once, before Start, so SetVoiceMuted can
            // reach it.
            m_AudioPlayer = new PcmAudioPlayer(outputDeviceId);
            m_StatusChanged = statusChanged;
            m_RtcHost = rtcHost;
            m_InputName = inputName ?? "";
            m_OutputName = outputName ?? "";
            // Host state events feed OnRtcStateChanged; Dispose removes this handler.
            if (m_RtcHost != null)
                m_RtcHost.StateChanged += OnRtcStateChanged;
        }

        /// <summary>
        /// Only the first call starts the loop; later calls return without applying
        /// microphoneEnabled.
        /// </summary>
        public void Start(bool microphoneEnabled)
        {
            if (m_RunTask != null)
                return;

            m_MicrophoneEnabled = microphoneEnabled;
            // A disabled microphone also mutes incoming voice when the loop starts.
            SetVoiceMuted(!microphoneEnabled);
            m_Cancellation = new CancellationTokenSource();
            m_RunTask = Task.Run(() => RunAsync(m_Cancellation.Token));
        }

        /// <summary>
        /// The value is stored so that a player created later by SetOutputDevice gets the same mute
        /// state.
        /// </summary>
        public void SetVoiceMuted(bool muted)
        {
            m_VoiceMuted = muted;
            lock (m_AudioPlayerSync)
            {
                // After Dispose the player has been released, so it is left alone.
                if (!m_Disposed)
                    m_AudioPlayer.SetMuted(muted);
            }
            if (m_RtcHost != null)
                m_RtcHost.SetVoiceMuted(muted);
        }

        /// <summary>
        /// Sent fire-and-forget when a socket is open; otherwise RunAsync sends the current value
        /// right after the next authentication.
        /// </summary>
        public void SetMicrophoneEnabled(bool enabled)
        {
            m_MicrophoneEnabled = enabled;
            if (m_RtcHost != null)
                m_RtcHost.SetMicrophoneEnabled(enabled);
            ClientWebSocket socket = m_Socket;
            if (socket != null && socket.State == WebSocketState.Open)
                Task.Run(() => SendMicrophoneStateAsync(socket, enabled, m_Cancellation.Token));
        }

        /// <summary>
        /// Push-to-talk state. In WebRTC mode the server also gets a speaking message, which is
        /// true only while the microphone is enabled too.
        /// </summary>
        public void SetTransmitPressed(bool pressed)
        {
            m_TransmitPressed = pressed;
            if (m_RtcHost != null)
                m_RtcHost.SetPushToTalk(pressed);

            if (m_UseRtc)
            {
                // Copied to locals so the background send uses the socket and token that were
                // checked here.
                ClientWebSocket socket = m_Socket;
                CancellationTokenSource cancellation = m_Cancellation;
                if (socket != null && cancellation != null && socket.State == WebSocketState.Open)
                    Task.Run(() => SendSpeakingAsync(socket, pressed && m_MicrophoneEnabled, cancellation.Token));
            }
        }

        public void SetRtcDevices(string inputName, string outputName)
        {
            m_InputName = inputName ?? "";
            m_OutputName = outputName ?? "";
            if (m_RtcHost != null)
                m_RtcHost.SetDevices(m_InputName, m_OutputName);
        }

        /// <summary>
        /// Recreates the player on a new device and carries over the mute state; the same id or a
        /// disposed client changes nothing.
        /// </summary>
        public void SetOutputDevice(uint deviceId)
        {
            lock (m_AudioPlayerSync)
            {
                if (m_Disposed || m_OutputDeviceId == deviceId) return;
                m_AudioPlayer.Dispose();
                m_OutputDeviceId = deviceId;
                m_AudioPlayer = new PcmAudioPlayer(deviceId);
                m_AudioPlayer.SetMuted(m_VoiceMuted);
            }
        }

        /// <summary>
        /// Socket audio path: a captured frame is encoded and sent only while WebRTC is off, the
        /// character is online, the microphone is enabled and push-to-talk is held.
        /// </summary>
        public void SendAudioFrame(byte[] frame)
        {
            if (frame == null || frame.Length == 0 || m_UseRtc || !m_CharacterConnected || !m_MicrophoneEnabled || !m_TransmitPressed)
                return;
            if (Interlocked.CompareExchange(ref m_AudioSendPending, 1, 0) != 0)
                return;

            Task.Run(async delegate
            {
                try
                {
                    // One captured frame can yield zero or several Opus packets; zero packets ends
                    // the batch at once.
                    List<byte[]> encodedFrames = m_OpusEncoder.Encode(frame);
                    if (encodedFrames.Count == 0)
                        return;

                    ClientWebSocket socket = m_Socket;
                    CancellationToken token = m_Cancellation == null ? CancellationToken.None : m_Cancellation.Token;
                    if (socket == null || socket.State != WebSocketState.Open || token.IsCancellationRequested)
                        return;

                    for (int frameIndex = 0; frameIndex < encodedFrames.Count; frameIndex++)
                    {
                        // Re-checked before each packet so that releasing push-to-talk or losing
                        // the socket stops a batch part way through.
                        if (socket.State != WebSocketState.Open ||
                            !m_CharacterConnected ||
                            !m_MicrophoneEnabled ||
                            !m_TransmitPressed ||
                            token.IsCancellationRequested)
                        {
                            break;
                        }

                        byte[] encodedFrame = encodedFrames[frameIndex];
                        await m_SendLock.WaitAsync(token).ConfigureAwait(false);
                        try
                        {
                            // Checked again after the lock is taken, because waiting for the lock
                            // can outlast a change in these flags.
                            if (socket.State == WebSocketState.Open &&
                                m_CharacterConnected &&
                                m_MicrophoneEnabled &&
                                m_TransmitPressed)
                            {
                                await socket.SendAsync(new ArraySegment<byte>(encodedFrame), WebSocketMessageType.Binary, true, token).ConfigureAwait(false);
                            }
                        }
                        finally
                        {
                            m_SendLock.Release();
                        }

                        // Packets are spaced 20 ms apart with no wait after the last, so three
                        // packets add about 40 ms of delay.
                        if (frameIndex + 1 < encodedFrames.Count)
                            await Task.Delay(20, token).ConfigureAwait(false);
                    }
                }
                catch
                {
                }
                finally
                {
                    // Cleared in finally so that a failed or cancelled batch does not block every
                    // later frame.
                    Interlocked.Exchange(ref m_AudioSendPending, 0);
                }
            });
        }

        /// <summary>
        /// Reconnect loop that runs until Start's token is cancelled, waiting 2.5 s after each
        /// ended or failed connection.
        /// </summary>
        private async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                using (ClientWebSocket socket = new ClientWebSocket())
                {
                    // Per-session flags are cleared before each attempt so that state from the
                    // last connection is never used on a new one.
                    m_CharacterConnected = false;
                    m_UseRtc = false;
                    Interlocked.Exchange(ref m_RtcActive, 0);
                    CancellationTokenSource sessionCancellation = null;
                    Task snapshots = null;
                    try
                    {
                        SetStatus("Voice: connecting...");
                        await socket.ConnectAsync(m_ServerUri, cancellationToken).ConfigureAwait(false);
                        // Encoder and decoder state is reset so codec history from the previous
                        // connection does not carry into this one.
                        m_OpusEncoder.Reset();
                        lock (m_AudioPlayerSync)
                        {
                            m_AudioPlayer.ResetDecoders();
                        }
                        m_Socket = socket;
                        SetStatus("Voice: connected");

                        // Order matters: the server gets credentials first, then the microphone
                        // state, then snapshot requests, while this task keeps receiving until the
                        // connection ends.
                        await SendAuthenticationAsync(socket, cancellationToken).ConfigureAwait(false);
                        await SendMicrophoneStateAsync(socket, m_MicrophoneEnabled, cancellationToken).ConfigureAwait(false);
                        // Linked source so the snapshot loop can be stopped for this session
                        // alone, while the outer token still stops everything.
                        sessionCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                        snapshots = SendSnapshotsAsync(socket, sessionCancellation.Token);
                        await ReceiveMessagesAsync(socket, cancellationToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                    }
                    catch (Exception error)
                    {
                        // Exceptions during shutdown are not reported as a reconnect.
                        if (!cancellationToken.IsCancellationRequested)
                            SetStatus("Voice: reconnecting (" + error.Message + ")");
                    }
                    finally
                    {
                        if (sessionCancellation != null)
                            sessionCancellation.Cancel();
                        try
                        {
                            // Aborting the socket unblocks any send pending in the snapshot loop,
                            // which then gets up to 1 s to finish.
                            socket.Abort();
                            if (snapshots != null)
                                snapshots.Wait(1000);
                        }
                        catch
                        {
                        }

                        // A later connection may already have published its own socket, so the
                        // field is cleared only if it still holds this one.
                        if (object.ReferenceEquals(m_Socket, socket))
                            m_Socket = null;
                        m_CharacterConnected = false;
                        // m_UseRtc still holds this session's value here, so the host is
                        // disconnected only if this session used WebRTC.
                        StopRtcSession();
                        if (sessionCancellation != null)
                            sessionCancellation.Dispose();
                    }
                }

                if (cancellationToken.IsCancellationRequested)
                    break;
                try
                {
                    // A cancel during the wait ends the loop without another connection attempt.
                    await Task.Delay(2500, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }

            // Reached only after cancellation.
            SetStatus("Voice: disconnected");
        }

        /// <summary>
        /// Every 500 ms asks the server for a snapshot and, in WebRTC mode while talking, repeats
        /// speaking=true. A send exception or cancellation ends the task, which RunAsync waits on
        /// in its finally.
        /// </summary>
        private async Task SendSnapshotsAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                await SendTextAsync(socket, "{\"type\":\"snapshot\"}", cancellationToken).ConfigureAwait(false);
                if (m_UseRtc && m_TransmitPressed && m_MicrophoneEnabled)
                    await SendSpeakingAsync(socket, true, cancellationToken).ConfigureAwait(false);
                await Task.Delay(500, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Errors are swallowed because callers either fire this off on the thread pool or repeat
        /// it every 500 ms.
        /// </summary>
        private async Task SendSpeakingAsync(ClientWebSocket socket, bool active, CancellationToken cancellationToken)
        {
            try
            {
                await SendTextAsync(socket, "{\"type\":\"speaking\",\"active\":" + (active ? "true" : "false") + "}", cancellationToken).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Clearing m_RtcActive lets the next snapshot request a fresh token.
        /// </summary>
        private void StopRtcSession()
        {
            Interlocked.Exchange(ref m_RtcActive, 0);
            if (m_RtcHost != null && m_UseRtc)
                m_RtcHost.Disconnect();
        }

        /// <summary>
        /// Asks the server for an RTC token, which the "rtc" branch of HandleTextMessage receives.
        /// A request within 2.5 s of the last one is skipped and m_RtcActive is cleared, so a later
        /// snapshot retries: with requests at 0 s and 1 s, the second is skipped and the one at
        /// about 2.5 s or later goes out.
        /// </summary>
        private void RequestRtcToken()
        {
            long now = DateTime.UtcNow.Ticks;
            long previous = Interlocked.Read(ref m_LastTokenRequestTicks);
            if (now - previous < TimeSpan.FromSeconds(2.5).Ticks)
            {
                Interlocked.Exchange(ref m_RtcActive, 0);
                return;
            }
            Interlocked.Exchange(ref m_LastTokenRequestTicks, now);
            ClientWebSocket socket = m_Socket;
            CancellationTokenSource cancellation = m_Cancellation;
            if (socket == null || cancellation == null)
            {
                Interlocked.Exchange(ref m_RtcActive, 0);
                return;
            }
            // Sent on the thread pool because this runs inside message handling; a failed send
            // clears m_RtcActive so a later snapshot retries.
            Task.Run(async delegate
            {
                try
                {
                    await SendTextAsync(socket, "{\"type\":\"rtc_token\"}", cancellation.Token).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    Interlocked.Exchange(ref m_RtcActive, 0);
                }
            });
        }

        /// <summary>
        /// Turns host state strings into status text and failure counting; unrecognized states are
        /// ignored.
        /// </summary>
        private void OnRtcStateChanged(string state, string detail)
        {
            if (m_Disposed)
                return;
            if (string.Equals(state, "connected", StringComparison.Ordinal))
            {
                m_RtcFailures = 0;
                SetStatus("Voice: WebRTC connected");
            }
            else if (string.Equals(state, "connecting", StringComparison.Ordinal) ||
                     string.Equals(state, "reconnecting", StringComparison.Ordinal))
            {
                SetStatus("Voice: WebRTC " + state + "...");
            }
            else if (string.Equals(state, "disconnected", StringComparison.Ordinal) ||
                     string.Equals(state, "host_restarted", StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref m_RtcActive, 0);
            }
            else if (string.Equals(state, "error", StringComparison.Ordinal) ||
                     string.Equals(state, "host_error", StringComparison.Ordinal))
            {
                Interlocked.Exchange(ref m_RtcActive, 0);
                // The count resets on "connected", so two errors in a row only report a retry, and
                // a third error triggers the fallback.
                if (++m_RtcFailures >= MaximumRtcFailures)
                    FallBackToLegacy("WebRTC unavailable" + (string.IsNullOrEmpty(detail) ? "" : " (" + detail + ")"));
                else
                    SetStatus("Voice: WebRTC retrying (" + detail + ")");
            }
            else if (string.Equals(state, "mic_error", StringComparison.Ordinal))
            {
                SetStatus("Voice: microphone unavailable (" + detail + ")");
            }
            else if (string.Equals(state, "audio_playing", StringComparison.Ordinal))
            {
                SetStatus("Voice: audio playing");
            }
            else if (string.Equals(state, "audio_blocked", StringComparison.Ordinal))
            {
                SetStatus("Voice: playback blocked (" + detail + ")");
            }
            else if (string.Equals(state, "subscription_failed", StringComparison.Ordinal))
            {
                SetStatus("Voice: audio subscription failed (" + detail + ")");
            }
            else if (string.Equals(state, "output_ready", StringComparison.Ordinal))
            {
                SetStatus("Voice: output ready");
            }
        }

        /// <summary>
        /// Only the first call acts. Aborting the socket makes RunAsync reconnect, and because
        /// WantRtc is now false the new auth message asks for the legacy engine.
        /// </summary>
        private void FallBackToLegacy(string reason)
        {
            if (m_ForceLegacy)
                return;
            m_ForceLegacy = true;
            m_LastRtcFailure = string.IsNullOrEmpty(reason) ? "unknown RTC error" : reason;
            SetStatus("Voice: " + reason + "; using compatibility mode");
            ClientWebSocket socket = m_Socket;
            if (socket != null)
                socket.Abort();
        }

        /// <summary>
        /// Reads fragments through a 4 KB buffer into one stream until EndOfMessage. Binary
        /// messages go to the player and text messages to HandleTextMessage. A close frame ends the
        /// method normally; bad types or sizes throw, and RunAsync reconnects.
        /// </summary>
        private async Task ReceiveMessagesAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            byte[] buffer = new byte[4096];
            using (MemoryStream message = new MemoryStream())
            {
                while (!cancellationToken.IsCancellationRequested && socket.State == WebSocketState.Open)
                {
                    WebSocketReceiveResult result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), cancellationToken).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        break;
                    if (result.MessageType != WebSocketMessageType.Text && result.MessageType != WebSocketMessageType.Binary)
                        throw new InvalidDataException("Unsupported voice message type.");
                    // With 63,000 bytes collected and a 4,096-byte fragment arriving, 67,096
                    // exceeds 65,536 and the connection is dropped.
                    if (message.Length + result.Count > MaximumMessageBytes)
                        throw new InvalidDataException("Voice message is too large.");

                    message.Write(buffer, 0, result.Count);
                    if (!result.EndOfMessage)
                        continue;

                    byte[] completeMessage = message.ToArray();
                    // The stream is emptied and reused for the next message.
                    message.SetLength(0);
                    if (result.MessageType == WebSocketMessageType.Binary)
                    {
                        lock (m_AudioPlayerSync)
                        {
                            m_AudioPlayer.Play(completeMessage);
                        }
                        continue;
                    }

                    string text = Encoding.UTF8.GetString(completeMessage);
                    HandleTextMessage(text);
                }
            }
        }

        /// <summary>
        /// Dispatches on the JSON "type" field; a missing field or an unrecognized type does
        /// nothing, and unparseable text only sets a status.
        /// </summary>
        private void HandleTextMessage(string text)
        {
            Dictionary<string, object> payload;
            try
            {
                lock (JsonSerializerSync)
                {
                    payload = JsonSerializer.Deserialize<Dictionary<string, object>>(text);
                }
            }
            catch
            {
                SetStatus("Voice: invalid server response");
                return;
            }

            object typeValue;
            // A null payload or a missing "type" gives null, which matches no branch, so no later
            // branch reads a null payload.
            string type = payload != null && payload.TryGetValue("type", out typeValue) ? Convert.ToString(typeValue) : null;
            if (string.Equals(type, "auth", StringComparison.Ordinal))
            {
                object engineValue;
                // WebRTC is used only when this client wants it and the server's auth reply names
                // "webrtc"; otherwise the socket audio path is used.
                bool serverRtc = payload.TryGetValue("engine", out engineValue) && string.Equals(Convert.ToString(engineValue), "webrtc", StringComparison.Ordinal);
                m_UseRtc = WantRtc && serverRtc;
                if (m_UseRtc)
                    SetStatus("Voice: account authenticated (WebRTC)");
                else if (m_ForceLegacy)
                    SetStatus("Voice: legacy after WebRTC failure: " + m_LastRtcFailure);
                else if (!WantRtc)
                    SetStatus("Voice: legacy (WebRTC host is unavailable)");
                else
                    SetStatus("Voice: server selected legacy (RTC is not configured there)");
            }
            else if (string.Equals(type, "snapshot", StringComparison.Ordinal))
            {
                // Any snapshot reply marks the character online, which SendAudioFrame requires.
                m_CharacterConnected = true;
                if (m_UseRtc)
                {
                    // NearbyVoiceVolume defaults to 100 and is clamped to 0–100, so 150 becomes
                    // 100 and -5 becomes 0.
                    int volume = 100; object peers;
                    object dataValue;
                    if (payload.TryGetValue("data", out dataValue))
                    {
                        Dictionary<string,object> data = dataValue as Dictionary<string,object>;
                        object volumeValue;
                        if (data != null && data.TryGetValue("NearbyVoiceVolume", out volumeValue))
                            volume = Math.Max(0, Math.Min(100, Convert.ToInt32(volumeValue)));
                    }
                    // With no peers field the host receives an empty array.
                    if (!payload.TryGetValue("peers", out peers))
                        peers = new object[0];
                    m_RtcHost.SetPeers(peers, volume);
                    // Only a snapshot that finds m_RtcActive at 0 requests a token; later ones
                    // just update peers and volume.
                    if (Interlocked.CompareExchange(ref m_RtcActive, 1, 0) == 0)
                        RequestRtcToken();
                }
                if (m_UseRtc)
                    SetStatus("Voice: character connected (WebRTC)");
                else if (m_ForceLegacy)
                    SetStatus("Voice: character connected (legacy after WebRTC failure: " + m_LastRtcFailure + ")");
                else if (!WantRtc)
                    SetStatus("Voice: character connected (legacy; WebRTC host unavailable)");
                else
                    SetStatus("Voice: character connected (legacy; server RTC is not configured)");
            }
            else if (string.Equals(type, "rtc", StringComparison.Ordinal) && m_UseRtc)
            {
                object urlValue, tokenValue;
                if (payload.TryGetValue("url", out urlValue) && payload.TryGetValue("token", out tokenValue))
                {
                    string url = Convert.ToString(urlValue);
                    Uri rtcUri;
                    // The endpoint must be an absolute wss URL or one that LauncherConfig allows;
                    // anything else counts as an RTC error toward the fallback.
                    if (!Uri.TryCreate(url, UriKind.Absolute, out rtcUri) ||
                        (!string.Equals(rtcUri.Scheme, "wss", StringComparison.OrdinalIgnoreCase) &&
                         !LauncherConfig.IsAllowedInsecureLocalEndpoint(rtcUri)))
                    {
                        OnRtcStateChanged("error", "insecure RTC url");
                        return;
                    }
                    // The host starts with the current devices, microphone state and push-to-talk
                    // state, where push-to-talk counts only with the microphone enabled.
                    m_RtcHost.Connect(url, Convert.ToString(tokenValue), m_InputName, m_OutputName, m_MicrophoneEnabled, m_TransmitPressed && m_MicrophoneEnabled);
                }
            }
            else if (string.Equals(type, "status", StringComparison.Ordinal))
            {
                object statusValue;
                // Waiting for a character stops socket audio sending and any RTC session until a
                // later snapshot arrives.
                if (payload.TryGetValue("status", out statusValue) && string.Equals(Convert.ToString(statusValue), "waiting_for_character", StringComparison.Ordinal))
                {
                    m_CharacterConnected = false;
                    StopRtcSession();
                    SetStatus("Voice: waiting for character login");
                }
            }
            else if (string.Equals(type, "error", StringComparison.Ordinal))
            {
                object errorValue;
                string error = payload.TryGetValue("error", out errorValue) ? Convert.ToString(errorValue) : "unknown_error";
                SetStatus("Voice server: " + error);
            }
        }

        /// <summary>
        /// Built with the serializer so that the username and password are escaped as JSON strings.
        /// </summary>
        private async Task SendAuthenticationAsync(ClientWebSocket socket, CancellationToken cancellationToken)
        {
            string message;
            lock (JsonSerializerSync)
            {
                message = JsonSerializer.Serialize(new
                {
                    type = "auth",
                    username = m_Username,
                    password = m_Password,
                    engine = WantRtc ? "webrtc" : "legacy"
                });
            }
            await SendTextAsync(socket, message, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Under the lock the value is sent only if it still matches m_MicrophoneEnabled, so after
        /// quick toggles an older value is not sent after a newer one.
        /// </summary>
        private async Task SendMicrophoneStateAsync(ClientWebSocket socket, bool enabled, CancellationToken cancellationToken)
        {
            string message = "{\"type\":\"mic\",\"enabled\":" + (enabled ? "true" : "false") + "}";
            if (socket == null || socket.State != WebSocketState.Open)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            await m_SendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (socket.State == WebSocketState.Open && enabled == m_MicrophoneEnabled)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                m_SendLock.Release();
            }
        }

        /// <summary>
        /// The socket state is checked before and after waiting for the lock; a closed socket makes
        /// the call return quietly instead of throwing.
        /// </summary>
        private async Task SendTextAsync(ClientWebSocket socket, string message, CancellationToken cancellationToken)
        {
            if (socket == null || socket.State != WebSocketState.Open)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(message);
            await m_SendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                m_SendLock.Release();
            }
        }

        /// <summary>
        /// Repeats of the last status are dropped; the callback runs on the calling thread, which
        /// is often a thread-pool thread.
        /// </summary>
        private void SetStatus(string status)
        {
            if (string.Equals(m_LastStatus, status, StringComparison.Ordinal))
                return;
            m_LastStatus = status;
            if (m_StatusChanged != null)
                m_StatusChanged(status);
        }

        /// <summary>
        /// Detaches the RTC host first, then cancels, aborts the socket to unblock ReceiveAsync and
        /// waits up to 2 s for the loop before releasing the player, encoder and password.
        /// </summary>
        public void Dispose()
        {
            if (m_Disposed)
                return;
            // Set early so that SetVoiceMuted, SetOutputDevice and RTC state events stop touching
            // resources that are about to be released.
            m_Disposed = true;

            if (m_RtcHost != null)
            {
                m_RtcHost.StateChanged -= OnRtcStateChanged;
                m_RtcHost.Disconnect();
            }

            if (m_Cancellation != null)
            {
                m_Cancellation.Cancel();
                ClientWebSocket socket = m_Socket;
                if (socket != null)
                    socket.Abort();
                try
                {
                    if (m_RunTask != null)
                        m_RunTask.Wait(2000);
                }
                catch
                {
                }
                m_Cancellation.Dispose();
                m_Cancellation = null;
            }

            lock (m_AudioPlayerSync)
            {
                m_AudioPlayer.Dispose();
            }

            m_OpusEncoder.Dispose();
            m_Password = null;
        }
    }
}
