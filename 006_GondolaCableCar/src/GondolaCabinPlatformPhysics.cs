/*
 * Keeps riders standing and walking inside a moving gondola cabin by working in the cabin's local
 * frame, where the yaw is removed and Y is unchanged. Floor contact and shell collision are
 * separate steps. TryResolveFloorContact decides whether the feet rest on the floor or on a door
 * runway at height 0.006. ResolveShellContact pushes the rider's box out of walls, furnishings,
 * sliding doors and the roof slab, then writes the position and trimmed motion back to world
 * space. Furnishing boxes are written in model pixels and converted once into static arrays by
 * ModelCollisionBox, and the variant string picks walls, furnishings, door depth and ceiling
 * height.
 */
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Cairo;
using ProtoBuf;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Server;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// Every member is static and no mutable state is kept between calls; cabin state arrives only
/// through the EntityGondolaCabin argument.
/// </summary>
internal sealed class GondolaCabinPlatformPhysics
{
    private const double MaximumCarryDelta = 2.5;
    /// <summary>
    /// Extents are in blocks, measured from the cabin origin in local space; each shell half
    /// exceeds the matching inner face by 0.03125, which is the wall thickness.
    /// </summary>
    private const double RuntimeFloorHalfX = 1.946875;
    private const double RuntimeFloorHalfZ = 1.446875;
    private const double RuntimeShellHalfX = 1.978125;
    private const double RuntimeShellHalfZ = 1.478125;
    private const double RuntimeEndWallInnerX = 1.946875;
    private const double RuntimeSideWallInnerZ = 1.446875;
    /// <summary>
    /// A door is 1.25 wide and slides by its own width, so at full travel it clears the opening
    /// between the side-wall boxes, which stop at X = ±0.625.
    /// </summary>
    private const double RuntimeDoorHalfX = 0.625;
    private const double RuntimeDoorTravelX = 1.25;
    /// <summary>
    /// Door panels sit just inside the side wall, between 1.415625 and 1.428125 from the centre
    /// line.
    /// </summary>
    private const double RuntimeDoorOuterZ = RuntimeSideWallInnerZ - 0.01875;
    private const double RuntimeDoorInnerZ = RuntimeSideWallInnerZ - 0.03125;
    private const double RuntimeCeilingY = 2.25;
    private const double RuntimeRoofTopY = 2.6875;
    private const double CollisionEpsilon = 0.002;
    /// <summary>
    /// The two end walls span the full depth. Each long side is split into two pieces that leave
    /// |X| &lt; 0.625 open as the doorway, which only the door boxes in ResolveShellCollisionCore
    /// close. All pieces reach the ceiling at 2.25.
    /// </summary>
    private static readonly Cuboidd[] WallCollisionBoxes = new[]
    {
        new Cuboidd(-RuntimeShellHalfX, 0, -RuntimeShellHalfZ, -RuntimeEndWallInnerX, RuntimeCeilingY, RuntimeShellHalfZ),
        new Cuboidd(RuntimeEndWallInnerX, 0, -RuntimeShellHalfZ, RuntimeShellHalfX, RuntimeCeilingY, RuntimeShellHalfZ),
        new Cuboidd(-RuntimeShellHalfX, 0, -RuntimeShellHalfZ, -0.625, RuntimeCeilingY, -RuntimeSideWallInnerZ),
        new Cuboidd(0.625, 0, -RuntimeShellHalfZ, RuntimeShellHalfX, RuntimeCeilingY, -RuntimeSideWallInnerZ),
        new Cuboidd(-RuntimeShellHalfX, 0, RuntimeSideWallInnerZ, -0.625, RuntimeCeilingY, RuntimeShellHalfZ),
        new Cuboidd(0.625, 0, RuntimeSideWallInnerZ, RuntimeShellHalfX, RuntimeCeilingY, RuntimeShellHalfZ)
    };
    /// <summary>
    /// Fixed furnishings of the non-modular passenger layout, in model pixels converted by
    /// ModelCollisionBox; the seats are 8 px (0.5 block) high.
    /// </summary>
    private static readonly Cuboidd[] PassengerInteriorCollisionBoxes =
    {
        // Seats along the sides.
        ModelCollisionBox(-11, 0, -17.5, -1, 8, -6),
        ModelCollisionBox(-11, 0, 22, -1, 8, 33.5),
        ModelCollisionBox(17, 0, -17.5, 27, 8, -6),
        ModelCollisionBox(17, 0, 22, 27, 8, 33.5),

        // Rear equipment cabinet.
        ModelCollisionBox(3, 0, -18, 13, 13, -8)
    };
    /// <summary>
    /// The cargo layout keeps only the two front seats and a narrower cabinet.
    /// </summary>
    private static readonly Cuboidd[] CargoInteriorCollisionBoxes =
    {
        // Front seats.
        ModelCollisionBox(-11, 0, 22, -1, 8, 33.5),
        ModelCollisionBox(17, 0, 22, 27, 8, 33.5),

        // Rear cabinet.
        ModelCollisionBox(5, 0, -19, 11, 13, -8)
    };

