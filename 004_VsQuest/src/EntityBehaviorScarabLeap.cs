/*
 * Gives a server-side creature a periodic lunge at a nearby player, driven by its own 50 ms tick
 * listener registered in Initialize. While idle it looks for a target every checkIntervalMs. When
 * one is found, StartLeap freezes the AI, switches habitat to air, faces the target, plays a sound
 * and starts the run animation. ContinueLeap then runs a short windup with a small upward drift,
 * followed by a timed dash that writes motion toward the target each tick. StopLeap ends the leap,
 * restores the saved habitat, zeroes motion and schedules the next check after the cooldown; death
 * and despawn call it and remove the listener.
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
    public class EntityBehaviorScarabLeap : EntityBehavior
    {
        /// <summary>
        /// Chooses between the idle search and ContinueLeap on each tick; StopLeap is the only
        /// place that clears it.
        /// </summary>
        private bool isLeaping;
        /// <summary>
        /// These times are in milliseconds on the world's elapsed-time clock.
        /// </summary>
        private long nextCheckMs;
        private long leapEndMs;
        private long windupEndMs;
        private EntityPlayer targetEntity;
        /// <summary>
        /// Zero means no listener is registered.
        /// </summary>
        private long tickListenerId;
        private double leapYaw;
        /// <summary>
        /// Habitat in effect before the leap, restored by StopLeap.
        /// </summary>
        private EnumHabitat originalHabitat;
        private float cooldownMs = 6000f;
        private float windupMs = 500f;
        private float dashMs = 900f;
        private float dashSpeed = 0.22f;
        private float liftStrength = 0.18f;
        private float minRange = 3f;
        private float maxRange = 18f;
        private int checkIntervalMs = 250;
        private string sound = "game:sounds/creature/locust/hurt";
        private float yAimFactor = 0.5f;
        private float yAimMax = 0.25f;

        public EntityBehaviorScarabLeap(Entity entity) : base(entity) { }

        public override string PropertyName() => "scarableap";

        public override void Initialize(EntityProperties properties, JsonObject typeAttributes)
        {
            base.Initialize(properties, typeAttributes);
            cooldownMs = typeAttributes["cooldownMs"].AsFloat(6000f);
            windupMs = typeAttributes["windupMs"].AsFloat(500f);
            dashMs = typeAttributes["dashMs"].AsFloat(900f);
            dashSpeed = typeAttributes["dashSpeed"].AsFloat(0.22f);
            liftStrength = typeAttributes["liftStrength"].AsFloat(0.18f);
            minRange = typeAttributes["minRange"].AsFloat(3f);
            maxRange = typeAttributes["maxRange"].AsFloat(18f);
            checkIntervalMs = typeAttributes["checkIntervalMs"].AsInt(250);
            sound = typeAttributes["sound"].AsString("game:sounds/creature/locust/hurt");
            yAimFactor = typeAttributes["yAimFactor"].AsFloat(0.5f);
            yAimMax = typeAttributes["yAimMax"].AsFloat(0.25f);
            // Registered only on the server, so client-side instances never run the leap.
            if (entity.Api?.IsServer() == true)
            {
                tickListenerId = entity.World.RegisterGameTickListener(OnLeapTick, 50);
            }
        }

        private void OnLeapTick(float dt)
        {
            if (entity?.Api?.IsServer() != true) return;
            if (!entity.Alive)
            {
                StopLeap();
                return;
            }
            if (entity.Api is not ICoreServerAPI sapi) return;

            long now = sapi.World.ElapsedMilliseconds;
            if (isLeaping)
            {
                ContinueLeap(now);
                return;
            }

            if (now < nextCheckMs) return;
            // Searches are throttled, so with the default 250 ms there are at most four target
            // searches per second while idle.
            nextCheckMs = now + checkIntervalMs;

            targetEntity = FindValidTarget(sapi);
            if (targetEntity == null) return;

            StartLeap(sapi, now);
        }

        private void StartLeap(ICoreServerAPI sapi, long now)
        {
            isLeaping = true;
            // For example, at now = 10000 with defaults, windup ends at 10500 and the dash must
            // end by 11400.
            windupEndMs = now + (long)windupMs;
            leapEndMs = windupEndMs + (long)dashMs;
            originalHabitat = entity.Properties.Habitat;

            // Air habitat holds for the whole leap and is put back in StopLeap.
            entity.Properties.Habitat = EnumHabitat.Air;
            entity.StopAiAndFreeze();

            Vec3d toTarget = targetEntity.Pos.XYZ - entity.Pos.XYZ;
            // The vertical difference is dropped so the initial facing depends only on horizontal
            // direction.
            toTarget.Y = 0;
            if (toTarget.X * toTarget.X + toTarget.Z * toTarget.Z > 0.001)
            {
                toTarget.Normalize();
                leapYaw = Math.Atan2(toTarget.X, toTarget.Z);
                entity.Pos.Yaw = (float)leapYaw;
                if (entity is EntityAgent agent)
                {
                    agent.BodyYaw = entity.Pos.Yaw;
                }
            }

            BossEffectPlayer.PlaySound(sapi, entity, sound, 24f, 0.35f);

            if (entity.AnimManager != null)
            {
                entity.AnimManager.StartAnimation("run");
            }
        }

        private void ContinueLeap(long now)
        {
            if (now < windupEndMs)
            {
                // During windup only a small constant upward motion is applied, and the facing set
                // in StartLeap is kept.
                entity.Pos.Motion.Y = 0.05f;
                return;
            }

            // The leap ends at the deadline, or as soon as the target is gone, dead or in another
            // dimension.
            if (now >= leapEndMs || targetEntity == null || !targetEntity.Alive || targetEntity.Pos.Dimension != entity.Pos.Dimension)
            {
                StopLeap();
                return;
            }

            Vec3d toTarget = targetEntity.Pos.XYZ - entity.Pos.XYZ;
            double horizontal = Math.Sqrt(toTarget.X * toTarget.X + toTarget.Z * toTarget.Z);
            // Getting within half a block horizontally counts as reaching the target.
            if (horizontal < 0.5)
            {
                StopLeap();
                return;
            }

            // Vertical aim is scaled and clamped before normalizing: a target 2 blocks higher
            // gives 2 * 0.5 = 1, which is clamped to 0.25 by default. Because Y is kept when
            // normalizing, the horizontal parts shrink slightly.
            toTarget.Y = Math.Clamp(toTarget.Y * yAimFactor, -yAimMax, yAimMax);
            if (horizontal > 0.001)
            {
                toTarget.Normalize();
            }

            leapYaw = Math.Atan2(toTarget.X, toTarget.Z);
            entity.Pos.Yaw = (float)leapYaw;
            if (entity is EntityAgent agent)
            {
                agent.BodyYaw = entity.Pos.Yaw;
            }

            entity.Pos.Motion.X = toTarget.X * dashSpeed;
            // Lift is added on top of the aimed vertical speed. With toTarget (4, 0.25, 0)
            // normalized to about (0.998, 0.062, 0), motion becomes about (0.220, 0.194, 0) with
            // defaults.
            entity.Pos.Motion.Y = (toTarget.Y * dashSpeed) + liftStrength;
            entity.Pos.Motion.Z = toTarget.Z * dashSpeed;
        }

        private void StopLeap()
        {
            // This guard means repeated calls, such as death followed by despawn, leave the
            // cooldown and habitat untouched.
            if (!isLeaping) return;
            isLeaping = false;
            targetEntity = null;
            // The cooldown counts from when the leap stops, not when it started; a leap ending at
            // 11400 with the default 6000 ms allows the next search at 17400.
            nextCheckMs = entity.World.ElapsedMilliseconds + (long)cooldownMs;
            entity.Properties.Habitat = originalHabitat;
            // Zeroing motion keeps the dash velocity from carrying on past the end of the leap.
            entity.Pos.Motion.Set(0, 0, 0);
            if (entity.AnimManager != null)
            {
                entity.AnimManager.StopAnimation("run");
            }
        }

        /// <summary>
        /// Picks the closest alive server player in the same dimension whose squared distance lies
        /// within [minRange², maxRange²] inclusive. Players nearer than minRange are ignored, and
        /// ties keep the first one listed.
        /// </summary>
        private EntityPlayer FindValidTarget(ICoreServerAPI sapi)
        {
            EntityPlayer best = null;
            double bestDistance = double.MaxValue;
            double minSq = minRange * minRange;
            double maxSq = maxRange * maxRange;

            float maxRangeF = maxRange;
            foreach (var player in BossBehaviorUtils.GetOnlinePlayersAround(sapi, entity.Pos.XYZ, maxRangeF, maxRangeF))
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
                if (sq < minSq || sq > maxSq || sq >= bestDistance) continue;

                bestDistance = sq;
                best = pe;
            }

            return best;
        }

        public override void OnEntityDespawn(EntityDespawnData despawn)
        {
            base.OnEntityDespawn(despawn);
            StopLeap();
            if (tickListenerId != 0 && entity.World != null)
            {
                entity.World.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
        }

        public override void OnEntityDeath(DamageSource damageSourceForDeath)
        {
            base.OnEntityDeath(damageSourceForDeath);
            StopLeap();
            if (entity?.Pos != null)
            {
                // This runs after StopLeap, so the restored habitat is overridden by land and
                // upward motion is removed, letting the body fall.
                entity.Properties.Habitat = EnumHabitat.Land;
                entity.Pos.Motion.Y = Math.Min(entity.Pos.Motion.Y, 0);
            }
            // Unregistering ends the 50 ms ticks for this entity, and resetting the id to zero
            // stops the despawn path from unregistering a second time.
            if (tickListenerId != 0 && entity.World != null)
            {
                entity.World.UnregisterGameTickListener(tickListenerId);
                tickListenerId = 0;
            }
        }
    }
}
