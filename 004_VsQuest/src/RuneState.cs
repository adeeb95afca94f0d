using System;
using System.Collections.Generic;
using System.Linq;

namespace VsQuest
{
    /// <summary>
    /// Per-player rune state. Rune ids compare without case in both dictionaries and in the equip
    /// checks.
    /// </summary>
    public class RuneState
    {
        public string EquippedCore { get; set; }
        /// <summary>
        /// Five shard slots, index 0 to 4. Core equip and unequip use slot -1.
        /// </summary>
        public string[] EquippedShards { get; set; } = new string[RuneSystem.MaxShardSlots];

        public Dictionary<string, RuneProgress> Unlocked { get; set; } = new Dictionary<string, RuneProgress>(StringComparer.OrdinalIgnoreCase);

        // Saved shard build per core: coreRuneId -> [slot0..slot4], null entries = empty
        public Dictionary<string, string[]> SavedShardBuilds { get; set; } = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);

        public RuneState()
        {
            EquippedShards = new string[RuneSystem.MaxShardSlots];
        }

        public int GetLevel(string runeId)
        {
            // Returns 0 for unknown runes, the same value RuneProgress documents as not owned.
            if (Unlocked.TryGetValue(runeId, out var p)) return p.Level;
            return 0;
        }

        /// <summary>Adds a level to the rune; unknown runes are added at Level 1. Returns false at MaxLevel.</summary>
        public bool AddLevel(string runeId, RuneDef def)
        {
            if (def == null) return false;
            if (!Unlocked.TryGetValue(runeId, out var existing))
            {
                // First gain creates the entry at level 1 and keeps no currency, even when
                // def.MaxLevel is 0.
                Unlocked[runeId] = new RuneProgress { Level = 1 };
                return true;
            }
            if (existing.Level >= def.MaxLevel) return false;
            existing.Level++;
            return true;
        }

        /// <summary>
        /// Resonance upgrade: increments a Core rune's level by 1.
        /// Returns false if the rune is not owned, is not a Core, or is already at MaxLevel.
        /// The level is capped at MaxLevel — no going beyond.
        /// </summary>
        public bool AddResonance(string runeId, RuneDef def)
        {
            if (def == null) return false;
            // Only "core" runes take resonance; shards must use AddLevel.
            if (def.Type != "core") return false;
            if (!Unlocked.TryGetValue(runeId, out var p)) return false;
            if (p.Level >= def.MaxLevel) return false;
            p.Level++;
            return true;
        }

        /// <summary>
        /// Ownership-only unlock. Does not change level or currency if already owned.
        /// New entries are created at Level 1, keeping any existing currency.
        /// </summary>
        public bool Unlock(string runeId)
        {
            // An entry with Level 0 counts as not owned, so it is replaced here instead of
            // refused.
            if (Unlocked.IsOwned(runeId)) return false;
            // Preserve any existing currency balance if a partial entry exists
            int preservedCurrency = Unlocked.TryGetValue(runeId, out var partial) ? (partial?.Currency ?? 0) : 0;
            Unlocked[runeId] = new RuneProgress { Level = 1, Currency = preservedCurrency };
            return true;
        }

        public bool IsEquipped(string runeId)
        {
            if (EquippedCore != null && EquippedCore.Equals(runeId, StringComparison.OrdinalIgnoreCase)) return true;
            return EquippedShards.Any(s => s != null && s.Equals(runeId, StringComparison.OrdinalIgnoreCase));
        }

        public bool Equip(string runeId, RuneDef def, int slotIndex)
        {
            if (def == null || !Unlocked.IsOwned(runeId)) return false;

            if (def.Type == "core")
            {
                // Cores only go into slot -1; any shard index is refused.
                if (slotIndex != -1) return false; // Cores use -1
                EquippedCore = runeId;
                return true;
            }
            else if (def.Type == "shard")
            {
                if (slotIndex < 0 || slotIndex >= EquippedShards.Length) return false;

                // Remove from other slots if already equipped
                for (int i = 0; i < EquippedShards.Length; i++)
                {
                    if (i != slotIndex && EquippedShards[i] != null && EquippedShards[i].Equals(runeId, StringComparison.OrdinalIgnoreCase))
                    {
                        EquippedShards[i] = null;
                    }
                }

                // Whatever shard was in the target slot is overwritten without notice.
                EquippedShards[slotIndex] = runeId;
                return true;
            }
            return false;
        }

