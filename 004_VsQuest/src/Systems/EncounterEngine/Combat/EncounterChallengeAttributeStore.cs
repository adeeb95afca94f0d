/*
 * Keeps per-player encounter challenge state in the player entity's WatchedAttributes, under keys
 * shaped prefix:kind:questId. RollForQuest picks a challenge list from one of three sources, puts
 * fixed entries first, draws the rest at random, randomises minimalhits bounds and passes the
 * result to StoreRolledChallenges, which serialises each entry under an index key.
 * GetRolledChallenges and LoadPersistedStatuses read that state back. BuildStatusEntries joins the
 * two with loaded challenge definitions to produce display rows with status strings and shard
 * bonuses. ClearRolledChallenges removes the rolled list, the statuses and the fight session for
 * one quest together.
 */
using ArcanumLib.Assets;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using VsQuest.Systems.Combat;

namespace VsQuest.Systems.EncounterEngine.Combat
{
    /// <summary>
    /// Player watched-attribute store for encounter combat challenges.
    /// <para>
    /// Rolled challenges and their ChallengeStatus values are written into
    /// the player's WatchedAttributes.
    /// </para>
    /// Attribute keys (namespaced via EncounterModeConfig.watchedAttributePrefix):
    ///   "brinevan:ambient:rolledChallenges:{questId}"
    ///     → TreeAttribute { "0" → byte[] serialised EncounterChallengeCondition, ... }
    ///   "brinevan:ambient:challengeStatuses:{questId}"
    ///     → TreeAttribute { "{playerUID}:{challengeType}" → int(ChallengeStatus) }
    /// </summary>
    public static class EncounterChallengeAttributeStore
    {
        // -------------------------------------------------------------------------
        // Public static key builders
        // -------------------------------------------------------------------------

        /// <summary>Attribute key for the rolled challenge array.</summary>
        public const string RolledChallengesAttrKey   = "rolledChallenges";

        /// <summary>Attribute key for per-player/per-challenge status ints.</summary>
        public const string ChallengeStatusesAttrKey  = "challengeStatuses";

        /// <summary>
        /// Attribute key for the persisted active fight session.
        /// Cleared together with the rolled challenges.
        /// </summary>
        public const string FightSessionAttrKey = "fightSession";

        /// <summary>
        /// Attribute key flag marking that this encounter's quest was soft-reset.
        /// </summary>
        public const string SoftResettedAttrKey = "softResetted";

        /// <summary>
        /// Every key built in this class starts with this prefix. A null config, or a null prefix
        /// on it, falls back to the literal default, so both cases produce usable keys.
        /// </summary>
        public static string AttrPrefix(EncounterModeConfig modeConfig) =>
            modeConfig?.watchedAttributePrefix ?? "brinevan:ambient";

        // -------------------------------------------------------------------------
        // Challenge definition loading
        // -------------------------------------------------------------------------

        /// <summary>
        /// Loads all ChallengeDefinition wrappers from "config/challenges/**" and returns
        /// a dictionary keyed by challengeKey (ordinal, case-insensitive).
        /// </summary>
        public static Dictionary<string, ChallengeDefinition> LoadAllChallengeDefinitions(ICoreServerAPI sapi)
        {
            // The comparer is case-insensitive and the keys are also lowercased, so 'MinimalHits'
            // and 'minimalhits' land on one entry. A later definition with the same key, from any
            // wrapper, overwrites an earlier one.
            var result = new Dictionary<string, ChallengeDefinition>(StringComparer.OrdinalIgnoreCase);
            if (sapi == null) return result;

            try
            {
                // If loading throws, the catch below logs it and the method returns whatever
                // definitions were added before the failure, so the result can be partial.
                var wrappers = ModAssetLoader.LoadAll<ChallengeConfigWrapper>(sapi, "config/challenges", null);
                foreach (var wrapper in wrappers)
                {
                    // Each item's Value is the deserialised wrapper; a wrapper without a
                    // definitions list contributes nothing.
                    if (wrapper.Value?.definitions == null) continue;
                    foreach (var def in wrapper.Value.definitions)
                    {
                        // Null definitions and blank keys are dropped, since a blank key would
                        // give no usable lookup entry.
                        if (def == null || string.IsNullOrWhiteSpace(def.challengeKey)) continue;
                        result[def.challengeKey.ToLowerInvariant()] = def;
                    }
                }
            }
            catch (Exception ex)
            {
                QuestLog.Warning("encounter/combat", "[EncounterChallengeAttributeStore] Failed to load challenge definitions: {0}", ex);
            }

            return result;
        }

