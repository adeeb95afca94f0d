/*
 * Keeps one fight instance per quest and player in a dictionary keyed "questId#playerUid", with
 * keys compared without regard to case. GetOrCreate builds an instance through the overridable
 * CreateInstance only when its key is absent, and returns the stored one otherwise. The query
 * helpers filter entries by the key's prefix or suffix or by the instance's BossKey. The Has*
 * checks read each instance's Started, Finished and SoftResetted flags. Entries stay until Remove
 * or Clear drops them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VsQuest.Systems.EncounterEngine.Combat;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine.Combat
{
    /// <summary>
    /// Verwaltung von einem FightInstance pro Spieler
    /// Key: QuestId + PlayerUid
    /// </summary>
    public class EncounterFightInstanceManager
    {
        private readonly ICoreServerAPI sapi;
        /// <summary>
        /// The case-insensitive comparer makes "Quest1#Abc" and "quest1#abc" the same entry.
        /// </summary>
        private readonly Dictionary<string, EncounterFightInstance> instances
            = new Dictionary<string, EncounterFightInstance>(StringComparer.OrdinalIgnoreCase);

        public EncounterFightInstanceManager(ICoreServerAPI sapi)
        {
            this.sapi = sapi;
        }

        /// <summary>
        /// Factory-Methode.
        /// </summary>
        protected virtual EncounterFightInstance CreateInstance(string questId, string playerUid, string bossKey, int variant)
        {
            return new EncounterFightInstance(questId, playerUid, bossKey, variant, sapi);
        }

        private static string BuildKey(string questId, string playerUid)
        {
            // Example: quest "q1" and player "abc" give the key "q1#abc", which the prefix and
            // suffix filters below depend on.
            return $"{questId}#{playerUid}";
        }

        /// <summary>
        /// Holt einen bestehenden Fight oder erstellt einen neuen Fight
        /// </summary>
        public virtual EncounterFightInstance GetOrCreate(string questId, string playerUid, string bossKey, int variant)
        {
            // A blank quest or player id yields null and stores nothing.
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(playerUid))
                return null;

            string key = BuildKey(questId, playerUid);

            // bossKey and variant are used only when the entry is first created, so a later call
            // with other values still returns the first instance unchanged.
            if (!instances.TryGetValue(key, out var inst))
            {
                inst = CreateInstance(questId, playerUid, bossKey, variant);
                instances[key] = inst;
            }

            return inst;
        }

        public virtual EncounterFightInstance TryGet(string questId, string playerUid)
        {
            if (string.IsNullOrWhiteSpace(questId) || string.IsNullOrWhiteSpace(playerUid))
                return null;

            return instances.TryGetValue(BuildKey(questId, playerUid), out var inst) ? inst : null;
        }

        public void Remove(string questId, string playerUid)
        {
            // A key that is not present leaves the dictionary unchanged.
            instances.Remove(BuildKey(questId, playerUid));
        }

        public IEnumerable<EncounterFightInstance> GetAll()
        {
            // This is the live value collection, so adding or removing entries while a caller
            // enumerates it throws InvalidOperationException.
            return instances.Values;
        }

        public IEnumerable<EncounterFightInstance> GetAllForPlayer(string playerUid)
        {
            if (string.IsNullOrWhiteSpace(playerUid))
                return Enumerable.Empty<EncounterFightInstance>();

            // For player "abc" the suffix is "#abc", so "q1#abc" matches and "q1#xabc" does not.
            string suffix = "#" + playerUid;
            // The query is lazy and reads the dictionary only when enumerated.
            return instances
                .Where(kvp => kvp.Key.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Value);
        }

        public IEnumerable<EncounterFightInstance> GetAllForBossKey(string bossKey)
        {
            if (string.IsNullOrWhiteSpace(bossKey))
                return Enumerable.Empty<EncounterFightInstance>();

            return instances.Values.Where(i => string.Equals(i.BossKey, bossKey, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerable<EncounterFightInstance> GetAllForQuestId(string questId)
        {
            if (string.IsNullOrWhiteSpace(questId))
                return Enumerable.Empty<EncounterFightInstance>();

            // For quest "q1" the prefix is "q1#", which keeps "q10#abc" from matching.
            string prefix = questId + "#";
            return instances
                .Where(kvp => kvp.Key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                .Select(kvp => kvp.Value);
        }

        public bool HasAnyActiveFight()
        {
            foreach (var inst in instances.Values)
            {
                // A fight counts as active only when it has started and has not yet finished.
                if (inst.Started && !inst.Finished)
                    return true;
            }

            return false;
        }

        public bool HasActiveFightForPlayer(string playerUid)
        {
            foreach (var inst in GetAllForPlayer(playerUid))
            {
                if (inst.Started && !inst.Finished)
                    return true;
            }

            return false;
        }

        public bool HasFinishedFightForPlayer(string playerUid)
        {
            foreach (var inst in GetAllForPlayer(playerUid))
            {
                // A finished fight that was soft-reset does not count as finished here.
                if (inst.Finished && !inst.SoftResetted)
                    return true;
            }

            return false;
        }

        public bool HasFinishedFightForPlayerAndVariant(string playerUid, int variant)
        {
            foreach (var inst in GetAllForPlayer(playerUid))
            {
                // Same test as above, limited to instances created with the given variant.
                if (inst.Finished && !inst.SoftResetted && inst.Variant == variant)
                    return true;
            }

            return false;
        }

        public void Clear()
        {
            instances.Clear();
        }
    }
}
