/*
 * Decides whether any player is aboard a cabin. A spawned cabin with a player in a seat counts at
 * once; otherwise each player in the cabin's dimension is tested against a box fixed to the cabin
 * floor and yaw. Large cabins use a bigger bound and their own local transform, and the others use
 * sizes chosen by cabin type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class VirtualTransportOccupancy
{
    internal static bool HasPlayers
        (Entity cabin, IEnumerable<EntityPlayer> players)
    {
        // Seats are checked only when Api and Properties are set; otherwise the geometric test
        // alone decides.
        if (cabin.Api is not null && cabin.Properties is not null &&
            cabin.GetBehavior<EntityBehaviorSeatable>()?.Seats?.Any(
                s => s.Passenger is EntityPlayer) == true) return true;
        var small = cabin is EntitySmallGondolaCabin;
        var large = cabin is EntityLargeGondolaCabin;
        var viking = cabin is EntityGondolaCabin small_variant
            && small_variant.CabinVariant == "viking";
        foreach (var player in players)
        {
            if (player.Pos.Dimension != cabin.Pos.Dimension) continue;
            if (large
                ? OverlapsHouse(cabin.Pos.XYZ, cabin.Pos.Yaw,
                    player.Pos.XYZ, player.CollisionBox)
                : Overlaps(cabin.Pos.XYZ, cabin.Pos.Yaw, small, viking,
                    player.Pos.XYZ, player.CollisionBox)) return true;
        }
        return false;
    }

    /// <summary>
    /// Half extents are 0.95 by 1.325 for small, 4.75 by 1.75 for viking and 2.25 by 1.75
    /// otherwise, all 3 high; small is tested first.
    /// </summary>
    internal static bool Overlaps(
        Vec3d floor, float yaw, bool small, bool viking,
        Vec3d feet, Cuboidf? playerBox)
        => OverlapsBounds(floor, yaw,
            small ? 0.95 : viking ? 4.75 : 2.25,
            small ? 1.325 : 1.75, 3, feet, playerBox);

    internal static bool OverlapsHouse(
        Vec3d floor, float yaw, Vec3d feet, Cuboidf? playerBox)
        => OverlapsBounds(floor, yaw, 6.75, 3.75, 8, feet, playerBox, true);

    private static bool OverlapsBounds(
        Vec3d floor, float yaw, double halfX, double halfZ,
        double height, Vec3d feet, Cuboidf? playerBox, bool house = false)
    {
        // Non-finite positions or yaw count as overlap, so unusable coordinates make the cabin
        // look occupied rather than empty.
        if (!(double.IsFinite(floor.X) && double.IsFinite(floor.Y) && double.IsFinite(floor.Z)
              && float.IsFinite(yaw) && double.IsFinite(feet.X) && double.IsFinite(feet.Y)
              && double.IsFinite(feet.Z))) return true;
        // Without a collision box, fall back to a default player box at the feet.
        var box = playerBox ?? new Cuboidf(-0.35f, 0, -0.35f, 0.35f, 1.9f, 0.35f);
        if (!(float.IsFinite(box.X1) && float.IsFinite(box.X2) && float.IsFinite(box.Y1)
              && float.IsFinite(box.Y2) && float.IsFinite(box.Z1) && float.IsFinite(box.Z2)))
            return true;
        var minX = double.PositiveInfinity; var minZ = double.PositiveInfinity;
        var maxX = double.NegativeInfinity; var maxZ = double.NegativeInfinity;
        // The four footprint corners are moved into cabin-local space and their bounding rectangle
        // is tested. Example: corners at local X 0.85 and 1.55 give minX 0.85, inside a small
        // cabin's 0.95 half width.
        foreach (var x in new[] { box.X1, box.X2 })
            foreach (var z in new[] { box.Z1, box.Z2 })
            {
                var local = new Vec3d(feet.X + x, feet.Y, feet.Z + z);
                var p = house
                    ? LargeHousePicking.ToLocal(
                        local, floor, yaw, false)
                    : GondolaCabinPlatformPhysics.ToLocalPoint(floor, yaw, local);
                minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
                minZ = Math.Min(minZ, p.Z); maxZ = Math.Max(maxZ, p.Z);
            }
        // Heights are relative to the floor: the bottom must be at most height above it and the
        // top no lower than 0.35 below. Example: feet 2 below with a 1.9 box give top -0.1, which
        // overlaps.
        var bottom = feet.Y + box.Y1 - floor.Y;
        var top = feet.Y + box.Y2 - floor.Y;
        return minX <= halfX && maxX >= -halfX
            && minZ <= halfZ && maxZ >= -halfZ
            && bottom <= height && top >= -0.35;
    }
}