    /// <summary>
    /// Builds seat boxes for Viking bays 5 to 12 from the layout centres, so array slot i belongs
    /// to bay i + 5, which is how the seat lookup in ResolveShellCollisionCore indexes it. The
    /// first six seats are 11.5 px across model X and 11 px across model Z; the last two have those
    /// widths swapped.
    /// </summary>
    private static Cuboidd[] BuildVikingSeats()
    {
        var result = new Cuboidd[8];
        for (int i = 0; i < result.Length; i++)
        {
            var center = GondolaVikingLayout.Center(i + 5);
            double halfX = i < 6 ? 5.75 : 5.5;
            double halfZ = i < 6 ? 5.5 : 5.75;
            result[i] = ModelCollisionBox(center.Item1 - halfX, 0, center.Item3 - halfZ, center.Item1 + halfX, 8, center.Item3 + halfZ);
        }
        return result;
    }

    /// <summary>
    /// Seat boxes for modular cabins, indexed directly by installed bay number 0 to 4; a bay
    /// outside that range is skipped at lookup.
    /// </summary>
    private static readonly Cuboidd[] UniversalSeatCollisionBoxes =
    {
        ModelCollisionBox(-11, 0, -17.5, -1, 8, -6),
        ModelCollisionBox(17, 0, -17.5, 27, 8, -6),
        ModelCollisionBox(-11, 0, 22, -1, 8, 33.5),
        ModelCollisionBox(3, 0, 22, 13, 8, 33.5),
        ModelCollisionBox(17, 0, 22, 27, 8, 33.5)
    };
    /// <summary>
    /// Modular cabins get only a pedestal as fixed furnishing; their seats come from the installed
    /// bays.
    /// </summary>
    private static readonly Cuboidd[] UniversalPedestalCollisionBoxes = { ModelCollisionBox(5, 0, -19, 11, 13, -8) };
    private static readonly Cuboidd[] VikingPedestal = { ModelCollisionBox(5, 0, -37, 11, 20, -31) };
    private static readonly Cuboidd[] VikingSeats = BuildVikingSeats();
    private static readonly Cuboidd[] VikingWalls = BuildVikingWalls();

    /// <summary>
    /// Builds the Viking hull walls in model pixels around centre X = 8. Straight walls at half
    /// width 23 cover model Z -24..-10 and 10..40. The gap from -10 to 10 becomes local X
    /// -1.125..0.125, the doorway on which the +0.5 shift in the runway and door math is centred.
    /// Each tapered end (model Z -44..-24 and 40..60) gets five 4 px boxes placed 0.8 px outside
    /// the interior half width at their middle, and two 1.2 px caps close the ends. Walls are 34 px
    /// tall, matching the Viking ceiling of 2.125.
    /// </summary>
    private static Cuboidd[] BuildVikingWalls()
    {
        const double voyageHalfX = 23;
        var boxes = new List<Cuboidd>();
        int[] sides = { -1, 1 };
        foreach (int side in sides)
        {
            double centerX = 8 + side * voyageHalfX;
            boxes.Add(ModelCollisionBox(centerX - 0.55, 0, -24, centerX + 0.55, 34, -10));
            boxes.Add(ModelCollisionBox(centerX - 0.55, 0, 10, centerX + 0.55, 34, 40));

            // The hull tapers toward its ends; split each end into 4px boxes
            // that follow the interior half width.
            foreach (int z in new[] { -44, 40 })
            {
                for (int startZ = z; startZ < z + 20; startZ += 4)
                {
                    double inner = GondolaVikingLayout.InteriorHalfWidth(startZ + 2) + 0.8;
                    centerX = 8 + side * inner;
                    boxes.Add(ModelCollisionBox(centerX - 0.75, 0, startZ, centerX + 0.75, 34, startZ + 4));
                }
            }
        }
        double endHalf = GondolaVikingLayout.InteriorHalfWidth(60) + 0.8;
        foreach (int z in new[] { -44, 60 })
        {
            boxes.Add(ModelCollisionBox(8 - endHalf, 0, z - 0.6,
                8 + endHalf, 34, z + 0.6));
        }
        return boxes.ToArray();
    }

