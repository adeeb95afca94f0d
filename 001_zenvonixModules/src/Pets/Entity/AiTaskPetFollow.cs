/*
 * Makes a cosmetic pet follow its owner toward a moving target point: a random offset behind the
 * owner, pushed ahead along the owner's smoothed velocity. ShouldExecute picks the owner and
 * checks the start distance. StartExecute resets the shared velocity state and picks the offset.
 * Each ContinueExecute tick then samples velocity, moves the path target, and switches between
 * walk and run speed. The task ends within the stop distance and teleports only as an occasional
 * fallback.
 */
using System;
using zenvonix.Modules.Pets.Data;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace zenvonix.Modules.Pets.Entity
{
    // Owner following that aims a little ahead of the owner along their
    // smoothed velocity, switching to a run when the pet falls far behind.
    public class AiTaskPetFollow : AiTaskStayCloseToEntity
    {
        /// <summary>
        /// Smoothed owner velocity in blocks per second; only X and Z are ever updated, so the lead
        /// point is horizontal.
        /// </summary>
        private readonly Vec3d ownerVel = new Vec3d();
        /// <summary>
        /// Owner position from the previous tick, which the current position is compared against to
        /// sample velocity.
        /// </summary>
        private readonly Vec3d lastOwnerPos = new Vec3d();
        /// <summary>
        /// Walking speed after SpeedScale; the run speed is derived from it and moveSpeed is set
        /// back to it when running stops.
        /// </summary>
        private float baseMoveSpeed;
        /// <summary>
        /// Whether the last tick was beyond RunDistance; only a change in this flag re-navigates
        /// and retunes the animation.
        /// </summary>
        private bool running;
        /// <summary>
        /// Seconds since StartExecute; it skips the first velocity sample and delays teleport
        /// attempts by 4 s.
        /// </summary>
        private float executingSeconds;

        public AiTaskPetFollow(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
            var cfg = ZenvoNix.Config.Pets;
            allowTeleport = true;
            teleportAfterRange = cfg.TeleportDistance;
            // SpeedScale below applies both to a configured movespeed and to this GroundMoveSpeed
            // fallback.
            if (!taskConfig["movespeed"].Exists) moveSpeed = cfg.GroundMoveSpeed;
            baseMoveSpeed = moveSpeed * cfg.SpeedScale;
            moveSpeed = baseMoveSpeed;
        }

        private float StopDistance()
        {
            var cfg = ZenvoNix.Config.Pets;
            return cfg.FollowStopDistance;
        }

        public override bool ShouldExecute()
        {
            if (!PreconditionsSatisfied()) return false;

            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            if (pet == null || pet.IsPerched || pet.IsStaying || pet.IsResting || pet.IsSocializing) return false;

            targetEntity = pet.OwnerEntity;
            if (targetEntity == null || !targetEntity.Alive || targetEntity.ShouldDespawn ||
                !targetEntity.IsInteractable) return false;
            if (targetEntity.Pos.Dimension != entity.Pos.Dimension) return false;

            var cfg = ZenvoNix.Config.Pets;
            maxDistance = pet.Def?.FollowDistance ?? cfg.FollowDistance;
            float startDist = cfg.FollowStartDistance;
            // already moving: allow a closer start so the tail keeps the run going
            if (targetEntity is EntityAgent eaOwner && eaOwner.Controls.TriesToMove)
            {
                // For example, a start distance of 5 becomes 2.75 while the owner is trying to
                // move.
                startDist *= 0.55f;
            }
            // Squared distances on both sides avoid a square root.
            return targetEntity.Pos.SquareDistanceTo(entity.Pos.X, entity.Pos.Y, entity.Pos.Z) > startDist * startDist;
        }

        private void TrackOwnerVelocity(float dt)
        {
            var p = targetEntity.Pos;
            // On the first tick executingSeconds is still 0, so no sample is taken against the
            // position seeded in StartExecute.
            if (dt > 0 && executingSeconds > 0)
            {
                // ~0.25 s smoothing so a single-tick step can't max the speed
                double f = Math.Min(1.0, dt * 4.0);
                ownerVel.X += (((p.X - lastOwnerPos.X) / dt) - ownerVel.X) * f;
                ownerVel.Z += (((p.Z - lastOwnerPos.Z) / dt) - ownerVel.Z) * f;
            }
            lastOwnerPos.Set(p.X, p.Y, p.Z);
        }

        public override void StartExecute()
        {
            base.StartExecute();
            running = false;
            executingSeconds = 0f;
            ownerVel.Set(0, 0, 0);
            // Seeding here keeps the first velocity sample from measuring a jump from a stale
            // position.
            lastOwnerPos.Set(targetEntity.Pos.X, targetEntity.Pos.Y, targetEntity.Pos.Z);
            PickFollowOffset();
            ApplyMoveAnimSpeed(moveSpeed);
        }

        // Offset behind the owner on a random side, 4-7 blocks away.
        private void PickFollowOffset()
        {
            var rnd = entity.World.Rand;
            double r = 4.0 + rnd.NextDouble() * 3.0;
            // Rotates 100–170° to a random side of the owner's yaw; the offset then uses sin for X
            // and cos for Z.
            double yaw = (targetEntity?.Pos.Yaw ?? entity.Pos.Yaw)
                         + ((rnd.Next(2) == 0) ? -1 : 1) * GameMath.DEG2RAD * (100 + rnd.NextDouble() * 70.0);
            targetOffset.Set(Math.Sin(yaw) * r, 0, Math.Cos(yaw) * r);
        }

        private void ApplyMoveAnimSpeed(float speed)
        {
            if (animMeta == null) return;

            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            float reference = (float)(pet?.Def?.AnimReferenceSpeed ?? ZenvoNix.Config.Pets.AnimReferenceSpeed);
            if (reference <= 0f) return;

            // A clone carries the speed, so the shared animMeta is left unchanged.
            var meta = animMeta.Clone();
            // For example, speed 0.03 with reference 0.02 plays at 1.5×; the result is clamped to
            // 0.4–2.5.
            meta.AnimationSpeed = GameMath.Clamp(speed / reference, 0.4f, 2.5f);
            entity.AnimManager.StartAnimation(meta);
        }

        public override bool ContinueExecute(float dt)
        {
            if (!IsInValidDayTimeHours()) return false;
            if (targetEntity == null || !targetEntity.Alive) return false;

            var cfg = ZenvoNix.Config.Pets;

            // target moved far enough: repath
            if (initialTargetPos.DistanceTo(targetEntity.Pos.XYZ) > 3f)
            {
                initialTargetPos = targetEntity.Pos.XYZ;
                pathTraverser.Retarget();
            }

            TrackOwnerVelocity(dt);

            // lead a little forward along the current velocity, keeping the
            // follow offset while moving
            double leadX = GameMath.Clamp(ownerVel.X * 0.8, -4.0, 4.0);
            // Lead is velocity × 0.8 per axis, capped at 4 blocks: an owner moving 6 blocks/s
            // gives 4.8, clamped to 4.
            double leadZ = GameMath.Clamp(ownerVel.Z * 0.8, -4.0, 4.0);
            double tx = targetEntity.Pos.X + targetOffset.X + leadX;
            double ty = targetEntity.Pos.Y;
            double tz = targetEntity.Pos.Z + targetOffset.Z + leadZ;

            // Writing the live target each tick steers the traverser toward the moving lead point
            // between full repaths.
            pathTraverser.CurrentTarget.X = tx;
            pathTraverser.CurrentTarget.Y = ty;
            pathTraverser.CurrentTarget.Z = tz;

            float dist = entity.Pos.SquareDistanceTo(tx, ty, tz);
            float stop = StopDistance();

            if (dist < stop * stop)
            {
                // close enough: stop and end the task
                pathTraverser.Stop();
                return false;
            }

            bool wasRunning = running;
            // For example, with RunDistance 8 a pet 10 blocks away compares 100 > 64 and runs.
            running = dist > cfg.RunDistance * cfg.RunDistance;
            if (running != wasRunning)
            {
                float speed = running ? baseMoveSpeed * cfg.RunSpeedMultiplier : baseMoveSpeed;
                moveSpeed = speed;

                // A new navigation is only issued if the traverser is active or ready; otherwise
                // just the speed fields change.
                if (pathTraverser.Active || pathTraverser.Ready)
                {
                    pathTraverser.NavigateTo_Async(
                        new Vec3d(tx, ty, tz), speed, maxDistance,
                        OnGoalReached, OnStuck, OnNoPath, 1000, 1
                    );
                }
                ApplyMoveAnimSpeed(speed);
            }

            // After 4 s, a far or stuck pet has a 5% chance per tick to attempt a teleport.
            if (allowTeleport && executingSeconds > 4f &&
                (dist > teleportAfterRange * teleportAfterRange || stuck) &&
                entity.World.Rand.NextDouble() < 0.05)
            {
                tryTeleport();
            }
            executingSeconds += dt;

            // While stuck or without an active path, the task continues only until minSeekSeconds
            // have passed.
            return stuck || !pathTraverser.Active ? executingSeconds < minSeekSeconds : true;
        }

        public override void OnNoPath(Vec3d target)
        {
            if (allowTeleport && targetEntity.Pos.SquareDistanceTo(entity.Pos) > teleportAfterRange * teleportAfterRange)
            {
                tryTeleport();
                return;
            }

            // no valid route to the lead point: walk straight toward the owner instead
            stuck = false;
            // Clearing stuck first lets the direct walk reset it through OnStuck if it fails
            // again.
            pathTraverser.WalkTowards(targetEntity.Pos.XYZ, moveSpeed, maxDistance, OnGoalReached, OnStuck);
        }
    }
}
