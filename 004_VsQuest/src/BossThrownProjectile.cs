/*
 * Holds the mutable state of a boss projectile and four factory methods that fill it for plain,
 * wave, homing and mortar shots. Every factory clones the start point into startPos, stores the
 * range already squared, and stamps the spawn time and stage index; they differ only in which mode
 * flags they set and whether position is copied.
 */
using ArcanumLib.Common;
using ArcanumLib.Particles;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace VsQuest
{
    // Projectile data structure — fields are assigned at creation sites below.
    internal class Projectile
    {
        /// <summary>
        /// position is the point that moves; startPos is always a clone, so it keeps the origin
        /// even when position shares the caller's vector.
        /// </summary>
        public Vec3d position, direction, startPos, landingTarget;
        public float speed, hitRadius, damage;
        public int damageTier;
        /// <summary>
        /// Squared so distance checks can compare without a square root; a range of 20 is stored as
        /// 400.
        /// </summary>
        public double maxRangeSq;
        public string variant;
        public int dim;
        /// <summary>
        /// Only Create can set isSpiral, only CreateHoming sets isHoming and only CreateMortar sets
        /// isMortar, so at most one mode is on.
        /// </summary>
        public bool isSpiral = false;
        public bool isHoming = false;
        public bool isMortar = false;
        public float homingTurnRad = 0f;
        public float mortarFlightSec = 0f;
        public string? targetUid = null;
        /// <summary>
        /// No factory sets lastUpdateMs, so it starts at 0.
        /// </summary>
        public long spawnedAtMs, lastUpdateMs;
        public int stageIndex;
    }

    // Projectile factory methods.
    internal static class ProjectileFactory
    {
        /// <summary>
        /// position keeps the caller's Vec3d instance itself; a null startPos leaves both position
        /// and startPos null through the ?. operator.
        /// </summary>
        public static Projectile Create(Vec3d startPos, Vec3d direction, int stageIndex,
            string variant, float speed, float hitRadius, float maxRange, float damage, int damageTier, int dim, long nowMs, bool isSpiral = false)
        {
            return new Projectile
            {
                position = startPos, direction = direction, startPos = startPos?.Clone(),
                speed = speed, hitRadius = hitRadius, maxRangeSq = maxRange * maxRange,
                damage = damage, damageTier = damageTier, variant = variant, dim = dim,
                isSpiral = isSpiral, spawnedAtMs = nowMs, stageIndex = stageIndex
            };
        }

        /// <summary>
        /// Unlike Create, position is cloned too, so each wave projectile moves its own vector and
        /// isSpiral stays false.
        /// </summary>
        public static Projectile CreateWave(Vec3d startPos, Vec3d direction, int stageIndex,
            string variant, float speed, float hitRadius, float maxRange, float damage, int damageTier, int dim, long nowMs)
        {
            return new Projectile
            {
                position = startPos?.Clone(), direction = direction, startPos = startPos?.Clone(),
                speed = speed, hitRadius = hitRadius, maxRangeSq = maxRange * maxRange,
                damage = damage, damageTier = damageTier, variant = variant, dim = dim,
                spawnedAtMs = nowMs, stageIndex = stageIndex
            };
        }

        /// <summary>
        /// Adds the turn rate and the UID of the player to follow; all other fields match Create.
        /// </summary>
        public static Projectile CreateHoming(Vec3d startPos, Vec3d direction, int stageIndex,
            string variant, float speed, float hitRadius, float maxRange, float damage, int damageTier, int dim, long nowMs,
            float homingTurnRad, string targetUid)
        {
            return new Projectile
            {
                position = startPos, direction = direction, startPos = startPos?.Clone(),
                speed = speed, hitRadius = hitRadius, maxRangeSq = maxRange * maxRange,
                damage = damage, damageTier = damageTier, variant = variant, dim = dim,
                isHoming = true, homingTurnRad = homingTurnRad, targetUid = targetUid,
                spawnedAtMs = nowMs, stageIndex = stageIndex
            };
        }

        /// <summary>
        /// direction is fixed to straight up whatever the landing point; landingTarget holds the
        /// destination and flight time defaults to 1.5 seconds.
        /// </summary>
        public static Projectile CreateMortar(Vec3d startPos, Vec3d landingTarget, int stageIndex,
            string variant, float speed, float hitRadius, float maxRange, float damage, int damageTier, int dim, long nowMs,
            float mortarFlightSec = 1.5f)
        {
            return new Projectile
            {
                position = startPos, direction = new Vec3d(0, 1, 0), startPos = startPos?.Clone(),
                landingTarget = landingTarget, speed = speed, hitRadius = hitRadius,
                maxRangeSq = maxRange * maxRange, damage = damage, damageTier = damageTier, variant = variant, dim = dim,
                isMortar = true, mortarFlightSec = mortarFlightSec,
                spawnedAtMs = nowMs, stageIndex = stageIndex
            };
        }
    }
}