    /// <summary>
    /// Converts the rider's feet into cabin space and takes the largest horizontal extent of its
    /// collision box as the footprint. In a derelict cabin, feet over the floor hole are refused
    /// before any floor or runway test runs. Every other case goes to TryResolveSupportHeight, with
    /// the tapered floor used only for Viking.
    /// </summary>
    internal static bool TryResolveFloorContact(
        EntityGondolaCabin cabin,
        EntityAgent rider,
        bool wasSupported,
        out Vec3d localFeet,
        out double supportHeight)
    {
        localFeet = ToLocalPoint(cabin.Pos.XYZ, cabin.Pos.Yaw, rider.Pos.XYZ);
        double radius = HorizontalRadius(rider.CollisionBox);
        if (cabin.CabinVariant == "derelict" && IsDerelictFloorHole(localFeet, radius))
        {
            // Riders above the derelict floor hole get no support.
            supportHeight = 0;
            return false;
        }
        return TryResolveSupportHeight(
            localFeet,
            radius,
            wasSupported,
            out supportHeight,
            cabin.CabinVariant == "viking");
    }

    /// <summary>
    /// Works in model pixels: ship is model X (8 - Z·16) and deck is model Z (8 + X·16). Ship picks
    /// one of four bays, each 3.9416667 px wide, starting at -15.65, and each bay has its own open
    /// deck span. Example: local X 1.5 and Z 1.0 give ship -8, bay floor(7.65 / 3.94) = 1 and deck
    /// 32, which lies inside bay 1's span of 22..39.65, so the feet are over the hole.
    /// </summary>
    internal static bool IsDerelictFloorHole(Vec3d feet, double radius)
    {
        _ = radius;
        double ship = 8 - feet.Z * 16;
        double deck = 8 + feet.X * 16;
        int bay = (int)Math.Floor((ship + 15.65) / 3.9416667);
        if (bay < 0 || bay > 3) return false;
        double left = bay == 0 ? 24 : bay == 2 ? 28 : 22;
        double right = bay switch
        {
            0 => 36.3,
            1 => 39.65,
            2 => 38,
            _ => 34
        };
        return deck > left && deck < right;
    }

    /// <summary>
    /// Accepts two support areas, both at height 0.006. One is the floor rectangle; for Viking it
    /// is instead |Z| within the hull's interior half width at the feet's X. The other is a runway
    /// strip through each doorway, from |Z| 1.1 out to 0.08 beyond the wall plus the footprint,
    /// counted as at least 0.2. Example: with radius 0.3 the runway reaches |Z| 1.826875.
    /// Unsupported feet at Y -0.3 then get runway contact (limit -0.634) but no floor contact
    /// (limit -0.154). A miss returns false with supportHeight 0.
    /// </summary>
    internal static bool TryResolveSupportHeight(Vec3d localFeet, double radius, bool wasSupported, out double supportHeight, bool viking = false)
    {
        double absX = Math.Abs(localFeet.X);
        double absZ = Math.Abs(localFeet.Z);
        bool onFloor = absX <= RuntimeFloorHalfX && absZ <= RuntimeFloorHalfZ;
        if (viking)
        {
            // The Viking hull tapers toward its ends, so the floor follows
            // its interior half width.
            double floorHalf = GondolaVikingLayout.InteriorHalfWidth(localFeet.X * 16 + 8) / 16;
            // Beyond the hull ends the interior width is not positive, so there is no floor there.
            onFloor = floorHalf > 0 && absZ <= floorHalf;
        }
        double runwayOuter = 1.446875 + Math.Max(0.2, radius) + 0.08;
        bool onRunway = absZ >= 1.1
            && absZ <= runwayOuter
            && Math.Abs(localFeet.X + (viking ? 0.5 : 0)) <= RuntimeDoorHalfX;

        // The door runway accepts new contact from further below than the floor.
        double newSupportBelow = onRunway ? 0.64 : 0.16;
        if ((onFloor || onRunway) && IsNearSupport(localFeet.Y, 0.006, wasSupported, newSupportBelow))
        {
            supportHeight = 0.006;
            return true;
        }

        supportHeight = 0;
        return false;
    }

