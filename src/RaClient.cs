/*
 * One connection to a world server's remote-access console on this machine. Connect logs in with
 * the account and password, Send runs one command and returns its output without the prompt, and
 * CloseAll closes every open connection before a world server is stopped.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace ForeverLauncher
{
    public sealed class RaClient
    {
        /// <summary>Connections that are logged in and not yet closed; locked on itself.</summary>
        static readonly HashSet<RaClient> open = new HashSet<RaClient>();

        TcpClient tcp;
        StreamReader reader;

        /// <summary>Ra.Port from the realm's world config, read the way the world server finds it
        /// with -c: relative to the program folder, worldserver.conf when none is set.</summary>
        public static int PortOf(LocalConfig config, RealmServerConfig realm)
        {
            string file = Path.Combine(config.BinDir, string.IsNullOrEmpty(realm.Config) ? "worldserver.conf" : realm.Config);
            // Without the file or the key the world server listens on its default 3443.
            if (!File.Exists(file)) return 3443;
            foreach (string line in File.ReadAllLines(file))
            {
                // Comment lines start with #, so they never match.
                Match m = Regex.Match(line, @"^\s*Ra\.Port\s*=\s*(\d+)");
                if (m.Success) return int.Parse(m.Groups[1].Value);
            }
            return 3443;
        }

        /// <summary>Connects to 127.0.0.1:port, logs in and returns the server's answer; a refusal
        /// throws with the server's text.</summary>
        public string Connect(int port, string user, string password)
        {
            // Connecting again replaces the earlier connection.
            Close();
            tcp = new TcpClient { ReceiveTimeout = 15000, SendTimeout = 15000 };
            tcp.Connect(IPAddress.Loopback, port);
            reader = new StreamReader(tcp.GetStream(), new UTF8Encoding(false));
            lock (open) open.Add(this);
            ReadUntil("Username:");
            Write(user);
            ReadUntil("Password:");
            Write(password);
            string answer;
            // Skips the line ends left after the password question.
            do answer = ReadUntil("\n").Trim(); while (answer.Length == 0);
            // Anything but "+" is a refusal, after which the server closes.
            if (!answer.StartsWith("+"))
            {
                Close();
                throw new IOException(answer);
            }
            ReadUntil("> ");
            return answer;
        }

        /// <summary>Runs one command and returns its output without the prompt that follows it.</summary>
        public string Send(string command)
        {
            // Never connected, refused, or closed by the window or by CloseAll.
            lock (open) if (!open.Contains(this)) throw new IOException(L.Get("console.notconnected"));
            Write(command);
            string text = ReadUntil("> ");
            return text.Substring(0, text.LastIndexOf('\n') + 1).TrimEnd();
        }

        public void Close()
        {
            lock (open) open.Remove(this);
            if (tcp != null) tcp.Close();
        }

        public static void CloseAll()
        {
            lock (open) foreach (RaClient client in open.ToArray()) client.Close();
        }

        void Write(string line)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(line + "\r\n");
            tcp.GetStream().Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads until the text ends with end; a read blocks at most ReceiveTimeout.</summary>
        string ReadUntil(string end)
        {
            var text = new StringBuilder();
            while (!text.ToString().EndsWith(end, System.StringComparison.Ordinal))
            {
                int c = reader.Read();
                // The server closed the connection, so this one is over too.
                if (c < 0)
                {
                    Close();
                    throw new IOException(L.Get("console.closed"));
                }
                text.Append((char)c);
            }
            return text.ToString();
        }
    }
}