        // -------------------------------------------------------------------------
        // Rolled challenge storage
        // -------------------------------------------------------------------------

        /// <summary>
        /// Reads the rolled challenge array for a player+boss questId from WatchedAttributes.
        /// Returns an empty list when no rolled challenges are stored.
        /// </summary>
        public static List<EncounterChallengeCondition> GetRolledChallenges(
            IServerPlayer  player,
            string         attrPrefix,
            string         questId)
        {
            var results = new List<EncounterChallengeCondition>();
            // A null player, entity or attribute set, or a blank questId, gives an empty list
            // rather than null, so callers can test Count directly.
            if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId))
                return results;

            // This is the same key shape StoreRolledChallenges writes; for example, prefix
            // 'brinevan:ambient' and quest 'q1' give 'brinevan:ambient:rolledChallenges:q1'.
            var rollKey   = $"{attrPrefix}:{RolledChallengesAttrKey}:{questId}";
            var attrTree  = player.Entity.WatchedAttributes.GetTreeAttribute(rollKey);
            if (attrTree == null) return results;

            // Entries are read in the tree's enumeration order rather than by parsing the index
            // keys, so an index missing after a failed serialisation does not stop the read.
            foreach (var kvp in attrTree)
            {
                var bytes = attrTree.GetBytes(kvp.Key, null);
                if (bytes == null || bytes.Length == 0) continue;
                // A corrupt entry is logged and skipped, and the remaining challenges are still
                // returned.
                try
                {
                    var condition = SerializerUtil.Deserialize<EncounterChallengeCondition>(bytes);
                    if (condition != null) results.Add(condition);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterChallengeAttributeStore] Failed to deserialize rolled challenge for playerUid='{0}' questId='{1}': {2}",
                        player.PlayerUID, questId, ex);
                }
            }

            return results;
        }

        /// <summary>
        /// Writes the full rolled challenge list to the player's WatchedAttributes.
        /// Each challenge is serialised to binary and stored as an indexed byte attribute.
        /// </summary>
        public static void StoreRolledChallenges(
            IServerPlayer player,
            string        attrPrefix,
            string        questId,
            List<EncounterChallengeCondition> challenges)
        {
            // A null list leaves any stored challenges untouched, while an empty list replaces
            // them with an empty tree.
            if (player?.Entity?.WatchedAttributes == null || challenges == null) return;

            var rollKey  = $"{attrPrefix}:{RolledChallengesAttrKey}:{questId}";
            // A fresh tree replaces the whole stored list, so no entries from an earlier roll
            // survive.
            var attrTree = new Vintagestory.API.Datastructures.TreeAttribute();

            for (int i = 0; i < challenges.Count; i++)
            {
                try
                {
                    var bytes = SerializerUtil.Serialize(challenges[i]);
                    // Keys are the list index as a string ('0', '1', ...). If one entry fails to
                    // serialise, its index is simply absent from the tree.
                    attrTree.SetBytes(i.ToString(), bytes);
                }
                catch (Exception ex)
                {
                    QuestLog.Warning("encounter/combat", "[EncounterChallengeAttributeStore] Failed to serialize rolled challenge for playerUid='{0}' questId='{1}': {2}",
                        player.PlayerUID, questId, ex);
                }
            }

            // SetAttribute overwrites any tree already stored under this key.
            player.Entity.WatchedAttributes.SetAttribute(rollKey, attrTree);
            // Flagging the path includes the changed attribute in the next WatchedAttributes sync.
            player.Entity.WatchedAttributes.MarkPathDirty(rollKey);
        }

        /// <summary>
        /// Clears the rolled list, the cached statuses and the fight session for a boss quest
        /// on this player. Idempotent.
        /// </summary>
        public static void ClearRolledChallenges(
            IServerPlayer player,
            string        attrPrefix,
            string        questId)
        {
            if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId))
                return;

            // All three keys share the prefix:kind:questId shape and differ only in the middle
            // segment.
            var rollKey    = $"{attrPrefix}:{RolledChallengesAttrKey}:{questId}";
            var statusKey  = $"{attrPrefix}:{ChallengeStatusesAttrKey}:{questId}";
            var fightKey   = $"{attrPrefix}:{FightSessionAttrKey}:{questId}";
            player.Entity.WatchedAttributes.RemoveAttribute(rollKey);
            player.Entity.WatchedAttributes.RemoveAttribute(statusKey);
            player.Entity.WatchedAttributes.RemoveAttribute(fightKey);
            player.Entity.WatchedAttributes.MarkPathDirty(rollKey);
        }

        // -------------------------------------------------------------------------
        // Challenge status persistence
        // -------------------------------------------------------------------------

        /// <summary>
        /// Reads persisted challenge statuses for a player+boss quest.
        /// Returns a dictionary keyed by challengeType (case-insensitive).
        /// Missing entries default to ChallengeStatus.PendingEnd when applying.
        /// </summary>
        public static Dictionary<string, ChallengeStatus> LoadPersistedStatuses(
            IServerPlayer player,
            string        attrPrefix,
            string        questId)
        {
            var result = new Dictionary<string, ChallengeStatus>(StringComparer.OrdinalIgnoreCase);
            if (player?.Entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(questId))
                return result;

            var statusKey = $"{attrPrefix}:{ChallengeStatusesAttrKey}:{questId}";
            var attrTree  = player.Entity.WatchedAttributes.GetTreeAttribute(statusKey);
            if (attrTree == null) return result;

            // Status keys are stored as 'playerUID:challengeType'. This player's UID prefix is
            // stripped so the result is keyed by challenge type alone; for example, 'abc:nodamage'
            // becomes 'nodamage'. Keys without that prefix are kept whole.
            var prefix = player.PlayerUID + ":";
            foreach (var kvp in attrTree)
            {
                var subKey = kvp.Key;
                // GetInt returns -1 for a missing or non-int value, which is rejected along with
                // anything above 3, so only values 0 to 3 are cast to ChallengeStatus.
                var dataInt = attrTree.GetInt(subKey, -1);
                if (dataInt < 0 || dataInt > 3) continue;

                if (subKey.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    subKey = subKey[prefix.Length..];

                // A key equal to the bare prefix becomes empty after stripping and is dropped.
                if (string.IsNullOrWhiteSpace(subKey)) continue;
                // If two keys reduce to the same type, for example one prefixed and one bare, the
                // entry enumerated last wins.
                result[subKey] = (ChallengeStatus)(byte)dataInt;
            }

            return result;
        }

        // -------------------------------------------------------------------------
        // Rolling logic
        // -------------------------------------------------------------------------

        /// <summary>
        /// Rolls N challenges for a specific player against an Ambient boss entry.
        /// If fixedChallenges are present they are always included and the remaining slots
        /// are filled from the pool; otherwise N challenges are drawn from the pool.
        /// The rolled set is stored into the player's WatchedAttributes.
        /// Does nothing if the boss is not found.
        /// </summary>
        public static void RollForQuest(
            ICoreServerAPI       sapi,
            EncounterModeConfig modeConfig,
            IServerPlayer        player,
            string               questId,
            int                  variant,
            string               bossKey)
        {
            // A missing API, config, player or questId, or an unknown boss, returns without
            // storing anything, so any previously rolled set stays in place.
            if (sapi == null || modeConfig == null || player == null) return;
            if (string.IsNullOrWhiteSpace(questId)) return;

            var boss = modeConfig.FindBoss(bossKey);
            if (boss == null) return;

            List<EncounterChallengeCondition> pool = null;
            List<EncounterChallengeCondition> fixedPool = null;
            int rollCount;
            // Source precedence: a mode-level challengeSet wins outright and supplies its own roll
            // count. Otherwise the quest's customData is tried, then the boss's per-variant list,
            // with the count taken from the mode config.
            if (modeConfig.challengeSet != null)
            {
                pool = modeConfig.challengeSet.pool;
                fixedPool = modeConfig.challengeSet.fixedChallenges;
                rollCount = modeConfig.challengeSet.GetRollCount(variant);
            }
            else
            {
                var fromQuest = TryGetChallengePoolFromQuest(sapi, questId);
                if (fromQuest.HasValue)
                {
                    pool       = fromQuest.Value.pool;
                    fixedPool  = fromQuest.Value.fixedChallenges;
                }
                else
                {
                    pool = boss.GetChallenges(variant);
                }
                rollCount = modeConfig.GetRolledChallengeCount(variant);
            }

            var rolled = new List<EncounterChallengeCondition>();

            // Always include fixed challenges first
            var fixedTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (fixedPool != null)
            {
                // Fixed entries are added in their listed order and count toward rollCount. Their
                // lowercased types are recorded so the random draw cannot pick the same type
                // again.
                foreach (var c in fixedPool.Where(c => c != null && !string.IsNullOrWhiteSpace(c.type)))
                {
                    rolled.Add(c);
                    fixedTypes.Add(c.type.ToLowerInvariant());
                }
            }

            // For example, rollCount 3 with one fixed challenge leaves 2 random draws. If the
            // fixed entries already meet or exceed rollCount, remaining is zero or negative, no
            // draw happens, and all fixed entries are still kept.
            int remaining = rollCount - rolled.Count;
            if (pool != null && pool.Count > 0 && remaining > 0)
            {
                // Exclude types already in fixed so they're not duplicated
                var available = pool.Where(c => c != null && !string.IsNullOrWhiteSpace(c.type)
                                                 && !fixedTypes.Contains(c.type.ToLowerInvariant())).ToList();
                var random = sapi.World.Rand;
                // This draws without replacement: each picked entry is removed from available, so
                // one pool entry is never rolled twice. The loop stops early if the pool runs out.
                for (int i = 0; i < remaining && available.Count > 0; i++)
                {
                    var idx = random.Next(available.Count);
                    rolled.Add(available[idx]);
                    available.RemoveAt(idx);
                }
            }

            // This runs after selection, so only the chosen challenges receive randomised
            // parameters.
            RandomizeChallengeParameters(rolled, sapi.World.Rand);

            // An empty roll stores nothing and leaves whatever was stored before.
            if (rolled.Count > 0)
                StoreRolledChallenges(player, AttrPrefix(modeConfig), questId, rolled);
        }

        /// <summary>
        /// Writes into the parameters of each given condition in place; nothing is returned.
        /// </summary>
        private static void RandomizeChallengeParameters(
            List<EncounterChallengeCondition> challenges,
            Random random)
        {
            if (challenges == null || random == null) return;

            foreach (var challenge in challenges)
            {
                if (challenge == null || string.IsNullOrWhiteSpace(challenge.type) || challenge.parameters == null)
                    continue;

                // Only minimalhits challenges with integer min and max, where max > min, get a
                // value. For example, min 3 and max 6 call Next(3, 7), because the upper bound is
                // exclusive, and store one of 3 to 6 as a string under maxHits. Other types and
                // bad bounds are left unchanged.
                if (challenge.type.Equals("minimalhits", StringComparison.OrdinalIgnoreCase)
                    && challenge.parameters.TryGetValue("min", out var minStr)
                    && int.TryParse(minStr, out var minHits)
                    && challenge.parameters.TryGetValue("max", out var maxStr)
                    && int.TryParse(maxStr, out var maxHits)
                    && maxHits > minHits)
                {
                    challenge.parameters["maxHits"] = random.Next(minHits, maxHits + 1).ToString();
                }
            }
        }
        /// <summary>
        /// Returns null when the quest offers no challenge configuration, as distinct from a tuple
        /// with an empty pool, which lets RollForQuest fall back to the boss list only in the first
        /// case.
        /// </summary>
        private static (List<EncounterChallengeCondition> pool, List<EncounterChallengeCondition> fixedChallenges)? TryGetChallengePoolFromQuest(ICoreServerAPI sapi, string questId)
        {
            if (sapi == null)
                return null;

            // Any missing link (quest system, registry, quest or customData) returns null.
            var questSystem = QuestSystemCache.Get(sapi);
            if (questSystem?.QuestRegistry == null)
                return null;

            if (!questSystem.QuestRegistry.TryGetValue(questId, out var quest) || quest?.customData == null)
                return null;

            // The first customData value that is a JSON object with a challenges or
            // fixedChallenges property decides the result, and later entries are not examined.
            foreach (var entry in quest.customData)
            {
                if (entry.Value is not JObject booleanConfig)
                    continue;

                var poolToken  = booleanConfig["challenges"];
                var fixedToken = booleanConfig["fixedChallenges"];

                if (poolToken == null && fixedToken == null)
                    continue;

                var pool  = poolToken?.ToObject<List<EncounterChallengeCondition>>();
                var fixed_ = fixedToken?.ToObject<List<EncounterChallengeCondition>>();
                // A missing pool becomes an empty list so the caller can count it, while the fixed
                // list may stay null. If both tokens deserialise to null, the search continues
                // with the next entry.
                if (pool != null || fixed_ != null)
                    return (pool ?? new List<EncounterChallengeCondition>(), fixed_);
            }

            return null;
        }

        // -------------------------------------------------------------------------
        // Helpers for building UI query responses
        // -------------------------------------------------------------------------

        /// <summary>
        /// Builds the challenge status entries for a player's rolled boss challenges.
        /// Reads definitions from the loaded challenge definition map and status from attrs.
        /// </summary>
        public static List<EncounterChallengeConditionStatusEntry> BuildStatusEntries(
            EncounterModeConfig                           modeConfig,
            Dictionary<string, ChallengeDefinition>     challengeDefs,
            IServerPlayer                                player,
            string                                       questId)
        {
            var result = new List<EncounterChallengeConditionStatusEntry>();
            if (modeConfig == null || player == null || string.IsNullOrWhiteSpace(questId))
                return result;

            var prefix    = AttrPrefix(modeConfig);
            var rolled    = GetRolledChallenges(player, prefix, questId);
            // With no rolled challenges there are no rows, even when statuses are stored.
            if (rolled.Count == 0) return result;

            var statuses = LoadPersistedStatuses(player, prefix, questId);

            // Derive the challenge reward from the boss matching this quest if available
            int rewardIndex = 0;
            // The second tuple item is used as the reward index. With no matching boss, or an
            // index of 0 or less, a passed challenge earns no shards.
            var bossMatch = modeConfig.FindBossByQuestId(questId);
            if (bossMatch.HasValue) rewardIndex = bossMatch.Value.Item2;
            int challengeRewardPerCondition = rewardIndex > 0 ? modeConfig.GetChallengeReward(rewardIndex) : 0;

            foreach (var cond in rolled)
            {
                var type = cond?.type;
                if (string.IsNullOrWhiteSpace(type)) continue;

                // A challenge with no stored status is treated as PendingEnd and is reported
                // through the pending branch of the switch.
                if (!statuses.TryGetValue(type, out var dataInt))
                    dataInt = ChallengeStatus.PendingEnd;

                string statusStr;
                int bonus = 0;
                switch (dataInt)
                {
                    // Only passed challenges carry the bonus; failed, active and pending rows
                    // report 0.
                    case ChallengeStatus.Passed:   statusStr = "passed";  bonus = challengeRewardPerCondition; break;
                    case ChallengeStatus.Failed:   statusStr = "failed";  break;
                    case ChallengeStatus.OnTrack:  statusStr = "active";  break;
                    default:                       statusStr = "pending"; break;
                }

                // Resolve display name from challenge definition
                ChallengeDefinition def = null;
                // The condition's type is the lookup key. When there is no matching definition, or
                // it has no display key, the raw type is shown instead.
                challengeDefs?.TryGetValue(type, out def);

                var nameKey = def?.displayNameKey;
                if (string.IsNullOrWhiteSpace(nameKey)) nameKey = type;

                result.Add(new EncounterChallengeConditionStatusEntry
                {
                    nameKey     = nameKey,
                    status      = statusStr,
                    bonusShards = bonus,
                });
            }

            return result;
        }
    }
}
