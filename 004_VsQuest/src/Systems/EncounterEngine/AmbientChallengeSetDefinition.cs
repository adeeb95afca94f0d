/*
 * Configures how challenges are chosen for a boss: a pool to roll from, fixed challenges, and a
 * roll count that can be overridden per tier.
 */
using System.Collections.Generic;

namespace VsQuest.Systems.EncounterEngine
{
    public class AmbientChallengeSetDefinition
    {
        public List<EncounterChallengeCondition> pool = new List<EncounterChallengeCondition>();
        public List<EncounterChallengeCondition> fixedChallenges = new List<EncounterChallengeCondition>();
        public Dictionary<int, int> rollCountPerTier = new Dictionary<int, int>();
        public int rollCount = 3;

        public bool IsValid()
        {
            // Only the pool and the default rollCount are checked here. Counts in rollCountPerTier
            // are not validated.
            return pool != null && rollCount >= 0;
        }

        /// <summary>
        /// For example, rollCountPerTier {3: 5} gives 5 for tier 3 and the default rollCount (3
        /// unless set) for every other tier.
        /// </summary>
        public int GetRollCount(int tier)
        {
            if (rollCountPerTier != null && rollCountPerTier.TryGetValue(tier, out var count))
                return count;
            return rollCount;
        }
    }
}
