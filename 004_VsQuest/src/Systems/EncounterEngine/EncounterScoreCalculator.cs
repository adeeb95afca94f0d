using System;
using System.Collections.Generic;
using Vintagestory.API.Server;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Score configuration for reputation calculation.
    /// </summary>
    public class EncounterScoreConfig
    {
        public int baseScore = 1000;
        public int maxTimeBonus = 500;
        public double targetTimeSeconds = 300; // 5 minutes
        public int perChallengeBonus = 200;
        public int soloBonus = 300;
        public int deathlessBonus = 250;
        public Dictionary<int, float> tierMultipliers = new Dictionary<int, float>
        {
            { 1, 1.0f },
            { 2, 1.5f },
            { 3, 2.0f }
        };

        /// <summary>
        /// Unknown tiers and a null map both fall back to 1.0, so an unconfigured tier scores
        /// unscaled rather than zero.
        /// </summary>
        public float GetTierMultiplier(int tier)
        {
            if (tierMultipliers != null && tierMultipliers.TryGetValue(tier, out var multiplier))
                return multiplier;
            return 1.0f;
        }
    }

    /// <summary>
    /// Score result with breakdown details.
    /// </summary>
    public class EncounterScoreBreakdown
    {
        public int baseScore;
        public int timeBonus;
        public int challengeBonus;
        public int soloBonus;
        public int deathlessBonus;
        public float tierMultiplier = 1.0f;
        public int tier;

        public int Total
        {
            get
            {
                // Rounding happens once after scaling; with defaults at tier 2,
                // 1000+250+200+300+250 = 2000, times 1.5 gives 3000.
                var total = baseScore + timeBonus + challengeBonus + soloBonus + deathlessBonus;
                return (int)Math.Round(total * tierMultiplier);
            }
        }
    }

    /// <summary>
    /// Calculates encounter score based on performance metrics.
    /// 
    /// Score formula:
    /// baseScore + timeBonus + challengeBonus + soloBonus + deathlessBonus
    /// 
    /// Where:
    /// - timeBonus: Linear interpolation - faster = higher bonus
    /// - challengeBonus: perChallengeBonus * completed challenges
    /// - soloBonus: flat bonus if completed solo
    /// - deathlessBonus: flat bonus if no deaths
    /// 
    /// Result is multiplied by tier multiplier.
    /// </summary>
    public class EncounterScoreCalculator
    {
        /// <summary>
        /// Calculates the final score for an encounter.
        /// </summary>
        public int CalculateScore(
            EncounterScoreConfig config,
            double elapsedSeconds,
            int completedChallenges,
            bool isSolo,
            bool isDeathless,
            int tier)
        {
            // A null config yields zero, not the base score, so callers cannot tell a missing
            // config from a worthless run.
            if (config == null)
                return 0;

            var score = config.baseScore;

            // Time bonus: faster = higher bonus
            score += CalculateTimeBonus(config, elapsedSeconds);

            // Challenge bonus
            score += CalculateChallengeBonus(config, completedChallenges);

            // Solo bonus
            score += CalculateSoloBonus(config, isSolo);

            // Deathless bonus
            score += CalculateDeathlessBonus(config, isDeathless);

            // Apply tier multiplier
            var multiplier = config.GetTierMultiplier(tier);
            // Bonuses are summed before the multiplier, so the tier scales every bonus, not just
            // the base; this matches the breakdown's Total.
            score = (int)Math.Round(score * multiplier);

            return score;
        }

        /// <summary>
        /// Calculates time bonus based on elapsed time.
        /// Uses linear interpolation: faster completion gets higher bonus.
        /// </summary>
        public int CalculateTimeBonus(EncounterScoreConfig config, double elapsedSeconds)
        {
            // A zero or negative target time or max bonus disables the time bonus entirely, which
            // also avoids dividing by zero below.
            if (config == null || config.maxTimeBonus <= 0 || config.targetTimeSeconds <= 0)
                return 0;

            // No elapsed time: give max bonus
            if (elapsedSeconds <= 0)
                return config.maxTimeBonus;

            // Linear interpolation between max bonus (at 0 seconds) and 0 (at target time)
            var ratio = 1.0 - (elapsedSeconds / config.targetTimeSeconds);
            // Clamping keeps runs slower than the target at zero bonus instead of going negative;
            // with defaults, 150s gives ratio 0.5 and 250 points, and 400s gives 0.
            ratio = Math.Max(0, Math.Min(1, ratio));

            return (int)Math.Round(config.maxTimeBonus * ratio);
        }

        /// <summary>
        /// Calculates bonus for completed challenges.
        /// </summary>
        public int CalculateChallengeBonus(EncounterScoreConfig config, int completedChallenges)
        {
            // Negative challenge counts give zero rather than subtracting points.
            if (config == null || completedChallenges <= 0)
                return 0;

            return config.perChallengeBonus * completedChallenges;
        }

        /// <summary>
        /// Calculates solo bonus.
        /// </summary>
        public int CalculateSoloBonus(EncounterScoreConfig config, bool isSolo)
        {
            if (config == null || !isSolo)
                return 0;

            return config.soloBonus;
        }

        /// <summary>
        /// Calculates deathless bonus.
        /// </summary>
        public int CalculateDeathlessBonus(EncounterScoreConfig config, bool isDeathless)
        {
            if (config == null || !isDeathless)
                return 0;

            return config.deathlessBonus;
        }

        /// <summary>
        /// Gets detailed breakdown of score calculation.
        /// </summary>
        public EncounterScoreBreakdown CalculateBreakdown(
            EncounterScoreConfig config,
            double elapsedSeconds,
            int completedChallenges,
            bool isSolo,
            bool isDeathless,
            int tier)
        {
            // This returns a zeroed breakdown with multiplier 1.0, so its Total is 0, consistent
            // with CalculateScore on a null config.
            if (config == null)
                return new EncounterScoreBreakdown();

            return new EncounterScoreBreakdown
            {
                baseScore = config.baseScore,
                timeBonus = CalculateTimeBonus(config, elapsedSeconds),
                challengeBonus = CalculateChallengeBonus(config, completedChallenges),
                soloBonus = CalculateSoloBonus(config, isSolo),
                deathlessBonus = CalculateDeathlessBonus(config, isDeathless),
                tierMultiplier = config.GetTierMultiplier(tier),
                tier = tier
            };
        }
    }
}
