using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace VsQuest
{
    /// <summary>
    /// Entity helpers of the boss behaviors: the tier values the encounter or ambient spawner wrote
    /// on the boss (watched attributes "brinevan:encounter:*" / "brinevan:ambient:*"), freezing and
    /// turning locks.
    /// </summary>
    public static class EntityExtensions
    {
        private static readonly string[] TierPrefixes = { "brinevan:encounter", "brinevan:ambient" };

        public static float GetTierAttributeFloat(this Entity entity, string suffix, float defaultValue = 0f)
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return defaultValue;
            foreach (var prefix in TierPrefixes)
            {
                string key = prefix + ":" + suffix;
                if (watched.HasAttribute(key)) return watched.GetFloat(key, defaultValue);
            }
            return defaultValue;
        }

        public static int GetTierAttributeInt(this Entity entity, string suffix, int defaultValue = 0)
        {
            var watched = entity?.WatchedAttributes;
            if (watched == null) return defaultValue;
            foreach (var prefix in TierPrefixes)
            {
                string key = prefix + ":" + suffix;
                if (watched.HasAttribute(key)) return watched.GetInt(key, defaultValue);
            }
            return defaultValue;
        }

        /// <summary>The summon cap scaled by the encounter's summonLimitMult, never below 1.</summary>
        public static int GetScaledSummonLimit(Entity entity, int baseLimit)
        {
            float mult = entity.GetTierAttributeFloat("summonLimitMult", 1f);
            if (mult <= 0f) mult = 1f;
            return Math.Max(1, (int)Math.Round(baseLimit * mult));
        }

        /// <summary>The entity's health tree with its current and max health; false when it has none.</summary>
        public static bool TryGetHealth(this Entity entity, out ITreeAttribute healthTree, out float current, out float max)
        {
            healthTree = entity?.WatchedAttributes?.GetTreeAttribute("health");
            current = healthTree?.GetFloat("currenthealth") ?? 0f;
            max = healthTree?.GetFloat("maxhealth") ?? 0f;
            return healthTree != null && max > 0f;
        }

        public static bool TryGetHealthFraction(this Entity entity, out float fraction)
        {
            fraction = 1f;
            if (!entity.TryGetHealth(out _, out float current, out float max)) return false;
            fraction = current / max;
            return true;
        }

        /// <summary>Health as a fraction 0..1 of max health; 1 when the entity has no health.</summary>
        public static float GetHealthPercent(this Entity entity)
            => entity.TryGetHealthFraction(out float fraction) ? fraction : 1f;

        /// <summary>Multiplies max and current health by the multiplier (base max health too).</summary>
        public static void ScaleHealth(this Entity entity, float multiplier)
        {
            if (multiplier <= 0f || !entity.TryGetHealth(out var tree, out float current, out float max)) return;
            tree.SetFloat("maxhealth", max * multiplier);
            tree.SetFloat("basemaxhealth", tree.GetFloat("basemaxhealth", max) * multiplier);
            tree.SetFloat("currenthealth", current * multiplier);
            entity.WatchedAttributes.MarkPathDirty("health");
        }

        /// <summary>
        /// False for an intermediate stage of a staged boss: one that still carries a rebirth
        /// behavior ("bossrebirth..."), whose death brings the next stage.
        /// </summary>
        public static bool IsFinalBossStage(this Entity entity)
        {
            if (entity?.SidedProperties_Behaviors == null) return true;
            foreach (var b in entity.SidedProperties_Behaviors)
                if (b != null && b.PropertyName().StartsWith("bossrebirth", StringComparison.OrdinalIgnoreCase)) return false;
            return true;
        }

        public static void UpdatePlayerWalkSpeed(this Entity entity, float minSpeed = 0f) => BossBehaviorUtils.UpdatePlayerWalkSpeed(entity, minSpeed);

        public static void StopAiAndFreeze(this Entity entity) => BossBehaviorUtils.StopAiAndFreeze(entity);

        /// <summary>Keeps the entity facing the yaw it had when the lock was first applied.</summary>
        public static void ApplyRotationLock(this Entity entity, ref bool yawLocked, ref float lockedYaw)
        {
            if (entity?.Pos == null) return;
            if (!yawLocked)
            {
                lockedYaw = entity.Pos.Yaw;
                yawLocked = true;
            }
            entity.Pos.Yaw = lockedYaw;
            if (entity.ServerPos != null) entity.ServerPos.Yaw = lockedYaw;
        }
    }
}
