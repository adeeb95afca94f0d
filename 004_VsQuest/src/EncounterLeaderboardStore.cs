/*
 * Keeps, on the server only, a record for each player and encounter holding the best wave, the
 * best time and the run count, stored in memory as player uid to encounter id to entry. Records
 * are loaded from the save game when the server side starts and written back on every world save,
 * flattened into parallel arrays for protobuf. A player data transfer hook merges one uid's
 * records into another's. RecordRun updates the records, and GetBest and GetTop read them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EncounterLeaderboardStore : ModSystem
    {
        private const string SaveKey = "encounterengine.leaderboard";
        /// <summary>
        /// The outer key is the player uid and the inner key the encounter id; no comparer is
        /// given, so both keys match case-sensitively.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, LeaderboardEntry>> entries = new Dictionary<string, Dictionary<string, LeaderboardEntry>>();
        private ICoreServerAPI sapi;

        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            LoadData();
            api.Event.GameWorldSave += OnWorldSave;
            ArcanumLib.PlayerTransfer.PlayerDataTransfer.Register("encounter-leaderboard", ctx =>
            {
                // Source entries for encounters the target lacks are moved over unchanged; shared
                // encounters merge. Example: target 2 runs, wave 5, 90000 ms plus source 3 runs,
                // wave 7, 120000 ms gives 5 runs, wave 7, 90000 ms. A source time of 0 counts as
                // no time and never replaces a recorded one.
                bool moved = ArcanumLib.PlayerTransfer.PlayerDataMerge.MoveEntry(
                    entries, ctx.FromUid, ctx.ToUid,
                    (target, src) =>
                    {
                        foreach (var kv in src)
                        {
                            if (target.TryGetValue(kv.Key, out var t))
                            {
                                // Keep best wave/time; sum runs.
                                t.totalRuns += kv.Value.totalRuns;
                                t.bestWave = Math.Max(t.bestWave, kv.Value.bestWave);
                                if (kv.Value.bestTimeMs > 0 && (t.bestTimeMs == 0 || kv.Value.bestTimeMs < t.bestTimeMs))
                                    t.bestTimeMs = kv.Value.bestTimeMs;
                            }
                            else target[kv.Key] = kv.Value;
                        }
                        return target;
                    });
                if (moved) ctx.Note("encounter-leaderboard", "best runs merged");
            });
        }

        public override void Dispose()
        {
            if (sapi != null)
                sapi.Event.GameWorldSave -= OnWorldSave;
        }

        /// <summary>
        /// The first run for an encounter stores its values as given, even a time of 0. Later runs
        /// increment totalRuns and keep the higher wave and the lower non-zero time. Example: with
        /// a best of 60000 ms, a 45000 ms run replaces it and a run of 0 leaves it.
        /// </summary>
        public void RecordRun(string playerUid, string encounterId, int wavesCompleted, long timeMs)
        {
            if (!entries.TryGetValue(playerUid, out var playerEntries))
            {
                playerEntries = new Dictionary<string, LeaderboardEntry>();
                entries[playerUid] = playerEntries;
            }
            if (!playerEntries.TryGetValue(encounterId, out var entry))
            {
                playerEntries[encounterId] = new LeaderboardEntry
                {
                    bestWave = wavesCompleted,
                    bestTimeMs = timeMs,
                    totalRuns = 1
                };
            }
            else
            {
                entry.totalRuns++;
                if (wavesCompleted > entry.bestWave) entry.bestWave = wavesCompleted;
                if (timeMs > 0 && (entry.bestTimeMs == 0 || timeMs < entry.bestTimeMs)) entry.bestTimeMs = timeMs;
            }
        }

        /// <summary>
        /// Returns the stored entry object itself, so changes a caller makes alter the record;
        /// returns null when either key is missing.
        /// </summary>
        public LeaderboardEntry GetBest(string playerUid, string encounterId)
        {
            if (entries.TryGetValue(playerUid, out var playerEntries) && playerEntries.TryGetValue(encounterId, out var entry))
                return entry;
            return null;
        }

        public List<(string, LeaderboardEntry)> GetTop(string encounterId, int count)
        {
            var results = new List<(string, LeaderboardEntry)>();
            foreach (var kvp in entries)
            {
                if (kvp.Value.TryGetValue(encounterId, out var entry))
                    results.Add((kvp.Key, entry));
            }
            // Ranks by highest wave first, then shortest time, with a time of 0 sorted last.
            // Example: wave 8 at 0 ms ranks above wave 7 at 30000 ms but below wave 8 at 50000 ms.
            return results
                .OrderByDescending(x => x.Item2.bestWave)
                .ThenBy(x => x.Item2.bestTimeMs == 0 ? long.MaxValue : x.Item2.bestTimeMs)
                .Take(count)
                .ToList();
        }

        private void LoadData()
        {
            // Entries are cleared first so a reload replaces the records rather than merging into
            // them. A failed load is logged and keeps whatever was read before the failure.
            entries.Clear();
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<LeaderboardSaveData>(SaveKey, null);
                if (data?.entries == null) return;
                foreach (var lp in data.entries)
                {
                    if (string.IsNullOrWhiteSpace(lp.playerUid)) continue;
                    var playerDict = new Dictionary<string, LeaderboardEntry>();
                    // The arrays are parallel, so index i of each belongs to encounterIds[i]. A
                    // shorter array yields 0 for the missing positions, and a repeated encounter
                    // id keeps its last values.
                    if (lp.encounterIds != null && lp.bestWaves != null)
                    {
                        for (int i = 0; i < lp.encounterIds.Length; i++)
                        {
                            playerDict[lp.encounterIds[i]] = new LeaderboardEntry
                            {
                                bestWave = i < lp.bestWaves.Length ? lp.bestWaves[i] : 0,
                                bestTimeMs = i < lp.bestTimesMs.Length ? lp.bestTimesMs[i] : 0,
                                totalRuns = i < lp.totalRunsArr.Length ? lp.totalRunsArr[i] : 0
                            };
                        }
                    }
                    entries[lp.playerUid] = playerDict;
                }
            }
            catch (Exception ex) { VsQuest.QuestLog.Warning("encounter/combat", "[EncounterLeaderboardStore] Failed to load: {0}", ex); }
        }

        /// <summary>
        /// Flattens each player's dictionary into four arrays of equal length, filled in the same
        /// order, so index i lines up across them when loaded.
        /// </summary>
        private void OnWorldSave()
        {
            try
            {
                var data = new LeaderboardSaveData { entries = new List<LeaderboardPlayerEntry>() };
                foreach (var kvp in entries)
                {
                    var lp = new LeaderboardPlayerEntry { playerUid = kvp.Key };
                    lp.encounterIds = new string[kvp.Value.Count];
                    lp.bestWaves = new int[kvp.Value.Count];
                    lp.bestTimesMs = new long[kvp.Value.Count];
                    lp.totalRunsArr = new int[kvp.Value.Count];
                    int i = 0;
                    foreach (var playerEntry in kvp.Value)
                    {
                        lp.encounterIds[i] = playerEntry.Key;
                        lp.bestWaves[i] = playerEntry.Value.bestWave;
                        lp.bestTimesMs[i] = playerEntry.Value.bestTimeMs;
                        lp.totalRunsArr[i] = playerEntry.Value.totalRuns;
                        i++;
                    }
                    data.entries.Add(lp);
                }
                sapi.WorldManager.SaveGame.StoreData(SaveKey, data);
            }
            catch (Exception ex) { VsQuest.QuestLog.Warning("encounter/combat", "[EncounterLeaderboardStore] Failed to save: {0}", ex); }
        }
    }

    /// <summary>
    /// A mutable class shared by reference between the store, GetBest callers and GetTop results.
    /// </summary>
    public class LeaderboardEntry
    {
        public int bestWave;
        public long bestTimeMs;
        public int totalRuns;
    }

    /// <summary>
    /// The protobuf member numbers define the stored layout; changing them stops existing saves
    /// from reading back into the same fields.
    /// </summary>
    [ProtoBuf.ProtoContract]
    public class LeaderboardSaveData
    {
        [ProtoBuf.ProtoMember(1)]
        public List<LeaderboardPlayerEntry> entries = new List<LeaderboardPlayerEntry>();
    }

    [ProtoBuf.ProtoContract]
    public class LeaderboardPlayerEntry
    {
        [ProtoBuf.ProtoMember(1)]
        public string playerUid;
        [ProtoBuf.ProtoMember(2)]
        public string[] encounterIds;
        [ProtoBuf.ProtoMember(3)]
        public int[] bestWaves;
        [ProtoBuf.ProtoMember(4)]
        public long[] bestTimesMs;
        [ProtoBuf.ProtoMember(5)]
        public int[] totalRunsArr;
    }
}
