// Stand-in of an internet radio station: an HTTP server on 127.0.0.1 that streams a file of its folder
// with its content type, as fast as it plays (its length over its playing time), then ends the stream.
// A file is found by its name (/tone.mp3) or, as a station's mount point, by its name without extension (/tone).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace RadioStation
{
    public class Station : IDisposable
    {
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".ogg"] = "audio/ogg", [".html"] = "text/html",
        };

        private readonly HttpListener listener = new HttpListener();
        private readonly string folder;
        private readonly List<string> requests = new List<string>();

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Raised with the path of each request, as it comes in.</summary>
        public event Action<string> Requested;

        public Station(string folder, int port = 0)
        {
            this.folder = folder;
            if (port <= 0)
            {
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
            }
            Port = port;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public static Station Start(string folder, int port = 0)
        {
            var station = new Station(folder, port);
            station.listener.Start();
            new Thread(station.Serve) { IsBackground = true, Name = "RadioStation" }.Start();
            return station;
        }

        /// <summary>The addresses it serves: the files of its folder with a known content type.</summary>
        public IEnumerable<string> Mounts() => Directory.GetFiles(folder).Where(f => ContentTypes.ContainsKey(Path.GetExtension(f))).Select(f => "/" + Path.GetFileName(f));

        /// <summary>How often the path was asked for.</summary>
        public int Count(string path) { lock (requests) return requests.Count(p => p == path); }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                string path = ctx.Request.Url.AbsolutePath;
                lock (requests) requests.Add(path);
                Requested?.Invoke(path);
                Task.Run(() => Stream(ctx, path));
            }
        }

        private void Stream(HttpListenerContext ctx, string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                string file = Directory.GetFiles(folder).FirstOrDefault(f => ContentTypes.ContainsKey(Path.GetExtension(f))
                    && (Path.GetFileName(f) == name || Path.GetFileNameWithoutExtension(f) == name));
                if (name.Length == 0 || file == null) { ctx.Response.StatusCode = 404; ctx.Response.Close(); return; }
                byte[] body = File.ReadAllBytes(file);
                ctx.Response.ContentType = ContentTypes[Path.GetExtension(file)];
                // Ten pieces a second of a tenth of a second's bytes each; what doesn't play goes at once.
                long piece = Math.Max(1, BytesPerSecond(file, body) / 10);
                if (piece == 1) piece = body.Length;
                for (int i = 0; i < body.Length; i += (int)piece)
                {
                    ctx.Response.OutputStream.Write(body, i, (int)Math.Min(piece, body.Length - i));
                    ctx.Response.OutputStream.Flush();
                    if (i + piece < body.Length) Thread.Sleep(100);
                }
                ctx.Response.Close();
            }
            // A listener that hangs up (one that only wanted the content type) ends the stream.
            catch (Exception) { ctx.Response.Abort(); }
        }

        /// <summary>The file's length over its playing time, or 0 for what has none (not audio, or unreadable).</summary>
        private static long BytesPerSecond(string file, byte[] body)
        {
            try
            {
                using var ms = new MemoryStream(body);
                TimeSpan time = Path.GetExtension(file).ToLowerInvariant() switch
                {
                    ".mp3" => new NLayer.MpegFile(ms).Duration,
                    ".wav" => new NAudio.Wave.WaveFileReader(ms).TotalTime,
                    _ => TimeSpan.Zero,
                };
                return time.TotalSeconds > 0 ? (long)(body.Length / time.TotalSeconds) : 0;
            }
            catch (Exception) { return 0; }
        }

        public void Dispose() => listener.Close();
    }
}
