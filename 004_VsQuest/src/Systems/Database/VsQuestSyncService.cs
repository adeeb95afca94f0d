/*
 * Mirrors quest progress to the website backend. The Queue methods append typed change objects to
 * a locked pending list, and a game tick listener calls Flush every debounce interval. Flush posts
 * the whole batch to /api/sync on a worker task and puts it back at the front of the list if the
 * send fails. The Fetch methods skip the queue and send GETs whose JSON reply is deserialized into
 * the matching type; list fetches never return null. Disposing stops the listener and the
 * HttpClient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Vintagestory.API.Server;
using VsQuest.Services;

namespace VsQuest.Systems.Database
{
    /// <summary>
    /// Client of the website backend (<see cref="BrineVanDbConfig.BaseUrl"/>). Writes are queued and
    /// sent together every <see cref="BrineVanDbConfig.DebounceSeconds"/>; reads go out at once.
    /// </summary>
    public class VsQuestSyncService : IDisposable
    {
        private readonly ICoreServerAPI sapi;
        private readonly BrineVanDbConfig config;
        private readonly HttpClient http;
        /// <summary>
        /// Shared by game-thread callers of Queue and the worker task started by Flush, so every
        /// access holds its lock.
        /// </summary>
        private readonly List<object> pending = new List<object>();
        /// <summary>
        /// Zero means no tick listener is registered; Dispose checks this before unregistering.
        /// </summary>
        private long flushListenerId;

        public VsQuestSyncService(ICoreServerAPI sapi, BrineVanDbConfig config)
        {
            this.sapi = sapi;
            this.config = config ?? new BrineVanDbConfig();
            http = new HttpClient { Timeout = TimeSpan.FromSeconds(Math.Max(1, this.config.TimeoutSeconds)) };
            if (!string.IsNullOrWhiteSpace(this.config.ApiKey)) http.DefaultRequestHeaders.Add("X-Api-Key", this.config.ApiKey);
            // The listener is registered only if sync is enabled at construction. The interval is
            // DebounceSeconds times 1000 ms with a floor of 1 s, so a setting of 5 gives 5000 ms.
            if (IsEnabled && sapi != null)
                flushListenerId = sapi.Event.RegisterGameTickListener(_ => Flush(), Math.Max(1, this.config.DebounceSeconds) * 1000);
        }

        public bool IsEnabled => config.EnableSync && !string.IsNullOrWhiteSpace(config.BaseUrl);

        /// <summary>
        /// Nothing is inserted between BaseUrl and path, so every path here carries its own "/api"
        /// prefix.
        /// </summary>
        private string Url(string path) => config.BaseUrl.TrimEnd('/') + path;

        private void Queue(object change)
        {
            // Changes made while sync is disabled are dropped, not kept for later.
            if (!IsEnabled) return;
            lock (pending) pending.Add(change);
        }

        /// <summary>
        /// Each change is an anonymous object whose "type" field tells the backend which kind it
        /// is; the other fields are serialized under the parameter names.
        /// </summary>
        public void QueueAchievementSync(string playerUid, string playerName, string achievementId, int progress, bool unlocked)
            => Queue(new { type = "achievement", playerUid, playerName, achievementId, progress, unlocked });

        public void QueueShowcaseSync(string playerUid, string playerName, List<string> showcase)
            => Queue(new { type = "showcase", playerUid, playerName, showcase });

        public void QueueSealSync(string playerUid, string playerName, string sealId, bool completed)
            => Queue(new { type = "seal", playerUid, playerName, sealId, completed });

        public void QueueTitleSync(string playerUid, string playerName, string titleId)
            => Queue(new { type = "title", playerUid, playerName, titleId });

        public void QueueTitleEquip(string playerUid, string titleId)
            => Queue(new { type = "titleequip", playerUid, titleId });

        public void QueuePlaytimeSync(string playerUid, string playerName, long playtimeMs)
            => Queue(new { type = "playtime", playerUid, playerName, playtimeMs });

        public void QueueEncounterRecord(string playerUid, string playerName, string encounterKey, string difficultyId,
            string leaderboardKind, double durationSeconds, int wavesCompleted, int deaths, int timeoutSeconds, bool success)
            => Queue(new { type = "encounter", playerUid, playerName, encounterKey, difficultyId, leaderboardKind,
                durationSeconds, wavesCompleted, deaths, timeoutSeconds, success });

        /// <summary>Sends the queued changes in one POST to /api/sync; a failed send puts them back.</summary>
        public Task<bool> Flush()
        {
            List<object> batch;
            // The list is copied and cleared under the lock, so Queue calls made during the
            // network send go into a fresh list. With nothing pending, no request is made and the
            // result is true.
            lock (pending)
            {
                if (pending.Count == 0) return Task.FromResult(true);
                batch = new List<object>(pending);
                pending.Clear();
            }
            // The send runs on a thread-pool task, so the tick callback, which ignores the
            // returned task, does not wait for the network.
            return Task.Run(async () =>
            {
                try
                {
                    var body = new StringContent(JsonConvert.SerializeObject(new { changes = batch }), Encoding.UTF8, "application/json");
                    using var resp = await http.PostAsync(Url("/api/sync"), body);
                    if (resp.IsSuccessStatusCode) return true;
                    QuestLog.Warning("system/errors", "[VsQuestSyncService] Sync refused: {0}", (int)resp.StatusCode);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("system/errors", "[VsQuestSyncService] Sync failed: {0}", ex.Message);
                }
                // Inserting at index 0 puts the failed batch ahead of changes queued in the
                // meantime, so they are resent in their original order on the next flush.
                lock (pending) pending.InsertRange(0, batch);
                return false;
            });
        }

        private async Task<T> GetAsync<T>(string path) where T : class
        {
            using var resp = await http.GetAsync(Url(path));
            var response = new VsQuestApiResponse
            {
                IsSuccess = resp.IsSuccessStatusCode,
                StatusCode = (int)resp.StatusCode,
                Content = await resp.Content.ReadAsStringAsync()
            };
            // A 404 is not treated as an error: its body goes to Deserialize like a success. Any
            // other failure status throws.
            if (!response.IsSuccess && response.StatusCode != 404)
                throw new HttpRequestException($"GET {path} returned {response.StatusCode}");
            return response.Deserialize<T>();
        }

        /// <summary>
        /// A null uid is sent as an empty path segment; EscapeDataString stops characters such as
        /// "/" in the uid from changing the route.
        /// </summary>
        public Task<DbPlayerData> FetchPlayerDataAsync(string playerUid)
            => GetAsync<DbPlayerData>("/api/players/" + Uri.EscapeDataString(playerUid ?? "") + "/data");

        public Task<DbProfileSnapshot> FetchProfileAsync(string playerUid)
            => GetAsync<DbProfileSnapshot>("/api/players/" + Uri.EscapeDataString(playerUid ?? "") + "/profile");

        /// <summary>
        /// A null deserialization result is replaced by an empty list.
        /// </summary>
        public async Task<List<DbAchievementEntry>> FetchPlayerAchievementsAsync(string playerUid)
            => await GetAsync<List<DbAchievementEntry>>("/api/players/" + Uri.EscapeDataString(playerUid ?? "") + "/achievements")
               ?? new List<DbAchievementEntry>();

        public async Task<List<DbTitleEntry>> FetchPlayerTitlesAsync(string playerUid)
            => await GetAsync<List<DbTitleEntry>>("/api/players/" + Uri.EscapeDataString(playerUid ?? "") + "/titles")
               ?? new List<DbTitleEntry>();

        public async Task<List<DbLeaderboardEntry>> FetchLeaderboardAsync(string category, int limit)
            => await GetAsync<List<DbLeaderboardEntry>>("/api/leaderboard/" + Uri.EscapeDataString(category ?? "") + "?limit=" + limit)
               ?? new List<DbLeaderboardEntry>();

        /// <summary>Best runs of one encounter and difficulty, by metric ("time" or "waves").</summary>
        public async Task<List<DbEncounterRecord>> FetchEncounterLeaderboardAsync(string encounterId, string difficultyId, string metric, int limit)
            => await GetAsync<List<DbEncounterRecord>>("/api/encounters/" + Uri.EscapeDataString(encounterId ?? "") + "/leaderboard?difficulty="
                   + Uri.EscapeDataString(difficultyId ?? "") + "&metric=" + Uri.EscapeDataString(metric ?? "time") + "&limit=" + limit)
               ?? new List<DbEncounterRecord>();

        public void Dispose()
        {
            // Unregistering before disposing the HttpClient means no later tick starts a Flush on
            // a disposed client.
            if (flushListenerId != 0) sapi?.Event.UnregisterGameTickListener(flushListenerId);
            flushListenerId = 0;
            http.Dispose();
        }
    }
}
