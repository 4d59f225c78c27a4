using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests
{
    /// <summary>
    /// The Microphone tab's meter and push-to-talk through MainForm on the winmm and user32
    /// stand-ins (LD_LIBRARY_PATH, DISPLAY).
    /// A voice client of the test, put where StartVoiceClient keeps it, shows what reaches the voice
    /// server.
    /// </summary>
    [Collection(LauncherCollection.Name)]
    public sealed class MicrophoneTabTests : IDisposable
    {
        private const string Microphone = "Stand-in microphone (file)";
        private const string Speaker = "Stand-in speaker (file)";
        private readonly string m_Directory = TestSupport.NewDirectory();
        /// <summary>
        /// The variable is process-wide, so the previous value is restored in Dispose.
        /// </summary>
        private readonly string m_SavedInput = Environment.GetEnvironmentVariable("WINMM_INPUT_FILE");
        private FormHost<MainForm> m_Host;
        private VoiceTestServer m_Server;
        private readonly List<string> m_Statuses = new List<string>();

        private string Ini { get { return File.ReadAllText(Path.Combine(m_Directory, "pritavel.ini")); } }

        private MainForm Open(string ini)
        {
            TestSupport.ResetConfig();
            TestSupport.UseDeadLoopback();
            TestSupport.WriteFile(Path.Combine(m_Directory, "pritavel.ini"), ini);
            m_Host = new FormHost<MainForm>(() => new MainForm(m_Directory));
            return m_Host.Form;
        }

        private T Control<T>(string name)
        {
            return TestSupport.Get<T>(m_Host.Form, name);
        }

        private void ShowMicrophoneTab()
        {
            m_Host.Invoke(() => Control<TabControl>("tabMain").SelectedTab = Control<TabPage>("tabMicrophone"));
        }

        /// <summary>Starts a voice client on the test's server with a character in game, as the form's own.</summary>
        private void ConnectVoice()
        {
            m_Server = new VoiceTestServer();
            // The status callback may run on another thread, so m_Statuses is locked.
            MicroDVoiceClient client = new MicroDVoiceClient(m_Server.Uri, "alice", "secret", uint.MaxValue, s => { lock (m_Statuses) m_Statuses.Add(s); });
            m_Host.Invoke(() =>
            {
                // The client is set on the UI thread into the form's own field, so the form's
                // microphone and push-to-talk controls act on it.
                TestSupport.Set(m_Host.Form, "m_VoiceClient", client);
                client.Start(TestSupport.Get<bool>(m_Host.Form, "m_MicrophoneEnabled"));
            });
            // Mono's first asynchronous DNS call of a process (the connect's, even for an IP) can take seconds.
            Assert.NotNull(m_Server.WaitForText("mic", 0, 15000));
            // The snapshot puts a character in game; later steps wait for the client's status
            // saying so.
            m_Server.SendText("{\"type\":\"snapshot\"}");
            Assert.True(TestSupport.WaitUntil(() => { lock (m_Statuses) return m_Statuses.Any(s => s.Contains("character connected")); }));
        }

        private static void XdoTool(string arguments)
        {
            // xdotool sends real key events on the display, which the global keyboard hook sees.
            using (Process process = Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        [Fact]
        public void MicrophoneTab_ListsDevicesKeepsChoiceAndMetersInput()
        {
            // The stand-in reads WINMM_INPUT_FILE at each waveInOpen: a 440 Hz tone of peak 8000 (level 24).
            string tone = Path.Combine(m_Directory, "tone.pcm");
            File.WriteAllBytes(tone, OpusAudioTests.Tone(32000, 440));
            Environment.SetEnvironmentVariable("WINMM_INPUT_FILE", tone);
            // The device is saved in upper case, so it must be matched ignoring case.
            Open("MicrophoneDevice=" + Microphone.ToUpperInvariant() + "\nMicrophoneOutputDevice=" + Speaker + "\n");

            ComboBox inputs = Control<ComboBox>("cmbMicrophones"), outputs = Control<ComboBox>("cmbOutputDevices");
            m_Host.Invoke(() =>
            {
                Assert.Equal(new[] { "System default", Microphone }, inputs.Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal(new[] { "System default", Speaker }, outputs.Items.Cast<object>().Select(i => i.ToString()));
                Assert.Equal(Microphone, inputs.Text);
                Assert.Equal(Speaker, outputs.Text);
                Assert.Equal("1 microphone device(s) detected.", Control<Label>("lblMicrophoneStatus").Text);
                // Choosing "System default" saves an empty value for both.
                inputs.SelectedIndex = 0;
                outputs.SelectedIndex = 0;
            });
            Assert.Contains("MicrophoneDevice=\n", Ini);
            Assert.Contains("MicrophoneOutputDevice=\n", Ini);

            m_Host.Invoke(() =>
            {
                inputs.SelectedIndex = 1;
                // The items are cleared after index 1 is saved; Refresh lists them again and
                // restores the saved choice.
                inputs.Items.Clear();
                TestSupport.Click(Control<Button>("btnRefreshMicrophones"));
                Assert.Equal(Microphone, inputs.Text);
                Assert.Equal("System default", outputs.Text);
            });
            Assert.Contains("MicrophoneDevice=" + Microphone + "\n", Ini);

            ProgressBar meter = Control<ProgressBar>("microphoneLevelBar");
            // The meter stays at 0 until the tab is shown.
            Assert.Equal(0, m_Host.Invoke(() => meter.Value));
            ShowMicrophoneTab();
            Assert.True(m_Host.WaitUntil(f => meter.Value >= 20, 3000), "the level meter follows the input");
            int frames = 0;
            TestSupport.Get<WaveInLevelMonitor>(m_Host.Form, "m_MicrophoneMonitor").AudioFrameCaptured += frame => Interlocked.Increment(ref frames);
            Assert.True(TestSupport.WaitUntil(() => frames > 10, 3000), "capture goes on past the first buffers");
            Assert.Equal("Listening to: " + Microphone, m_Host.Invoke(() => Control<Label>("lblMicrophoneCaptureStatus").Text));
        }

        /// <summary>Turning the microphone off saves it, stops the meter, tells the server and mutes incoming voice; on again plays it.</summary>
        [Fact]
        public void MicrophoneButton_OffStopsMeterAndMutesVoice()
        {
            Open("");
            ShowMicrophoneTab();
            ConnectVoice();
            Button toggle = Control<Button>("btnToggleMicrophone");
            m_Host.Invoke(() => TestSupport.Click(toggle));
            Assert.Contains("MicrophoneEnabled=false", Ini);
            Assert.NotNull(m_Server.WaitForText("mic\",\"enabled\":false"));
            m_Host.Invoke(() =>
            {
                Assert.Equal("Microphone disabled.", Control<Label>("lblMicrophoneCaptureStatus").Text);
                Assert.Equal(0, Control<ProgressBar>("microphoneLevelBar").Value);
                Assert.False(Control<ComboBox>("cmbMicrophones").Enabled);
            });

            long start = OpusAudioTests.OutputLength();
            // A binary voice packet carrying one encoded frame of the tone.
            byte[] packet = new byte[] { 9, 0, 0, 0, 100 }.Concat(OpusAudioTests.EncodeTone(1)[0]).ToArray();
            m_Server.SendBinary(packet);
            // While muted nothing is played, so the output length stays put.
            Thread.Sleep(400);
            Assert.Equal(start, OpusAudioTests.OutputLength());

            m_Host.Invoke(() => TestSupport.Click(toggle));
            Assert.Contains("MicrophoneEnabled=true", Ini);
            // There are two enabled messages: one at connect and one now.
            Assert.True(TestSupport.WaitUntil(() => m_Server.Count("{\"type\":\"mic\",\"enabled\":true}") == 2));
            m_Server.SendBinary(packet);
            // Once the microphone is on again, exactly one frame of PCM reaches the output.
            Assert.True(TestSupport.WaitUntil(() => OpusAudioTests.OutputLength() == start + OpusVoiceEncoder.PcmBytesPerFrame, 3000));
        }

        /// <summary>The hotkey is set by pressing it in its box; the real key held on the display transmits microphone audio.</summary>
        [Fact]
        public void PushToTalk_SetByPressingItThenHeldKeyTransmits()
        {
            Open("");
            TextBox box = Control<TextBox>("txtPushToTalkHotkey");
            m_Host.Invoke(() =>
            {
                // Calls the box's protected OnEnter and OnKeyDown, as a key press in the focused
                // box would.
                TestSupport.Call(box, "OnEnter", EventArgs.Empty);
                TestSupport.Call(box, "OnKeyDown", new KeyEventArgs(Keys.F8));
                Assert.Equal("F8", box.Text);
            });
            Assert.Contains("PushToTalkHotkey=F8", Ini);
            Assert.DoesNotContain("unavailable", m_Host.Invoke(() => Control<Label>("lblVoiceStatus").Text));
            ShowMicrophoneTab();
            ConnectVoice();
            // With a push-to-talk binding, nothing is sent until the key is held.
            Thread.Sleep(300);
            Assert.Equal(0, m_Server.BinaryCount);

            XdoTool("keydown F8");
            try
            {
                Assert.True(TestSupport.WaitUntil(() => m_Server.BinaryCount >= 5, 3000), "audio goes out while the key is held");
            }
            finally
            {
                XdoTool("keyup F8");
            }
            // After the key-up, 200 ms lets a frame in flight arrive; then at most one more may
            // follow.
            Thread.Sleep(200);
            int sent = m_Server.BinaryCount;
            Thread.Sleep(400);
            Assert.InRange(m_Server.BinaryCount, sent, sent + 1);
        }

        /// <summary>Escape, Backspace and Delete clear the binding, and the old key no longer transmits.</summary>
        [Theory]
        [InlineData(Keys.Escape)]
        [InlineData(Keys.Back)]
        [InlineData(Keys.Delete)]
        public void PushToTalk_ClearingKeysUnsetIt(Keys key)
        {
            Open("PushToTalkHotkey=F8\n");
            TextBox box = Control<TextBox>("txtPushToTalkHotkey");
            m_Host.Invoke(() =>
            {
                Assert.Equal("F8", box.Text);
                TestSupport.Call(box, "OnEnter", EventArgs.Empty);
                TestSupport.Call(box, "OnKeyDown", new KeyEventArgs(key));
                Assert.Equal("Not set", box.Text);
            });
            Assert.Contains("PushToTalkHotkey=\n", Ini);

            GlobalKeyboardHook hook = TestSupport.Get<GlobalKeyboardHook>(m_Host.Form, "m_KeyboardHook");
            // Feeds an F8 press straight to the hook's handler; the cleared binding must not start
            // push-to-talk.
            TestSupport.Get<Action<GlobalKeyboardEventArgs>>(hook, "KeyChanged")(new GlobalKeyboardEventArgs(Keys.F8, Keys.None, true));
            Assert.False(TestSupport.Get<bool>(m_Host.Form, "m_IsPushToTalkPressed"));
        }

        public void Dispose()
        {
            if (m_Host != null)
                m_Host.Dispose();
            if (m_Server != null)
                m_Server.Dispose();
            Environment.SetEnvironmentVariable("WINMM_INPUT_FILE", m_SavedInput);
            TestSupport.ResetConfig();
            TestSupport.DeleteDirectory(m_Directory);
        }
    }
}
