using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

namespace ObviTia
{
    /// <summary>
    /// Server reachability and the launcher's signed authorization before the game starts.
    /// </summary>
    public static class AuthClient
    {
        private const int StatusTimeoutMilliseconds = 3000;
        private const int HandshakeTimeoutMilliseconds = 10000;

        /// <summary>
        /// True when a TCP connection to host:port opens within the timeout; any failure is false.
        /// </summary>
        public static bool CheckServerStatus(string host, int port)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult connect = client.BeginConnect(host, port, null, null);
                    // A connect that does not finish within StatusTimeoutMilliseconds counts as
                    // offline; leaving the using block disposes the client and ends the pending
                    // attempt.
                    if (!connect.AsyncWaitHandle.WaitOne(StatusTimeoutMilliseconds))
                        return false;
                    // Throws when the connection was refused, which the catch turns into false.
                    client.EndConnect(connect);
                    return client.Connected;
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Posts a signed request to AuthUrl. When that route cannot be reached at all and the
        /// selected server's route is not required, the same request goes to PortalAuthUrl. A
        /// timeout returns false with a null error.
        /// </summary>
        public static bool PerformHandshake(out string error)
        {
            // Whole Unix seconds, truncated. The signature and the body must both use this same
            // value.
            long timestamp = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
            // 16 random bytes give a 32-character hex nonce, the length the tests check for.
            byte[] nonceBytes = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
                random.GetBytes(nonceBytes);
            string nonce = ToHex(nonceBytes);
            string signature;
            // The signed text is "client_version|timestamp|nonce". The timestamp is formatted with
            // the invariant culture so the receiver can rebuild the same string. The result is 64
            // lowercase hex characters, because SHA-256 gives 32 bytes.
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LauncherConfig.SharedSecret)))
                signature = ToHex(hmac.ComputeHash(Encoding.UTF8.GetBytes(LauncherConfig.RequiredClientVersion + "|" + timestamp.ToString(System.Globalization.CultureInfo.InvariantCulture) + "|" + nonce)));

            string body = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                { "client_version", LauncherConfig.RequiredClientVersion },
                { "timestamp", timestamp },
                { "nonce", nonce },
                { "signature", signature }
            });

            bool unreachable;
            // The second request reuses the same body, so it carries the same nonce and timestamp.
            bool authorized = PostAuthorization(LauncherConfig.AuthUrl, body, out error, out unreachable);
            // Only a failed connect or a failed name lookup falls back to PortalAuthUrl. A
            // refusal, an HTTP error status or a timeout returns the first route's result as it
            // is.
            if (unreachable && !LauncherConfig.RequireSelectedServerAuthRoute)
                authorized = PostAuthorization(LauncherConfig.PortalAuthUrl, body, out error, out unreachable);
            return authorized;
        }

        private static bool PostAuthorization(string url, string body, out string error, out bool unreachable)
        {
            error = null;
            unreachable = false;
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "POST";
                request.ContentType = "application/json";
                request.Timeout = HandshakeTimeoutMilliseconds;
                request.ReadWriteTimeout = HandshakeTimeoutMilliseconds;
                request.UserAgent = "BrameroUOLauncher/1.0";
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentLength = bytes.Length;
                using (Stream requestStream = request.GetRequestStream())
                    requestStream.Write(bytes, 0, bytes.Length);

                using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                {
                    Dictionary<string, object> answer = ReadAnswer(response);
                    object success;
                    // Only a JSON boolean true counts as success. A string "true", a non-object
                    // answer or an unreadable answer is a refusal.
                    if (answer != null && answer.TryGetValue("success", out success) && success is bool && (bool)success)
                        return true;
                    error = GetError(answer) ?? "Authorization was refused.";
                    return false;
                }
            }
            catch (WebException ex)
            {
                // A WebException that carries a response is an HTTP error status. It is reported
                // as "HTTP code detail" and is never treated as unreachable.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null)
                {
                    using (response)
                    {
                        string detail = GetError(ReadAnswer(response));
                        error = string.Format("HTTP {0} {1}", (int)response.StatusCode,
                            string.IsNullOrEmpty(detail) ? response.StatusDescription : detail);
                    }
                    return false;
                }

                unreachable = ex.Status == WebExceptionStatus.ConnectFailure ||
                              ex.Status == WebExceptionStatus.NameResolutionFailure;
                // A timeout leaves the error null, which the caller reports as a timeout.
                if (ex.Status != WebExceptionStatus.Timeout)
                    error = ex.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private static Dictionary<string, object> ReadAnswer(HttpWebResponse response)
        {
            try
            {
                // Any read or parse failure, and any JSON that is not an object, gives null.
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                    return new JavaScriptSerializer().DeserializeObject(reader.ReadToEnd()) as Dictionary<string, object>;
            }
            catch
            {
                return null;
            }
        }

        private static string GetError(Dictionary<string, object> answer)
        {
            object value;
            return answer != null && answer.TryGetValue("error", out value) && value != null ? Convert.ToString(value) : null;
        }

        private static string ToHex(byte[] bytes)
        {
            // Two lowercase hex characters for each byte with no separators, so { 0xAB, 0x01 }
            // gives "ab01".
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }
}
