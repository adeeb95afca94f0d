/*
 * Tracks status effects per player on the server, with every access to the shared dictionary and
 * its entries going through one reader-writer lock. AddOrRefresh inserts entries or merges them
 * into a match found by id or ability code. Tick counts durations down, and when one expires it
 * switches the entry into a fade-out phase and removes the entry after that phase ends. The Remove
 * methods drop entries early. GetSnapshot folds entries that look the same into single display
 * copies. Each path that removes entries also drops a player whose list becomes empty, so
 * GetActivePlayerUids returns only players holding at least one entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class StatusEffectRegistry
    {
        /// <summary>
        /// Used only to read the world's elapsed milliseconds when an entry is first added.
        /// </summary>
        private readonly ICoreServerAPI sapi;

        /// <summary>
        /// Pairs an entry with its insertion time, which refreshes never change; GetSnapshot uses
        /// that time to break ties between grouped entries.
        /// </summary>
        private class RegisteredDebuff
        {
            public StatusEffectEntry Entry;
            public long AddedMs;
        }

        /// <summary>
        /// Player uids are matched ignoring case, and each list holds the stored entry objects,
        /// which are mutated in place.
        /// </summary>
        private readonly Dictionary<string, List<RegisteredDebuff>> playerDebuffs = new Dictionary<string, List<RegisteredDebuff>>(StringComparer.OrdinalIgnoreCase);
        private readonly ReaderWriterLockSlim _lock = new ReaderWriterLockSlim();

        /// <summary>
        /// Length of the fade-out phase that Tick starts once an entry's timer hits zero.
        /// </summary>
        private const float FadeOutSeconds = 1.0f;

        public StatusEffectRegistry(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        public void AddOrRefresh(string playerUid, StatusEffectEntry entry)
        {
            // A blank uid or a null entry is ignored.
            if (string.IsNullOrWhiteSpace(playerUid) || entry == null) return;

            _lock.EnterWriteLock();
            try
            {
                if (!playerDebuffs.TryGetValue(playerUid, out var debuffs))
                {
                    debuffs = new List<RegisteredDebuff>();
                    playerDebuffs[playerUid] = debuffs;
                }

                // An exact id match wins; otherwise any entry with the same ability code, ignoring
                // case, is refreshed, so a new id for a known ability updates the old entry and
                // keeps its old Id instead of adding a second one.
                var existing = debuffs.FirstOrDefault(d => d.Entry.Id == entry.Id) ?? debuffs.FirstOrDefault(d => string.Equals(d.Entry.AbilityCode, entry.AbilityCode, StringComparison.OrdinalIgnoreCase));
                if (existing != null)
                {
                    // If the incoming value is negative and the stored one is zero or less, the
                    // incoming value is taken, e.g. stored 0 and incoming -1 gives -1. Otherwise
                    // MergeDuration applies, e.g. stored 3 and incoming 8 gives 8, and stored 5
                    // and incoming -1 keeps 5.
                    existing.Entry.RemainingSec = entry.RemainingSec < 0 && existing.Entry.RemainingSec <= 0
                        ? entry.RemainingSec
                        : MergeDuration(existing.Entry.RemainingSec, entry.RemainingSec);
                    existing.Entry.MaxDurationSec = MergeDuration(existing.Entry.MaxDurationSec, entry.MaxDurationSec);
                    // An incoming stack count of zero or less keeps the stored count.
                    existing.Entry.StackCount = entry.StackCount > 0 ? entry.StackCount : existing.Entry.StackCount;
                    existing.Entry.ColorHex = entry.ColorHex;
                    existing.Entry.DisplayName = entry.DisplayName;
                    existing.Entry.IconSymbol = entry.IconSymbol;
                    existing.Entry.IsOnPlayer = entry.IsOnPlayer;
                    
                    // Reset fading if refresh with duration
                    existing.Entry.IsFadingOut = false;
                    existing.Entry.FadeOutRemainingSec = 0;
                }
                else
                {
                    entry.IsFadingOut = false;
                    entry.FadeOutRemainingSec = 0;
                    // The caller's own object is stored, so later changes here are visible through
                    // the caller's reference.
                    debuffs.Add(new RegisteredDebuff { Entry = entry, AddedMs = sapi.World.ElapsedMilliseconds });
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// A negative value gives way to the other value, and otherwise the larger one wins, e.g.
        /// (-1, 4) gives 4, (6, 4) gives 6 and (-1, -2) gives -2.
        /// </summary>
        private static float MergeDuration(float existing, float incoming)
        {
            if (existing < 0) return incoming;
            if (incoming < 0) return existing;
            return Math.Max(existing, incoming);
        }

        public void Remove(string playerUid, string id)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(id)) return;
            _lock.EnterWriteLock();
            try
            {
                if (playerDebuffs.TryGetValue(playerUid, out var debuffs))
                {
                    // The lookup tries three things in order: an exact id, then the ability code
                    // taken from the text before the last colon ("burn:3" gives "burn"; an id with
                    // no colon, or with a colon only at the start, is used whole), then the id
                    // ignoring case. At most one entry is removed.
                    var existing = debuffs.FirstOrDefault(d => d.Entry.Id == id);
                    if (existing == null)
                    {
                        var lastColon = id.LastIndexOf(':');
                        var abilityCode = lastColon > 0 ? id.Substring(0, lastColon) : id;
                        if (!string.IsNullOrWhiteSpace(abilityCode))
                        {
                            existing = debuffs.FirstOrDefault(d => string.Equals(d.Entry.AbilityCode, abilityCode, StringComparison.OrdinalIgnoreCase));
                        }
                    }
                    if (existing == null)
                    {
                        // Fallback: match by full id ignoring case
                        existing = debuffs.FirstOrDefault(d => string.Equals(d.Entry.Id, id, StringComparison.OrdinalIgnoreCase));
                    }
                    if (existing != null)
                    {
                        debuffs.Remove(existing);
                        if (debuffs.Count == 0)
                        {
                            playerDebuffs.Remove(playerUid);
                        }
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void RemoveByAbility(string playerUid, string abilityCode)
        {
            if (string.IsNullOrWhiteSpace(playerUid) || string.IsNullOrWhiteSpace(abilityCode)) return;
            _lock.EnterWriteLock();
            try
            {
                if (playerDebuffs.TryGetValue(playerUid, out var debuffs))
                {
                    // Unlike AddOrRefresh and Remove, ability codes are compared here
                    // case-sensitively, and every matching entry is removed.
                    debuffs.RemoveAll(d => d.Entry.AbilityCode == abilityCode);
                    if (debuffs.Count == 0)
                    {
                        playerDebuffs.Remove(playerUid);
                    }
                }
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        public void RemoveByAbilityGlobally(string abilityCode)
        {
            if (string.IsNullOrWhiteSpace(abilityCode)) return;
            _lock.EnterWriteLock();
            try
            {
                foreach (var kvp in playerDebuffs)
                {
                    kvp.Value.RemoveAll(d => d.Entry.AbilityCode == abilityCode);
                }
                
                // Empty players are gathered into a list first and then removed in a separate
                // loop.
                var emptyKeys = playerDebuffs.Where(k => k.Value.Count == 0).Select(k => k.Key).ToList();
                foreach (var key in emptyKeys) playerDebuffs.Remove(key);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Drops all of the player's entries at once, including ones that are fading out, with no
        /// fade phase.
        /// </summary>
        public void ClearPlayer(string playerUid)
        {
            _lock.EnterWriteLock();
            try
            {
                playerDebuffs.Remove(playerUid);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// dt is in seconds. Timed entries run down to zero and then spend FadeOutSeconds fading
        /// before removal. For example, with 0.3 s left and dt 0.5, the timer is clamped to 0 and
        /// fading starts at 1.0; two more ticks of 0.5 then remove the entry.
        /// </summary>
        public void Tick(float dt)
        {
            var fadeOutComplete = new List<(string, string)>(); // (playerUid, id)

            _lock.EnterWriteLock();
            try
            {
                foreach (var kvp in playerDebuffs)
                {
                    // Iterating backwards keeps RemoveAt from shifting entries that have not been
                    // visited yet.
                    for (int i = kvp.Value.Count - 1; i >= 0; i--)
                    {
                        var debuff = kvp.Value[i];
                        if (debuff.Entry.IsFadingOut)
                        {
                            debuff.Entry.FadeOutRemainingSec -= dt;
                            if (debuff.Entry.FadeOutRemainingSec <= 0)
                            {
                                fadeOutComplete.Add((kvp.Key, debuff.Entry.Id));
                                kvp.Value.RemoveAt(i);
                            }
                        }
                        else if (debuff.Entry.RemainingSec >= 0)
                        {
                            // Only a remaining time of zero or more is counted down, so an entry
                            // with a negative time never expires here and stays until it is
                            // removed.
                            debuff.Entry.RemainingSec -= dt;
                            if (debuff.Entry.RemainingSec <= 0)
                            {
                                // Instead of removing, start fading out
                                debuff.Entry.RemainingSec = 0;
                                debuff.Entry.IsFadingOut = true;
                                debuff.Entry.FadeOutRemainingSec = FadeOutSeconds;
                            }
                        }
                    }
                }
                
                var emptyKeys = playerDebuffs.Where(k => k.Value.Count == 0).Select(k => k.Key).ToList();
                foreach (var key in emptyKeys) playerDebuffs.Remove(key);
            }
            finally
            {
                _lock.ExitWriteLock();
            }
        }

        /// <summary>
        /// Works under the read lock and returns new StatusEffectEntry objects, so the stored
        /// entries are not handed out. An unknown player or an empty list gives an empty array.
        /// </summary>
        public StatusEffectEntry[] GetSnapshot(string playerUid)
        {
            _lock.EnterReadLock();
            try
            {
                if (!playerDebuffs.TryGetValue(playerUid, out var debuffs) || debuffs.Count == 0)
                {
                    return System.Array.Empty<StatusEffectEntry>();
                }

                // Group identical debuffs into one entry.
                var grouped = new Dictionary<(string Key, bool OnPlayer), (StatusEffectEntry Representative, int Count, int MaxStackCount, long LatestAddedMs)>();
                // Entries are grouped by lowercased ability, name, icon and color, and also by
                // IsOnPlayer, so otherwise identical effects with different IsOnPlayer values stay
                // separate.
                foreach (var debuff in debuffs) 
                {
                    var e = debuff.Entry;
                    if (e == null) continue;
                    var groupKey = GetDebuffGroupKey(e);
                    var compositeKey = (groupKey, e.IsOnPlayer);
                    if (!grouped.TryGetValue(compositeKey, out var current))
                    {
                        // The first entry of a group is copied field by field, starting a count of
                        // 1 and recording its stack count and insertion time.
                        grouped[compositeKey] = (new StatusEffectEntry
                        {
                            Id = e.Id,
                            AbilityCode = e.AbilityCode,
                            DisplayName = e.DisplayName,
                            Description = e.Description,
                            IconSymbol = e.IconSymbol,
                            ColorHex = e.ColorHex,
                            RemainingSec = e.RemainingSec,
                            MaxDurationSec = e.MaxDurationSec,
                            StackCount = e.StackCount,
                            IsOnPlayer = e.IsOnPlayer,
                            IsFadingOut = e.IsFadingOut,
                            FadeOutRemainingSec = e.FadeOutRemainingSec
                        }, 1, e.StackCount, debuff.AddedMs);
                        continue;
                    }

                    var merged = current.Representative;
                    merged.RemainingSec = MergeDuration(merged.RemainingSec, e.RemainingSec);
                    merged.MaxDurationSec = MergeDuration(merged.MaxDurationSec, e.MaxDurationSec);
                    // The group counts as fading only while all of its members are fading, and in
                    // that case it shows the longest fade time left.
                    merged.IsFadingOut = merged.IsFadingOut && e.IsFadingOut;
                    if (merged.IsFadingOut) merged.FadeOutRemainingSec = Math.Max(merged.FadeOutRemainingSec, e.FadeOutRemainingSec);
                    else merged.FadeOutRemainingSec = 0;
                    var addedMs = debuff.AddedMs;
                    var isLater = addedMs > current.LatestAddedMs;

                    // Prefer the representative with the longest remaining duration.
                    // When durations tie (for example infinite debuffs), prefer the most recently added one.
                    if (e.RemainingSec > merged.RemainingSec || (e.RemainingSec == merged.RemainingSec && isLater))
                    {
                        merged.Id = e.Id;
                        merged.AbilityCode = e.AbilityCode;
                        merged.DisplayName = e.DisplayName;
                        merged.Description = e.Description;
                        merged.IconSymbol = e.IconSymbol;
                        merged.ColorHex = e.ColorHex;
                    }

                    var maxStackCount = Math.Max(current.MaxStackCount, e.StackCount);

                    // The latest insertion time moves forward only when this entry is newer.
                    grouped[compositeKey] = (merged, current.Count + 1, maxStackCount, isLater ? debuff.AddedMs : current.LatestAddedMs);
                }

                var list = new List<StatusEffectEntry>(grouped.Count);
                foreach (var item in grouped.Values)
                {
                    var rep = item.Representative;
                    // A representative whose stack count is 0 shows the number of grouped entries
                    // instead, e.g. three such entries show 3, while a lone entry keeps 0.
                    if (rep.StackCount == 0 && item.Count > 1)
                    {
                        rep.StackCount = item.Count;
                    }
                    list.Add(rep);
                }

                return list.ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }

        /// <summary>
        /// Null fields count as empty strings, e.g. ability "Burn", no name, icon "F" and color
        /// "#AA0000" give "burn||f|#aa0000".
        /// </summary>
        private static string GetDebuffGroupKey(StatusEffectEntry e)
        {
            var ability = (e.AbilityCode ?? string.Empty).ToLowerInvariant();
            var displayName = (e.DisplayName ?? string.Empty).ToLowerInvariant();
            var icon = (e.IconSymbol ?? string.Empty).ToLowerInvariant();
            var color = (e.ColorHex ?? string.Empty).ToLowerInvariant();
            return $"{ability}|{displayName}|{icon}|{color}";
        }

        public string[] GetActivePlayerUids()
        {
            _lock.EnterReadLock();
            try
            {
                // Returns a copy of the keys, so callers can iterate it after the lock is
                // released.
                return playerDebuffs.Keys.ToArray();
            }
            finally
            {
                _lock.ExitReadLock();
            }
        }
    }
}
