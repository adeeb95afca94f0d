/*
 * Makes a cosmetic pet rest near its owner once the owner has stayed roughly in place long enough,
 * optionally settling on a perch at the edge of a nearby block. ShouldExecute checks the pet
 * behavior's flags, how long the owner has been idle and the leash distance. When the pet's
 * definition asks for RestPerch, it also picks a pending perch, which StartExecute hands to the
 * behavior as PerchAnchor while setting IsResting and starting the rest animation. ContinueExecute
 * ends the rest on socializing, a wake request or the owner drifting too far, and FinishExecute
 * clears the flags and stops the animation.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Pets.Entity;

public class AiTaskPetRest : AiTaskBase
{
    /// <summary>
    /// Owner position at the last counted move; null until the first idle check seeds it together
    /// with lastOwnerMoveMs.
    /// </summary>
    private Vec3d lastOwnerPos;
    private long lastOwnerMoveMs;
    /// <summary>
    /// Chosen in ShouldExecute and consumed by StartExecute, which nulls it afterwards.
    /// </summary>
    private Vec3d pendingPerch;
    private float pendingPerchYaw;
    /// <summary>
    /// The animation StartExecute began, kept so FinishExecute stops that same one.
    /// </summary>
    private string playingAnim = "";

    public AiTaskPetRest(EntityAgent entity, JsonObject taskConfig, JsonObject aiConfig) : base(entity, taskConfig, aiConfig) { }

    private EntityPlayer GetOwner() => entity.GetBehavior<EntityBehaviorCosmeticPet>()?.OwnerEntity;

    /// <summary>
    /// Counts as movement only when the owner is more than 1.2 blocks (squared 1.44) from the
    /// stored point, so small shuffling does not restart the idle timer; the first call just seeds
    /// the state.
    /// </summary>
    private void UpdateOwnerIdle(EntityPlayer owner)
    {
        long now = entity.World.ElapsedMilliseconds;
        if (lastOwnerPos == null) { lastOwnerPos = owner.Pos.XYZ.Clone(); lastOwnerMoveMs = now; return; }
        if (owner.Pos.SquareDistanceTo(lastOwnerPos) > 1.2 * 1.2)
        {
            lastOwnerPos.Set(owner.Pos.XYZ);
            lastOwnerMoveMs = now;
        }
    }

    public override bool ShouldExecute()
    {
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior != null && (behavior.IsSocializing || behavior.IsPerched)) return false;
        if (behavior != null && behavior.WakeRequested) return false;
        // A staying pet rests regardless of owner, idle time or the rest block timer below.
        if (behavior != null && behavior.IsStaying) return true;
        if (behavior != null && entity.World.ElapsedMilliseconds < behavior.RestBlockedUntilMs) return false;
        var owner = GetOwner();
        if (owner == null || !owner.Alive) return false;
        UpdateOwnerIdle(owner);
        var config = ZenvoNix.Config.Pets;
        // For example, RestAfterOwnerIdleSeconds of 10 needs 10000 ms since the owner's last
        // counted move.
        if (entity.World.ElapsedMilliseconds - lastOwnerMoveMs < config.RestAfterOwnerIdleSeconds * 1000f) return false;
        // Leash is follow distance plus 3, e.g. 4 gives 7 blocks, compared squared against 49.
        double leash = (behavior?.Def?.FollowDistance ?? config.FollowDistance) + 3;
        if (entity.Pos.SquareDistanceTo(owner.Pos) > leash * leash) return false;
        // If no perch block is found, rest falls back to the ground below the pet, or to its
        // current spot.
        if (behavior?.Def?.RestPerch == true && !TryFindPerch(out pendingPerch, out pendingPerchYaw))
        {
            pendingPerch = GroundUnder() ?? entity.Pos.XYZ.Clone();
            pendingPerchYaw = entity.Pos.Yaw;
        }
        return true;
    }

    /// <summary>
    /// Checks the pet's block and up to four below it, returning the pet's X/Z at the top of the
    /// tallest collision box of the first block that has any; null if all five are empty.
    /// </summary>
    private Vec3d GroundUnder()
    {
        var pos = entity.Pos;
        var ba = entity.Api.World.BlockAccessor;
        var bp = new BlockPos((int)Math.Floor(pos.X), (int)Math.Floor(pos.Y), (int)Math.Floor(pos.Z), pos.Dimension);
        for (int i = 0; i <= 4; i++)
        {
            var block = ba.GetBlock(bp, BlockLayersAccess.MostSolid);
            if (block?.CollisionBoxes != null && block.CollisionBoxes.Length != 0)
            {
                double top = 0;
                foreach (var box in block.CollisionBoxes) top = Math.Max(top, box.Y2);
                return new Vec3d(pos.X, bp.Y + top, pos.Z);
            }
            bp.Y--;
        }
        return null;
    }

    /// <summary>
    /// Scans a 5x5x3 area for a block with a solid top whose horizontal neighbour is neither solid
    /// on the facing side nor liquid, returning the first hit in dy, dx, dz and HORIZONTALS order.
    /// </summary>
    private bool TryFindPerch(out Vec3d perch, out float yaw)
    {
        perch = null;
        yaw = 0;
        var api = entity.Api;
        var pos = entity.Pos;
        var center = pos.AsBlockPos;
        var ba = api.World.BlockAccessor;
        var checkPos = new BlockPos(0);
        for (int dy = -1; dy <= 1; dy++)
        for (int dx = -2; dx <= 2; dx++)
        for (int dz = -2; dz <= 2; dz++)
        {
            checkPos.Set(center.X + dx, center.Y + dy, center.Z + dz);
            var block = ba.GetBlock(checkPos, BlockLayersAccess.MostSolid);
            if (block == null || !block.SideSolid[BlockFacing.UPINDEX]) continue;
            foreach (var f in BlockFacing.HORIZONTALS)
            {
                var sp = checkPos.Copy();
                sp.Add(f, 1);
                var side = ba.GetBlock(sp, BlockLayersAccess.MostSolid);
                if (side != null && side.SideSolid[f.Opposite.Index]) continue;
                if (ba.GetBlock(sp, BlockLayersAccess.Fluid)?.IsLiquid() == true) continue;
                // Centre plus 0.55 along the face normal puts the point just past the block edge,
                // e.g. an east face gives X + 1.05.
                perch = new Vec3d(checkPos.X + 0.5 + f.Normalf.X * 0.55, checkPos.Y + 0.45, checkPos.Z + 0.5 + f.Normalf.Z * 0.55);
                // Yaw faces outward along the normal; the east normal (1, 0) gives π/2.
                yaw = (float)Math.Atan2(f.Normalf.X, f.Normalf.Z);
                return true;
            }
        }
        return false;
    }

    public override void StartExecute()
    {
        base.StartExecute();
        // Stops any current path so the pet does not keep walking into its rest.
        pathTraverser?.Stop();
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior != null)
        {
            behavior.IsResting = true;
            behavior.PerchAnchor = pendingPerch;
            // Yaw is only turned when a perch or ground spot was chosen.
            if (pendingPerch != null) entity.Pos.Yaw = pendingPerchYaw;
        }
        pendingPerch = null;
        playingAnim = behavior?.Def?.RestAnimation ?? "";
        if (!string.IsNullOrEmpty(playingAnim)) entity.AnimManager?.StartAnimation(playingAnim);
    }

    public override bool ContinueExecute(float dt)
    {
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior != null && behavior.IsSocializing) return false;
        if (behavior != null && behavior.WakeRequested)
        {
            behavior.WakeRequested = false;
            // Blocks resting again for one idle interval and restarts the owner idle countdown, so
            // the pet stays awake for a while.
            behavior.RestBlockedUntilMs = entity.World.ElapsedMilliseconds + (long)(ZenvoNix.Config.Pets.RestAfterOwnerIdleSeconds * 1000f);
            lastOwnerMoveMs = entity.World.ElapsedMilliseconds;
            return false;
        }
        if (behavior != null && behavior.IsStaying) return true;
        var owner = GetOwner();
        if (owner == null || !owner.Alive) return false;
        var config = ZenvoNix.Config.Pets;
        // Uses a wider tolerance than the start leash (plus 4, or FollowStartDistance if larger),
        // so a small owner step does not end the rest at once.
        double maxDist = Math.Max((behavior?.Def?.FollowDistance ?? config.FollowDistance) + 4, config.FollowStartDistance);
        return entity.Pos.SquareDistanceTo(owner.Pos) <= maxDist * maxDist;
    }

    public override void FinishExecute(bool cancelled)
    {
        base.FinishExecute(cancelled);
        var behavior = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (behavior != null) { behavior.IsResting = false; behavior.PerchAnchor = null; }
        if (!string.IsNullOrEmpty(playingAnim)) entity.AnimManager?.StopAnimation(playingAnim);
        playingAnim = "";
    }
}
