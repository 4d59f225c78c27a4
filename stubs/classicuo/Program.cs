// Stand-in for the game client ClassicUO.exe, started by MainForm.LaunchClassicUOClient with
// ` -name "value"` pairs. Writes the arguments it got to ClassicUO.log beside it, logs in to the
// shard stand-in's game login at -ip -port with "LOGIN account password", logs the answer, stays
// running while the server keeps the login open, and exits with 1 when refused.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace ClassicUOStandIn
{
    internal static class Program
    {
        private static readonly string m_LogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ClassicUO.log");

        private static int Main(string[] args)
        {
            Log("started with arguments: " + string.Join(" ", Array.ConvertAll(args, a => "[" + a + "]")));
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i].StartsWith("-"))
                    options[args[i].TrimStart('-')] = args[++i];
            }

            string ip, port, username, password;
            options.TryGetValue("ip", out ip);
            options.TryGetValue("port", out port);
            options.TryGetValue("username", out username);
            options.TryGetValue("password", out password);
            try
            {
                using (TcpClient client = new TcpClient(ip, int.Parse(port)))
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream, Encoding.UTF8);
                    StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                    writer.WriteLine("LOGIN " + username + " " + password);
                    string answer = reader.ReadLine();
                    Log(string.Format("login to {0}:{1} as {2}: {3}", ip, port, username, answer ?? "connection closed"));
                    if (answer != "OK")
                        return 1;

                    while (reader.ReadLine() != null)
                    {
                    }
                    Log("the server closed the connection");
                    return 0;
                }
            }
            catch (Exception ex)
            {
                Log("login to " + ip + ":" + port + " failed: " + ex.Message);
                return 1;
            }
        }

        private static void Log(string message)
        {
            string line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + message;
            Console.WriteLine("ClassicUO stand-in: " + line);
            File.AppendAllText(m_LogPath, line + Environment.NewLine);
        }
    }
}
