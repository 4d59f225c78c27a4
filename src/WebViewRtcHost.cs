// TEMPORARY placeholder so the build runs; replaced by the real host.
using System;
namespace ObviTia
{
    sealed class WebViewRtcHost : IRtcHost
    {
        public WebViewRtcHost(bool allowInsecureLocalRtc) { }
        public event Action<string, string> StateChanged;
        public void SetVoiceMuted(bool muted) { }
        public void SetMicrophoneEnabled(bool enabled) { }
        public void SetPushToTalk(bool pressed) { }
        public void SetDevices(string inputName, string outputName) { }
        public void SetPeers(object peers, int volume) { }
        public void Connect(string url, string token, string inputName, string outputName, bool microphoneEnabled, bool pushToTalk) { StateChanged?.Invoke("host_error", "placeholder"); }
        public void Disconnect() { }
        public void Dispose() { }
    }
}
