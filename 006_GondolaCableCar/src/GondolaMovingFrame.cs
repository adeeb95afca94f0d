/*
 * Keeps the local client player moving with a walkable gondola cabin by patching player physics,
 * terrain collision and collision queries through Harmony. Before each player physics step it
 * finds or keeps a cabin contact, carries the player by the cabin's change in position and yaw
 * since the last step, and publishes that contact in a thread-static slot. The terrain and
 * collision-query patches read that slot to land the player on the cabin floor and push them out
 * of its shell, or they hand the call to the small or large cabin frames when no contact is
 * active. After the step the contact is checked again and may be released, optionally passing the
 * cabin's velocity on to the player, and all saved slots are restored. Install must succeed before
 * any of this runs, and Clear removes the patches and all tracked state.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class GondolaMovingFrame
{
    /// <summary>
    /// Cabins are tracked per world and keyed by entity id; the weak table lets a world's
    /// dictionary be collected along with the world.
    /// </summary>
    private static ConditionalWeakTable<IWorldAccessor, ConcurrentDictionary<long, EntityGondolaCabin>> worlds = new();

    /// <summary>
    /// One contact per player, created lazily on the first physics step and kept for as long as the
    /// player entity lives.
    /// </summary>
    private static ConditionalWeakTable<EntityPlayer, Contact> contacts = new();

    /// <summary>
    /// Contact of the physics step running on this thread; it is set only while the local player is
    /// being carried by a cabin.
    /// </summary>
    [ThreadStatic]
    private static Contact? current;

    /// <summary>
    /// Non-null only after Install succeeded, which makes a second Install a no-op.
    /// </summary>
    private static Harmony? patches;

    /// <summary>
    /// Per-player cabin frame state. Pose and Yaw hold the cabin's pose at the last step, so each
    /// step can move the player by the difference to the cabin's current pose.
    /// </summary>
    internal sealed class Contact
    {
        internal EntityPlayer Player = null!;

        internal EntityGondolaCabin? Cabin;

        internal readonly Vec3d Pose = new();

        /// <summary>
        /// Player position after the last step; a jump of more than 2.5 blocks away from it drops
        /// the contact.
        /// </summary>
        internal readonly Vec3d LastPlayer = new();

        /// <summary>
        /// Cabin-induced motion per tick, added to the player's motion when a release inherits it.
        /// </summary>
        internal readonly Vec3d Velocity = new();

        internal float Yaw;

        internal bool Grounded;

        /// <summary>
        /// Elapsed milliseconds before which no new cabin search runs, so searches happen at most
        /// every 100 ms.
        /// </summary>
        internal long NextSearch;

        internal float Dt;

        /// <summary>
        /// Seconds since the last nonzero correction; the next correction is divided by this to get
        /// a velocity.
        /// </summary>
        internal float PoseElapsed;

        /// <summary>
        /// Reused on each step to test the carry-along correction against world blocks.
        /// </summary>
        internal readonly CollisionTester Terrain = new();

        internal readonly EntityPos TerrainStart = new();
    }

    /// <summary>
    /// Saved thread-static contacts of all three frames, restored after the step so that nested
    /// physics calls do not leak them.
    /// </summary>
    private readonly record struct PhysicsState(Contact? Large, SmallCabinMovingFrame.Contact? Small,
        LargeCabinMovingFrame.Contact? House);

    internal static void Register(EntityGondolaCabin cabin)
    {
        // Only client-side cabins are tracked; TryAdd ignores a cabin that is already registered.
        if (cabin.Api.Side == EnumAppSide.Client)
            worlds.GetValue(cabin.World, _ => new()).TryAdd(cabin.EntityId, cabin);
    }

    internal static void Unregister(EntityGondolaCabin cabin)
    {
        if (worlds.TryGetValue(cabin.World, out var cabins))
            cabins.TryRemove(cabin.EntityId, out _);
    }

    /// <summary>
    /// The argument is ignored; a separate Harmony id lets Clear remove only these patches. The
    /// method throws if any target method cannot be found.
    /// </summary>
    internal static bool Install(Harmony unused)
    {
        if (patches != null)
            return true;
        var physics = AccessTools.Method(AccessTools.TypeByName("Vintagestory.GameContent.EntityBehaviorPlayerPhysics")
                                         ?? throw new MissingMemberException("Player physics unavailable"),
            "SimPhysics", new[] { typeof(float), typeof(EntityPos) }) ??
            throw new MissingMethodException("Player SimPhysics unavailable");
        var terrain = AccessTools.Method(typeof(CollisionTester), "ApplyTerrainCollision") ??
                      throw new MissingMethodException("Terrain collision unavailable");
        var collision = AccessTools.Method(typeof(CollisionTester), "IsColliding",
            new[] { typeof(IBlockAccessor), typeof(Cuboidf), typeof(Vec3d), typeof(bool) }) ??
                        throw new MissingMethodException("Collision query unavailable");
        var next = new Harmony("gondolacablecar.walkable-cabin");
        try
        {
            // Registered as prefix and finalizer, so the restore in AfterPhysics runs even when
            // SimPhysics throws.
            next.Patch(physics, new(typeof(GondolaMovingFrame), nameof(BeforePhysics)), null, null,
                new(typeof(GondolaMovingFrame), nameof(AfterPhysics)));
            next.Patch(terrain, new(typeof(GondolaMovingFrame), nameof(BeforeTerrain)),
                new(typeof(GondolaMovingFrame), nameof(AfterTerrain)));
            next.Patch(collision, null, new(typeof(GondolaMovingFrame), nameof(AfterCollisionQuery)));
            patches = next;
            return true;
        }
        catch
        {
            // Removes any patches already applied before rethrowing; patches stays null, so a
            // later Install tries again.
            next.UnpatchAll(next.Id);
            throw;
        }
    }

    internal static void Clear()
    {
        patches?.UnpatchAll(patches.Id);
        patches = null;
        // Fresh tables drop every tracked cabin and contact.
        worlds = new();
        contacts = new();
        current = null;
        SmallCabinMovingFrame.Clear();
        LargeCabinMovingFrame.Clear();
    }

    private static void BeforeTerrain(Entity entity, EntityPos entityPos, float dtFactor)
        => LargeCabinMovingFrame.TerrainSupport(entity, entityPos, dtFactor);

    /// <summary>
    /// Only a living player on foot counts: not mounted, not noclipping, not flying and not in
    /// detached mode.
    /// </summary>
    private static bool Eligible(EntityPlayer p)
        => p.Alive && p.MountedOn == null && !p.Controls.NoClip && !p.Controls.IsFlying && !p.Controls.DetachedMode;

    /// <summary>
    /// Interior box in cabin-local coordinates; any non-finite coordinate counts as outside. For
    /// example (2.0, 1.0, 0.5) is inside and (2.2, 1.0, 0.5) is not.
    /// </summary>
    internal static bool Inside(Vec3d local)
        => double.IsFinite(local.X) && double.IsFinite(local.Y) && double.IsFinite(local.Z) &&
           Math.Abs(local.X) < 2.1 &&
           Math.Abs(local.Z) < 1.85 &&
           local.Y > -0.65 && local.Y < 2.6;

    /// <summary>
    /// The "viking" variant widens X to 3.4; every other variant uses the default box.
    /// </summary>
    internal static bool Inside(Vec3d local, string variant)
        => variant != "viking" ? Inside(local) :
            double.IsFinite(local.X) && double.IsFinite(local.Y) && double.IsFinite(local.Z) &&
            Math.Abs(local.X) < 3.4 &&
            Math.Abs(local.Z) < 1.85 && local.Y > -0.65 && local.Y < 2.6;

    /// <summary>
    /// Landing needs no upward motion, an end height of at most 0.031, and a start no lower than
    /// 0.006-0.1 = -0.094, or 0.006-0.64 = -0.634 when boarding. A start at -0.3 therefore lands
    /// only when boarding.
    /// </summary>
    internal static bool CanLand(double startY, double endY, double upwardMotion, bool boarding)
        => upwardMotion <= 1e-6 && endY <= 0.031 && startY >= 0.006 - (boarding ? 0.64 : 0.1);

    /// <summary>
    /// A floor must resolve within radius 0.3 at the local X and Z; in derelict cabins, floor holes
    /// count as no floor.
    /// </summary>
    private static bool HasFloor(EntityGondolaCabin cabin, Vec3d local)
        => GondolaCabinPlatformPhysics.TryResolveSupportHeight(new(local.X, 0, local.Z), 0.3,
            false, out _, cabin.CabinVariant == "viking") &&
           (cabin.CabinVariant != "derelict" ||
            !GondolaCabinPlatformPhysics.IsDerelictFloorHole(local, 0.3));

    /// <summary>
    /// The walkable-cabin frame runs first; the small frame runs only if that frame set no contact,
    /// and the large frame only if neither of the others claimed the step.
    /// </summary>
    private static void BeforePhysics(object __instance, float dt, EntityPos pos, out PhysicsState __state)
    {
        __state = new(current, SmallCabinMovingFrame.Current, LargeCabinMovingFrame.Current);
        SmallCabinMovingFrame.Current = null;
        LargeCabinMovingFrame.Current = null;
        BeforeLargePhysics(__instance, dt, pos, out _);
        if (current == null)
            SmallCabinMovingFrame.Before(__instance, dt, pos);
        if (current == null && SmallCabinMovingFrame.Current == null)
            LargeCabinMovingFrame.Before(__instance, dt, pos);
    }

    /// <summary>
    /// Runs the After hooks, then restores all three slots from the saved state even if one of them
    /// throws.
    /// </summary>
    private static Exception? AfterPhysics(object __instance, PhysicsState __state, Exception? __exception)
    {
        try
        {
            LargeCabinMovingFrame.After();
            SmallCabinMovingFrame.After();
            return AfterLargePhysics(__instance, __state.Large, __exception);
        }
        finally
        {
            current = __state.Large;
            SmallCabinMovingFrame.Current = __state.Small;
            LargeCabinMovingFrame.Current = __state.House;
        }
    }

    private static void BeforeLargePhysics(object __instance, float dt, EntityPos pos, out Contact? __state)
    {
        __state = current;
        current = null;
        // Applies only to the local client player while its own Pos object is being simulated.
        if (__instance is not EntityBehavior behavior || behavior.entity is not EntityPlayer player ||
            player.Api is not ICoreClientAPI { } clientApi || clientApi.World.Player?.Entity != player ||
            !ReferenceEquals(pos, player.Pos))
            return;
        var contact = contacts.GetValue(player, p => new() { Player = p });
        // A zero, negative or large step (over 0.25 s) releases the contact without inheriting
        // velocity.
        if (!Eligible(player) || dt <= 0 || dt > 0.25f)
        {
            Release(player, contact, false);
            return;
        }
        var cabin = contact.Cabin;
        // The contact is dropped if the cabin died, changed dimension, the player moved more than
        // 2.5 blocks since the last step, or the cabin moved more than 0.75 blocks from the stored
        // pose.
        if (cabin != null && (!cabin.Alive || cabin.Pos.Dimension != pos.Dimension ||
            player.Pos.XYZ.SquareDistanceTo(contact.LastPlayer) > 2.5 * 2.5 ||
            cabin.Pos.XYZ.SquareDistanceTo(contact.Pose) > 0.75 * 0.75))
        {
            Release(player, contact, false);
            cabin = null;
        }
        if (cabin == null)
        {
            if (player.World.ElapsedMilliseconds < contact.NextSearch)
                return;
            contact.NextSearch = player.World.ElapsedMilliseconds + 100;
            if (!worlds.TryGetValue(player.World, out var cabins))
                return;
            // Picks the nearest live cabin in the same dimension within 4 blocks, or 5 for viking,
            // whose floor contact resolves for this player.
            var distance = double.MaxValue;
            foreach (var candidate in cabins.Values)
            {
                if (!candidate.Alive || candidate.Pos.Dimension != pos.Dimension)
                    continue;
                var candidateDistance = candidate.Pos.XYZ.SquareDistanceTo(pos.XYZ);
                if (candidateDistance >= distance)
                    continue;
                var maximum = candidate.CabinVariant == "viking" ? 5.0 : 4.0;
                if (candidateDistance > maximum * maximum ||
                    !GondolaCabinPlatformPhysics.TryResolveFloorContact(candidate, player, false, out _, out _))
                    continue;
                cabin = candidate;
                distance = candidateDistance;
            }
            if (cabin == null)
                return;
            // A new contact starts from the cabin's current pose, so its first carry-along is
            // zero.
            contact.Cabin = cabin;
            contact.Pose.Set(cabin.Pos.XYZ);
            contact.Yaw = cabin.Pos.Yaw;
            contact.LastPlayer.Set(pos.XYZ);
            contact.Grounded = false;
            contact.Velocity.Set(0, 0, 0);
        }
        // Moves the player by the cabin's translation and rotation since the stored pose, keeping
        // the player's position relative to the cabin.
        var next = GondolaCabinPlatformPhysics.TransformBetweenPoses(pos.XYZ, contact.Pose, contact.Yaw,
            cabin.Pos.XYZ, cabin.Pos.Yaw);
        // Leaving the interior releases the contact and hands over the cabin's velocity.
        if (!Inside(GondolaCabinPlatformPhysics.ToLocalPoint(cabin.Pos.XYZ, cabin.Pos.Yaw, next), cabin.CabinVariant))
        {
            Release(player, contact, true);
            return;
        }
        var correction = next.SubCopy(pos.XYZ);
        // Velocity assumes 60 ticks per second: a correction of 0.1 on X after 0.05 s gives 0.1 /
        // (60 * 0.05) = 0.033 per tick. It is zeroed after more than 0.2 s without a correction.
        contact.PoseElapsed += dt;
        if (correction.LengthSq() > 1e-12)
        {
            contact.Velocity.Set(correction.X / (60f * contact.PoseElapsed),
                correction.Y / (60f * contact.PoseElapsed),
                correction.Z / (60f * contact.PoseElapsed));
            contact.PoseElapsed = 0;
        }
        else if (contact.PoseElapsed > 0.2)
            contact.Velocity.Set(0, 0, 0);
        // The correction is clipped against terrain blocks; the collision flags are saved and
        // restored so this test does not change the step's own flags.
        if (correction.LengthSq() > 1e-12)
        {
            contact.TerrainStart.SetFrom(pos);
            contact.TerrainStart.Motion.Set(correction);
            var collidedVertically = player.CollidedVertically;
            var collidedHorizontally = player.CollidedHorizontally;
            contact.Terrain.ApplyTerrainCollision(player, contact.TerrainStart, 1, ref next, 0, 0);
            player.CollidedVertically = collidedVertically;
            player.CollidedHorizontally = collidedHorizontally;
        }
        // The stored pose is refreshed so the next step measures only new cabin motion; current is
        // set last, so the other patches see the contact only after a complete setup.
        pos.SetPos(next);
        contact.Pose.Set(cabin.Pos.XYZ);
        contact.Yaw = cabin.Pos.Yaw;
        contact.Dt = dt;
        current = contact;
    }

    private static Exception? AfterLargePhysics(object __instance, Contact? __state, Exception? __exception)
    {
        try
        {
            // Records where the step left the player, then releases if the player is no longer
            // eligible, has left the interior, or is more than 0.1 below floor level where no
            // floor exists.
            if (current is { Cabin: { } } && __instance is EntityBehavior behavior && behavior.entity is EntityPlayer player)
            {
                current.LastPlayer.Set(player.Pos.XYZ);
                var local = GondolaCabinPlatformPhysics.ToLocalPoint(current.Pose, current.Yaw, player.Pos.XYZ);
                if (!Eligible(player) || !Inside(local, current.Cabin.CabinVariant) || (local.Y < -0.1 && !HasFloor(current.Cabin, local)))
                    Release(player, current, Eligible(player));
            }
        }
        finally
        {
            current = __state;
        }
        return __exception;
    }

    private static void Release(EntityPlayer p, Contact c, bool inherit)
    {
        // Releasing twice is harmless because a contact without a cabin returns here.
        if (c.Cabin == null)
            return;
        if (inherit)
        {
            p.Pos.Motion.X += c.Velocity.X;
            p.Pos.Motion.Y += c.Velocity.Y;
            p.Pos.Motion.Z += c.Velocity.Z;
        }
        GondolaStandingPlatformRuntime.ReleaseAll(p.Api.Side, p.EntityId);
        c.Cabin = null;
        c.Grounded = false;
        c.Velocity.Set(0, 0, 0);
    }

    private static void AfterTerrain(Entity entity, EntityPos entityPos, ref Vec3d newPosition)
    {
        // Without a walkable-cabin contact the call goes to the small frame if it is active,
        // otherwise to the large frame.
        if (current == null)
        {
            if (SmallCabinMovingFrame.Current != null)
                SmallCabinMovingFrame.Terrain(entity, entityPos, ref newPosition);
            else
                LargeCabinMovingFrame.Terrain(entity, entityPos, ref newPosition);
            return;
        }
        if (current is not { Cabin: { } } c || entity is not EntityPlayer p || c.Player != p || p.Api.Side != EnumAppSide.Client)
            return;
        var cabin = c.Cabin;
        // Walks in cabin-local space from the old position to the proposed one in sub-steps of at
        // most 0.1 block, up to 64: 0.35 blocks gives ceil(3.5) = 4 steps of 0.0875. Each sub-step
        // may snap to the floor height of 0.006 and is then pushed out of the shell, and that
        // result feeds the next sub-step.
        var prior = GondolaCabinPlatformPhysics.ToLocalPoint(c.Pose, c.Yaw, entityPos.XYZ);
        var target = GondolaCabinPlatformPhysics.ToLocalPoint(c.Pose, c.Yaw, newPosition);
        var radius = GondolaCabinPlatformPhysics.HorizontalRadius(p.CollisionBox);
        c.Grounded = false;
        var iterations = Math.Clamp((int)Math.Ceiling(prior.DistanceTo(target) / 0.1), 1, 64);
        var step = target.SubCopy(prior).Mul(1.0 / iterations);
        var local = prior.Clone();
        var collision = GondolaCabinCollisionAxis.None;
        for (var i = 0; i < iterations; i++)
        {
            var candidate = local.AddCopy(step);
            // Positions beyond 1.1 on Z within 0.625 of the centre on X use the looser boarding
            // tolerance in CanLand.
            var lateral = Math.Abs(candidate.Z) > 1.1 &&
                          Math.Abs(candidate.X) < 0.625;
            if (HasFloor(cabin, candidate) && CanLand(local.Y, candidate.Y, entityPos.Motion.Y, lateral))
            {
                candidate.Y = 0.006;
                c.Grounded = true;
            }
            collision |= GondolaCabinPlatformPhysics.ResolveShellCollision(cabin, candidate, radius,
                p.CollisionBox.Y1, p.CollisionBox.Y2, out local);
        }
        newPosition.Set(GondolaCabinPlatformPhysics.ToWorldPoint(c.Pose, c.Yaw, local));
        // A landing stops downward motion and registers platform support; otherwise any support
        // for this player is released.
        if (c.Grounded)
        {
            GondolaCabinPlatformPhysics.MarkGrounded(p);
            if (entityPos.Motion.Y < 0)
                entityPos.Motion.Y = 0;
            GondolaStandingPlatformRuntime.Support(cabin, p);
        }
        else
        {
            GondolaStandingPlatformRuntime.ReleaseAll(p.Api.Side, p.EntityId);
        }
        if ((collision & GondolaCabinCollisionAxis.Ceiling) != 0)
        {
            // Hitting the ceiling cancels upward motion.
            entityPos.Motion.Y = Math.Min(0, entityPos.Motion.Y);
            p.CollidedVertically = true;
        }
        if ((collision & (GondolaCabinCollisionAxis.WallX | GondolaCabinCollisionAxis.WallZ)) != 0)
            p.CollidedHorizontally = true;
    }

    /// <summary>
    /// When the game reports no collision, a box over the floor whose bottom is below 0.006 and
    /// whose top is above -0.0625 is reported as colliding, making the floor a thin solid layer. A
    /// true result is never cleared.
    /// </summary>
    private static void AfterCollisionQuery(Cuboidf entityBoxRel, Vec3d pos, ref bool __result)
    {
        if (current == null)
        {
            if (SmallCabinMovingFrame.Current != null)
                SmallCabinMovingFrame.Query(entityBoxRel, pos, ref __result);
            else
                LargeCabinMovingFrame.Query(entityBoxRel, pos, ref __result);
            return;
        }
        if (__result || current is not { Cabin: { } c })
            return;
        var local = GondolaCabinPlatformPhysics.ToLocalPoint(current.Pose, current.Yaw, pos);
        if (HasFloor(c, local) &&
            local.Y + entityBoxRel.Y1 < 0.006 &&
            local.Y + entityBoxRel.Y2 > -0.0625)
            __result = true;
    }

    /// <summary>
    /// Succeeds only for an eligible player whose contact has a live cabin in the same dimension
    /// and who is inside it at the cabin's current pose.
    /// </summary>
    internal static bool TryGetCabin(EntityPlayer p, out EntityGondolaCabin? cabin)
    {
        cabin = null;
        if (!Eligible(p) || !contacts.TryGetValue(p, out var c) || c.Cabin is not { } c2 || !c2.Alive)
            return false;
        if (c2.Pos.Dimension != p.Pos.Dimension ||
            !Inside(GondolaCabinPlatformPhysics.ToLocalPoint(c2.Pos.XYZ, c2.Pos.Yaw, p.Pos.XYZ), c2.CabinVariant))
            return false;
        cabin = c2;
        return true;
    }

    /// <summary>
    /// Also requires the player to be within 1e-4 blocks (the square root of 1e-8) of where the
    /// last step left them, and the cabin within 0.75 blocks of its stored pose.
    /// </summary>
    internal static bool TryGetRenderFrame(EntityPlayer p, out Contact? contact)
    {
        contact = null;
        if (!TryGetCabin(p, out var cabin) || cabin == null || !contacts.TryGetValue(p, out var c) ||
            p.Pos.XYZ.SquareDistanceTo(c.LastPlayer) > 1e-8 ||
            cabin.Pos.XYZ.SquareDistanceTo(c.Pose) > 0.75 * 0.75)
            return false;
        contact = c;
        return true;
    }
}
