using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ObviTia.Tests
{
    /// <summary>
    /// A loopback voice server for the tests: a minimal RFC 6455 server over TcpListener (Mono's
    /// HttpListener does not accept WebSocket upgrades). It records every message a client sends,
    /// tagged with its connection number, and sends text or binary messages to the latest client.
    /// </summary>
    internal sealed class VoiceTestServer : IDisposable
    {
        internal sealed class Message
        {
            public int Connection;
            public bool IsText;
            public byte[] Data;
            public string Text { get { return IsText ? Encoding.UTF8.GetString(Data) : null; } }
        }

        /// <summary>
        /// Port 0 lets the OS pick a free port, so the URI can only be built after Start from
        /// LocalEndpoint.
        /// </summary>
        private readonly TcpListener m_Listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<Message> m_Messages = new List<Message>();
        private readonly object m_SendSync = new object();
        /// <summary>
        /// Each new connection replaces this, so sends and Drop go to the latest client only;
        /// before the first handshake it is null.
        /// </summary>
        private volatile TcpClient m_Client;
        private int m_Connections;

        public Uri Uri { get; private set; }
        public int Connections { get { return m_Connections; } }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate while Serve threads keep
        /// adding.
        /// </summary>
        public IList<Message> Messages { get { lock (m_Messages) return m_Messages.ToList(); } }

        public VoiceTestServer()
        {
            m_Listener.Start();
            Uri = new Uri("ws://127.0.0.1:" + ((IPEndPoint)m_Listener.LocalEndpoint).Port + "/voice/");
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = m_Listener.AcceptTcpClient();
                }
                catch
                {
                    // AcceptTcpClient throws once Dispose stops the listener, which ends this
                    // thread.
                    return;
                }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                NetworkStream stream = client.GetStream();
                string key = null, line;
                // The handshake request ends at the first empty line; only the key header is used.
                while ((line = ReadLine(stream)).Length > 0)
                {
                    if (line.StartsWith("Sec-WebSocket-Key:", StringComparison.OrdinalIgnoreCase))
                        key = line.Substring(18).Trim();
                }
                string accept;
                using (SHA1 sha = SHA1.Create())
                    accept = Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
                byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
                stream.Write(answer, 0, answer.Length);
                // Numbering starts at 1 after a completed handshake, which leaves 0 free to mean
                // any connection in Find.
                int connection = Interlocked.Increment(ref m_Connections);
                m_Client = client;

                while (true)
                {
                    // The FIN bit is ignored; only text (1) and binary (2) frames are recorded,
                    // and other opcodes are read and dropped.
                    int opcode = ReadByte(stream) & 0x0F;
                    int second = ReadByte(stream);
                    long length = second & 0x7F;
                    // 126 means a 16-bit length follows and 127 a 64-bit one, big-endian: bytes
                    // 0x01 0x2C give 300.
                    if (length >= 126)
                    {
                        byte[] extended = ReadExactly(stream, length == 126 ? 2 : 8);
                        length = 0;
                        foreach (byte b in extended)
                            length = (length << 8) | b;
                    }
                    byte[] mask = (second & 0x80) != 0 ? ReadExactly(stream, 4) : new byte[4];
                    byte[] payload = ReadExactly(stream, (int)length);
                    for (int i = 0; i < payload.Length; i++)
                        payload[i] ^= mask[i % 4];
                    // Close gets no close reply; the TCP connection is just closed below.
                    if (opcode == 8)
                        break;
                    if (opcode == 1 || opcode == 2)
                    {
                        lock (m_Messages)
                            m_Messages.Add(new Message { Connection = connection, IsText = opcode == 1, Data = payload });
                    }
                }
            }
            catch
            {
            }
            // Any read failure, including Drop or Dispose, ends up here and closes this
            // connection.
            client.Close();
        }

        private static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            // Throws at end of stream, so a truncated request aborts the handshake.
            while ((b = ReadByte(stream)) != '\n')
            {
                if (b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        private static int ReadByte(Stream stream)
        {
            int b = stream.ReadByte();
            if (b < 0)
                throw new EndOfStreamException();
            return b;
        }

        private static byte[] ReadExactly(Stream stream, int count)
        {
            byte[] data = new byte[count];
            for (int read = 0; read < count; )
            {
                // Read may return fewer bytes than asked, so this loops until count is filled.
                int n = stream.Read(data, read, count - read);
                if (n <= 0)
                    throw new EndOfStreamException();
                read += n;
            }
            return data;
        }

        public void SendText(string text)
        {
            // 0x81 is FIN plus the text opcode; 0x82 below is FIN plus binary.
            Send(0x81, Encoding.UTF8.GetBytes(text));
        }

        public void SendBinary(byte[] data)
        {
            Send(0x82, data);
        }

        private void Send(byte first, byte[] payload)
        {
            MemoryStream frame = new MemoryStream();
            frame.WriteByte(first);
            // Server frames are not masked; from 126 bytes the length goes in two big-endian bytes
            // after 126, so 300 gives 126, 0x01, 0x2C.
            if (payload.Length < 126)
            {
                frame.WriteByte((byte)payload.Length);
            }
            else
            {
                frame.WriteByte(126);
                frame.WriteByte((byte)(payload.Length >> 8));
                frame.WriteByte((byte)payload.Length);
            }
            frame.Write(payload, 0, payload.Length);
            // The lock keeps frames from concurrent senders from interleaving on the stream.
            lock (m_SendSync)
                m_Client.GetStream().Write(frame.ToArray(), 0, (int)frame.Length);
        }

        /// <summary>Closes the latest client's TCP connection without a close handshake.</summary>
        public void Drop()
        {
            // A zero timeout closes the socket at once, without waiting to send queued data.
            m_Client.Client.Close(0);
        }

        /// <summary>Waits until a text message of the given type (on the given connection, 0 for any) arrives.</summary>
        public Message WaitForText(string type, int connection = 0, int timeoutMs = 5000)
        {
            Message found = null;
            TestSupport.WaitUntil(() => (found = Find(type, connection)) != null, timeoutMs);
            return found;
        }

        public Message Find(string type, int connection = 0)
        {
            // The pattern has no closing quote, so "hello" also matches "hello_ack", and JSON with
            // a space after the colon never matches.
            return Messages.FirstOrDefault(m => m.IsText && (connection == 0 || m.Connection == connection)
                && m.Text.Contains("\"type\":\"" + type));
        }

        public int Count(string text)
        {
            // Needs the whole text to be equal, not just contain the argument.
            return Messages.Count(m => m.IsText && m.Text == text);
        }

        public int BinaryCount
        {
            get { return Messages.Count(m => !m.IsText); }
        }

        public void Dispose()
        {
            m_Listener.Stop();
            TcpClient client = m_Client;
            if (client != null)
                client.Close();
        }
    }
}
