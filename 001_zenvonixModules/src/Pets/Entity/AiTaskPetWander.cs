/*
 * Walks a cosmetic pet to random spots around its owner, with pauses between trips. ShouldExecute
 * checks the pet behavior's state, that the owner is alive in the same dimension, the pause timer
 * and a distance band, then picks a target. StartExecute sends the path traverser there and scales
 * the walk animation to the speed. ContinueExecute rechecks state every 500 ms and ends on arrival
 * or when a traverser callback fires, after which FinishExecute schedules the next trip.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Pets.Entity;

public class AiTaskPetWander : AiTaskBase
{
    /// <summary>
    /// ShouldExecute refuses until this time; it is set by FinishExecute's pause or by a 1500 ms
    /// retry after a failed target search.
    /// </summary>
    private long nextWanderMs;
    private long nextCheckMs;
    private Vec3d target;
    /// <summary>
    /// Set by either path traverser callback to end the task.
    /// </summary>
    private bool done;
    private float moveSpeed;
    private float targetDistance = 0.3f;

    public AiTaskPetWander(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig)
    {
        // Uses the task's movespeed if given, else 0.6 times GroundMoveSpeed, then scales by
        // SpeedScale, e.g. 0.05 × 0.6 × 1 = 0.03.
        moveSpeed = (taskConfig["movespeed"].Exists ? taskConfig["movespeed"].AsFloat(0) : ZenvoNix.Config.Pets.GroundMoveSpeed * 0.6f) * ZenvoNix.Config.Pets.SpeedScale;
        targetDistance = taskConfig["targetDistance"].AsFloat(0.3f);
    }

    public override bool ShouldExecute()
    {
        if (!PreconditionsSatisfied()) return false;
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior == null || behavior.IsPerched || behavior.IsStaying || behavior.IsResting || behavior.IsSocializing) return false;
        var owner = behavior.OwnerEntity;
        if (owner == null || !owner.Alive || owner.Pos.Dimension != entity.Pos.Dimension) return false;
        var config = ZenvoNix.Config.Pets;
        if (entity.World.ElapsedMilliseconds < nextWanderMs) return false;
        double stopDist = config.FollowStopDistance;
        if (entity.Pos.SquareDistanceTo(owner.Pos) > config.FollowStartDistance * config.FollowStartDistance) return false;
        // Skips wandering when the pet is within half of FollowStopDistance, e.g. a stop distance
        // of 2 means under 1 block.
        if (entity.Pos.SquareDistanceTo(owner.Pos) < stopDist * stopDist * 0.25) return false;
        target = LoadWanderTarget(owner, config.WanderRadius);
        if (target == null) { nextWanderMs = entity.World.ElapsedMilliseconds + 1500; return false; }
        return true;
    }

    private Vec3d LoadWanderTarget(EntityPlayer owner, float radius)
    {
        var rand = entity.World.Rand;
        // One time in four the distance is 1.2 to 2.5 blocks from the owner; otherwise it is 1 to
        // 1 + radius.
        bool bigRoam = rand.NextDouble() < 0.25;
        for (int attempt = 0; attempt < 7; attempt++)
        {
            double angle = rand.NextDouble() * GameMath.TWOPI;
            double dist = bigRoam ? 1.2 + rand.NextDouble() * 1.3 : 1.0 + rand.NextDouble() * radius;
            double tx = owner.Pos.X + Math.Sin(angle) * dist;
            double tz = owner.Pos.Z + Math.Cos(angle) * dist;
            // Probes downward from one block above the owner's feet.
            double ty = MoveDownToFloor((int)Math.Floor(tx), owner.Pos.Y + 1, (int)Math.Floor(tz));
            if (ty < 0) continue;
            var candidate = new Vec3d(tx, ty, tz);
            // Rejects targets within about 0.71 blocks (squared 0.5) of the pet.
            if (candidate.SquareDistanceTo(entity.Pos.XYZ) < 0.5) continue;
            return candidate;
        }
        return null;
    }

    /// <summary>
    /// Tries at most six levels, truncating y to a block row, and returns the height just above the
    /// first block with a solid top, or -1 if none.
    /// </summary>
    private double MoveDownToFloor(int x, double y, int z)
    {
        int i = 6;
        while (i-- > 0)
        {
            if (entity.World.BlockAccessor.IsSideSolid(x, (int)y, z, BlockFacing.UP)) return y + 1;
            y--;
        }
        return -1;
    }

    public override void StartExecute()
    {
        base.StartExecute();
        done = false;
        nextCheckMs = 0;
        pathTraverser.WalkTowards(target, moveSpeed, targetDistance, OnGoalReached, OnStuck);
        ApplyMoveAnimSpeed(moveSpeed);
    }

    public override bool ContinueExecute(float dt)
    {
        base.ContinueExecute(dt);
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior == null) return false;
        var owner = behavior.OwnerEntity;
        if (owner == null || !owner.Alive) return false;
        long tick = entity.World.ElapsedMilliseconds;
        // Throttles the state and distance checks to once every 500 ms.
        if (tick >= nextCheckMs)
        {
            nextCheckMs = tick + 500;
            var config = ZenvoNix.Config.Pets;
            if (behavior.IsStaying || behavior.IsResting || behavior.IsSocializing || owner.Pos.SquareDistanceTo(entity.Pos) > config.FollowStartDistance * config.FollowStartDistance)
            {
                pathTraverser.Stop();
                return false;
            }
        }
        // Arrival is horizontal only, within about 0.63 blocks (squared 0.4), ignoring height.
        if (target.HorizontalSquareDistanceTo(entity.Pos.X, entity.Pos.Z) < 0.4)
        {
            pathTraverser.Stop();
            return false;
        }
        return !done;
    }

    public override void FinishExecute(bool cancelled)
    {
        base.FinishExecute(cancelled);
        if (cancelled) pathTraverser.Stop();
        var config = ZenvoNix.Config.Pets;
        // Pause is min plus a random share of (max − min) seconds, e.g. 3 and 8 give 3000 to 8000
        // ms; Math.Max keeps it at least min when max is smaller.
        long pause = (long)(config.WanderMinPauseSeconds * 1000 + entity.World.Rand.NextDouble() * Math.Max(0f, config.WanderMaxPauseSeconds - config.WanderMinPauseSeconds) * 1000);
        nextWanderMs = entity.World.ElapsedMilliseconds + pause;
        target = null;
    }

    /// <summary>
    /// Sets the playback rate to speed divided by the reference speed, e.g. 0.03 / 0.02 = 1.5,
    /// clamped to 0.4–2.5, on a clone so the shared animMeta is left unchanged.
    /// </summary>
    private void ApplyMoveAnimSpeed(float speed)
    {
        if (animMeta == null) return;
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        float reference = (float)(behavior?.Def?.AnimReferenceSpeed ?? ZenvoNix.Config.Pets.AnimReferenceSpeed);
        if (reference <= 0) return;
        var meta = animMeta.Clone();
        meta.AnimationSpeed = GameMath.Clamp(speed / reference, 0.4f, 2.5f);
        entity.AnimManager.StartAnimation(meta);
    }

    private void OnGoalReached() => done = true;
    private void OnStuck() => done = true;
}
