/*
 * Awards a "leaderrank" tracker event to the player ranked first in each of four categories, at
 * most once a week per category. Register loads saved award times from the world save, starts an
 * hourly tick and hooks player joins. When DB sync is off, each tick ranks from in-memory data at
 * once. When it is on, the tick fetches each category's leaderboard on a worker thread, then ranks
 * on the main thread with live scores laid over the fetched rows. A category awards only when the
 * leader meets its minimum, at least two players rank, a week has passed and the leader has
 * changed; an offline leader's award waits until they join.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using VsQuest.Systems.Database;
using VsQuest.Systems.Reputation;

namespace VsQuest.Achievements
{
    public class LeaderboardCheckService : IDisposable
    {
        private readonly AchievementSystem system;
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// Kept so Dispose can unregister the hourly listener.
        /// </summary>
        private long tickListenerId;
        /// <summary>
        /// Set by Dispose; it makes repeat calls do nothing and stops a check already queued on the
        /// main thread from running.
        /// </summary>
        private bool disposed;
        /// <summary>
        /// Resolved on the first tick rather than in the constructor.
        /// </summary>
        private QuestSystem questSystem;
        /// <summary>
        /// World-save key holding the category to Unix-seconds map of the last fired awards.
        /// </summary>
        private const string LastAwardKey = "vsquest:ach:leaderaward";
        /// <summary>
        /// Seven days in seconds (7 × 86,400); a category cannot award again until this much time
        /// has passed since its last award.
        /// </summary>
        private const long WeekSeconds = 604800;
        /// <summary>
        /// Fewest ranked entries needed for a #1 award, so a lone scorer never wins.
        /// </summary>
        private const int MinCompetitors = 2;
        /// <summary>
        /// Each key is ranked separately on every check; the fetch, scoring and minimum-score code
        /// all match on these exact strings.
        /// </summary>
        public static readonly string[] Categories = { "playtime", "achievements", "bosses", "quests" };

        // Leaderboard data fetched from the DB off the main thread. It is set
        // only for the duration of one RunCheck and cleared afterwards;
        // ComputeRanking falls back to in-memory source data without it.
        private Dictionary<string, List<DbLeaderboardEntry>>
            prefetched;
        /// <summary>
        /// 1 while a fetch task runs. It is swapped atomically with Interlocked so that an
        /// overlapping tick skips instead of starting a second fetch.
        /// </summary>
        private int fetchInFlight;

        public LeaderboardCheckService(AchievementSystem system, ICoreServerAPI sapi)
        {
            this.system = system;
            this.sapi = sapi;
        }

        /// <summary>
        /// One ranked row: a player UID and a score, sorted highest first.
        /// </summary>
        private class ScoreEntry
        {
            public string PlayerUID { get; set; }
            public double Score { get; set; }
        }

        /// <summary>
        /// Category to the UID of the last leader that passed every gate. A leader who is unchanged
        /// is skipped, so one player is not awarded again while they stay first.
        /// </summary>
        private readonly Dictionary<string, string> currentRankOneUid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Category to the UID of a leader who was offline when they won. A newer offline leader
        /// overwrites the entry, and an online award for the category removes it.
        /// </summary>
        private readonly Dictionary<string, string> pendingForOffline = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Category to the Unix seconds of the last award fired to an online player, mirrored to
        /// the world save. Awards fired on join don't update it.
        /// </summary>
        private readonly Dictionary<string, long> lastAwardTimestamps = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Award times are loaded before the first tick so that a restart keeps each weekly
        /// cooldown; ticks then run every 3,600,000 ms (one hour).
        /// </summary>
        public void Register()
        {
            LoadLastAwardTimestamps();
            tickListenerId = sapi.Event.RegisterGameTickListener(OnTick, 3_600_000);
            sapi.Event.PlayerJoin += OnPlayerJoin;
        }

        /// <summary>
        /// Runs one leaderboard evaluation immediately instead of waiting
        /// for the next tick.
        /// </summary>
        public void ForceCheckNow()
        {
            // OnTick ignores its delta, so this takes the same DB-or-memory path as a scheduled
            // tick, including the skip while a fetch is running.
            OnTick(0f);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            sapi.Event.UnregisterGameTickListener(tickListenerId);
            sapi.Event.PlayerJoin -= OnPlayerJoin;
        }

        /// <summary>
        /// Fires every pending award whose stored UID matches the joining player, ignoring case, so
        /// one join can collect several categories.
        /// </summary>
        private void OnPlayerJoin(IServerPlayer player)
        {
            // Entries are removed from the map once they fire, so each pending award fires only once.
            List<string> fired = new List<string>();
            foreach (KeyValuePair<string, string> kv in pendingForOffline)
            {
                if (string.Equals(kv.Value, player.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    system.FireEvent(player, new TrackerEvent
                    {
                        Type = "leaderrank",
                        Code = kv.Key,
                        Quantity = 1
                    });
                    fired.Add(kv.Key);
                }
            }
            // Matching keys are gathered first and removed after the loop, so the dictionary is
            // not changed while it is being enumerated.
            foreach (string category in fired)
            {
                pendingForOffline.Remove(category);
            }
        }

        private void OnTick(float dt)
        {
            // If this stays null, dbSync is null as well and the in-memory path runs.
            if (questSystem == null)
            {
                questSystem = QuestSystemCache.Get(sapi);
            }

            VsQuestSyncService dbSync = questSystem?.GetDbSyncService();

            if (dbSync == null || !dbSync.IsEnabled)
            {
                // Cleared so that no rows from an earlier fetch are read during this synchronous
                // check.
                prefetched = null;
                RunCheck();
                return;
            }

            // Prefetch from DB off-thread, then evaluate fresh on main thread.
            // No cache shortcut — every tick fetches fresh data.
            // Skip if a previous fetch is still in flight.
            if (Interlocked.Exchange(ref fetchInFlight, 1) == 1) return;
            // The worker fetches every category and logs and skips any that fail, so a partial
            // result still reaches RunCheck. A category that is missing or empty there falls back
            // to in-memory ranking.
            _ = Task.Run(async () =>
            {
                Dictionary<string, List<DbLeaderboardEntry>> result =
                    new Dictionary<string, List<DbLeaderboardEntry>>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (string category in Categories)
                    {
                        try
                        {
                            result[category] = await dbSync.FetchLeaderboardAsync(category, 100);
                        }
                        catch (Exception ex)
                        {
                            QuestLog.Warning("quests/quest-events",
                                "[LeaderboardCheckService] DB fetch failed for {0}: {1}", category, ex);
                        }
                    }
                }
                finally
                {
                    // Cleared in finally, before the hop to the main thread, so even a failed
                    // fetch lets the next tick start a new one.
                    Interlocked.Exchange(ref fetchInFlight, 0);
                    // RunCheck changes the award maps and fires game events, so it is queued onto
                    // the main thread. prefetched exists only for that one call and is reset in
                    // finally even if RunCheck throws.
                    sapi.Event.EnqueueMainThreadTask(() =>
                    {
                        if (disposed) return;
                        prefetched = result;
                        try
                        {
                            RunCheck();
                        }
                        finally
                        {
                            prefetched = null;
                        }
                    }, "brinevan-leaderboard-check");
                }
            });
        }

        /// <summary>
        /// Puts each category's top entry through a series of gates in order, and the first gate
        /// that fails skips the category. Example: achievements leader with 250 points, 3 ranked,
        /// last award 8 days ago (691,200 ≥ 604,800 s) and a different previous leader: the award
        /// fires.
        /// </summary>
        private void RunCheck()
        {
            AchievementSystem system = this.system;
            // Can be null. Boss scores then count as zero and the unique-kill re-sort is skipped.
            PlayerProgressionSystem progression = sapi.ModLoader
                .GetModSystem<PlayerProgressionSystem>(true);
            long nowSeconds = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

            foreach (string category in Categories)
            {
                List<ScoreEntry> ranking = ComputeRanking(
                    category, questSystem, system, progression);
                if (ranking == null || ranking.Count == 0)
                {
                    continue;
                }

                ScoreEntry top = ranking[0];

                // Only the leader's score is tested. Example: achievements needs 200, so a leader
                // with 150 points skips the category however many players rank.
                if (top.Score <= 0 || top.Score < GetMinimumScore(category))
                {
                    continue;
                }

                // Need at least two players in the ranking for the
                // #1 award to be meaningful
                if (ranking.Count < MinCompetitors)
                {
                    continue;
                }

                // Example: last award at t and now t+500,000 s gives 500,000 < 604,800, so skip;
                // from t+604,800 on the category may award again.
                if (lastAwardTimestamps.TryGetValue(category, out long lastTime)
                    && (nowSeconds - lastTime) < WeekSeconds)
                {
                    continue;
                }

                // The leader must change before the category awards again, even after the week is
                // over.
                if (currentRankOneUid.TryGetValue(category, out string prevRankOneUid)
                    && string.Equals(prevRankOneUid, top.PlayerUID, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Recorded before the online check, so an offline leader is remembered too; later
                // ticks skip them while their pending award stays queued.
                currentRankOneUid[category] = top.PlayerUID;

                IServerPlayer connected = Services.QuestOnlinePlayers.GetByUid(
                    top.PlayerUID);
                if (connected != null)
                {
                    // An online award replaces any older pending award for another player in this
                    // category.
                    pendingForOffline.Remove(category);
                    system.FireEvent(connected, new TrackerEvent
                    {
                        Type = "leaderrank",
                        Code = category,
                        Quantity = 1
                    });
                    // Saved right away so the cooldown survives a restart. Offline wins write no
                    // timestamp.
                    lastAwardTimestamps[category] = nowSeconds;
                    SaveLastAwardTimestamps();
                }
                else
                {
                    pendingForOffline[category] = top.PlayerUID;
                }
            }
        }

        /// <summary>
        /// Merges saved values into the map. A null result or a read error leaves it empty, so
        /// every category may award on the next check.
        /// </summary>
        private void LoadLastAwardTimestamps()
        {
            try
            {
                Dictionary<string, long> saved =
                    sapi.WorldManager.SaveGame.GetData<Dictionary<string, long>>(LastAwardKey);
                if (saved != null)
                {
                    foreach (KeyValuePair<string, long> kv in saved)
                        lastAwardTimestamps[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-events",
                    "[LeaderboardCheckService] non-critical operation failed: {0}", ex);
            }
        }

        private void SaveLastAwardTimestamps()
        {
            try
            {
                // Stores a copy of the map; a failure is only logged and leaves the in-memory
                // times in place.
                sapi.WorldManager.SaveGame.StoreData(LastAwardKey, new Dictionary<string, long>(lastAwardTimestamps));
            }
            catch (Exception ex)
            {
                QuestLog.Warning("quests/quest-events",
                    "[LeaderboardCheckService] non-critical operation failed: {0}", ex);
            }
        }

        /// <summary>
        /// Builds a list of positive scores, highest first, for one category. With DB sync on and
        /// fetched rows present for the category, it uses those rows with live scores laid over
        /// them. Otherwise, or if that path throws, it builds the list from in-memory data.
        /// </summary>
        private List<ScoreEntry> ComputeRanking(
            string category,
            QuestSystem questSystem,
            AchievementSystem achSystem,
            PlayerProgressionSystem progression)
        {
            List<ScoreEntry> entries = new List<ScoreEntry>();

            VsQuestSyncService dbSync = questSystem?.GetDbSyncService();
            if (dbSync != null && dbSync.IsEnabled)
            {
                try
                {
                    // Tick path: use prefetched data only — never block the
                    // server thread waiting for a DB round trip.
                    List<DbLeaderboardEntry> result = null;
                    // With no fetched rows for this category, result stays null and the in-memory
                    // fallback below runs.
                    prefetched?.TryGetValue(category, out result);
                    if (result != null && result.Count > 0)
                    {
                        foreach (DbLeaderboardEntry e in result)
                        {
                            // Fetched playtime is divided by 3,600,000, so 7,200,000 becomes 2.0.
                            // This matches the hours of the in-memory path and the 1000-hour
                            // minimum.
                            double score = category == "playtime"
                                ? e.Score / 3_600_000.0
                                : e.Score;
                            if (score > 0)
                                entries.Add(new ScoreEntry
                                    { PlayerUID = e.PlayerUID, Score = score });
                        }
                        // Overlay live in-memory scores — rank awards must
                        // reflect the score the player just pushed.
                        OverlayLiveScores(entries, category, achSystem, progression);
                        // The overlay has no playtime case, so playtime rows keep their fetched
                        // values before this sort.
                        entries.Sort((a, b) => b.Score.CompareTo(a.Score));
                        // Bosses are sorted again by unique kills, and the total-kill order is
                        // used as the tie-breaker.
                        if (category == "bosses")
                            SortBossesByUnique(entries, progression);
                        return entries;
                    }
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("quests/quest-events",
                        "[LeaderboardCheckService] DB fetch failed for {0}, falling back to in-memory: {1}",
                        category, ex);
                }
            }

            // In-memory fallback
            if (category == "playtime")
            {
                // Only the playtime fallback includes every UID that has recorded hours; the other
                // categories cover the players in sapi.World.AllPlayers.
                Dictionary<string, float> playtimeByUid =
                    questSystem?.GetAllPlaytimeHours();
                if (playtimeByUid != null)
                {
                    foreach (KeyValuePair<string, float> kv in playtimeByUid)
                    {
                        if (kv.Value > 0)
                        {
                            entries.Add(new ScoreEntry
                            {
                                PlayerUID = kv.Key,
                                Score = kv.Value
                            });
                        }
                    }
                }
            }
            else
            {
                foreach (IPlayer playerRecord in sapi.World.AllPlayers)
                {
                    IServerPlayer player = playerRecord as IServerPlayer;
                    if (player == null)
                    {
                        continue;
                    }

                    // Quests counts the entries in the "brinevan:playercompleted" string array. A
                    // missing entity or missing attributes count as 0, and achievements needs
                    // watched attributes before any points are read.
                    double score = category switch
                    {
                        "achievements" => player.Entity?.WatchedAttributes != null
                            ? (achSystem?.GetPoints(player) ?? 0)
                            : 0,
                        "bosses" => progression != null
                            ? progression.GetTotalKillCount(player.PlayerUID)
                            : 0,
                        "quests" => player.Entity?.WatchedAttributes?
                            .GetStringArray("brinevan:playercompleted", Array.Empty<string>())?.Length ?? 0,
                        _ => 0
                    };

                    // Zero scores are dropped, so players with no progress never count toward
                    // MinCompetitors.
                    if (score > 0)
                    {
                        entries.Add(new ScoreEntry
                        {
                            PlayerUID = player.PlayerUID,
                            Score = score
                        });
                    }
                }
            }

            // Comparing b to a puts the highest score first.
            entries.Sort((a, b) => b.Score.CompareTo(a.Score));
            if (category == "bosses")
                SortBossesByUnique(entries, progression);
            return entries;
        }

        /// <summary>
        /// Sorts by unique boss kills, highest first, and breaks ties by total kills. Example: A
        /// has 12 kills of 3 bosses and B has 20 kills of 2 bosses, so A ranks first. Unique counts
        /// are looked up once per entry, keyed by entry reference, before sorting; with no
        /// progression system the list is left as it is.
        /// </summary>
        private static void SortBossesByUnique(
            List<ScoreEntry> entries,
            PlayerProgressionSystem progression)
        {
            if (progression == null) return;
            Dictionary<ScoreEntry, int> unique = entries
                .ToDictionary(e => e, e => progression.GetUniqueKillCount(e.PlayerUID));
            entries.Sort((a, b) =>
            {
                int cmp = unique[b].CompareTo(unique[a]);
                return cmp != 0 ? cmp : b.Score.CompareTo(a.Score);
            });
        }

        /// <summary>
        /// Overlay live in-memory scores on a list fetched from the DB,
        /// so a score the player just pushed is not missed because the
        /// DB copy lags behind.
        /// </summary>
        private void OverlayLiveScores(
            List<ScoreEntry> entries,
            string category,
            AchievementSystem achSystem,
            PlayerProgressionSystem progression)
        {
            foreach (IPlayer playerRecord in sapi.World.AllPlayers)
            {
                IServerPlayer player = playerRecord as IServerPlayer;
                if (player == null)
                {
                    continue;
                }

                // Achievements takes the larger of the points read through the player object and
                // through the UID.
                double score = category switch
                {
                    "achievements" => Math.Max(
                        player.Entity?.WatchedAttributes != null
                            ? (achSystem?.GetPoints(player) ?? 0)
                            : 0,
                        achSystem?.GetPoints(player.PlayerUID) ?? 0),
                    "bosses" => progression != null
                        ? progression.GetTotalKillCount(player.PlayerUID)
                        : 0,
                    "quests" => player.Entity?.WatchedAttributes?
                        .GetStringArray("brinevan:playercompleted", Array.Empty<string>())?.Length ?? 0,
                    _ => 0
                };
                if (score <= 0)
                {
                    continue;
                }

                // A linear scan for each player, so the cost grows with rows times players.
                ScoreEntry existing = entries.FirstOrDefault(
                    x => string.Equals(x.PlayerUID, player.PlayerUID, StringComparison.OrdinalIgnoreCase));
                if (existing == null)
                {
                    entries.Add(new ScoreEntry
                    {
                        PlayerUID = player.PlayerUID,
                        Score = score
                    });
                }
                else if (score > existing.Score)
                {
                    existing.Score = score;
                }
            }
        }

        /// <summary>
        /// Unknown categories return 0, which leaves only the score &gt; 0 check.
        /// </summary>
        private double GetMinimumScore(string category) => category switch
        {
            "playtime" => 1000, // 1000 hours of playtime
            "bosses" => 10, // 10 boss defeats
            "quests" => 10, // 10 quests completed
            "achievements" => 200, // 200 achievement points
            _ => 0
        };
    }
}
