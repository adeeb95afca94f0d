/*
 * Keeps server-side, per-player encounter lockouts as absolute unlock times in world calendar
 * hours. StartServerSide loads saved data, hooks world saves and registers a transfer handler that
 * moves one player uid's lockouts onto another. Callers pass the current total hours to
 * SetLockout, IsLocked and GetRemainingHours, which compare it with the stored unlock time. Each
 * world save prunes expired entries and writes the rest through the protobuf contracts at the end
 * as parallel id and time arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ArcanumLib.PlayerTransfer;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace VsQuest;

/// <summary>
/// Server-side lockout store for the Encounter Engine.
/// Tracks per-player lockouts by encounter id and persists via SaveGameData.
/// </summary>
public class EncounterLockoutStore : ModSystem
{
    private const string SaveKey = "encounterengine.lockouts";

    private ICoreServerAPI? sapi;
    /// <summary>
    /// Values are unlock times, not durations: a 24-hour lockout set at hour 100 stores 124.
    /// </summary>
    private readonly Dictionary<string, Dictionary<string, double>> lockouts = new(); // playerUid -> (encounterId -> totalHours)

    public override bool ShouldLoad(EnumAppSide side) => side == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        sapi = api;
        LoadData();
        api.Event.GameWorldSave += OnWorldSave;
        PlayerDataTransfer.Register("encounter-lockouts", ctx =>
        {
            // When both uids hold entries, the callback keeps the later unlock time for each
            // encounter id, so the merge never shortens a lockout.
            bool merged = PlayerDataMerge.MoveEntry(lockouts, ctx.FromUid, ctx.ToUid, (target, src) =>
            {
                // Lockout = "until THIS time has passed" — merged char keeps the
                // later unlock so neither can re-encounter the boss early.
                foreach (var kv in src)
                    target[kv.Key] = target.TryGetValue(kv.Key, out var t) ? Math.Max(t, kv.Value) : kv.Value;
                return target;
            });
            if (merged) ctx.Note("encounter-lockouts", "merged");
        });
    }

    public override void Dispose()
    {
        if (sapi != null) sapi.Event.GameWorldSave -= OnWorldSave;
    }

    public bool IsLocked(string playerUid, string encounterId, double totalHours)
    {
        if (!lockouts.TryGetValue(playerUid, out var entries)) return false;
        if (!entries.TryGetValue(encounterId, out var unlockTime)) return false;
        // Strict comparison: at hour 123.5 a lockout stored as 124 is active, and at exactly 124
        // it has ended.
        return totalHours < unlockTime;
    }

    public double GetRemainingHours(string playerUid, string encounterId, double totalHours)
    {
        if (!lockouts.TryGetValue(playerUid, out var entries)) return 0;
        if (!entries.TryGetValue(encounterId, out var unlockTime)) return 0;
        // Clamped at zero, so expired or unknown lockouts both report 0; at hour 110 an unlock
        // time of 124 gives 14.
        return Math.Max(0, unlockTime - totalHours);
    }

    public void SetLockout(string playerUid, string encounterId, int hours, double totalHours)
    {
        // Zero or negative durations leave any existing lockout untouched.
        if (hours <= 0) return;
        if (!lockouts.TryGetValue(playerUid, out var entries))
        {
            entries = new Dictionary<string, double>();
            lockouts[playerUid] = entries;
        }
        // Overwrites any earlier entry for this encounter, even one that would unlock later.
        entries[encounterId] = totalHours + hours;
    }

    private void LoadData()
    {
        // Cleared first; if reading throws, entries added before the failure remain.
        lockouts.Clear();
        try
        {
            var data = sapi!.WorldManager.SaveGame.GetData<LockoutSaveData>(SaveKey, null);
            if (data?.entries == null) return;

            foreach (var entry in data.entries)
            {
                if (string.IsNullOrWhiteSpace(entry.playerUid)) continue;
                var entries = new Dictionary<string, double>();
                if (entry.encounterIds != null && entry.unlockTimes != null)
                {
                    // The two arrays are paired by index up to the shorter length; a repeated
                    // encounter id keeps its last time.
                    for (int i = 0; i < entry.encounterIds.Length && i < entry.unlockTimes.Length; i++)
                        entries[entry.encounterIds[i]] = entry.unlockTimes[i];
                }
                lockouts[entry.playerUid] = entries;
            }
        }
        catch (Exception ex)
        {
            QuestLog.Warning("encounter/combat", "[EncounterLockoutStore] Failed to load: {0}", ex);
        }
    }

    private void OnWorldSave()
    {
        try
        {
            // Prune expired entries before saving
            double nowHours = sapi!.World?.Calendar?.TotalHours ?? 0;
            var keysToRemove = new List<string>();
            foreach (var (playerUid, entries) in lockouts)
            {
                // Expired keys are collected into a list before removal because the dictionary
                // cannot change while it is enumerated.
                var expired = entries.Where(kv => kv.Value <= nowHours).Select(kv => kv.Key).ToList();
                foreach (var key in expired) entries.Remove(key);
                // Players left with no lockouts are dropped so they are not saved as empty
                // entries.
                if (entries.Count == 0) keysToRemove.Add(playerUid);
            }
            foreach (var key in keysToRemove) lockouts.Remove(key);

            // Flattened into arrays because the save contract stores no nested dictionaries; index
            // i of both arrays describes one lockout.
            var data = new LockoutSaveData { entries = new List<LockoutPlayerEntry>() };
            foreach (var (playerUid, entries) in lockouts)
            {
                var encounterIds = new string[entries.Count];
                var unlockTimes = new double[entries.Count];
                int i = 0;
                foreach (var (encId, unlock) in entries)
                {
                    encounterIds[i] = encId;
                    unlockTimes[i] = unlock;
                    i++;
                }
                data.entries.Add(new LockoutPlayerEntry
                {
                    playerUid = playerUid,
                    encounterIds = encounterIds,
                    unlockTimes = unlockTimes
                });
            }
            sapi.WorldManager.SaveGame.StoreData(SaveKey, data);
        }
        catch (Exception ex)
        {
            QuestLog.Warning("encounter/combat", "[EncounterLockoutStore] Failed to save: {0}", ex);
        }
    }
}

[ProtoContract]
public class LockoutSaveData
{
    [ProtoMember(1)] public List<LockoutPlayerEntry> entries = new();
}

[ProtoContract]
public class LockoutPlayerEntry
{
    [ProtoMember(1)] public string? playerUid;
    [ProtoMember(2)] public string[]? encounterIds;
    [ProtoMember(3)] public double[]? unlockTimes;
}
