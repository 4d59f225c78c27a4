using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace ObviTia.Tests
{
    public class WebViewRtcHostTests
    {
        /// <summary>
        /// Without a WebView2 runtime the host must not throw: it reports host_error through
        /// StateChanged, and again for a Connect made from another thread, as MicroDVoiceClient's
        /// receive loop does.
        /// </summary>
        [Fact]
        public void HostWithoutWebView2RaisesHostErrorInsteadOfThrowing()
        {
            var states = new List<string>();
            Exception failure = null;
            var thread = new Thread(delegate()
            {
                try
                {
                    using (var form = new Form())
                    {
                        WebViewRtcHost host = null;
                        // Closes the form if the second report never comes, so the thread ends
                        // well within the Join wait.
                        var deadline = new System.Windows.Forms.Timer { Interval = 20000 };
                        deadline.Tick += delegate { form.Close(); };
                        form.Load += delegate
                        {
                            deadline.Start();
                            host = new WebViewRtcHost(true);
                            host.StateChanged += delegate(string state, string detail)
                            {
                                // The prefix makes the StartsWith check below fail if a report
                                // comes off the UI thread.
                                states.Add((form.InvokeRequired ? "off the UI thread " : "") + state + ": " + detail);
                                if (states.Count == 1)
                                    Task.Run(() => host.Connect("ws://127.0.0.1:9/", "token", "", "", true, false));
                                else
                                    form.Close();
                            };
                        };
                        form.FormClosed += delegate { deadline.Dispose(); host?.Dispose(); };
                        form.ShowInTaskbar = false;
                        form.Opacity = 0;
                        Application.Run(form);
                    }
                }
                catch (Exception ex)
                {
                    // An exception here would not fail the test on its own, so it is kept and
                    // checked after Join.
                    failure = ex;
                }
            });
            // WinForms needs an STA thread.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Assert.True(thread.Join(60000), "the UI thread did not finish");

            Assert.Null(failure);
            // Two reports are expected: one from construction and one from the Connect.
            Assert.Equal(2, states.Count);
            Assert.All(states, s => Assert.StartsWith("host_error: ", s));
        }
    }
}