        public void Unequip(int slotIndex)
        {
            // Taking off the core also empties every shard slot. The shard slots are not saved
            // first; callers wanting to keep them must call SaveCurrentBuild before this.
            if (slotIndex == -1)
            {
                EquippedCore = null;
                // Also unequip all shards if core is removed
                for (int i = 0; i < EquippedShards.Length; i++) EquippedShards[i] = null;
            }
            else if (slotIndex >= 0 && slotIndex < EquippedShards.Length)
            {
                EquippedShards[slotIndex] = null;
            }
        }

        /// <summary>Snapshot the currently equipped shard slots under the given core ID.</summary>
        public void SaveCurrentBuild(string coreId)
        {
            if (string.IsNullOrWhiteSpace(coreId)) return;
            // Copies the slot ids so later equip changes do not alter the saved build.
            var copy = new string[EquippedShards.Length];
            for (int i = 0; i < EquippedShards.Length; i++) copy[i] = EquippedShards[i];
            SavedShardBuilds[coreId] = copy;
        }

        /// <summary>Returns the saved shard array for a core, or null if none saved.</summary>
        public string[] GetSavedBuild(string coreId)
        {
            if (string.IsNullOrWhiteSpace(coreId)) return null;
            // Returns the stored array itself, so changes by the caller change the saved build.
            return SavedShardBuilds.TryGetValue(coreId, out var build) ? build : null;
        }
    }

    public class RuneProgress
    {
        /// <summary>Rune level. 0 means not owned; 1..MaxLevel means owned.</summary>
        public int Level { get; set; } = 1;
        /// <summary>Rune Shop currency balance.</summary>
        public int Currency { get; set; } = 0;
    }

    public static class RuneProgressExtensions
    {
        /// <summary>True when the rune is owned (level >= 1).</summary>
        public static bool IsOwned(this Dictionary<string, RuneProgress> unlocked, string runeId)
        {
            // Null map or blank id is not owned. Entries with Level 0 or a null value also count
            // as not owned.
            if (unlocked == null || string.IsNullOrWhiteSpace(runeId)) return false;
            return unlocked.TryGetValue(runeId, out var p) && p != null && p.Level >= 1;
        }

        /// <summary>Returns the currency balance for the given rune, or 0 if unknown.</summary>
        public static int GetCurrency(this Dictionary<string, RuneProgress> unlocked, string runeId)
        {
            return unlocked.TryGetValue(runeId, out var p) ? p.Currency : 0;
        }

        /// <summary>Sets the currency value (clamped to 0..∞ silently).</summary>
        public static void SetCurrency(this Dictionary<string, RuneProgress> unlocked, string runeId, int value)
        {
            // Does nothing for a rune without an entry; it does not create one.
            if (unlocked.TryGetValue(runeId, out var p)) p.Currency = Math.Max(0, value);
        }

        /// <summary>Adds to currency (clamped to 0..∞). Returns true if the rune was known.</summary>
        public static bool AddCurrency(this Dictionary<string, RuneProgress> unlocked, string runeId, int amount)
        {
            if (unlocked.TryGetValue(runeId, out var p))
            {
                // Negative amounts can lower the balance but never below 0; the call still returns
                // true.
                p.Currency = Math.Max(0, p.Currency + amount);
                return true;
            }
            return false;
        }

        /// <summary>Attempts to spend currency. Returns false when the balance is insufficient or the rune is unknown.</summary>
        public static bool TrySpendCurrency(this Dictionary<string, RuneProgress> unlocked, string runeId, int cost)
        {
            if (!unlocked.TryGetValue(runeId, out var p)) return false;
            // A negative cost passes this check and raises the balance.
            if (p.Currency < cost) return false;
            p.Currency -= cost;
            return true;
        }
    }
}
