/*
 * Carries the local client player along with a moving large gondola cabin and collides them
 * against its house. Cabins register per world. Before, given the player's behavior, tick length
 * and position, finds or keeps a cabin contact, moves the player by the cabin's travel since the
 * last tick and publishes the contact in the thread-static Current. TerrainSupport, Terrain and
 * Query read Current to test the player against the house boxes in cabin-local space. After
 * records the resulting position and drops the contact once the player leaves, handing the cabin's
 * velocity over when the player is still eligible.
 */
using System;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class LargeCabinMovingFrame
{
    /// <summary>
    /// Cabins per world, keyed by entity id; the weak table does not keep a world alive.
    /// </summary>
    private static ConditionalWeakTable<IWorldAccessor, ConcurrentDictionary<long, EntityLargeGondolaCabin>> worlds = [];
    /// <summary>
    /// One Contact per player, created on first Before and held weakly by the player entity.
    /// </summary>
    private static ConditionalWeakTable<EntityPlayer, Contact> contacts = [];
    /// <summary>
    /// Contact set by the latest Before on this thread, for the collision hooks and After.
    /// </summary>
    [ThreadStatic] internal static Contact? Current;

    internal static void Register(EntityLargeGondolaCabin cabin)
    {
        // Only client-side cabins are tracked.
        if (cabin.Api is not ICoreClientAPI)
            return;
        LargeHouseLadderPhysics.Install();
        LargeCabinSelection.Install();
        // GetValue creates the world's dictionary if missing, so the following TryGetValue finds
        // it.
        _ = worlds.GetValue(cabin.World, _ => []);
        worlds.TryGetValue(cabin.World, out var cabins);
        cabins![cabin.EntityId] = cabin;
    }

    internal static void Unregister(EntityLargeGondolaCabin cabin)
    {
        if (worlds.TryGetValue(cabin.World, out var cabins))
            _ = cabins.TryRemove(new(cabin.EntityId, cabin));
        // Contacts on this cabin are dropped without inheriting its velocity.
        foreach (var c in contacts) if (c.Value.Cabin == cabin) Release(c.Value, false);
        if (Current?.Cabin == cabin || Current?.Cabin is null) Current = null;
        var anyWorld = false;
        // The helpers installed by Register are cleared only once no world has a registered cabin.
        foreach (var pair in worlds) if (!pair.Value.IsEmpty) { anyWorld = true; break; }
        if (!anyWorld)
        {
            LargeHouseLadderPhysics.Clear();
            LargeCabinSelection.Clear();
        }
    }

    internal static void Clear()
    {
        LargeHouseLadderPhysics.Clear();
        LargeCabinSelection.Clear();
        worlds = [];
        contacts = [];
        Current = null;
    }
    internal static bool TryCabins(IWorldAccessor world, out ConcurrentDictionary<long, EntityLargeGondolaCabin>? cabins) => worlds.TryGetValue(world, out cabins);
    /// <summary>
    /// Rise allowed per tick while stepping up: .05 per 1/60 s walking, .1 sprinting, .025
    /// sneaking, scaled by dt; walking at dt .05 gives .05 * 60 * .05 = .15.
    /// </summary>
    internal static double StepRise(EntityControls controls, float dt)
        => (controls.Sprint ? .1 : controls.Sneak ? .025 : .05) * 60 * dt;

    /// <summary>
    /// Takes a cabin-local point; true when it lies within 2.5 above the roof surface, with .15
    /// tolerance below it.
    /// </summary>
    internal static bool OnRoof(Vec3d p)
    {
        if (!(double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z)))
            return false;
        if (p.X is <= -3.35 or >= 6.5 || Math.Abs(p.Z) >= 3.5)
            return false;
        var surface = RoofSurface(p);
        return p.Y >= surface - .15 && p.Y < surface + 2.5;
    }

    private static double RoofSurface(Vec3d p)
        => p.X <= 4.25 ? LargeHouseCollision.RoofHeight(p.Z) : 6.7 - Math.Abs(p.Z) * .34 / 3.5;

    private static bool ContactArea(Vec3d p) => Inside(p) || OnRoof(p);

    private static bool Eligible(EntityPlayer player)
        => player.Alive && player.MountedOn is null && !player.Controls.IsFlying && !player.Controls.NoClip && !player.Controls.DetachedMode;

    /// <summary>
    /// House volume: |X| under 6.5, |Z| under 3.5, from .1 below the floor up to the roof height at
    /// that Z.
    /// </summary>
    internal static bool Inside(Vec3d p)
        => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) &&
           Math.Abs(p.X) < 6.5 && Math.Abs(p.Z) < 3.5 &&
           p.Y >= -.1 && p.Y < LargeHouseCollision.RoofHeight(p.Z);

    /// <summary>
    /// Side-door zone: |Z| between 3.1 and 3.9 around the wall at 3.5, Y within .1 of 3.5, and an X
    /// span that shrinks with the radius so the body fits (radius .3 gives |X| under .6); the door
    /// flag for that side must be true, Left for negative Z.
    /// </summary>
    internal static bool CanBoard(Vec3d p, LargeHouseCollision.Doors doors, double radius)
        => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z) &&
           radius > 0 && radius < .9 &&
           Math.Abs(p.X) < .9 - radius && Math.Abs(p.Z) is < 3.9 and > 3.1 &&
           (p.Z < 0 ? doors.Left : doors.Right) && Math.Abs(p.Y - 3.5) < .1;

    /// <summary>
    /// Moves a point rigidly with the cabin: into the old cabin frame, then out of the new one, so
    /// it keeps its local spot.
    /// </summary>
    internal static Vec3d Carry(Vec3d point, Vec3d oldPosition, float oldYaw, Vec3d position, float yaw)
        => LargeHousePicking.ToWorld(
            LargeHousePicking.ToLocal(point, oldPosition, oldYaw),
            position,
            yaw);

    internal static void Before(object instance, float dt, EntityPos pos)
    {
        // Acts only for the local client player whose own position is being updated, and only
        // while the world has cabins.
        if ((instance as EntityBehavior)?.entity is not EntityPlayer player ||
            (player.Api as ICoreClientAPI) is not { } capi ||
            capi.World.Player?.Entity != player ||
            player.Pos != pos ||
            !TryCabins(player.World, out var cabins) || cabins.IsEmpty)
            return;
        var contact = contacts.GetValue(player, static p => new(){Player = p});
        // Ineligible players and ticks outside (0, .25] seconds drop the contact without handing
        // velocity over.
        if (!Eligible(player) || !float.IsFinite(dt) || dt <= 0 || dt > .25)
        {
            Release(contact, false);
            return;
        }
        var cabin = contact.Cabin;
        // A kept cabin is dropped if it was unregistered or replaced, died, changed dimension, or
        // if player or cabin moved over 2.5 blocks (6.25 squared) since the last tick.
        if (cabin is not null &&
            (!cabins.TryGetValue(cabin.EntityId, out var current) || current != cabin || !cabin.Alive ||
             cabin.Pos.Dimension != pos.Dimension || contact.LastPlayer.SquareDistanceTo(pos.XYZ) > 6.25 ||
             contact.Pose.SquareDistanceTo(cabin.Pos.XYZ) > 6.25))
        {
            Release(contact, false);
            cabin = null;
        }
        var horizontal = GondolaCabinPlatformPhysics.HorizontalRadius(player.CollisionBox);
        if (cabin is null)
        {
            // Searches run at most once per 100 ms of world time.
            if (capi.World.ElapsedMilliseconds < contact.NextSearch) return;
            contact.NextSearch = capi.World.ElapsedMilliseconds + 100;
            var distance = double.MaxValue;
            foreach (var candidate in cabins.Values)
            {
                if (!candidate.Alive || candidate.Pos.Dimension != pos.Dimension) continue;
                var cabinDistance = candidate.Pos.XYZ.SquareDistanceTo(pos.XYZ);
                // Nearest cabin wins; candidates beyond about 15.8 blocks (250 squared) are
                // skipped.
                if (cabinDistance >= distance || cabinDistance > 250) continue;
                var local = LargeHousePicking.ToLocal(pos.XYZ, candidate.Pos.XYZ, candidate.Pos.Yaw);
                if (!ContactArea(local) && !CanBoard(local, candidate.HouseDoors, horizontal))
                    continue;
                if (candidate.HouseCollisionBoxes is null) continue;
                cabin = candidate;
                distance = cabinDistance;
            }
            if (cabin is null) return;
            contact.Cabin = cabin;
            // Starting from the cabin's current pose makes this tick's first carry a no-op.
            contact.Pose.Set(cabin.Pos.XYZ);
            contact.Yaw = cabin.Pos.Yaw;
            contact.LastPlayer.Set(pos.XYZ);
        }
        var carried = Carry(pos.XYZ, contact.Pose, contact.Yaw, cabin.Pos.XYZ, cabin.Pos.Yaw);
        var carriedLocal = LargeHousePicking.ToLocal(carried, cabin.Pos.XYZ, cabin.Pos.Yaw);
        // Carried out of the house, roof and doorway, the player is released and keeps the cabin's
        // velocity.
        if (!ContactArea(carriedLocal) && !CanBoard(carriedLocal, cabin.HouseDoors, horizontal))
        {
            Release(contact, true);
            return;
        }
        contact.StepRise = StepRise(player.Controls, dt);
        var corridor = carried.Clone().Sub(pos.XYZ);
        contact.PoseElapsed += dt;
        if (corridor.LengthSq() > 1e-12)
        {
            // Velocity per 1/60 s, averaged over the ticks since the cabin last moved: a .03 move
            // after one .05 s tick gives .01.
            _ = contact.Velocity.Set(
                corridor.X / (60 * contact.PoseElapsed),
                corridor.Y / (60 * contact.PoseElapsed),
                corridor.Z / (60 * contact.PoseElapsed));
            contact.PoseElapsed = 0;
            // The carry is swept against world terrain from a scratch copy of the position.
            _ = contact.TerrainStart.SetFrom(pos);
            _ = contact.TerrainStart.Motion.Set(corridor);
            // Terrain collision would change the player's collision flags, so they are restored
            // after it.
            var vertical = player.CollidedVertically;
            var horizontalCollision = player.CollidedHorizontally;
            contact.Terrain.ApplyTerrainCollision(player, contact.TerrainStart,
                1, ref carried);
            player.CollidedVertically = vertical;
            player.CollidedHorizontally = horizontalCollision;
        }
        else if (contact.PoseElapsed > .2)
        {
            // Reached only after the cabin has stood still for over .2 s, so short pauses keep the
            // velocity.
            _ = contact.Velocity.Set(0, 0, 0);
        }
        LargeWorldCoordinates.SetInternal(pos, carried);
        _ = contact.Pose.Set(cabin.Pos.XYZ);
        contact.Yaw = cabin.Pos.Yaw;
        // Collision hooks called later on this thread read this contact.
        Current = contact;
    }

    internal static void After()
    {
        var contact = Current;
        if (contact?.Cabin is null) return;
        // Compared by the next Before and by TryGetRenderFrame to spot outside moves.
        _ = contact.LastPlayer.Set(contact.Player.Pos.XYZ);
        var local = LargeHousePicking.ToLocal(contact.LastPlayer, contact.Pose, contact.Yaw);
        // Leaving the area releases with inherited velocity; losing eligibility releases without
        // it.
        if (!Eligible(contact.Player) || (!ContactArea(local) &&
            !CanBoard(local, contact.Cabin.HouseDoors,
                GondolaCabinPlatformPhysics.HorizontalRadius(contact.Player.CollisionBox))))
            Release(contact, Eligible(contact.Player));
    }

    private static void Release(Contact c, bool inherit)
    {
        // Releasing a contact without a cabin has no effect.
        if (c.Cabin is null) return;
        if (inherit) c.Player.Pos.Motion.Add(c.Velocity);
        // NextSearch is kept, so a new search can wait up to 100 ms.
        c.Cabin = null;
        _ = c.Velocity.Set(0, 0, 0);
        c.PoseElapsed = 0;
        c.Stepping = false;
    }

    internal static void TerrainSupport(Entity entity, EntityPos start, float dtFactor)
    {
        var c = Current;
        // Acts only for the carried player at their live position while falling, with a positive
        // finite dtFactor and house boxes present.
        if (c?.Cabin is null || c.Player != entity || start != entity.Pos ||
            start.Motion.Y >= 0 || dtFactor <= 0 || !float.IsFinite(dtFactor) ||
            c.Cabin.HouseCollisionBoxes is not { } boxes)
            return;
        var p = LargeHousePicking.ToLocal(start.XYZ, c.Pose, c.Yaw);
        p.Y += entity.CollisionBox.Y1;
        if (LargeHouseCollision.Supported(p,
            GondolaCabinPlatformPhysics.HorizontalRadius(entity.CollisionBox), boxes))
            start.Motion.Y = 0;
    }

    internal static void Terrain(Entity entity, EntityPos start, ref Vec3d target)
    {
        var contact = Current;
        if (contact?.Cabin is null || contact.Player != entity ||
            contact.Cabin.HouseCollisionBoxes is not { } boxes) return;
        // Start and target are tested in the frame the player was carried into, offset to the
        // collision box's lower edge.
        var p = LargeHousePicking.ToLocal(start.XYZ, contact.Pose, contact.Yaw);
        var target1 = LargeHousePicking.ToLocal(target, contact.Pose, contact.Yaw);
        p.Y += entity.CollisionBox.Y1;
        target1.Y += entity.CollisionBox.Y1;
        // Step height .55 and the remaining rise budget limit how far a step-up climbs.
        var result = LargeHouseCollision.Resolve(p, target1,
            GondolaCabinPlatformPhysics.HorizontalRadius(entity.CollisionBox),
            entity.CollisionBox.Y2 - entity.CollisionBox.Y1, boxes, .55, contact.StepRise, contact.Stepping);
        contact.Stepping = result.Stepping;
        // Rise above both start and target is charged to the budget: .15 with start and target at
        // Y 0 and a result at .1 leaves .05; it never goes below 0.
        contact.StepRise = Math.Max(0, contact.StepRise - Math.Max(0, result.Position.Y - Math.Max(p.Y, target1.Y)));
        result.Position.Y -= entity.CollisionBox.Y1;
        _ = target.Set(LargeHousePicking.ToWorld(result.Position, contact.Pose, contact.Yaw));
        if (result.Grounded)
        {
            GondolaCabinPlatformPhysics.MarkGrounded(contact.Player);
            if (start.Motion.Y < 0) start.Motion.Y = 0;
        }
        if (result.Ceiling)
        {
            // A ceiling stops upward motion but keeps a fall.
            start.Motion.Y = Math.Min(0, start.Motion.Y);
            entity.CollidedVertically = true;
        }
        if (result.Wall)
        {
            ClipWallMotion(start.Motion, contact.Yaw, target1, result.Position);
            entity.CollidedHorizontally = true;
        }
    }

    /// <summary>
    /// Rotates motion into the cabin frame by yaw, zeroes each local axis where the move was cut
    /// short and motion still points the blocked way, then rotates back. With yaw 0, motion X .2,
    /// desired X 1.0 and resolved X .8, X becomes 0; motion away from the wall stays.
    /// </summary>
    internal static void ClipWallMotion(Vec3d motion, double yaw, Vec3d desired, Vec3d resolved)
    {
        var cos = Math.Cos(yaw);
        var sin = Math.Sin(yaw);
        var localX = motion.X * cos + motion.Z * sin;
        var localZ = -motion.X * sin + motion.Z * cos;
        if (Math.Abs(desired.X - resolved.X) > 1e-7 && localX * (desired.X - resolved.X) > 0) localX = 0;
        if (Math.Abs(desired.Z - resolved.Z) > 1e-7 && localZ * (desired.Z - resolved.Z) > 0) localZ = 0;
        motion.X = localX * cos - localZ * sin;
        motion.Z = localX * sin + localZ * cos;
    }

    internal static void Query(Cuboidf box, Vec3d point, ref bool result)
    {
        // Keeps a hit from earlier tests; otherwise tests the box at the point against the current
        // cabin's house.
        if (result || Current?.Cabin?.HouseCollisionBoxes is not { } boxes) return;
        var p = LargeHousePicking.ToLocal(point, Current.Pose, Current.Yaw);
        p.Y += box.Y1;
        result = LargeHouseCollision.Intersects(p,
            GondolaCabinPlatformPhysics.HorizontalRadius(box), box.Y2 - box.Y1, boxes);
    }

    /// <summary>
    /// Returns the contact only while it matches this frame: same registered live cabin and
    /// dimension, player within 1e-4 of the position After stored, cabin within .75 of the stored
    /// pose, player in the house or on the roof.
    /// </summary>
    internal static bool TryGetRenderFrame(EntityPlayer player, out Contact contact)
    {
        contact = null!;
        if (Eligible(player) && contacts.TryGetValue(player, out var candidate) &&
            candidate.Cabin is { } cabin && cabin.Alive &&
            worlds.TryGetValue(player.World, out var current) &&
            current.TryGetValue(cabin.EntityId, out var same) && same == cabin &&
            cabin.Pos.Dimension == player.Pos.Dimension &&
            player.Pos.XYZ.SquareDistanceTo(candidate.LastPlayer) <= 1e-8 &&
            cabin.Pos.XYZ.SquareDistanceTo(candidate.Pose) <= .5625 &&
            ContactArea(LargeHousePicking.ToLocal(player.Pos.XYZ, cabin.Pos.XYZ, cabin.Pos.Yaw)))
        {
            contact = candidate;
            return true;
        }
        return false;
    }

    internal sealed class Contact
    {
        internal EntityPlayer Player = null!;
        internal EntityLargeGondolaCabin? Cabin;
        /// <summary>
        /// Pose and Yaw hold the cabin pose from the last Before; LastPlayer is the player position
        /// from After.
        /// </summary>
        internal readonly Vec3d Pose = new(), LastPlayer = new(), Velocity = new();
        internal float Yaw, PoseElapsed;
        internal readonly CollisionTester Terrain = new();
        internal readonly EntityPos TerrainStart = new();
        /// <summary>
        /// Remaining step-up rise, refilled by each Before.
        /// </summary>
        internal double StepRise;
        internal bool Stepping;
        internal long NextSearch;
    }
}
