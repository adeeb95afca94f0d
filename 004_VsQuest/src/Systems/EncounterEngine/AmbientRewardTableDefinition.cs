/*
 * Maps variants to base and challenge reward amounts and holds a list of drop definitions.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    public class AmbientRewardTableDefinition
    {
        public Dictionary<int, int> baseRewards = new Dictionary<int, int>();
        public Dictionary<int, int> challengeRewards = new Dictionary<int, int>();
        public List<EncounterDropDefinition> drops = new();

        /// <summary>
        /// Lookup order is the variant's own entry, then variant 1, then 20. For example, {1: 30}
        /// gives 30 for variant 3, and an empty or null map gives 20.
        /// </summary>
        public int GetBaseReward(int variant)
        {
            if (baseRewards != null && baseRewards.TryGetValue(variant, out var amount)) return amount;
            if (baseRewards != null && baseRewards.TryGetValue(1, out var fallback)) return fallback;
            return 20;
        }

        public int GetChallengeReward(int variant)
        {
            if (challengeRewards != null && challengeRewards.TryGetValue(variant, out var amount)) return amount;
            if (challengeRewards != null && challengeRewards.TryGetValue(1, out var fallback)) return fallback;
            // The same fallback chain applies here, with 12 as the last default.
            return 12;
        }
    }
}
