using System;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Player-count-based scaling configuration for encounters.
    /// </summary>
    public class EncounterGroupScalerConfig
    {
        /// <summary>Health bonus per player beyond threshold.</summary>
        public float healthBonusPerPlayer = 0.2f;

        /// <summary>Player count threshold before health scaling applies.</summary>
        public int healthThresholdPlayers = 1;

        /// <summary>Maximum health multiplier cap.</summary>
        public float maxHealthMult = 1.8f;

        /// <summary>Damage bonus per player beyond threshold.</summary>
        public float damageBonusPerPlayer = 0.1f;

        /// <summary>Player count threshold before damage scaling applies.</summary>
        public int damageThresholdPlayers = 2;

        /// <summary>Maximum damage multiplier cap.</summary>
        public float maxDamageMult = 1.5f;

        /// <summary>Boss health bonus per player beyond threshold.</summary>
        public float bossHealthBonusPerPlayer = 1f;

        /// <summary>Player count threshold before boss health scaling applies.</summary>
        public int bossHealthThresholdPlayers = 1;

        /// <summary>Maximum boss health multiplier cap.</summary>
        public float bossMaxHealthMult = 4f;

        /// <summary>Count bonus per extra player (e.g., 0.3 = 30% more entities per extra player).</summary>
        public float countBonusPerPlayer = 0.3f;

        /// <summary>Maximum count multiplier cap.</summary>
        public float maxCountMult = 2f;

        /// <summary>Enable gear level scaling based on player gear.</summary>
        public bool useGearLevelScaling;

        /// <summary>Health bonus per gear level above threshold.</summary>
        public float gearLevelHealthBonus = 0.05f;

        /// <summary>Gear level threshold for scaling.</summary>
        public float gearLevelThreshold;
    }

    /// <summary>
    /// Helper for calculating group-based encounter scaling.
    /// </summary>
    public class EncounterGroupScaler
    {
        /// <summary>
        /// Calculate count multiplier based on party size.
        /// </summary>
        public float GetCountMult(EncounterGroupScalerConfig config, int playerCount)
        {
            // Unlike health and damage, count scaling always starts after one player and has no
            // threshold setting.
            if (config == null || playerCount <= 1)
                return 1f;

            float mult = 1f + config.countBonusPerPlayer * (playerCount - 1);
            return Math.Min(mult, config.maxCountMult);
        }

        /// <summary>
        /// Calculate health multiplier based on party size.
        /// </summary>
        public float GetHealthMult(EncounterGroupScalerConfig config, int playerCount)
        {
            // Example with defaults: 4 players gives 1 + 0.2 * 3 = 1.6, and 6 players would give
            // 2.0 but is capped at 1.8.
            if (config == null || playerCount <= config.healthThresholdPlayers)
                return 1f;

            float mult = 1f + config.healthBonusPerPlayer * (playerCount - config.healthThresholdPlayers);
            return Math.Min(mult, config.maxHealthMult);
        }

        /// <summary>
        /// Calculate damage multiplier based on party size.
        /// </summary>
        public float GetDamageMult(EncounterGroupScalerConfig config, int playerCount)
        {
            // Damage starts only above 2 players by default. Example: 5 players gives 1 + 0.1 * 3
            // = 1.3, with a cap of 1.5.
            if (config == null || playerCount <= config.damageThresholdPlayers)
                return 1f;

            float mult = 1f + config.damageBonusPerPlayer * (playerCount - config.damageThresholdPlayers);
            return Math.Min(mult, config.maxDamageMult);
        }

        /// <summary>
        /// Calculate boss health multiplier based on party size.
        /// </summary>
        public float GetBossHealthMult(EncounterGroupScalerConfig config, int playerCount)
        {
            // Example with defaults: 3 players gives 1 + 1 * 2 = 3, capped at 4.
            if (config == null || playerCount <= config.bossHealthThresholdPlayers)
                return 1f;

            float mult = 1f + config.bossHealthBonusPerPlayer * (playerCount - config.bossHealthThresholdPlayers);
            return Math.Min(mult, config.bossMaxHealthMult);
        }

        /// <summary>
        /// Calculate gear level health bonus.
        /// </summary>
        public float GetGearLevelHealthBonus(EncounterGroupScalerConfig config, float averageGearLevel)
        {
            // Disabled or null config gives a neutral 1.
            if (config == null || !config.useGearLevelScaling)
                return 1f;

            if (averageGearLevel <= config.gearLevelThreshold)
                return 1f;

            // This bonus has no cap and grows in a straight line. Example: gear 12 with threshold
            // 10 gives 1 + 0.05 * 2 = 1.1.
            float levelsAbove = averageGearLevel - config.gearLevelThreshold;
            return 1f + config.gearLevelHealthBonus * levelsAbove;
        }

        /// <summary>
        /// Compute complete scaling result for a party.
        /// </summary>
        public EncounterScalingResult ComputeScaling(
            EncounterGroupScalerConfig config,
            int playerCount,
            float averageGearLevel = 0f)
        {
            // A null config returns all multipliers at 1 and playerCount 0.
            if (config == null)
                return new EncounterScalingResult();

            float countMult = GetCountMult(config, playerCount);
            float healthMult = GetHealthMult(config, playerCount);
            float damageMult = GetDamageMult(config, playerCount);
            float bossHealthMult = GetBossHealthMult(config, playerCount);
            float gearHealthBonus = GetGearLevelHealthBonus(config, averageGearLevel);

            // The gear bonus multiplies into both health results after their caps, so the final
            // health can exceed maxHealthMult. Damage and count are not affected by gear.
            return new EncounterScalingResult
            {
                countMult = countMult,
                healthMult = healthMult * gearHealthBonus,
                damageMult = damageMult,
                bossHealthMult = bossHealthMult * gearHealthBonus,
                playerCount = playerCount
            };
        }
    }

    /// <summary>
    /// Result of encounter scaling calculation.
    /// </summary>
    public class EncounterScalingResult
    {
        /// <summary>Multiplier for entity counts.</summary>
        public float countMult = 1f;

        /// <summary>Multiplier for entity health.</summary>
        public float healthMult = 1f;

        /// <summary>Multiplier for entity damage.</summary>
        public float damageMult = 1f;

        /// <summary>Multiplier for boss-specific health.</summary>
        public float bossHealthMult = 1f;

        /// <summary>Player count used for calculation.</summary>
        public int playerCount;
    }
}