    /// <summary>
    /// A rider already supported keeps contact over a wider band, 0.48 below to 0.58 above the
    /// target. New contact needs the feet within the given tolerance below and 0.20 above.
    /// </summary>
    private static bool IsNearSupport(double feetY, double targetY, bool wasSupported, double newContactBelowTolerance)
    {
        double below = wasSupported ? 0.48 : newContactBelowTolerance;
        double above = wasSupported ? 0.58 : 0.20;
        return feetY >= targetY - below && feetY <= targetY + above;
    }

    /// <summary>
    /// Makes the rider act as if standing on ground. Downward velocity is dropped, while upward
    /// velocity such as a jump is kept. PositionBeforeFalling follows the rider's position when it
    /// exists.
    /// </summary>
    internal static void MarkGrounded(EntityAgent rider)
    {
        rider.OnGround = true;
        rider.CollidedVertically = true;
        if (rider.Pos.Motion.Y < 0) rider.Pos.Motion.Y = 0;
        rider.PositionBeforeFalling?.Set(rider.Pos.X, rider.Pos.Y, rider.Pos.Z);
    }

    /// <summary>
    /// Server code reads ServerControls and client code reads Controls, chosen by the side of the
    /// rider's API. Detached, no-clip or flying riders count as wanting no cabin collision.
    /// </summary>
    private static bool WantsNoCabinCollision(EntityAgent rider)
    {
        var controls = rider.Api.Side == EnumAppSide.Server ? rider.ServerControls : rider.Controls;
        return controls.DetachedMode || controls.NoClip || controls.IsFlying;
    }

    /// <summary>
    /// Jump input on the same side-dependent controls signals leaving the floor.
    /// </summary>
    private static bool WantsFloorRelease(EntityAgent rider)
    {
        var controls = rider.Api.Side == EnumAppSide.Server ? rider.ServerControls : rider.Controls;
        return controls.Jump;
    }

    /// <summary>
    /// Resolves only collision against the shell. Floor support remains in
    /// <see cref="TryResolveFloorContact"/>.
    /// </summary>
    internal static void ResolveShellContact(EntityGondolaCabin cabin, EntityAgent rider)
    {
        Vec3d local = ToLocalPoint(cabin.Pos.XYZ, cabin.Pos.Yaw, rider.Pos.XYZ);
        var collision = ResolveShellCollision(
            cabin,
            local,
            HorizontalRadius(rider.CollisionBox),
            rider.CollisionBox.Y1,
            rider.CollisionBox.Y2,
            out Vec3d resolved);
        // Nothing overlapped, so position and motion stay untouched.
        if (collision == GondolaCabinCollisionAxis.None) return;

        Vec3d world = ToWorldPoint(cabin.Pos.XYZ, cabin.Pos.Yaw, resolved);
        rider.Pos.X = world.X;
        rider.Pos.Y = world.Y;
        rider.Pos.Z = world.Z;

        // Velocity is trimmed in cabin space because the walls lie on cabin axes. The component
        // along each hit axis is zeroed and the rest is rotated back; vertical motion is not
        // changed here.
        if ((collision & (GondolaCabinCollisionAxis.WallX | GondolaCabinCollisionAxis.WallZ)) != 0)
        {
            Vec3d motion = ToLocalDirection(cabin.Pos.Yaw, rider.Pos.Motion);
            if ((collision & GondolaCabinCollisionAxis.WallX) != 0) motion.X = 0;
            if ((collision & GondolaCabinCollisionAxis.WallZ) != 0) motion.Z = 0;
            Vec3d worldMotion = ToWorldDirection(cabin.Pos.Yaw, motion);
            rider.Pos.Motion.X = worldMotion.X;
            rider.Pos.Motion.Z = worldMotion.Z;
        }

        // Only upward motion is stopped, so a rider pushed down from the ceiling can still fall.
        if ((collision & GondolaCabinCollisionAxis.Ceiling) != 0)
        {
            if (rider.Pos.Motion.Y > 0) rider.Pos.Motion.Y = 0;
            rider.CollidedVertically = true;
        }
    }

