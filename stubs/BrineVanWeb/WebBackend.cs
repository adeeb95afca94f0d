// Stand-in of the BrineVan website backend: an HTTP server on this machine (127.0.0.1 and localhost) that stores the changes the
// game server posts to /api/sync and answers the player data, leaderboard and encounter leaderboard reads from what it stored.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrineVanWeb
{
    public class WebBackend : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, PlayerRecord> players = new Dictionary<string, PlayerRecord>(StringComparer.Ordinal);
        private readonly string apiKey;
        private Thread thread;

        public int Port { get; }
        public string BaseUrl => "http://127.0.0.1:" + Port;
        /// <summary>Number of /api/sync batches stored so far.</summary>
        public int SyncCount { get; private set; }

        public WebBackend(int port = 0, string apiKey = null)
        {
            Port = port > 0 ? port : FreePort();
            this.apiKey = apiKey;
            listener.Prefixes.Add(BaseUrl + "/");
            listener.Prefixes.Add("http://localhost:" + Port + "/");
        }

        public static WebBackend Start(int port = 0, string apiKey = null)
        {
            var backend = new WebBackend(port, apiKey);
            backend.listener.Start();
            backend.thread = new Thread(backend.Serve) { IsBackground = true, Name = "BrineVanWeb" };
            backend.thread.Start();
            return backend;
        }

        private static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public PlayerRecord GetPlayer(string uid)
        {
            lock (players) return players.TryGetValue(uid ?? "", out var p) ? p : null;
        }

        private void Serve()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { return; }
                try { Handle(ctx); }
                catch (Exception ex)
                {
                    // A listener stopped mid-answer has no response left to answer with.
                    try { Reply(ctx, 500, new { error = ex.Message }); } catch (Exception) { return; }
                }
            }
        }

        private void Handle(HttpListenerContext ctx)
        {
            var req = ctx.Request;
            if (!string.IsNullOrEmpty(apiKey) && req.Headers["X-Api-Key"] != apiKey)
            {
                Reply(ctx, 401, new { error = "bad api key" });
                return;
            }
            string[] parts = req.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();

            if (req.HttpMethod == "POST" && parts.Length == 2 && parts[0] == "api" && parts[1] == "sync")
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var changes = JObject.Parse(body)["changes"] as JArray;
                if (changes == null) { Reply(ctx, 400, new { error = "no changes" }); return; }
                int applied = 0, ignored = 0;
                lock (players)
                {
                    foreach (var change in changes.OfType<JObject>())
                        if (Apply(change)) applied++; else ignored++;
                    SyncCount++;
                }
                Reply(ctx, 200, new { applied, ignored });
                return;
            }

            if (req.HttpMethod == "POST" && parts.Length == 3 && parts[0] == "api" && parts[1] == "players" && parts[2] == "transfer")
            {
                string body;
                using (var reader = new StreamReader(req.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                var t = JObject.Parse(body);
                lock (players)
                {
                    if (!players.TryGetValue((string)t["fromUid"] ?? "", out var from)) { Reply(ctx, 404, new { error = "unknown player" }); return; }
                    Transfer(from, (string)t["toUid"], (string)t["toName"]);
                }
                Reply(ctx, 200, new { moved = true });
                return;
            }

            if (req.HttpMethod == "GET" && parts.Length == 4 && parts[0] == "api" && parts[1] == "players")
            {
                PlayerRecord p = GetPlayer(parts[2]);
                if (p == null) { Reply(ctx, 404, new { error = "unknown player" }); return; }
                lock (players)
                {
                    switch (parts[3])
                    {
                        case "data": Reply(ctx, 200, PlayerData(p)); return;
                        case "profile": Reply(ctx, 200, Profile(p)); return;
                        case "achievements": Reply(ctx, 200, p.Achievements.Values.ToList()); return;
                        case "titles": Reply(ctx, 200, p.Titles.Select(t => new { TitleId = t, Equipped = t == p.EquippedTitleId }).ToList()); return;
                    }
                }
            }

            if (req.HttpMethod == "GET" && parts.Length == 3 && parts[0] == "api" && parts[1] == "leaderboard")
            {
                int limit = int.TryParse(req.QueryString["limit"], out int l) && l > 0 ? l : 100;
                Func<PlayerRecord, double> score = Score(parts[2]);
                if (score == null) { Reply(ctx, 404, new { error = "unknown category" }); return; }
                lock (players)
                {
                    var entries = players.Values
                        .Select(p => new { PlayerUID = p.PlayerUid, PlayerName = p.PlayerName, Score = score(p) })
                        .Where(e => e.Score > 0)
                        .OrderByDescending(e => e.Score).ThenBy(e => e.PlayerName, StringComparer.OrdinalIgnoreCase)
                        .Take(limit).ToList();
                    Reply(ctx, 200, entries);
                }
                return;
            }

            if (req.HttpMethod == "GET" && parts.Length == 4 && parts[0] == "api" && parts[1] == "encounters" && parts[3] == "leaderboard")
            {
                // Each player's best successful run of the encounter (and difficulty, when given): most waves, else fastest.
                int limit = int.TryParse(req.QueryString["limit"], out int l) && l > 0 ? l : 100;
                string difficulty = req.QueryString["difficulty"];
                bool waves = req.QueryString["metric"] == "waves";
                lock (players)
                {
                    var best = players.Values
                        .Select(p => (p, runs: p.Encounters.Where(e => e.Success && e.EncounterId == parts[2] && (string.IsNullOrEmpty(difficulty) || e.DifficultyId == difficulty))))
                        .Where(x => x.runs.Any())
                        .Select(x => (x.p, run: waves ? x.runs.OrderByDescending(e => e.WaveCount).First() : x.runs.OrderBy(e => e.DurationSeconds).First()))
                        .OrderBy(x => waves ? -x.run.WaveCount : x.run.DurationSeconds)
                        .Take(limit)
                        .Select(x => new { PlayerUID = x.p.PlayerUid, PlayerName = x.p.PlayerName, x.run.EncounterId, x.run.DifficultyId, x.run.Metric, x.run.DurationSeconds, x.run.WaveCount, x.run.Deaths, x.run.RecordedAt })
                        .ToList();
                    Reply(ctx, 200, best);
                }
                return;
            }

            Reply(ctx, 404, new { error = "not found" });
        }

        private static Func<PlayerRecord, double> Score(string category)
        {
            switch (category)
            {
                case "playtime": return p => p.PlaytimeMs;
                case "achievements": return p => p.Achievements.Values.Count(a => a.Unlocked);
                case "bosses": return p => p.Encounters.Count(e => e.Success);
                default: return null;
            }
        }

        private static object PlayerData(PlayerRecord p) => new
        {
            PlayerUid = p.PlayerUid,
            BossKills = p.Encounters.Where(e => e.Success).GroupBy(e => e.EncounterId)
                .Select(g => new { BossKey = g.Key, KillCount = g.Count() }).ToList(),
            CompletedQuests = new List<string>(),
            ActiveQuests = new List<string>(),
            NpcReputations = new List<object>()
        };

        private static object Profile(PlayerRecord p) => new
        {
            PlayerUID = p.PlayerUid,
            PlayerName = p.PlayerName,
            EquippedTitleId = p.EquippedTitleId,
            AchievementsUnlocked = p.Achievements.Values.Count(a => a.Unlocked),
            SealsCompleted = p.Seals.Values.Count(c => c),
            TotalBossKills = p.Encounters.Count(e => e.Success),
            TotalDeaths = p.Encounters.Sum(e => e.Deaths),
            PlaytimeMs = p.PlaytimeMs,
            ShowcaseIds = p.Showcase
        };

        /// <summary>Moves a player's record to another uid, merged into the record that uid already has.</summary>
        private void Transfer(PlayerRecord from, string toUid, string toName)
        {
            players.Remove(from.PlayerUid);
            if (!players.TryGetValue(toUid, out var to))
            {
                from.PlayerUid = toUid;
                from.PlayerName = toName ?? from.PlayerName;
                players[toUid] = from;
                return;
            }
            foreach (var a in from.Achievements.Values)
                if (!to.Achievements.TryGetValue(a.AchievementId, out var b) || (!b.Unlocked && (a.Unlocked || a.Progress > b.Progress))) to.Achievements[a.AchievementId] = a;
            foreach (var title in from.Titles) if (!to.Titles.Contains(title)) to.Titles.Add(title);
            foreach (var seal in from.Seals) to.Seals[seal.Key] = seal.Value || (to.Seals.TryGetValue(seal.Key, out bool done) && done);
            to.PlaytimeMs += from.PlaytimeMs;
            to.Encounters.AddRange(from.Encounters);
        }

        /// <summary>Stores one change; false for a change of a kind the backend does not know or without a player.</summary>
        private bool Apply(JObject c)
        {
            string uid = (string)c["playerUid"];
            if (string.IsNullOrEmpty(uid)) return false;
            if (!players.TryGetValue(uid, out var p)) players[uid] = p = new PlayerRecord { PlayerUid = uid };
            string name = (string)c["playerName"];
            if (!string.IsNullOrEmpty(name)) p.PlayerName = name;

            switch ((string)c["type"])
            {
                case "achievement":
                {
                    string id = (string)c["achievementId"];
                    if (!p.Achievements.TryGetValue(id, out var a)) p.Achievements[id] = a = new AchievementRecord { AchievementId = id };
                    a.Progress = (int?)c["progress"] ?? a.Progress;
                    bool unlocked = (bool?)c["unlocked"] ?? false;
                    if (unlocked && !a.Unlocked) a.UnlockedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    a.Unlocked |= unlocked;
                    return true;
                }
                case "showcase":
                    p.Showcase = c["showcase"]?.ToObject<List<string>>() ?? new List<string>();
                    return true;
                case "seal":
                    p.Seals[(string)c["sealId"]] = (bool?)c["completed"] ?? false;
                    return true;
                case "title":
                {
                    string id = (string)c["titleId"];
                    if (!p.Titles.Contains(id)) p.Titles.Add(id);
                    return true;
                }
                case "titleequip":
                {
                    string id = (string)c["titleId"];
                    if (!p.Titles.Contains(id)) p.Titles.Add(id);
                    p.EquippedTitleId = id;
                    return true;
                }
                case "playtime":
                    p.PlaytimeMs = (long?)c["playtimeMs"] ?? p.PlaytimeMs;
                    return true;
                case "encounter":
                    p.Encounters.Add(new EncounterRecord
                    {
                        EncounterId = (string)c["encounterKey"],
                        DifficultyId = (string)c["difficultyId"],
                        Metric = (string)c["leaderboardKind"],
                        DurationSeconds = (double?)c["durationSeconds"] ?? 0,
                        WaveCount = (int?)c["wavesCompleted"] ?? 0,
                        Deaths = (int?)c["deaths"] ?? 0,
                        Success = (bool?)c["success"] ?? false,
                        RecordedAt = DateTime.UtcNow.ToString("o")
                    });
                    return true;
                default:
                    return false;
            }
        }

        private static void Reply(HttpListenerContext ctx, int status, object body)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json";
            ctx.Response.ContentLength64 = bytes.Length;
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        public void Dispose()
        {
            try { listener.Stop(); listener.Close(); } catch (Exception) { }
        }
    }
}
