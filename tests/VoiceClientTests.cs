using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace ObviTia.Tests
{
    /// <summary>
    /// MicroDVoiceClient against VoiceTestServer. Played audio lands in the winmm stand-in's
    /// WINMM_OUTPUT_FILE, so these join the launcher collection with the other players of it.
    /// </summary>
    [Collection(LauncherCollection.Name)]
    public sealed class VoiceClientTests : IDisposable
    {
        private readonly VoiceTestServer m_Server = new VoiceTestServer();
        private readonly List<string> m_Statuses = new List<string>();
        private readonly FakeRtcHost m_Host = new FakeRtcHost();
        private MicroDVoiceClient m_Client;

        internal sealed class FakeRtcHost : IRtcHost
        {
            public readonly List<string> Calls = new List<string>();
            public event Action<string, string> StateChanged;

            public void Raise(string state, string detail) { StateChanged(state, detail); }
            /// <summary>
            /// Calls arrive on client threads, so every access to the list locks it.
            /// </summary>
            private void Log(string call) { lock (Calls) Calls.Add(call); }
            public bool Has(string prefix) { lock (Calls) return Calls.Any(c => c.StartsWith(prefix, StringComparison.Ordinal)); }

            public void SetVoiceMuted(bool muted) { }
            public void SetMicrophoneEnabled(bool enabled) { }
            public void SetPushToTalk(bool pressed) { }
            public void SetDevices(string inputName, string outputName) { }
            /// <summary>
            /// Logs the peer count and the volume passed on, which the WebRTC test checks.
            /// </summary>
            public void SetPeers(object peers, int volume) { Log("peers " + ((System.Collections.ICollection)peers).Count + " " + volume); }
            public void Connect(string url, string token, string inputName, string outputName, bool microphoneEnabled, bool pushToTalk)
            {
                Log(string.Join(" ", "connect", url, token, inputName, outputName, microphoneEnabled, pushToTalk));
            }
            public void Disconnect() { Log("disconnect"); }
            public void Dispose() { }
        }

        private void Start(bool withHost, bool microphoneEnabled = true)
        {
            m_Client = new MicroDVoiceClient(m_Server.Uri, "alice", "secret", uint.MaxValue, s => { lock (m_Statuses) m_Statuses.Add(s); },
                withHost ? m_Host : null, "Mic A", "Out B");
            m_Client.Start(microphoneEnabled);
            // Mono's first asynchronous DNS call of a process (the connect's, even for an IP) can take seconds.
            Assert.NotNull(m_Server.WaitForText("mic", 0, 15000));
        }

        private bool WaitForStatus(string status, int timeoutMs = 5000)
        {
            return TestSupport.WaitUntil(() => { lock (m_Statuses) return m_Statuses.Contains(status); }, timeoutMs);
        }

        /// <summary>Sends one 20 ms frame the way the microphone monitor does and reports whether a binary packet reached the server.</summary>
        private bool TalkReachesServer()
        {
            int before = m_Server.BinaryCount;
            // An all-zero frame still yields a packet, so silence does not hide whether sending is
            // allowed.
            m_Client.SendAudioFrame(new byte[OpusVoiceEncoder.PcmBytesPerFrame]);
            // False means nothing arrived within 700 ms, which is how withheld audio is detected.
            return TestSupport.WaitUntil(() => m_Server.BinaryCount > before, 700);
        }

        [Fact]
        public void LegacySession_AuthenticatesPollsSendsHeldSpeechAndPlaysOthers()
        {
            Start(false);
            List<VoiceTestServer.Message> first = m_Server.Messages.Where(m => m.IsText).Take(2).ToList();
            // Without an RTC host the client authenticates as "legacy", then reports the
            // microphone state.
            Assert.Equal("{\"type\":\"auth\",\"username\":\"alice\",\"password\":\"secret\",\"engine\":\"legacy\"}", first[0].Text);
            Assert.Equal("{\"type\":\"mic\",\"enabled\":true}", first[1].Text);
            System.Threading.Thread.Sleep(1200);
            // Snapshots are polled without any reply, 2 to 4 times in 1.2 s.
            Assert.InRange(m_Server.Count("{\"type\":\"snapshot\"}"), 2, 4);

            m_Server.SendText("{\"type\":\"snapshot\",\"data\":{\"NearbyVoiceVolume\":80},\"peers\":[]}");
            Assert.True(WaitForStatus("Voice: character connected (legacy; WebRTC host unavailable)"));
            m_Client.SetTransmitPressed(true);
            Assert.True(TalkReachesServer());

            long before = OpusAudioTests.OutputLength();
            // Session 7 is written little-endian, followed by volume 100, matching the player's
            // header.
            byte[] packet = new byte[] { 7, 0, 0, 0, 100 }.Concat(OpusAudioTests.EncodeTone(1)[0]).ToArray();
            m_Server.SendBinary(packet);
            Assert.True(TestSupport.WaitUntil(() => OpusAudioTests.OutputLength() >= before + OpusVoiceEncoder.PcmBytesPerFrame, 3000),
                "a received packet is played");
        }

        /// <summary>Legacy audio goes out only while a character is connected, the microphone is on and push-to-talk is held.</summary>
        [Theory]
        [InlineData(false, true, true)]
        [InlineData(true, false, true)]
        [InlineData(true, true, false)]
        public void LegacyAudio_WithheldUnlessCharacterMicrophoneAndPushToTalk(bool snapshot, bool microphone, bool pushToTalk)
        {
            Start(false, microphone);
            if (snapshot)
            {
                m_Server.SendText("{\"type\":\"snapshot\",\"data\":{},\"peers\":[]}");
                Assert.True(WaitForStatus("Voice: character connected (legacy; WebRTC host unavailable)"));
            }
            m_Client.SetTransmitPressed(pushToTalk);
            Assert.False(TalkReachesServer());
        }

        [Fact]
        public void WaitingForCharacter_StopsLegacyAudio()
        {
            Start(false);
            // A snapshot with no data or peers still marks the character connected.
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.True(WaitForStatus("Voice: character connected (legacy; WebRTC host unavailable)"));
            m_Client.SetTransmitPressed(true);
            Assert.True(TalkReachesServer());
            m_Server.SendText("{\"type\":\"status\",\"status\":\"waiting_for_character\"}");
            Assert.True(WaitForStatus("Voice: waiting for character login"));
            Assert.False(TalkReachesServer());
        }

        [Theory]
        [InlineData("{\"type\":\"error\",\"error\":\"bad_password\"}", "Voice server: bad_password")]
        [InlineData("{\"type\":\"error\"}", "Voice server: unknown_error")]
        [InlineData("{not json", "Voice: invalid server response")]
        public void ServerErrors_SetStatus(string message, string status)
        {
            Start(false);
            m_Server.SendText(message);
            Assert.True(WaitForStatus(status));
        }

        [Fact]
        public void DroppedSocket_ReconnectsAndAuthenticatesAgain()
        {
            Start(false);
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.True(WaitForStatus("Voice: character connected (legacy; WebRTC host unavailable)"));
            m_Server.Drop();
            // After the drop the client reconnects and sends auth then mic again. Audio stays off
            // until a new snapshot, because the character state restarts.
            VoiceTestServer.Message mic = m_Server.WaitForText("mic", 2);
            Assert.NotNull(mic);
            Assert.Contains("\"type\":\"auth\"", m_Server.Messages.First(m => m.Connection == 2).Text);
            m_Client.SetTransmitPressed(true);
            Assert.False(TalkReachesServer());
        }

        [Fact]
        public void WebRtc_SnapshotRequestsTokenAndRtcMessageConnectsHost()
        {
            Start(true);
            Assert.Contains("\"engine\":\"webrtc\"", m_Server.Find("auth").Text);
            m_Server.SendText("{\"type\":\"auth\",\"engine\":\"webrtc\"}");
            Assert.True(WaitForStatus("Voice: account authenticated (WebRTC)"));
            // Volume 140 reaches the host capped at 100.
            m_Server.SendText("{\"type\":\"snapshot\",\"data\":{\"NearbyVoiceVolume\":140},\"peers\":[{\"id\":1},{\"id\":2}]}");
            Assert.NotNull(m_Server.WaitForText("rtc_token"));
            Assert.True(m_Host.Has("peers 2 100"));

            m_Client.SetTransmitPressed(true);
            // Push-to-talk is pressed before the rtc message, so the host connects with both flags
            // true. Once WebRTC is connected, legacy packets stop.
            m_Server.SendText("{\"type\":\"rtc\",\"url\":\"wss://127.0.0.1:9/rtc\",\"token\":\"tok\"}");
            Assert.True(TestSupport.WaitUntil(() => m_Host.Has("connect wss://127.0.0.1:9/rtc tok Mic A Out B True True")));
            Assert.False(TalkReachesServer());
        }

        [Theory]
        [InlineData("ws://203.0.113.5/rtc")]
        [InlineData("http://127.0.0.1/rtc")]
        [InlineData("rtc/relative")]
        public void WebRtc_InsecureUrlRefused(string url)
        {
            Start(true);
            m_Server.SendText("{\"type\":\"auth\",\"engine\":\"webrtc\"}");
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.NotNull(m_Server.WaitForText("rtc_token"));
            m_Server.SendText("{\"type\":\"rtc\",\"url\":\"" + url + "\",\"token\":\"tok\"}");
            Assert.True(WaitForStatus("Voice: WebRTC retrying (insecure RTC url)"));
            Assert.False(m_Host.Has("connect"));
        }

        [Fact]
        public void WebRtc_ThreeHostErrorsFallBackToLegacy()
        {
            Start(true);
            m_Server.SendText("{\"type\":\"auth\",\"engine\":\"webrtc\"}");
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.NotNull(m_Server.WaitForText("rtc_token"));
            // Two host errors lead to a retry; the third switches to legacy. The client reconnects
            // on a new connection with legacy auth.
            m_Host.Raise("host_error", "boom");
            m_Host.Raise("host_error", "boom");
            Assert.True(WaitForStatus("Voice: WebRTC retrying (boom)"));
            m_Host.Raise("host_error", "boom");
            Assert.True(WaitForStatus("Voice: WebRTC unavailable (boom); using compatibility mode"));
            Assert.NotNull(m_Server.WaitForText("mic", 2));
            Assert.Contains("\"engine\":\"legacy\"", m_Server.Find("auth", 2).Text);

            // The client stays legacy even when the server answers "webrtc".
            m_Server.SendText("{\"type\":\"auth\",\"engine\":\"webrtc\"}");
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.True(WaitForStatus("Voice: character connected (legacy after WebRTC failure: WebRTC unavailable (boom))"));
            m_Client.SetTransmitPressed(true);
            Assert.True(TalkReachesServer());
        }

        public void Dispose()
        {
            // The client is disposed before the server, so it does not see the server vanish
            // first.
            if (m_Client != null)
                m_Client.Dispose();
            m_Server.Dispose();
        }
    }
}