    /// <summary>
    /// For modular variants, fixed furnishing is only the pedestal, plus seat boxes for the cabin's
    /// installed bays. Viking selects its own walls, pedestal and seats, and derelict lowers the
    /// walls and removes the doors. All other variants use the fixed passenger or cargo layout with
    /// no bay seats.
    /// </summary>
    internal static GondolaCabinCollisionAxis ResolveShellCollision(
        EntityGondolaCabin cabin,
        Vec3d localFeet,
        double radius,
        double collisionY1,
        double collisionY2,
        out Vec3d resolvedFeet)
    {
        if (GondolaConstants.IsModularCabinVariant(cabin.CabinVariant))
        {
            bool viking = cabin.CabinVariant == "viking";
            return ResolveShellCollisionCore(
                localFeet,
                radius,
                collisionY1,
                collisionY2,
                cabin.DoorOpenProgress(true),
                cabin.DoorOpenProgress(false),
                viking ? VikingPedestal : UniversalPedestalCollisionBoxes,
                GondolaCabinModules.InstalledSeatBays(cabin),
                out resolvedFeet,
                cabin.CabinVariant == "derelict",
                viking);
        }
        return ResolveShellCollision(
            localFeet,
            radius,
            collisionY1,
            collisionY2,
            cabin.DoorOpenProgress(true),
            cabin.DoorOpenProgress(false),
            cabin.CabinVariant == "cargo",
            out resolvedFeet);
    }

    /// <summary>
    /// Treats both doors as fully open and uses the passenger layout.
    /// </summary>
    internal static GondolaCabinCollisionAxis ResolveShellCollision(
        Vec3d localFeet,
        double radius,
        double collisionY1,
        double collisionY2,
        out Vec3d resolvedFeet)
    {
        return ResolveShellCollision(localFeet, radius, collisionY1, collisionY2, 1f, 1f,
            false, out resolvedFeet);
    }

    /// <summary>
    /// Passenger layout with the given door progress.
    /// </summary>
    internal static GondolaCabinCollisionAxis ResolveShellCollision(
        Vec3d localFeet,
        double radius,
        double collisionY1,
        double collisionY2,
        float leftDoorOpenProgress,
        float rightDoorOpenProgress,
        out Vec3d resolvedFeet)
    {
        return ResolveShellCollision(localFeet, radius, collisionY1, collisionY2,
            leftDoorOpenProgress, rightDoorOpenProgress, false,
            out resolvedFeet);
    }

    internal static GondolaCabinCollisionAxis ResolveShellCollision(
        Vec3d localFeet,
        double radius,
        double collisionY1,
        double collisionY2,
        float leftDoorOpenProgress,
        float rightDoorOpenProgress,
        bool cargo,
        out Vec3d resolvedFeet)
    {
        return ResolveShellCollisionCore(
            localFeet,
            radius,
            collisionY1,
            collisionY2,
            leftDoorOpenProgress,
            rightDoorOpenProgress,
            cargo ? CargoInteriorCollisionBoxes : PassengerInteriorCollisionBoxes,
            null,
            out resolvedFeet);
    }

