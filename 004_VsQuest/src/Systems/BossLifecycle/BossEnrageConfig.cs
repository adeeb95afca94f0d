namespace VsQuest.Systems.BossLifecycle
{
    /// <summary>
    /// Configuration for boss enrage mechanics.
    /// Bosses become more aggressive at low HP or after fighting too long.
    /// </summary>
    public class BossEnrageConfig
    {
        /// <summary>
        /// HP threshold for enrage (0-1). Boss enrages when HP falls below this.
        /// Default: 0 (disabled)
        /// Set to 0 to disable HP-based enrage.
        /// </summary>
        public float hpThreshold = 0f;

        /// <summary>
        /// Time limit in seconds before boss enrages.
        /// Default: 0 (disabled)
        /// Set to e.g. 300 for 5-minute enrage timer.
        /// </summary>
        public double timeLimitSeconds = 0;

        /// <summary>
        /// Effect spawned on enrage (particle effect code).
        /// </summary>
        public string enrageEffect = null;

        /// <summary>
        /// Sound played on enrage.
        /// </summary>
        public string enrageSound = null;

        /// <summary>
        /// Chat message shown on enrage.
        /// </summary>
        public string enrageChatKey = null;

        /// <summary>
        /// Enrage damage multiplier (1.5 = 50% more damage).
        /// </summary>
        public float enrageDamageMult = 2.0f;

        /// <summary>
        /// Enrage speed multiplier (1.5 = 50% faster).
        /// </summary>
        public float enrageSpeedMult = 1.5f;

        /// <summary>
        /// A value of 1.0 leaves attack speed unchanged when enraged, unlike the damage and
        /// movement multipliers.
        /// </summary>
        public float enrageAttackSpeedMult = 1.0f;

        /// <summary>
        /// Enrage effect particle color (ARGB).
        /// </summary>
        public int enrageParticleColor = unchecked((int)0xFFFF4444);

        /// <summary>
        /// Whether any enrage trigger is configured.
        /// </summary>
        public bool HasEnrage => hpThreshold > 0f || timeLimitSeconds > 0;

        /// <summary>
        /// Check if boss should enrage based on current conditions.
        /// </summary>
        public bool ShouldEnrage(float hpPercent, double elapsedSeconds)
        {
            if (!HasEnrage) return false;

            // HP-based enrage: hpPercent runs 0-100, the threshold 0-1
            if (hpThreshold > 0f && hpPercent <= hpThreshold * 100f)
                return true;

            // Time-based enrage
            if (timeLimitSeconds > 0 && elapsedSeconds >= timeLimitSeconds)
                return true;

            return false;
        }
    }
}
