using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using VsQuest.Constants;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Identifier constants for properties written onto spawned boss entities. Each entry that drives
    /// modal gameplay sits under the shared <see cref="DefaultPrefix"/> namespace so multiple encounter
    /// systems can be active on the same entity without collisions. <see cref="IBossSpawnStrategy.Mode"/>
    /// is the source of truth for the mode segment.
    /// <para>
    /// The trial boss <c>.json</c> uses these as <c>customAi</c> keys; each has an explicit
    /// nested path matching this root (e.g.
    /// <c>brinevan:bossmechanic:legacystats:spawnTime</c>). Keep any ID changes
    /// there in sync with these constants.
    /// </para>
    /// </summary>
    public static class EncounterAttrKeys
    {
        /// <summary>
        /// Attribute key used to record which Killing Action set the primary boss was spawned into. While this
        /// attribute is present, the entity holds a farm()-style AI goal and ignores player targets.
        /// </summary>
        public const string KillActionTargetId = "brinevan:killaction:targetid";

        /// <summary>
        /// Shares the "brinevan:killaction:" namespace with KillActionTargetId.
        /// </summary>
        public const string KillActionSpawnTier = "brinevan:killaction:spawntier";

        /// <summary>
        /// This is a different key from CombatConstants.SpawnedAtTotalHoursKey.
        /// </summary>
        public const string BossSpawnedAtTotalHours = "brinevan:bossspawnedattotalhours";

        public const string DefaultPrefix = "brinevan:ambient";

        /// <summary>
        /// Suffixes are case-sensitive camelCase and must match the keys in the boss JSON exactly.
        /// </summary>
        public const string SpawnTierSuffix = "spawnTier";
        public const string SpawnTimeHoursSuffix = "spawnTimeHours";
        public const string SummoningPlayerUidSuffix = "summoningPlayerUid";
        public const string SummoningQuestIdSuffix = "summoningQuestId";
        public const string DamageMultSuffix = "damageMult";
        public const string SpeedMultSuffix = "speedMult";
        public const string EnrageTimerSecondsSuffix = "enrageTimerSeconds";
        public const string EnrageDamageMultSuffix = "enrageDamageMult";
        public const string EnrageSpeedMultSuffix = "enrageSpeedMult";
        public const string AbilityDamageMultSuffix = "abilityDamageMult";
        public const string AbilityCooldownMultSuffix = "abilityCooldownMult";
        /// <summary>
        /// The value ends in "Percent", unlike the "Mult" suffixes around it.
        /// </summary>
        public const string PotionSuppressionSuffix = "potionSuppressionPercent";
        public const string SilenceDurationMultSuffix = "silenceDurationMult";
    }
}
