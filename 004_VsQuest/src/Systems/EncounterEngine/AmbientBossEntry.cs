/*
 * Defines a boss that is configured from data: its key, its entity, its timing and leash values,
 * and optional tier, challenge and reward sets. The class answers per-tier questions by looking in
 * the tier set first and falling back to the boss-level fields. It exposes itself through
 * IEncounterBossEntry by mapping that interface's variant argument onto its tier.
 */
using System;
using System.Collections.Generic;
using VsQuest.Systems.EncounterEngine.Combat;

namespace VsQuest.Systems.EncounterEngine
{
    [Serializable]
    public class BossRuneCurrency
    {
        public string runeId;
        public int amount;
    }

    [Serializable]
    public class BossReputation
    {
        public string id;
        public int amount;
        /// <summary>
        /// The scope defaults to "npc" when the data does not set it.
        /// </summary>
        public string scope = "npc";
    }

    public class AmbientBossEntry : IEncounterBossEntry
    {
        public string bossKey;
        public string entityCode;
        public string questId;
        public string nameKey;
        public string descKey;
        public double respawnInGameHours;
        public float activationRange;
        public double relocateIntervalHours;
        // Phase 2b: encounter-local idle / out-of-combat timeout for the
        // soft-soulbind release. Default 0 = inherit EncounterModeConfig value.
        public double softResetIdleHours;
        public int regenGraceMs;
        public float leashRange;
        public float outOfCombatLeashRange;
        public float yOffset;
        public string tierSetAsset;
        public AmbientTierSetDefinition tierSet;
        public string challengeSetAsset;
        public AmbientChallengeSetDefinition challengeSet;
        public string rewardTableAsset;
        public AmbientRewardTableDefinition rewardTable;
        public BossRuneCurrency runeCurrency;
        public BossReputation reputation;

        /// <summary>
        /// An explicit entityCode wins. Otherwise the code is derived from bossKey.
        /// </summary>
        public string GetEntityCode()
        {
            if (!string.IsNullOrWhiteSpace(entityCode)) return entityCode;
            return DeriveEntityCodeFromBossKey(bossKey);
        }

        public AmbientTierData GetTierData(int tier)
        {
            return tierSet?.GetTier(tier);
        }

        /// <summary>
        /// A tier-specific questId overrides the boss-level questId only when it is non-blank.
        /// </summary>
        public string GetQuestId(int tier)
        {
            var td = GetTierData(tier);
            if (td != null && !string.IsNullOrWhiteSpace(td.questId)) return td.questId;
            return questId;
        }

        /// <summary>
        /// Returns 0 when there is no tier set or no data for this tier.
        /// </summary>
        public float GetMaxHealth(int tier) => GetTierData(tier)?.maxHealth ?? 0f;

        /// <summary>
        /// Hands back a new empty list when there is nothing to return, so callers can iterate the
        /// result without a null check.
        /// </summary>
        public List<EncounterChallengeCondition> GetChallenges(int tier) =>
            GetTierData(tier)?.challenges ?? new List<EncounterChallengeCondition>();

        public bool HasTiers => tierSet != null && tierSet.tiers != null && tierSet.tiers.Count > 0;

        /// <summary>
        /// A missing tier set is allowed. A tier set that is present must pass its own validation.
        /// </summary>
        public bool IsValid()
        {
            if (string.IsNullOrWhiteSpace(bossKey)) return false;
            if (string.IsNullOrWhiteSpace(GetEntityCode())) return false;
            if (tierSet != null && !tierSet.IsValid()) return false;
            return true;
        }

        /// <summary>
        /// Keeps the first and last colon-separated segments. "a:b" is returned unchanged, a key
        /// with no colon yields null, and "mod:boss:t2" becomes "mod:t2".
        /// </summary>
        private static string DeriveEntityCodeFromBossKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key)) return null;
            var parts = key.Split(':', StringSplitOptions.None);
            if (parts.Length == 2) return key;
            if (parts.Length < 2) return null;
            return parts[0] + ":" + parts[parts.Length - 1];
        }

        string IEncounterBossEntry.BossKey => bossKey;
        string IEncounterBossEntry.GetQuestId(int variant) => GetQuestId(variant);
        List<EncounterChallengeCondition> IEncounterBossEntry.GetChallenges(int variant) => GetChallenges(variant);
        // Per-boss timeout overrides config mode value when set (>0), else falls back
        // to EncounterModeConfig.softResetIdleHours. Phase 2b.
        double IEncounterBossEntry.GetSoftResetIdleHours(object config)
        {
            // A value of 0 or below means no override. A config of any type other than
            // EncounterModeConfig also gives 0.
            if (softResetIdleHours > 0) return softResetIdleHours;
            if (config is EncounterModeConfig coreConfig) return coreConfig.softResetIdleHours;
            return 0;
        }
    }
}
