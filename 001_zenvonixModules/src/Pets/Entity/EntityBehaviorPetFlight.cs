using System;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace zenvonix.Modules.Pets.Entity;

using Entity = Vintagestory.API.Common.Entities.Entity;

// Custom flight AI for flying pets: hovers near the owner with a lazy bob, and settles on
// a perch anchor, a stay anchor or the ground while resting.
public class EntityBehaviorPetFlight : EntityBehavior
{
    /// <summary>
    /// Tracks whether the move animation is currently running, so it is only started or stopped
    /// when the flying state changes.
    /// </summary>
    private bool wasFlying;
    /// <summary>
    /// Smoothed horizontal owner velocity in blocks per second; Y is always kept at zero.
    /// </summary>
    private readonly Vec3d ownerDir = new();

    // Position the pet is currently hovering towards; re-picked on a timer.
    private Vec3d? hoverSpot;
    /// <summary>
    /// World time in milliseconds after which a new hover spot is picked.
    /// </summary>
    private long nextHoverPickMs;

    // Sustained owner motion, tracked over ticks.
    private Vec3d? lastOwnerPos;

    // Individual look-around targets used while not flying.
    private float lookYaw;
    private bool lookAtOwner = true;
    private long nextLookMs;
    private long nextAnimUpdateMs;
    /// <summary>
    /// Speed the move animation was last started with; a refresh only restarts it when the new
    /// speed differs by more than 0.05.
    /// </summary>
    private float lastMoveAnimSpeed = 1f;
    private readonly Vec3d desired = new();

    private const float TurnRateRadPerS = 3f;
    private const long LookIntervalMs = 2500;
    private const double LookIntervalJitterMs = 3500;
    private const long AnimRefreshIntervalMs = 400;
    private const float MinMoveAnimSpeed = 0.6f;
    private const float MaxMoveAnimSpeed = 1.8f;

    public EntityBehaviorPetFlight(Entity entity) : base(entity) { }

    public override string PropertyName() => "cyterexpetflight";

    // Picks a fresh spot to hover at: somewhere near the owner, above eye level, loosely biased
    // towards the direction the owner is travelling. Called only occasionally so the pet drifts
    // between spots instead of jittering every tick.
    private void PickHoverSpot(EntityPlayer owner, double hover, PetsConfig cfg)
    {
        Random rand = entity.World.Rand;
        // Random full-circle bearing, used as is when the owner is standing still.
        double bearing = rand.NextDouble() * GameMath.TWOPI;
        double motionSpeed = Math.Sqrt(ownerDir.X * ownerDir.X + ownerDir.Z * ownerDir.Z);

        // Only a sustained drift above 0.15 blocks per second counts as travelling; below it the
        // spot can fall on any side.
        if (motionSpeed > 0.15)
        {
            // Spread around the owner's direction of travel.
            double motionBearing = Math.Atan2(ownerDir.X, ownerDir.Z);
            // Spread of plus or minus 0.8π around the heading, so the spot is usually ahead or
            // beside but can fall slightly behind.
            bearing = motionBearing + (rand.NextDouble() * 2 - 1) * GameMath.PI * 0.8;
        }

        // Floors the span at 0.01 so a max equal to or below the min still yields a radius near
        // the min instead of a negative span.
        double radius = cfg.FlyHoverRadiusMin + rand.NextDouble() * Math.Max(0.01, cfg.FlyHoverRadiusMax - cfg.FlyHoverRadiusMin);
        double heightJitter = (rand.NextDouble() * 2 - 1) * cfg.FlyHoverHeightJitter;

        hoverSpot = new Vec3d(
            owner.Pos.X + Math.Sin(bearing) * radius,
            owner.Pos.Y + owner.LocalEyePos.Y + hover + heightJitter,
            owner.Pos.Z + Math.Cos(bearing) * radius);

        // For example, a min of 3 s and a max of 6 s gives a delay between 3000 and 6000 ms; a max
        // below the min collapses to exactly the min.
        long nextPick = (long)(cfg.FlyHoverMinSeconds * 1000f + rand.NextDouble() * Math.Max(0f, cfg.FlyHoverMaxSeconds - cfg.FlyHoverMinSeconds) * 1000);
        nextHoverPickMs = entity.World.ElapsedMilliseconds + nextPick;
    }