    /// <summary>
    /// Pushes the rider's box out of each overlapping obstacle along one horizontal axis at a time,
    /// and moves it vertically only for the roof slab at the end. Each pass tests walls, fixed
    /// furnishings, bay seats and then the two doors against a box rebuilt after every push. Up to
    /// four passes let a push that lands inside another box be corrected; after the fourth, any
    /// remaining overlap is returned as is. The result carries a flag for each axis that was
    /// pushed.
    /// </summary>
    private static GondolaCabinCollisionAxis ResolveShellCollisionCore(
        Vec3d localFeet,
        double radius,
        double collisionY1,
        double collisionY2,
        float leftDoorOpenProgress,
        float rightDoorOpenProgress,
        IReadOnlyList<Cuboidd> fixedFurnishings,
        IReadOnlyList<int> dynamicSeatBays,
        out Vec3d resolvedFeet,
        bool openShell = false,
        bool viking = false)
    {
        resolvedFeet = localFeet.Clone();
        var collision = GondolaCabinCollisionAxis.None;
        // A zero or negative footprint is raised to 0.01 so the box keeps some width.
        radius = Math.Max(0.01, radius);
        // Viking door panels sit further in, between 1.321875 and 1.378125, and its ceiling is
        // lower.
        double doorInnerZ = viking ? 1.321875 : RuntimeDoorInnerZ;
        double doorOuterZ = viking ? 1.378125 : RuntimeDoorOuterZ;
        double ceilingY = viking ? 2.125 : RuntimeCeilingY;
        // Repeat until the rider overlaps no wall, furnishing or door, at most four passes.
        for (int pass = 0; pass < 4; pass++)
        {
            bool adjusted = false;
            Cuboidd box = BuildLocalRiderBox(resolvedFeet, radius, collisionY1, collisionY2);
            foreach (Cuboidd wall in viking ? VikingWalls : WallCollisionBoxes)
            {
                // A derelict open shell keeps walls only 0.8125 (13 px) high, so a rider whose box
                // starts above that passes over them.
                adjusted |= ResolveAgainstBox(wall.X1, wall.Y1, wall.Z1, wall.X2,
                    openShell ? 0.8125 : wall.Y2, wall.Z2, radius, collisionY1, collisionY2,
                    ref box, ref resolvedFeet, ref collision);
            }
            foreach (Cuboidd furnishing in fixedFurnishings)
            {
                adjusted |= ResolveAgainstBox(
                    furnishing.X1,
                    furnishing.Y1,
                    furnishing.Z1,
                    furnishing.X2,
                    furnishing.Y2,
                    furnishing.Z2,
                    radius,
                    collisionY1,
                    collisionY2,
                    ref box,
                    ref resolvedFeet,
                    ref collision);
            }
            if (dynamicSeatBays != null)
            {
                foreach (int bay in dynamicSeatBays)
                {
                    // Viking seat bays start at index 5.
                    int seat = viking ? bay - 5 : bay;
                    Cuboidd[] seats = viking ? VikingSeats : UniversalSeatCollisionBoxes;
                    // A bay with no matching seat box is skipped.
                    if (seat < 0 || seat >= seats.Length) continue;
                    Cuboidd furnishing = seats[seat];
                    adjusted |= ResolveAgainstBox(
                        furnishing.X1,
                        furnishing.Y1,
                        furnishing.Z1,
                        furnishing.X2,
                        furnishing.Y2,
                        furnishing.Z2,
                        radius,
                        collisionY1,
                        collisionY2,
                        ref box,
                        ref resolvedFeet,
                        ref collision);
                }
            }
            // Doors slide toward +X by progress × 1.25, with progress clamped to 0..1. Closed, a
            // door spans X -0.625..0.625 and fills the doorway; fully open, it spans 0.625..1.875
            // behind the side wall. Viking doors shift 0.5 toward -X to sit on its doorway.
            double rightOpenX = Math.Clamp(rightDoorOpenProgress, 0f, 1f) * RuntimeDoorTravelX
                - (viking ? 0.5 : 0);
            // An open shell has no door panels.
            if (!openShell)
            {
                // The right door lies on the -Z side and the left door on +Z.
                adjusted |= ResolveAgainstBox(
                    rightOpenX - RuntimeDoorHalfX, 0, -doorOuterZ,
                    rightOpenX + RuntimeDoorHalfX, ceilingY,
                    -doorInnerZ,
                    radius, collisionY1, collisionY2, ref box, ref resolvedFeet, ref collision);

                double leftOpenX = Math.Clamp(leftDoorOpenProgress, 0f, 1f) * RuntimeDoorTravelX
                    - (viking ? 0.5 : 0);
                adjusted |= ResolveAgainstBox(
                    leftOpenX - RuntimeDoorHalfX, 0, doorInnerZ,
                    leftOpenX + RuntimeDoorHalfX, ceilingY,
                    doorOuterZ,
                    radius, collisionY1, collisionY2, ref box, ref resolvedFeet, ref collision);
            }
            // A pass with no push means no overlap remains.
            if (!adjusted) break;
        }

        // Prevent otherwise-free level movement from crossing the removable roof.
        Cuboidd finalBox = BuildLocalRiderBox(resolvedFeet, radius, collisionY1, collisionY2);
        // The slab runs from the ceiling to the roof top over the floor area, or ±3.25 in X for
        // Viking. Example: with ceiling 2.25, feet at 0.5 and a box top offset of 1.85, the box
        // reaches 2.35, so the feet drop by 0.102 to 0.398.
        var ceiling = new Cuboidd(
            viking ? -3.25 : -RuntimeFloorHalfX,
            ceilingY,
            -RuntimeFloorHalfZ,
            viking ? 3.25 : RuntimeFloorHalfX,
            RuntimeRoofTopY,
            RuntimeFloorHalfZ);
        if (Intersects(finalBox, ceiling))
        {
            // Below the ceiling the rider is pushed down; otherwise up onto the roof.
            if (resolvedFeet.Y < ceilingY) resolvedFeet.Y -= finalBox.Y2 - ceilingY + CollisionEpsilon;
            else resolvedFeet.Y += RuntimeRoofTopY - finalBox.Y1 + CollisionEpsilon;
            collision |= GondolaCabinCollisionAxis.Ceiling;
        }
        return collision;
    }

