/*
 * Makes a server-side creature float a set height above the ground while turning to face the
 * nearest living player. It does this each game tick by steering the vertical part of the
 * creature's walk controls. Each tick it measures the height over the first solid-topped block
 * below. It then either forces a capped descent when too high, or eases a smoothed hover target
 * toward ground plus hoverHeight. The descending flag and the smoothed hoverTargetY persist
 * between ticks, so the behavior relies on being ticked repeatedly, and on death it hands the body
 * back to land physics so it falls.
 */
using System;
using ArcanumLib.Common;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;

namespace VsQuest
{
    public class EntityBehaviorScarabHover : EntityBehavior
    {
        /// <summary>
        /// Hysteresis state, set when height above ground exceeds maxHeightAboveGround and cleared
        /// only once it drops to descendToHeight or lower; with defaults 6 and 3.5, a creature at 5
        /// blocks keeps whichever mode it was already in.
        /// </summary>
        private bool descending;
        /// <summary>
        /// Smoothed vertical goal carried across ticks; the value 0 is treated as not yet set.
        /// </summary>
        private double hoverTargetY;
        private float hoverHeight = 1.5f;
        private float verticalSpeed = 0.08f;
        private float maxTargetRange = 24f;
        private int groundScanRange = 16;
        private float maxHeightAboveGround = 6f;
        private float descendToHeight = 3.5f;

        public EntityBehaviorScarabHover(Entity entity) : base(entity) { }

        public override string PropertyName() => "scarabhover";

        /// <summary>
        /// Each tuning value comes from the entity type's behavior attributes, falling back to the
        /// field default when its key is absent.
        /// </summary>
        public override void Initialize(EntityProperties properties, JsonObject typeAttributes)
        {
            base.Initialize(properties, typeAttributes);
            hoverHeight = typeAttributes["hoverHeight"].AsFloat(1.5f);
            verticalSpeed = typeAttributes["verticalSpeed"].AsFloat(0.08f);
            maxTargetRange = typeAttributes["maxTargetRange"].AsFloat(24f);
            groundScanRange = typeAttributes["groundScanRange"].AsInt(16);
            maxHeightAboveGround = typeAttributes["maxHeightAboveGround"].AsFloat(6f);
            descendToHeight = typeAttributes["descendToHeight"].AsFloat(3.5f);
        }

        public override void OnGameTick(float dt)
        {
            if (entity.Api?.IsServer() != true) return;
            if (!entity.Alive) return;
            // Only agents are steered, since the vertical push is written into the agent's
            // movement controls.
            if (!(entity is EntityAgent agent)) return;
            OnHoverTick(dt, agent);
        }