    public override void OnGameTick(float dt)
    {
        // Flight is driven on the server only; clients see the result through position sync.
        if (entity.Api.Side != EnumAppSide.Server) return;

        if (entity is not EntityAgent agent) return;

        // Perched pets ride their owner's seat; this behavior must not fight it. Clearing the
        // flying flag re-arms the move animation for when the pet leaves the perch.
        EntityBehaviorCosmeticPet perched = entity.GetBehavior<EntityBehaviorCosmeticPet>();
        if (perched != null && perched.IsPerched)
        {
            wasFlying = false;
            hoverSpot = null;
            return;
        }

        EntityPlayer owner = perched?.OwnerEntity;
        if (owner == null)
        {
            hoverSpot = null;
            lastOwnerPos = null;
            return;
        }

        PetsConfig cfg = ZenvoNix.Config.Pets;
        // Falls back to hovering 0.6 blocks above the owner's eye level when the pet definition
        // gives no height.
        double hover = perched?.Def?.HoverHeight ?? 0.6;
        long now = entity.World.ElapsedMilliseconds;

        // Track sustained owner movement over ticks.
        if (lastOwnerPos == null) lastOwnerPos = owner.Pos.XYZ.Clone();
        else
        {
            // Exponential moving average with weight 0.1 of the per-tick displacement divided by
            // dt; dt is floored at 0.01 so a zero-length tick cannot divide by zero.
            ownerDir.Set(
                ownerDir.X * 0.9 + (owner.Pos.X - lastOwnerPos.X) * 0.1 / Math.Max(dt, 0.01),
                0,
                ownerDir.Z * 0.9 + (owner.Pos.Z - lastOwnerPos.Z) * 0.1 / Math.Max(dt, 0.01));
            lastOwnerPos.Set(owner.Pos.XYZ);
        }

        // Past the owner check, perched is known to be non-null, since the owner came from it.
        bool restGround = perched.IsResting && perched.Def?.RestLands == true;
        bool restOnGround = perched.IsResting && !restGround;
        // Checked before restOnGround, so a resting pet with a perch anchor goes to the anchor
        // even when it does not land to rest.
        bool restOnShoulder = perched.IsResting && perched.PerchAnchor != null;
        bool stayOnGround = perched.IsStaying && perched.StayAnchor != null;

        double targetX, targetY, targetZ;
        if (restOnShoulder)
        {
            // Resting at the perch anchor.
            Vec3d anchor = perched.PerchAnchor!;
            targetX = anchor.X; targetY = anchor.Y; targetZ = anchor.Z;
            hoverSpot = null;
        }
        else if (restOnGround)
        {
            // Resting in place with a barely visible bob.
            targetX = entity.Pos.X;
            // The bob is 0.002 blocks at about 1.2 rad/s, just enough to look alive without
            // visibly drifting.
            targetY = entity.Pos.Y + Math.Sin(now / 1000.0 * 1.2) * 0.002;
            targetZ = entity.Pos.Z;
            hoverSpot = null;
        }
        else if (stayOnGround)
        {
            // Pinned at the stay anchor; hovers above it unless it is a pet that lands to rest.
            Vec3d anchor = perched.StayAnchor!;
            targetX = anchor.X;
            targetZ = anchor.Z;
            targetY = restGround ? anchor.Y : anchor.Y + hover;
            hoverSpot = null;
        }
        else
        {
            // Work out where the pet should end up this tick. A pet that lands to rest settles on
            // the ground below it; otherwise it hovers at a spot floating around the owner.
            if (restGround)
            {
                targetX = entity.Pos.X;
                targetZ = entity.Pos.Z;
                // Stays at the current height when no ground is found within 10 blocks.
                targetY = RestGroundY() ?? entity.Pos.Y;
                hoverSpot = null;
            }
            else
            {
                // Re-picks on timer expiry, or when the owner has moved beyond the leash radius
                // from the old spot, so the pet never hovers towards a stale far-away point.
                if (hoverSpot == null || now >= nextHoverPickMs || owner.Pos.SquareDistanceTo(hoverSpot) > cfg.LeashDistance * cfg.LeashDistance)
                {
                    PickHoverSpot(owner, hover, cfg);
                }

                targetX = hoverSpot.X;
                targetZ = hoverSpot.Z;
                // Bob of ±0.12 blocks at 2 rad/s, layered on top of the chosen spot.
                targetY = hoverSpot.Y + Math.Sin(now / 1000.0 * 2) * 0.12;
            }
        }

        EntityPos p = entity.Pos;
        double ex = targetX - p.X;
        double ey = targetY - p.Y;
        double ez = targetZ - p.Z;
        double dist = Math.Sqrt(ex * ex + ey * ey + ez * ez);

        // Steer towards the target; when it is too far away, teleport there instead.
        if (dist <= cfg.TeleportDistance)
        {
            desired.Set(0, 0, 0);
            double movedTo = 0;
            if (dist > 0.0001)
            {
                // The configured speed is per tick at 20 ticks per second; multiplying by dt times
                // 20 makes the step independent of the tick rate.
                double step = cfg.FlySpeed * cfg.SpeedScale * dt * 20f;
                // Eases in near the target: within 0.35 blocks the move is scaled down to 35 %,
                // and from 1 block out it runs at full step.
                double move = Math.Min(dist, step) * GameMath.Clamp(dist, 0.35, 1.0);
                desired.Set(ex / dist * move, ey / dist * move, ez / dist * move);
                movedTo = move;

                // Climb over obstacles, except at a perch anchor or when staying on the ground.
                if (entity.CollidedHorizontally && !restOnShoulder && !(stayOnGround && restGround)) desired.Y = Math.Max(desired.Y, step * 0.8);
            }

            // Blend between ticks, otherwise the spot being re-picked every few seconds shows
            // up as a visible pop from one place to the next.
            double blend = 0.2;
            p.Motion.Set(
                p.Motion.X * (1 - blend) + desired.X * blend,
                p.Motion.Y * (1 - blend) + desired.Y * blend,
                p.Motion.Z * (1 - blend) + desired.Z * blend);

            // Face whatever the pet is interested in, in priority order: its social target,
            // then the direction of travel when it is actually moving, otherwise look around.
            Entity? socialTarget = perched.IsSocializing ? entity.World.GetEntityById(perched.SocialTargetId) : null;
            // The 0.005 threshold keeps tiny corrective moves from swinging the heading.
            bool walking = movedTo > 0.005;
            float targetYaw;
            if (perched.IsResting)
            {
                // A resting pet keeps its current heading.
                targetYaw = p.Yaw;
            }
            else if (socialTarget != null)
            {
                targetYaw = (float)Math.Atan2(socialTarget.Pos.X - p.X, socialTarget.Pos.Z - p.Z);
            }
            else if (walking)
            {
                targetYaw = (float)Math.Atan2(p.Motion.X, p.Motion.Z);
            }
            else
            {
                // Looking around: from time to time it glances in a fresh direction (at its owner
                // or somewhere else entirely) and holds for a few seconds.
                if (now >= nextLookMs)
                {
                    // About 55 % of glances go to the owner, the rest to a random direction.
                    lookAtOwner = entity.World.Rand.NextDouble() < 0.55;
                    lookYaw = (float)(entity.World.Rand.NextDouble() * GameMath.TWOPI);
                    // Holds each glance for 2.5 to 6 seconds.
                    nextLookMs = now + LookIntervalMs + (long)(entity.World.Rand.NextDouble() * LookIntervalJitterMs);
                }

                targetYaw = lookAtOwner
                    ? (float)Math.Atan2(owner.Pos.X - p.X, owner.Pos.Z - p.Z)
                    : lookYaw;
            }

            float yawDelta = GameMath.AngleRadDistance(p.Yaw, targetYaw);
            // Turn speed is capped at 3 rad/s; AngleRadDistance gives the shortest signed turn, so
            // the pet never spins the long way round.
            p.Yaw += GameMath.Clamp(yawDelta, -TurnRateRadPerS * dt, TurnRateRadPerS * dt);
            p.Yaw %= GameMath.TWOPI;

            // Flap unless resting or staying on the ground; actual movement always counts as
            // flying. The animation is restarted only when that state changes, and its speed is
            // refreshed periodically while flying.
            bool flying = (!perched.IsResting && !(stayOnGround && restGround)) || movedTo > 0.01;
            if (flying != wasFlying)
            {
                wasFlying = flying;
                string anim = perched.Def?.MoveAnimation ?? "walk";
                if (flying) StartMoveAnimation(perched, movedTo, dt);
                else entity.AnimManager?.StopAnimation(anim);
            }
            else if (flying && now >= nextAnimUpdateMs)
            {
                nextAnimUpdateMs = now + AnimRefreshIntervalMs;
                if (Math.Abs(MoveAnimSpeed(perched, movedTo, dt) - lastMoveAnimSpeed) > 0.05f) StartMoveAnimation(perched, movedTo, dt);
            }
        }
        else
        {
            // Beyond the teleport distance, steering would take too long, so the pet jumps
            // straight to the target and its momentum is dropped.
            entity.TeleportToDouble(targetX, targetY, targetZ);
            p.Motion.Set(0, 0, 0);
        }
    }