    /// <summary>
    /// Converts a box in model pixels (16 per block, model centre at 8) into cabin space by
    /// swapping and mirroring axes: local X = (model Z - 8)/16 and local Z = (8 - model X)/16.
    /// Model X2 feeds Z1, so each minimum stays below its maximum. Example: model X -11..-1 and Z
    /// -17.5..-6 become local X -1.59375..-0.875 and Z 0.5625..1.1875.
    /// </summary>
    private static Cuboidd ModelCollisionBox(
        double x1,
        double y1,
        double z1,
        double x2,
        double y2,
        double z2)
    {
        return new Cuboidd(
            (z1 - 8) / 16,
            y1 / 16,
            (8 - x2) / 16,
            (z2 - 8) / 16,
            y2 / 16,
            (8 - x1) / 16);
    }

    /// <summary>
    /// The overlap test uses strict inequalities, so boxes that only touch don't count, and the
    /// obstacle's Y range matters only for that test. For each horizontal axis it picks the shorter
    /// way out plus CollisionEpsilon, then moves along whichever axis needs less, or Z on a tie.
    /// Example: rider X 1.7..2.1 against the end wall 1.946875..1.978125 gives -0.153125 versus
    /// +0.278125, so X moves by -0.155125, while Z would need far more. The rider box is rebuilt so
    /// later tests in the same pass see the new position.
    /// </summary>
    private static bool ResolveAgainstBox(
        double x1,
        double y1,
        double z1,
        double x2,
        double y2,
        double z2,
        double radius,
        double collisionY1,
        double collisionY2,
        ref Cuboidd riderBox,
        ref Vec3d resolvedFeet,
        ref GondolaCabinCollisionAxis collision)
    {
        if (!(riderBox.X1 < x2 && riderBox.X2 > x1 && riderBox.Y1 < y2 &&
              riderBox.Y2 > y1 && riderBox.Z1 < z2 && riderBox.Z2 > z1))
        {
            return false;
        }

        // Separate along the smaller penetration axis.
        double moveMinusX = riderBox.X2 - x1;
        double movePlusX = x2 - riderBox.X1;
        double moveMinusZ = riderBox.Z2 - z1;
        double movePlusZ = z2 - riderBox.Z1;
        double moveX = moveMinusX < movePlusX ? -moveMinusX - CollisionEpsilon : movePlusX + CollisionEpsilon;
        double moveZ = moveMinusZ < movePlusZ ? -moveMinusZ - CollisionEpsilon : movePlusZ + CollisionEpsilon;
        if (Math.Abs(moveX) < Math.Abs(moveZ))
        {
            resolvedFeet.X += moveX;
            collision |= GondolaCabinCollisionAxis.WallX;
        }
        else
        {
            resolvedFeet.Z += moveZ;
            collision |= GondolaCabinCollisionAxis.WallZ;
        }
        riderBox = BuildLocalRiderBox(resolvedFeet, radius, collisionY1, collisionY2);
        return true;
    }

