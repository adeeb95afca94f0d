/*
 * Keeps per-player encounter cooldowns on the server as absolute unlock times, in whatever hour
 * scale callers pass as totalHours. Each cooldown is keyed by the encounter id, or, once
 * RegisterGroup has mapped that encounter, by a shared "group:" key, so grouped encounters share
 * one timer. Entries load from the world save at server start. On each world save, entries the
 * calendar shows as expired are dropped and the rest are written back. A player-transfer hook
 * moves one uid's entries to another, keeping the later unlock time when both hold the same key.
 */
using System;
using System.Collections.Generic;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// ModSystem that maintains per-player, per-encounter cooldown timers.
    /// Server-side only. Persisted in the world save data.
    ///
    /// Cooldown key = encounterId by default, or groupKey when part of a CooldownGroup.
    /// This allows multiple encounters (e.g. Giant Stags tiers 1-5) to share a single
    /// cooldown when declared as a member of the same CooldownGroup.
    /// </summary>
    public class EncounterCooldownStore : ModSystem
    {
        private const string SaveKey = "encounterengine.cooldowns";

        private ICoreServerAPI sapi;

        /// <summary>playerUid → (cooldownKey → unlockTime in total hours)</summary>
        private readonly Dictionary<string, Dictionary<string, double>> cooldowns
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>encounterId → groupKey for cooldown group lookup</summary>
        private readonly Dictionary<string, string> groupMap
            = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Only the server loads this system, so sapi is set solely by StartServerSide.
        /// </summary>
        public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

        public override void StartServerSide(ICoreServerAPI api)
        {
            sapi = api;
            LoadData();
            api.Event.GameWorldSave += OnWorldSave;
            ArcanumLib.PlayerTransfer.PlayerDataTransfer.Register(
                "encounter-cooldowns",
                ctx =>
                {
                    var moved = ArcanumLib.PlayerTransfer.PlayerDataMerge.MoveEntry(
                        cooldowns, ctx.FromUid, ctx.ToUid,
                        (target, src) =>
                        {
                            foreach (var kv in src)
                            {
                                // For a key both players hold, the later unlock wins; target 12.0
                                // and source 15.5 keep 15.5.
                                target[kv.Key] = target.TryGetValue(kv.Key, out var existing) ? Math.Max(existing, kv.Value) : kv.Value;
                            }
                            return target;
                        });
                    if (moved) ctx.Note("encounter-cooldowns", "merged");
                });
        }

        public override void Dispose()
        {
            // sapi is null if StartServerSide never ran, so there is no handler to detach.
            if (sapi != null)
                sapi.Event.GameWorldSave -= OnWorldSave;
        }

        // ── Group registration (called by encounter system at init) ──────

        public void RegisterGroup(string encounterId, string groupKey)
        {
            // Blank ids are ignored; registering the same encounter again replaces its group.
            if (!string.IsNullOrWhiteSpace(encounterId) && !string.IsNullOrWhiteSpace(groupKey))
                groupMap[encounterId] = groupKey;
        }

        // ── Public API ────────────────────────────────────────────────────────

        public bool IsOnCooldown(string playerUid, string encounterId, double totalHours)
        {
            // The key is resolved first, so querying any member of a group reads the group's
            // shared entry.
            var key = ResolveKey(encounterId);
            if (!cooldowns.TryGetValue(playerUid, out var playerCooldowns))
                return false;
            if (!playerCooldowns.TryGetValue(key, out var unlockTime))
                return false;
            // The comparison is strict, so the cooldown ends exactly at the unlock time.
            return totalHours < unlockTime;
        }

        public double GetRemainingHours(string playerUid, string encounterId, double totalHours)
        {
            var key = ResolveKey(encounterId);
            if (!cooldowns.TryGetValue(playerUid, out var playerCooldowns))
                return 0;
            if (!playerCooldowns.TryGetValue(key, out var unlockTime))
                return 0;
            // With unlock 20 and now 18.5 this returns 1.5; with now 22.5 it clamps to 0 rather
            // than -2.5.
            return Math.Max(0, unlockTime - totalHours);
        }

        public void SetCooldown(string playerUid, string encounterId, double hours, double totalHours)
        {
            // A zero or negative duration leaves any existing entry in place rather than clearing
            // it.
            if (hours <= 0) return;
            var key = ResolveKey(encounterId);
            if (!cooldowns.TryGetValue(playerUid, out var playerCooldowns))
            {
                // Inner dictionaries ignore case, matching those built in LoadData.
                playerCooldowns = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                cooldowns[playerUid] = playerCooldowns;
            }
            // The entry is overwritten, not extended; now 100 plus 0.5 hours stores 100.5 even if
            // an earlier unlock was later.
            playerCooldowns[key] = totalHours + hours;
        }

        public void ClearCooldown(string playerUid, string encounterId)
        {
            var key = ResolveKey(encounterId);
            if (cooldowns.TryGetValue(playerUid, out var playerCooldowns))
                playerCooldowns.Remove(key);
        }

        public void ClearAllForPlayer(string playerUid)
        {
            // Removes every key for the player, group keys included.
            cooldowns.Remove(playerUid);
        }

        // ── Private ───────────────────────────────────────────────────────────

        /// <summary>
        /// Returns the cooldown key for an encounter.
        /// If the encounter belongs to a CooldownGroup, returns the group key (prefixed with "group:").
        /// Otherwise returns the encounterId directly.
        /// </summary>
        private string ResolveKey(string encounterId)
        {
            // The prefix keeps a group key apart from an encounter id spelled the same as the
            // group name.
            if (groupMap.TryGetValue(encounterId, out var group))
                return "group:" + group;
            return encounterId;
        }

        private void LoadData()
        {
            // Clearing first means a reload replaces the in-memory state rather than merging into
            // it.
            cooldowns.Clear();
            try
            {
                var data = sapi.WorldManager.SaveGame.GetData<CooldownSaveData>(SaveKey, null);
                // With nothing saved under SaveKey the store simply stays empty.
                if (data?.entries == null) return;

                foreach (var entry in data.entries)
                {
                    if (string.IsNullOrWhiteSpace(entry.playerUid)) continue;
                    var dict = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                    if (entry.keys != null && entry.unlockTimes != null)
                    {
                        // Keys and times are paired by index; with 3 keys and 2 times only 2
                        // entries load.
                        int len = Math.Min(entry.keys.Length, entry.unlockTimes.Length);
                        for (int i = 0; i < len; i++)
                            dict[entry.keys[i]] = entry.unlockTimes[i];
                    }
                    cooldowns[entry.playerUid] = dict;
                }
            }
            catch (Exception ex)
            {
                // Entries read before the exception stay in memory; the failure is only logged.
                QuestLog.Warning("encounter/combat", "[EncounterCooldownStore] Failed to load: {0}", ex);
            }
        }

        private void OnWorldSave()
        {
            try
            {
                // If the calendar is unavailable, now is 0, so only entries with unlock times at
                // or below 0 are pruned.
                double nowHours = sapi?.World?.Calendar?.TotalHours ?? 0;
                var expiredPlayers = new List<string>();

                foreach (var kv in cooldowns)
                {
                    // Expired keys are collected and removed after the loop, since removing during
                    // enumeration of a Dictionary throws.
                    var expiredKeys = new List<string>();
                    foreach (var cd in kv.Value)
                    {
                        if (nowHours >= cd.Value)
                            expiredKeys.Add(cd.Key);
                    }
                    foreach (var k in expiredKeys)
                        kv.Value.Remove(k);
                    // Players left with no keys are dropped so they are not written out.
                    if (kv.Value.Count == 0)
                        expiredPlayers.Add(kv.Key);
                }
                foreach (var p in expiredPlayers)
                    cooldowns.Remove(p);

                var data = new CooldownSaveData { entries = new List<CooldownPlayerEntry>() };
                foreach (var kv in cooldowns)
                {
                    var entry = new CooldownPlayerEntry { playerUid = kv.Key };
                    // Keys and unlock times are written as parallel arrays in the same order,
                    // which LoadData relies on when pairing them.
                    entry.keys = new string[kv.Value.Count];
                    entry.unlockTimes = new double[kv.Value.Count];
                    int idx = 0;
                    foreach (var cd in kv.Value)
                    {
                        entry.keys[idx] = cd.Key;
                        entry.unlockTimes[idx] = cd.Value;
                        idx++;
                    }
                    data.entries.Add(entry);
                }

                // The whole snapshot replaces what was stored under SaveKey.
                sapi.WorldManager.SaveGame.StoreData(SaveKey, data);
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterCooldownStore] Failed to save: {0}", ex);
            }
        }
    }

    // ── Save data classes ─────────────────────────────────────────────────────

    [ProtoContract]
    public class CooldownSaveData
    {
        /// <summary>
        /// These ProtoMember numbers define the stored layout; changing them stops existing saves
        /// from reading back.
        /// </summary>
        [ProtoMember(1)]
        public List<CooldownPlayerEntry> entries = new();
    }

    [ProtoContract]
    public class CooldownPlayerEntry
    {
        [ProtoMember(1)]
        public string playerUid;
        [ProtoMember(2)]
        public string[] keys;
        [ProtoMember(3)]
        public double[] unlockTimes;
    }
}