        private void OnHoverTick(float dt, EntityAgent agent)
        {
            if (entity.Api?.IsServer() != true) return;
            if (!entity.Alive) return;
            if (entity.Api is not ICoreServerAPI sapi) return;

            double groundY = FindGroundY();
            // When no ground is found within the scan, the height counts as infinite, which always
            // switches to descending.
            double heightAboveGround = double.IsNaN(groundY) ? double.PositiveInfinity : entity.Pos.Y - groundY;

            if (heightAboveGround > maxHeightAboveGround) descending = true;
            else if (heightAboveGround <= descendToHeight) descending = false;

            if (descending)
            {
                // Without ground the goal is one block below the current position, so yDelta = -1
                // * 0.8 = -0.8, which is clamped to -verticalSpeed (-0.08 by default).
                double targetDescendY = double.IsNaN(groundY) ? entity.Pos.Y - 1 : groundY + descendToHeight;
                hoverTargetY = targetDescendY;
                double yDelta = (targetDescendY - entity.Pos.Y) * 0.8;
                // Clamping to [-verticalSpeed, 0] means this branch can only sink, never lift.
                agent.Controls.WalkVector.Y = (float)Math.Max(-verticalSpeed, Math.Min(0, yDelta));
            }
            else
            {
                var player = FindNearestPlayer(sapi);
                // With no player in range, the walk vector's Y keeps whatever the previous tick
                // set.
                if (player == null) return;

                double targetY = double.IsNaN(groundY) ? entity.Pos.Y : groundY + hoverHeight;
                if (hoverTargetY == 0) hoverTargetY = entity.Pos.Y;
                // Once within 0.01 of the desired height, the goal is pinned to the current
                // smoothed value so it stops drifting.
                if (Math.Abs(targetY - entity.Pos.Y) < 0.01) targetY = hoverTargetY;
                // At dt = 0.05 the factor is 0.4, so the target closes 40% of its gap per tick; a
                // dt of 0.125 or more snaps it fully.
                double lerpFactor = Math.Min(1, dt * 8);
                hoverTargetY += (targetY - hoverTargetY) * lerpFactor;

                double yDelta = hoverTargetY - entity.Pos.Y;
                double yForce = yDelta * 0.8;

                if (yForce > verticalSpeed) yForce = verticalSpeed;
                // Downward push is capped at 60% of the upward cap, so while hovering the creature
                // sinks slower than it rises.
                if (yForce < -verticalSpeed * 0.6) yForce = -verticalSpeed * 0.6;
                agent.Controls.WalkVector.Y = (float)yForce;

                Vec3d toTarget = player.Pos.XYZ - entity.Pos.XYZ;
                // Turning is skipped when the player is almost straight above or below, where the
                // heading would be undefined.
                if (toTarget.X * toTarget.X + toTarget.Z * toTarget.Z > 0.001)
                {
                    toTarget.Normalize();
                    float targetYaw = (float)Math.Atan2(toTarget.X, toTarget.Z);
                    // Turns by the angular difference scaled by the same lerp factor, then wraps
                    // yaw within one full turn and syncs the body yaw.
                    entity.Pos.Yaw += GameMath.AngleRadDistance(entity.Pos.Yaw, targetYaw) * (float)lerpFactor;
                    entity.Pos.Yaw %= 6.2831855f;
                    agent.BodyYaw = entity.Pos.Yaw;
                }
            }
        }

        /// <summary>
        /// Scans straight down from the block at the entity's feet for groundScanRange blocks.
        /// Returns the top surface (y + 1) of the first block whose upward face is solid, or NaN
        /// when none is found.
        /// </summary>
        private double FindGroundY()
        {
            var ba = entity.World.BlockAccessor;
            int x = (int)Math.Floor(entity.Pos.X);
            int startY = (int)Math.Floor(entity.Pos.Y);
            int z = (int)Math.Floor(entity.Pos.Z);

            for (int y = startY; y > startY - groundScanRange; y--)
            {
                var block = ba.GetBlock(new BlockPos(x, y, z, entity.Pos.Dimension));
                if (block != null && block.SideSolid[BlockFacing.UP.Index])
                {
                    return y + 1;
                }
            }
            return double.NaN;
        }

        /// <summary>
        /// Returns the closest alive server player entity in the same dimension that is strictly
        /// within maxTargetRange, or null; because the comparison is strict, ties keep the first
        /// player listed.
        /// </summary>
        private EntityPlayer FindNearestPlayer(ICoreServerAPI sapi)
        {
            EntityPlayer nearest = null;
            double nearestSq = maxTargetRange * maxTargetRange;

            float maxRange = maxTargetRange;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, maxRange, maxRange))
            {
                if (player is not IServerPlayer sp)
                {
                    continue;
                }

                var pe = sp.Entity;
                if (pe == null || !pe.Alive)
                {
                    continue;
                }

                if (pe.Pos.Dimension != entity.Pos.Dimension)
                {
                    continue;
                }

                double sq = pe.Pos.SquareDistanceTo(entity.Pos.XYZ);
                if (sq < nearestSq)
                {
                    nearestSq = sq;
                    nearest = pe;
                }
            }

            return nearest;
        }
        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            if (entity?.Pos != null)
            {
                // Switching to land habitat and removing upward motion lets the corpse fall
                // instead of staying afloat.
                entity.Properties.Habitat = EnumHabitat.Land;
                entity.Pos.Motion.Y = Math.Min(entity.Pos.Motion.Y, 0);
            }
        }
    }
}