    /// <summary>
    /// A square footprint of half width radius around the feet, with height offsets taken from the
    /// rider's own collision box.
    /// </summary>
    private static Cuboidd BuildLocalRiderBox(Vec3d localFeet, double radius, double collisionY1, double collisionY2)
    {
        return new Cuboidd(
            localFeet.X - radius, localFeet.Y + collisionY1, localFeet.Z - radius,
            localFeet.X + radius, localFeet.Y + collisionY2, localFeet.Z + radius);
    }

    private static bool Intersects(Cuboidd first, Cuboidd second)
    {
        return first.X1 < second.X2 && first.X2 > second.X1 &&
               first.Y1 < second.Y2 && first.Y2 > second.Y1 &&
               first.Z1 < second.Z2 && first.Z2 > second.Z1;
    }

    /// <summary>
    /// Maps a world point through the old cabin pose into cabin space and back out through the new
    /// pose, so the point moves and turns with the cabin.
    /// </summary>
    internal static Vec3d TransformBetweenPoses(Vec3d worldPoint, Vec3d oldPosition, float oldYaw, Vec3d newPosition, float newYaw)
    {
        Vec3d local = ToLocalPoint(oldPosition, oldYaw, worldPoint);
        return ToWorldPoint(newPosition, newYaw, local);
    }

    /// <summary>
    /// Subtracts the origin and rotates the horizontal offset by the yaw, while Y is only offset.
    /// ToWorldPoint applies the inverse rotation, so the two round-trip exactly.
    /// </summary>
    internal static Vec3d ToLocalPoint(Vec3d origin, float yaw, Vec3d worldPoint)
    {
        double dx = worldPoint.X - origin.X;
        double dz = worldPoint.Z - origin.Z;
        double sin = Math.Sin(yaw);
        double cos = Math.Cos(yaw);
        return new Vec3d(dx * cos - dz * sin, worldPoint.Y - origin.Y, dx * sin + dz * cos);
    }

    internal static Vec3d ToWorldPoint(Vec3d origin, float yaw, Vec3d localPoint)
    {
        double sin = Math.Sin(yaw);
        double cos = Math.Cos(yaw);
        return new Vec3d(
            origin.X + localPoint.X * cos + localPoint.Z * sin,
            origin.Y + localPoint.Y,
            origin.Z - localPoint.X * sin + localPoint.Z * cos);
    }

    /// <summary>
    /// The same rotations without the origin, for velocities.
    /// </summary>
    private static Vec3d ToLocalDirection(float yaw, Vec3d worldDirection)
    {
        double sin = Math.Sin(yaw);
        double cos = Math.Cos(yaw);
        return new Vec3d(
            worldDirection.X * cos - worldDirection.Z * sin,
            worldDirection.Y,
            worldDirection.X * sin + worldDirection.Z * cos);
    }

    private static Vec3d ToWorldDirection(float yaw, Vec3d localDirection)
    {
        double sin = Math.Sin(yaw);
        double cos = Math.Cos(yaw);
        return new Vec3d(
            localDirection.X * cos + localDirection.Z * sin,
            localDirection.Y,
            -localDirection.X * sin + localDirection.Z * cos);
    }

    /// <summary>
    /// The largest distance from the entity origin to any side of its collision box, so an
    /// off-centre box still fits in the square footprint. Example: X -0.3..0.3 and Z -0.4..0.3 give
    /// 0.4.
    /// </summary>
    internal static double HorizontalRadius(Cuboidf collision)
    {
        return Math.Max(
            Math.Max(Math.Abs(collision.X1), Math.Abs(collision.X2)),
            Math.Max(Math.Abs(collision.Z1), Math.Abs(collision.Z2)));
    }
}
