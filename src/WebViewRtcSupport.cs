using System;
using Microsoft.Web.WebView2.Core;

namespace ObviTia
{
    /// <summary>
    /// Asks the WebView2 loader which Microsoft Edge WebView2 Runtime is installed.
    /// </summary>
    static class WebViewRtcSupport
    {
        /// <summary>
        /// Returns a description of the installed runtime; throws InvalidOperationException when
        /// none is installed or the loader itself is missing.
        /// </summary>
        public static string EnsureRuntimeAvailable()
        {
            string version;
            try
            {
                version = CoreWebView2Environment.GetAvailableBrowserVersionString();
            }
            catch (Exception ex)
            {
                throw new InvalidOperationException("Microsoft Edge WebView2 Runtime is not installed (" + ex.Message + ")", ex);
            }

            if (string.IsNullOrEmpty(version))
                throw new InvalidOperationException("Microsoft Edge WebView2 Runtime is not installed");
            return "Microsoft Edge WebView2 Runtime " + version;
        }

        public static bool IsAvailable()
        {
            try
            {
                EnsureRuntimeAvailable();
                return true;
            }
            catch (InvalidOperationException)
            {
                return false;
            }
        }
    }
}
