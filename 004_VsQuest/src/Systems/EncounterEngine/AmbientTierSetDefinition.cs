/*
 * Holds the per-tier data for ambient encounters. A tier set maps tier numbers to tier data, and a
 * set is valid only if tier 1 exists, every key is at least 1 and every entry has a quest id and
 * positive health. Trigger actions pair an event name with lists of conditions and actions.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    // Data kept in separate files so the AmbientEncounterSystem runtime stays navigable.

    public class AmbientTierData
    {
        public string questId;
        public float maxHealth = 300f;
        public float damageMult = 1f;
        public float speedMult = 1f;
        public int enrageTimerSeconds = 240;
        public float potionSuppressionPercent = -1f;
        public float silenceDurationMult = -1f;
        public float enrageDamageMult = 0f;
        public float enrageSpeedMult = 0f;
        public float abilityDamageMult = 0f;
        public float abilityCooldownMult = 0f;
        public List<EncounterChallengeCondition> challenges = new List<EncounterChallengeCondition>();
        public List<EncounterDropDefinition> dropItems = new List<EncounterDropDefinition>();

        /// <summary>
        /// A tier counts as usable only with a non-blank questId and a maxHealth above zero; the
        /// multipliers and timers are not checked here.
        /// </summary>
        public bool IsValid()
        {
            return !string.IsNullOrWhiteSpace(questId) && maxHealth > 0f;
        }
    }

    public class AmbientTierSetDefinition
    {
        public Dictionary<int, AmbientTierData> tiers = new Dictionary<int, AmbientTierData>();

        public bool IsValid()
        {
            if (tiers == null || tiers.Count == 0) return false;
            // Tier 1 is required, so a set keyed only {2, 3} fails even when every entry in it is
            // valid.
            if (!tiers.ContainsKey(1)) return false;
            foreach (var kvp in tiers)
            {
                if (kvp.Key < 1) return false;
                if (kvp.Value == null || !kvp.Value.IsValid()) return false;
            }
            return true;
        }

        public AmbientTierData GetTier(int tier)
        {
            if (tiers == null) return null;
            // A missing tier gives null, not the nearest lower tier, so callers must handle tiers
            // that are absent.
            return tiers.TryGetValue(tier, out var data) ? data : null;
        }
    }

    public class AmbientTriggerActionDefinition
    {
        public string eventName;
        public List<AmbientConditionDefinition> conditions = new List<AmbientConditionDefinition>();
        public List<ActionWithArgs> actions = new List<ActionWithArgs>();
    }
}
