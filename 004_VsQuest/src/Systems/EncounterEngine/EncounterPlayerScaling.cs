/*
 * Computes multipliers from party size: one for entity count and one for health whose per-player
 * bonus, threshold and cap depend on the category. Each grows linearly for every player beyond its
 * threshold, is capped, and returns 1 at or below the threshold.
 */
using System;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Player-count-aware scaling for encounters.
    /// </summary>
    public class EncounterPlayerScaling
    {
        public bool additiveHealthScaling = false;

        public float countBonusPerPlayer = 0.3f;
        public float maxCountMult = 2f;

        public float normalHealthBonusPerPlayer = 0.2f;
        public int normalHealthThresholdPlayers = 1;
        public float normalMaxHealthMult = 1.8f;

        public float minibossHealthBonusPerPlayer = 0.5f;
        public int minibossHealthThresholdPlayers = 1;
        public float minibossMaxHealthMult = 3f;

        public float bossHealthBonusPerPlayer = 1f;
        public int bossHealthThresholdPlayers = 1;
        public float bossMaxHealthMult = 4f;

        public float GetCountMult(int playerCount)
        {
            if (playerCount <= 1) return 1f;
            // Each player after the first adds countBonusPerPlayer. With the defaults, 3 players
            // give 1 + 0.3 * 2 = 1.6, and 5 give 2.2, capped to 2.
            float mult = 1f + countBonusPerPlayer * (playerCount - 1);
            return Math.Min(mult, maxCountMult);
        }

        public float GetHealthMult(int playerCount, string category = "normal")
        {
            float bonus;
            int threshold;
            float cap;

            // Category matching ignores case. Null or any unrecognized category uses the normal
            // values.
            switch (category?.ToLowerInvariant())
            {
                case "miniboss":
                    bonus = minibossHealthBonusPerPlayer;
                    threshold = minibossHealthThresholdPlayers;
                    cap = minibossMaxHealthMult;
                    break;
                case "boss":
                    bonus = bossHealthBonusPerPlayer;
                    threshold = bossHealthThresholdPlayers;
                    cap = bossMaxHealthMult;
                    break;
                default:
                    bonus = normalHealthBonusPerPlayer;
                    threshold = normalHealthThresholdPlayers;
                    cap = normalMaxHealthMult;
                    break;
            }

            // With the boss defaults, 3 players exceed the threshold of 1 by 2, giving 1 + 1 * 2 =
            // 3, under the cap of 4. Six players would give 6, capped to 4.
            if (playerCount <= threshold) return 1f;
            float mult = 1f + bonus * (playerCount - threshold);
            return Math.Min(mult, cap);
        }
    }
}
