using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace ObviTia
{
    /// <summary>
    /// Runs WebRTC voice in a hidden WebView2 that loads rtc/index.html beside the exe. Every
    /// IRtcHost call is queued to the thread that made the host (the UI thread) and becomes a JSON
    /// web message to the page; the page answers {state, detail}, raised as StateChanged. The host
    /// raises host_error itself when the browser or page cannot be created, and host_restarted
    /// after it has recreated them following a browser process failure.
    /// </summary>
    sealed class WebViewRtcHost : IRtcHost
    {
        private readonly bool m_AllowInsecureLocalRtc;
        private readonly Form m_Window;
        private readonly JavaScriptSerializer m_Serializer = new JavaScriptSerializer();

        // The fields below are used only on the window's thread.
        private WebView2 m_WebView;
        private bool m_PageReady;
        private bool m_Restarting;
        private bool m_Disposed;

        // The latest values from the caller, sent again whenever a page becomes ready. m_Url is
        // null while no room is wanted.
        private string m_Url;
        private string m_Token;
        private string m_InputName = "";
        private string m_OutputName = "";
        private bool m_VoiceMuted;
        private bool m_MicrophoneEnabled;
        private bool m_PushToTalk;
        private object m_Peers = new object[0];
        private int m_PeerVolume = 100;

        public event Action<string, string> StateChanged;

        /// <summary>
        /// Must run on a UI thread with a message loop. The browser starts once that loop runs,
        /// so a failure is only ever reported through StateChanged.
        /// </summary>
        public WebViewRtcHost(bool allowInsecureLocalRtc)
        {
            m_AllowInsecureLocalRtc = allowInsecureLocalRtc;
            m_Window = new Form();
            m_Window.ShowInTaskbar = false;
            // Reading Handle creates the window without showing it, so BeginInvoke works at once.
            IntPtr handle = m_Window.Handle;
            Post(StartBrowser);
        }

        public void SetVoiceMuted(bool muted)
        {
            Post(delegate { m_VoiceMuted = muted; Send(new { type = "mute", muted = muted }); });
        }

        public void SetMicrophoneEnabled(bool enabled)
        {
            Post(delegate { m_MicrophoneEnabled = enabled; Send(new { type = "mic", mic = enabled }); });
        }

        public void SetPushToTalk(bool pressed)
        {
            Post(delegate { m_PushToTalk = pressed; Send(new { type = "ptt", ptt = pressed }); });
        }

        public void SetDevices(string inputName, string outputName)
        {
            Post(delegate
            {
                m_InputName = inputName ?? "";
                m_OutputName = outputName ?? "";
                Send(new { type = "devices", input = m_InputName, output = m_OutputName });
            });
        }

        public void SetPeers(object peers, int volume)
        {
            Post(delegate
            {
                m_Peers = peers ?? new object[0];
                m_PeerVolume = volume;
                Send(new { type = "peers", peers = m_Peers, volume = volume });
            });
        }

        /// <summary>
        /// A host whose browser failed tries to start it again here, so each attempt to join
        /// reports its own host_error.
        /// </summary>
        public void Connect(string url, string token, string inputName, string outputName, bool microphoneEnabled, bool pushToTalk)
        {
            Post(delegate
            {
                m_Url = url;
                m_Token = token;
                m_InputName = inputName ?? "";
                m_OutputName = outputName ?? "";
                m_MicrophoneEnabled = microphoneEnabled;
                m_PushToTalk = pushToTalk;
                if (m_WebView == null)
                    StartBrowser();
                else
                    SendConnect();
            });
        }

        public void Disconnect()
        {
            Post(delegate { m_Url = null; m_Token = null; Send(new { type = "disconnect" }); });
        }

        /// <summary>
        /// Leaves the room, then releases the browser and the hidden window.
        /// </summary>
        public void Dispose()
        {
            Post(async delegate
            {
                if (m_Disposed)
                    return;
                m_Disposed = true;
                WebView2 webView = m_WebView;
                m_WebView = null;
                try
                {
                    if (webView != null && m_PageReady)
                        await webView.ExecuteScriptAsync("leave()");
                }
                catch (Exception)
                {
                }
                m_PageReady = false;
                Release(webView);
                m_Window.Dispose();
            });
        }

        private void Post(MethodInvoker action)
        {
            try
            {
                m_Window.BeginInvoke(action);
            }
            catch (InvalidOperationException)
            {
                // The window is gone after Dispose.
            }
        }

        /// <summary>
        /// Creates a WebView2 control and navigates it to the page. Everything that can fail here
        /// (a missing loader or runtime, a refused environment or controller, a control that this
        /// platform cannot make) ends in host_error.
        /// </summary>
        private async void StartBrowser()
        {
            if (m_Disposed)
                return;
            WebView2 webView = null;
            try
            {
                webView = new WebView2();
                m_WebView = webView;
                webView.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ObviTia", "WebView2"),
                    AdditionalBrowserArguments = "--autoplay-policy=no-user-gesture-required"
                };
                m_Window.Controls.Add(webView);
                await webView.EnsureCoreWebView2Async(null);
                if (m_WebView != webView)
                    return;

                string page = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "rtc", "index.html");
                if (!File.Exists(page))
                    throw new FileNotFoundException("The voice page is missing", page);
                CoreWebView2 core = webView.CoreWebView2;
                core.PermissionRequested += delegate(object sender, CoreWebView2PermissionRequestedEventArgs e)
                {
                    if (e.PermissionKind == CoreWebView2PermissionKind.Microphone)
                        e.State = CoreWebView2PermissionState.Allow;
                };
                core.NavigationCompleted += delegate(object sender, CoreWebView2NavigationCompletedEventArgs e)
                {
                    if (!e.IsSuccess && m_WebView == webView)
                        Fail(webView, "voice page failed to load (" + e.WebErrorStatus + ")");
                };
                core.WebMessageReceived += delegate(object sender, CoreWebView2WebMessageReceivedEventArgs e)
                {
                    if (m_WebView == webView)
                        OnPageMessage(webView, e.WebMessageAsJson);
                };
                core.ProcessFailed += delegate(object sender, CoreWebView2ProcessFailedEventArgs e)
                {
                    if (m_WebView == webView)
                        OnProcessFailed(webView, e.ProcessFailedKind);
                };
                core.Navigate(new Uri(page).AbsoluteUri);
            }
            catch (Exception ex)
            {
                Fail(webView, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Fail(WebView2 webView, string message)
        {
            if (m_Disposed || m_WebView != webView)
                return;
            m_WebView = null;
            m_PageReady = false;
            m_Restarting = false;
            Release(webView);
            Raise("host_error", message);
        }

        /// <summary>
        /// A dead browser process takes the control with it, so a new one is made; a dead page is
        /// reloaded. The room is lost either way: the caller joins again after host_restarted.
        /// </summary>
        private void OnProcessFailed(WebView2 webView, CoreWebView2ProcessFailedKind kind)
        {
            bool browser = kind == CoreWebView2ProcessFailedKind.BrowserProcessExited;
            if (!browser && kind != CoreWebView2ProcessFailedKind.RenderProcessExited && kind != CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
                return;
            m_PageReady = false;
            m_Restarting = true;
            m_Url = null;
            m_Token = null;
            try
            {
                if (!browser)
                {
                    webView.CoreWebView2.Reload();
                    return;
                }
            }
            catch (Exception)
            {
            }
            m_WebView = null;
            Release(webView);
            StartBrowser();
        }

        private void OnPageMessage(WebView2 webView, string json)
        {
            string state, detail;
            try
            {
                Dictionary<string, object> message = m_Serializer.Deserialize<Dictionary<string, object>>(json);
                object value;
                state = message.TryGetValue("state", out value) ? Convert.ToString(value) : "";
                detail = message.TryGetValue("detail", out value) ? Convert.ToString(value) : "";
            }
            catch (Exception)
            {
                return;
            }

            if (state == "ready")
            {
                // The page is loaded with livekit-client; it now gets everything kept so far.
                m_PageReady = true;
                Send(new { type = "devices", input = m_InputName, output = m_OutputName });
                Send(new { type = "mute", muted = m_VoiceMuted });
                Send(new { type = "mic", mic = m_MicrophoneEnabled });
                Send(new { type = "ptt", ptt = m_PushToTalk });
                Send(new { type = "peers", peers = m_Peers, volume = m_PeerVolume });
                if (m_Url != null)
                    SendConnect();
                if (m_Restarting)
                {
                    m_Restarting = false;
                    Raise("host_restarted", "");
                }
            }
            else if (state == "host_error")
            {
                Fail(webView, detail);
            }
            else if (state.Length > 0)
            {
                Raise(state, detail);
            }
        }

        private void SendConnect()
        {
            Send(new
            {
                type = "connect",
                url = m_Url,
                token = m_Token,
                input = m_InputName,
                output = m_OutputName,
                mic = m_MicrophoneEnabled,
                ptt = m_PushToTalk,
                allowInsecure = m_AllowInsecureLocalRtc
            });
        }

        /// <summary>
        /// Messages before the page is ready are dropped; the kept values go out on "ready".
        /// </summary>
        private void Send(object message)
        {
            if (!m_PageReady || m_WebView == null)
                return;
            try
            {
                m_WebView.CoreWebView2.PostWebMessageAsJson(m_Serializer.Serialize(message));
            }
            catch (Exception ex)
            {
                Fail(m_WebView, ex.GetType().Name + ": " + ex.Message);
            }
        }

        private void Raise(string state, string detail)
        {
            Action<string, string> handler = StateChanged;
            if (handler != null && !m_Disposed)
                handler(state, detail);
        }

        private void Release(WebView2 webView)
        {
            if (webView == null)
                return;
            try
            {
                m_Window.Controls.Remove(webView);
                webView.Dispose();
            }
            catch (Exception)
            {
            }
        }
    }
}