    // Top of the highest collision box at or below the pet, searched at most 10 blocks down,
    // or null if there is none.
    private double? RestGroundY()
    {
        EntityPos p = entity.Pos;
        IBlockAccessor ba = entity.Api.World.BlockAccessor;
        // Floor rather than a cast, so negative coordinates map to the block that contains the
        // pet.
        var pos = new BlockPos((int)Math.Floor(p.X), (int)Math.Floor(p.Y), (int)Math.Floor(p.Z), p.Dimension);
        for (int i = 0; i <= 10; i++)
        {
            // Checks 11 blocks, from the pet's own block down to 10 below it.
            Block b = ba.GetBlock(pos, BlockLayersAccess.MostSolid);
            if (b?.CollisionBoxes != null && b.CollisionBoxes.Length > 0)
            {
                double top = 0;
                // Uses the tallest box, so slabs or stairs give the height of their highest
                // surface.
                foreach (Cuboidf box in b.CollisionBoxes) top = Math.Max(top, box.Y2);
                return pos.Y + top;
            }
            pos.Y--;
        }
        return null;
    }

    // Move animation speed: the pet's travel speed relative to its reference speed, clamped.
    private float MoveAnimSpeed(EntityBehaviorCosmeticPet pet, double speed, float dt)
    {
        float reference = (float)(pet.Def?.AnimReferenceSpeed ?? ZenvoNix.Config.Pets.AnimReferenceSpeed);
        if (reference <= 0) return 1f;
        // Converts the per-tick move back into blocks per tick at 20 ticks per second, the same
        // unit as the reference speed.
        float ownerSpeed = (float)(speed / Math.Max(dt, 1e-3f) / 20.0);
        // Keeps animation speed within 0.6 to 1.8; for example, half the reference speed plays at
        // 0.6, not 0.5.
        return GameMath.Clamp(ownerSpeed / reference, MinMoveAnimSpeed, MaxMoveAnimSpeed);
    }

    // Starts the move animation at that speed. Uses the entity's registered animation metadata
    // for the code when there is one, else falls back to the bare code string.
    private void StartMoveAnimation(EntityBehaviorCosmeticPet pet, double speed, float dt)
    {
        string animCode = pet.Def?.MoveAnimation ?? "walk";
        lastMoveAnimSpeed = MoveAnimSpeed(pet, speed, dt);

        AnimationMetaData? meta = null;
        if (entity.Properties?.Client?.Animations != null)
        {
            foreach (AnimationMetaData an in entity.Properties.Client.Animations)
            {
                if (an.Code == animCode)
                {
                    // Cloned so that setting the speed does not alter the shared entity-type
                    // metadata.
                    meta = an.Clone();
                    break;
                }
            }
        }

        if (meta != null)
        {
            meta.AnimationSpeed = lastMoveAnimSpeed;
            entity.AnimManager?.StartAnimation(meta);
        }
        else
        {
            entity.AnimManager?.StartAnimation(animCode);
        }
    }
}
