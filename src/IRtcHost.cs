using System;

namespace ObviTia
{
    /// <summary>
    /// The real-time voice host that MicroDVoiceClient hands speech to in WebRTC mode. StateChanged
    /// carries (state, detail) and may be raised on any thread.
    /// </summary>
    interface IRtcHost : IDisposable
    {
        event Action<string, string> StateChanged;

        void SetVoiceMuted(bool muted);
        void SetMicrophoneEnabled(bool enabled);
        void SetPushToTalk(bool pressed);
        void SetDevices(string inputName, string outputName);
        void SetPeers(object peers, int volume);
        void Connect(string url, string token, string inputName, string outputName, bool microphoneEnabled, bool pushToTalk);
        void Disconnect();
    }
}
