// Stand-in of the Discord app's local RPC (IPC) endpoint, which the DiscordRPC package connects to: a Unix socket
// <folder>/discord-ipc-0 carrying frames of an op code (int32, little endian), a length (int32) and that many bytes of
// UTF-8 JSON. Op 0 is the handshake ({"v":1,"client_id":...}), answered by the READY dispatch; op 1 a command
// ({"cmd":...,"nonce":...,"args":...}), answered with the same cmd and nonce; op 2 a close; op 3 a ping, answered by a
// pong (op 4). SET_ACTIVITY sets the connection's presence and is answered with it; other commands get an ERROR event.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace DiscordApp
{
    public class IpcApp : IDisposable
    {
        private readonly Socket listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        private readonly List<string> lines = new List<string>();
        private readonly List<Socket> connections = new List<Socket>();

        public string SocketPath { get; }
        /// <summary>Raised with each line the app prints (a handshake, a presence, a close).</summary>
        public event Action<string> Said;

        /// <summary>The app's socket in the folder, by default where the package looks first.</summary>
        public IpcApp(string folder)
        {
            folder ??= new[] { "XDG_RUNTIME_DIR", "TMPDIR", "TMP", "TEMP" }.Select(Environment.GetEnvironmentVariable)
                .FirstOrDefault(v => !string.IsNullOrEmpty(v)) ?? "/temp";
            Directory.CreateDirectory(folder);
            SocketPath = Path.Combine(folder, "discord-ipc-0");
        }

        /// <summary>Starts listening, each connection served on a thread of its own.</summary>
        public static IpcApp Start(string folder = null)
        {
            var app = new IpcApp(folder);
            if (File.Exists(app.SocketPath)) File.Delete(app.SocketPath);
            app.listener.Bind(new UnixDomainSocketEndPoint(app.SocketPath));
            app.listener.Listen(4);
            new Thread(app.Accept) { IsBackground = true, Name = "DiscordApp" }.Start();
            return app;
        }

        /// <summary>The lines printed so far.</summary>
        public string[] Lines() { lock (lines) return lines.ToArray(); }

        /// <summary>Takes each connection as the package's client connects.</summary>
        private void Accept()
        {
            while (true)
            {
                Socket conn;
                try { conn = listener.Accept(); }
                catch (Exception) { return; }
                lock (connections) connections.Add(conn);
                new Thread(() => Serve(conn)) { IsBackground = true, Name = "DiscordApp connection" }.Start();
            }
        }

        /// <summary>Answers one client's frames until it hangs up or closes, then prints that it closed.</summary>
        private void Serve(Socket conn)
        {
            using var stream = new NetworkStream(conn, true);
            string appId = null;
            try
            {
                while (Read(stream, out int op, out JObject msg))
                {
                    switch (op)
                    {
                        case 0:
                            appId = (string)msg["client_id"];
                            Say("handshake: application " + appId);
                            Write(stream, 1, new JObject
                            {
                                ["cmd"] = "DISPATCH", ["evt"] = "READY", ["nonce"] = null,
                                ["data"] = new JObject
                                {
                                    ["v"] = 1,
                                    ["config"] = new JObject { ["cdn_host"] = "localhost", ["api_endpoint"] = "//localhost/api", ["environment"] = "production" },
                                    ["user"] = new JObject { ["id"] = "1", ["username"] = Environment.UserName, ["discriminator"] = "0", ["avatar"] = null },
                                },
                            });
                            break;
                        case 1:
                            Write(stream, 1, Answer(appId, msg));
                            break;
                        case 2:
                            Write(stream, 2, new JObject { ["code"] = 1000, ["message"] = "Closed" });
                            return;
                        case 3:
                            Write(stream, 4, msg);
                            break;
                    }
                }
            }
            catch (Exception) { }
            // Hung up or closed: the app drops the presence of that connection.
            finally { Say("closed: application " + appId); }
        }

        /// <summary>The app's answer to a command: SET_ACTIVITY prints the activity and gives it back, as set.</summary>
        private JObject Answer(string appId, JObject msg)
        {
            string cmd = (string)msg["cmd"];
            var answer = new JObject { ["cmd"] = cmd, ["nonce"] = msg["nonce"], ["evt"] = null };
            if (cmd == "SET_ACTIVITY")
            {
                var activity = msg["args"]?["activity"] as JObject;
                Say(activity == null ? "presence cleared: application " + appId
                    : "presence: details \"" + activity["details"] + "\", state \"" + activity["state"] + "\"");
                answer["data"] = activity;
            }
            else
            {
                answer["evt"] = "ERROR";
                answer["data"] = new JObject { ["code"] = 4000, ["message"] = "Unknown command " + cmd };
            }
            return answer;
        }

        /// <summary>Prints a line: kept, and raised to the listeners.</summary>
        private void Say(string line)
        {
            lock (lines) lines.Add(line);
            Said?.Invoke(line);
        }

        /// <summary>Reads one frame; false when the other side has hung up.</summary>
        private static bool Read(Stream stream, out int op, out JObject msg)
        {
            op = 0; msg = null;
            byte[] head = new byte[8];
            if (!Fill(stream, head)) return false;
            op = BitConverter.ToInt32(head, 0);
            byte[] body = new byte[BitConverter.ToInt32(head, 4)];
            if (!Fill(stream, body)) return false;
            msg = body.Length == 0 ? new JObject() : JObject.Parse(Encoding.UTF8.GetString(body));
            return true;
        }

        /// <summary>Fills the buffer from the stream; false when it ends first.</summary>
        private static bool Fill(Stream stream, byte[] buffer)
        {
            for (int at = 0, n; at < buffer.Length; at += n)
                if ((n = stream.Read(buffer, at, buffer.Length - at)) == 0) return false;
            return true;
        }

        /// <summary>Writes one frame: op code, length, JSON.</summary>
        private static void Write(Stream stream, int op, JObject msg)
        {
            byte[] body = Encoding.UTF8.GetBytes(msg.ToString(Newtonsoft.Json.Formatting.None));
            stream.Write(BitConverter.GetBytes(op));
            stream.Write(BitConverter.GetBytes(body.Length));
            stream.Write(body);
            stream.Flush();
        }

        /// <summary>The app quits: its socket and its connections close.</summary>
        public void Dispose()
        {
            listener.Dispose();
            lock (connections) connections.ForEach(c => c.Dispose());
            if (File.Exists(SocketPath)) File.Delete(SocketPath);
        }
    }
}
