/*
 * Writes and reads encounter tuning values in an entity's WatchedAttributes. Most keys take the
 * form "{prefix}:{name}", so one prefix groups one set of settings. The kill-action, regen-grace
 * and leash keys are fixed instead. Every method returns early when the entity is null. The
 * writers also skip a blank prefix, a blank value or an out-of-range number, so a skipped call
 * leaves any earlier value unchanged. The spawn-tier and spawn-time readers build the same
 * prefixed keys as their writers.
 */
using System;
using ArcanumLib.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest.Systems.EncounterEngine
{
    /// <summary>
    /// Typed write helpers for the attribute keys that behavior classes read.
    /// Encapsulates the per-attribute namespace prefix so encounter definitions
    /// don't have to be aware of the underlying key convention.
    /// </summary>
    public static class EncounterAttrWriter
    {
        /// <summary>
        /// Reads the int that SetSpawnTier stores under "{prefix}:spawnTier". It returns
        /// defaultValue when the entity, its attributes or the prefix is missing, or when the key
        /// is absent.
        /// </summary>
        public static int GetSpawnTier(Entity entity, string prefix, int defaultValue = 0)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return defaultValue;
            string key = $"{prefix}:spawnTier";
            return entity.WatchedAttributes.GetInt(key, defaultValue);
        }

        /// <summary>
        /// Reads only the prefixed key, so it cannot see a value that SetSpawnTimeHours stored
        /// under its fixed key with a null prefix.
        /// </summary>
        public static double GetSpawnTimeHours(Entity entity, string prefix, double defaultValue = 0.0)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return defaultValue;
            string key = $"{prefix}:spawnTimeHours";
            return entity.WatchedAttributes.GetDouble(key, defaultValue);
        }

        /// <summary>
        /// A zero or negative duration is ignored rather than written, so this call cannot clear a
        /// grace period that is already set.
        /// </summary>
        public static void SetRegenGraceMs(Entity entity, long ms)
        {
            if (entity?.WatchedAttributes == null || ms <= 0) return;
            entity.SetAndMarkDirty("brinevan:questtarget:regenGraceMs", ms);
        }

        /// <summary>
        /// There is no range check here, so a zero or negative multiplier is written as given.
        /// </summary>
        public static void SetAbilityCooldownMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return;
            string key = $"{prefix}:abilityCooldownMult";
            entity.SetAndMarkDirty(key, mult);
        }

        public static void SetSilenceDurationMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return;
            string key = $"{prefix}:silenceDurationMult";
            entity.SetAndMarkDirty(key, mult);
        }

        public static void SetPotionSuppressionPercent(Entity entity, float percent, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return;
            string key = $"{prefix}:potionSuppressionPercent";
            entity.SetAndMarkDirty(key, percent);
        }

        /// <summary>
        /// A blank bossKey is skipped, so an empty target id is never written under this fixed key.
        /// </summary>
        public static void SetKillActionTargetId(Entity entity, string bossKey)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(bossKey)) return;
            entity.SetAndMarkDirty("brinevan:killaction:targetid", bossKey);
        }

        /// <summary>
        /// Any tier is written, including zero and negative ones. Only a missing entity or
        /// attribute tree stops the write.
        /// </summary>
        public static void SetKillActionSpawnTier(Entity entity, int spawnTier)
        {
            if (entity?.WatchedAttributes == null) return;
            entity.SetAndMarkDirty("brinevan:killaction:spawntier", spawnTier);
        }

        /// <summary>
        /// Only a null prefix selects the fixed key. For example, prefix "boss" writes
        /// "boss:spawnTimeHours", while a null prefix writes the fixed key, which GetSpawnTimeHours
        /// never reads.
        /// </summary>
        public static void SetSpawnTimeHours(Entity entity, double totalHours, string prefix = null)
        {
            if (entity?.WatchedAttributes == null) return;
            string key = prefix != null
                ? $"{prefix}:spawnTimeHours"
                : "brinevan:bossspawnedattotalhours";
            entity.SetAndMarkDirty(key, totalHours);
        }

        public static void SetSpawnTier(Entity entity, int spawnTier, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return;
            string key = $"{prefix}:spawnTier";
            entity.SetAndMarkDirty(key, spawnTier);
        }

        /// <summary>
        /// A blank uid is skipped, which leaves any earlier summoner uid in place.
        /// </summary>
        public static void SetSummoningPlayerUid(Entity entity, string playerUid, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(playerUid)) return;
            string key = $"{prefix}:summoningPlayerUid";
            entity.SetAndMarkDirty(key, playerUid);
        }

        public static void SetSummoningQuestId(Entity entity, string questId, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || string.IsNullOrWhiteSpace(questId)) return;
            string key = $"{prefix}:summoningQuestId";
            entity.SetAndMarkDirty(key, questId);
        }

        /// <summary>
        /// Checks only the entity and the position, then hands the work to
        /// EntityBehaviorQuestTarget.SetSpawnerAnchor.
        /// </summary>
        public static void SetSpawnerAnchor(Entity entity, Vintagestory.API.MathTools.BlockPos pos)
        {
            if (entity == null || pos == null) return;
            EntityBehaviorQuestTarget.SetSpawnerAnchor(entity, pos);
        }

        /// <summary>
        /// A non-positive range is dropped, so passing zero cannot clear a leash. The out-of-combat
        /// setter below follows the same rule under its own key.
        /// </summary>
        public static void SetLeashRange(Entity entity, float range)
        {
            if (entity?.WatchedAttributes == null || range <= 0f) return;
            entity.SetAndMarkDirty("brinevan:spawner:leashRange", range);
        }

        public static void SetOutOfCombatLeashRange(Entity entity, float range)
        {
            if (entity?.WatchedAttributes == null || range <= 0f) return;
            entity.SetAndMarkDirty("brinevan:spawner:outOfCombatLeashRange", range);
        }

        /// <summary>
        /// A multiplier within 0.001 of 1.0 counts as neutral and is not written. For example,
        /// 1.0005 gives |0.0005| &lt;= 0.001 and returns, while 1.01 is stored. Passing 1.0
        /// therefore never resets an earlier non-neutral value.
        /// </summary>
        public static void SetDamageMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || Math.Abs(mult - 1.0f) <= 0.001f) return;
            string key = $"{prefix}:damageMult";
            entity.SetAndMarkDirty(key, mult);
        }

        /// <summary>
        /// Uses the same neutral band as SetDamageMult: values from 0.999 to 1.001 are skipped.
        /// </summary>
        public static void SetSpeedMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || Math.Abs(mult - 1.0f) <= 0.001f) return;
            string key = $"{prefix}:speedMult";
            entity.SetAndMarkDirty(key, mult);
        }

        public static void SetEnrageTimerSeconds(Entity entity, double seconds, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || seconds <= 0.0) return;
            string key = $"{prefix}:enrageTimerSeconds";
            entity.SetAndMarkDirty(key, seconds);
        }

        /// <summary>
        /// Non-positive multipliers are skipped, but unlike SetDamageMult, a value of 1.0 is
        /// written.
        /// </summary>
        public static void SetEnrageDamageMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || mult <= 0f) return;
            string key = $"{prefix}:enrageDamageMult";
            entity.SetAndMarkDirty(key, mult);
        }

        public static void SetEnrageSpeedMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix) || mult <= 0f) return;
            string key = $"{prefix}:enrageSpeedMult";
            entity.SetAndMarkDirty(key, mult);
        }

        /// <summary>
        /// Unlike the damage and speed setters, this writes any value, including 1.0 and
        /// non-positive ones.
        /// </summary>
        public static void SetAbilityDamageMult(Entity entity, float mult, string prefix)
        {
            if (entity?.WatchedAttributes == null || string.IsNullOrWhiteSpace(prefix)) return;
            string key = $"{prefix}:abilityDamageMult";
            entity.SetAndMarkDirty(key, mult);
        }
    }
}
