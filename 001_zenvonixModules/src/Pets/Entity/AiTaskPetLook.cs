/*
 * Turns an idle pet's yaw in place, either toward its owner or a small random amount.
 * ShouldExecute is throttled to one check every 3–6 s. It picks targetYaw and an idle deadline,
 * and rejects turns that are already nearly done. ContinueExecute then turns toward targetYaw at a
 * capped rate. It stops when the yaw is reached, the deadline passes, the pet starts moving, or
 * the pet enters a blocking state.
 */
using System;
using zenvonix.Modules.Pets.Data;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Pets.Entity
{
    // Idle head-turns: looks at the owner some of the time, otherwise drifts
    // around. Yaw only.
    public class AiTaskPetLook : AiTaskBase
    {
        private long idleUntilMs;
        private long nextCheckMs;
        private int minduration = 1500;
        private int maxduration = 4000;
        private float turnSpeed = 3f;        // rad/s
        private float ownerLookChance = 0.45f;
        private float targetYaw;

        public AiTaskPetLook(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig)
            : base(entity, taskConfig, aiConfig)
        {
            minduration = taskConfig["minduration"].AsInt(1500);
            maxduration = taskConfig["maxduration"].AsInt(4000);
            turnSpeed = taskConfig["turnSpeed"].AsFloat(0.55f);
            ownerLookChance = taskConfig["ownerLookChance"].AsFloat(
                ZenvoNix.Config.Pets.LookAtOwnerChance);
        }

        public override bool ShouldExecute()
        {
            if (!PreconditionsSatisfied()) return false;

            long now = entity.World.ElapsedMilliseconds;
            if (now < nextCheckMs) return false;
            // The next check time is set before the other checks, so any rejection still waits 3–6
            // s.
            nextCheckMs = now + 3000 + entity.World.Rand.Next(3000);

            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            if (pet == null || pet.IsPerched || pet.IsStaying || pet.IsResting || pet.IsSocializing) return false;
            if (pathTraverser != null && pathTraverser.Active) return false;
            if (cooldownUntilMs > now) return false;

            var owner = pet.OwnerEntity;
            if (owner != null && owner.Alive && owner.Pos.Dimension == entity.Pos.Dimension
                && entity.World.Rand.NextDouble() < ownerLookChance)
            {
                // Atan2 takes the X difference first and the Z difference second, giving a yaw
                // that faces the owner.
                targetYaw = (float)Math.Atan2(owner.Pos.X - entity.Pos.X, owner.Pos.Z - entity.Pos.Z);
            }
            else
            {
                // Random drift of up to ±0.12π (about ±22°) from the current yaw.
                targetYaw = entity.Pos.Yaw + ((float)entity.World.Rand.NextDouble() * 2f - 1f) * GameMath.PI * 0.12f;
            }

            // already nearly pointed there
            float diff = Math.Abs(GameMath.AngleRadDistance(entity.Pos.Yaw, targetYaw));
            if (diff < 0.15f) return false;

            // Math.Max keeps Rand.Next's argument positive; the defaults give an idle window of
            // 1.5–4 s.
            idleUntilMs = now + minduration + entity.World.Rand.Next(Math.Max(1, maxduration - minduration));
            return true;
        }

        public override bool ContinueExecute(float dt)
        {
            var pet = entity.GetBehavior<EntityBehaviorCosmeticPet>();
            if (pet != null && (pet.IsStaying || pet.IsResting || pet.IsSocializing)) return false;
            // never turn the body while navigating: that desyncs the movement
            // direction from where the pet visibly faces
            if (pathTraverser != null && pathTraverser.Active) return false;

            var pos = entity.Pos;
            float diff = GameMath.AngleRadDistance(pos.Yaw, targetYaw);
            if (Math.Abs(diff) < 0.02f) return false;

            // Step capped at turnSpeed·dt: at 0.55 rad/s and dt 0.05, at most 0.0275 rad per tick.
            pos.Yaw += GameMath.Clamp(diff, -turnSpeed * dt, turnSpeed * dt);
            pos.Yaw %= GameMath.TWOPI;
            return entity.World.ElapsedMilliseconds < idleUntilMs;
        }
    }
}
