/*
 * Fixed geometry of medium-loop structures: kind classes, cable heights, heading rules and world
 * positions of roller ports and turnaround curves, all rotated from local coordinates by heading
 * in 45-degree steps around the block centre. It also maps a station site's cells to mechanical
 * port names and faces, and a consumer behaviour turns the stored resistance into torque on an
 * axis chosen by the port.
 */
namespace GondolaCableCar;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class MediumLoopGeometry
{
    internal static bool IsStation(MediumLoopStructureKind kind) =>
        kind is MediumLoopStructureKind.CoreStation or MediumLoopStructureKind.CeilingStation;

    internal static bool IsTurnaround(MediumLoopStructureKind kind) =>
        kind is MediumLoopStructureKind.Turnaround or MediumLoopStructureKind.CeilingTurnaround;

    internal static bool IsSingle(MediumLoopStructureKind kind) =>
        kind is MediumLoopStructureKind.SingleTower or MediumLoopStructureKind.SingleCeilingSupport;

    internal static bool IsCeiling(MediumLoopStructureKind kind) => kind is
        MediumLoopStructureKind.CeilingStation or
        MediumLoopStructureKind.DoubleCeilingSupport or
        MediumLoopStructureKind.CeilingTurnaround or
        MediumLoopStructureKind.SingleCeilingSupport;

    /// <summary>
    /// Cable height is 12 for double and single towers, 19 for the high double tower, 0.75 for
    /// ceiling kinds and 6.75 otherwise.
    /// </summary>
    internal static double CableHeight(MediumLoopStructureKind kind) =>
        kind == MediumLoopStructureKind.DoubleTower ? 12 :
        kind == MediumLoopStructureKind.HighDoubleTower ? 19 :
        kind == MediumLoopStructureKind.SingleTower ? 12 : IsCeiling(kind) ? .75 : 6.75;

    /// <summary>
    /// Diagonal (odd) headings are allowed only for kinds that are not stations, turnarounds or
    /// entries and carry no station id; a core station at heading 3 is invalid.
    /// </summary>
    internal static bool ValidHeading(MediumLoopStructureRecord structure) =>
        structure.Heading is >= 0 and < 8 &&
        (!IsStation(structure.Kind) && !IsTurnaround(structure.Kind) &&
          structure.Kind != MediumLoopStructureKind.Entry && string.IsNullOrEmpty(structure.StationId) ||
          structure.Heading % 2 == 0);

    internal static IEnumerable<string> Ports(MediumLoopStructureKind kind) =>
        IsStation(kind) ? new[] { "left-front", "left-rear", "right-front", "right-rear" } :
        IsSingle(kind) ? new[] { "center" } : new[] { "left", "right" };

    internal static Vec3d LocalToWorld(MediumLoopStructureRecord structure, double x, double y, double z)
    {
        // Heading 2 is 90 degrees, so local (4, 0, 0) lands at X + 0.5, Z + 4.5.
        double angle = structure.Heading * Math.PI / 4;
        return new Vec3d(
            structure.X + .5 + x * Math.Cos(angle) - z * Math.Sin(angle),
            structure.Y + y,
            structure.Z + .5 + x * Math.Sin(angle) + z * Math.Cos(angle));
    }

    internal static Vec3d Port(MediumLoopStructureRecord structure, string code)
    {
        if (!Ports(structure.Kind).Contains(code, StringComparer.Ordinal))
            throw new ArgumentException("Unknown medium-loop roller port.", nameof(code));
        // An adopted node replaces the computed position for every port, once its geometry passes
        // validation.
        if (structure.AdoptedNode != null)
        {
            if (!MediumSingleSupportAdoption.Valid(structure))
                throw new ArgumentException("Invalid adopted support geometry.", nameof(structure));
            return structure.AdoptedNode.AnchorPosition;
        }
        // Left ports sit 4 back along the structure, right ports 4 forward; station front ports
        // sit 8 to the side (6 for ceiling stations) and rear ports the same on the other side, so
        // a core station's "left-front" is local (-4, 6.75, 8).
        double along = IsSingle(structure.Kind) ? 0 : code.StartsWith("left", StringComparison.Ordinal) ? -4 : 4;
        double side = structure.Kind == MediumLoopStructureKind.CeilingStation ? 6 : 8;
        double beside = IsStation(structure.Kind) ? code.EndsWith("front", StringComparison.Ordinal) ? side : -side : 0;
        return LocalToWorld(structure, along, CableHeight(structure.Kind), beside);
    }

    internal static Vec3d[] TurnSamples(MediumLoopStructureRecord structure)
    {
        if (!IsTurnaround(structure.Kind) || structure.StationSide is not (-1 or 1))
            throw new ArgumentException("A turnaround requires its terminal side.", nameof(structure));
        // 129 points form a half circle of radius 4: index 0 is local (-4, h, 0), 128 is (4, h, 0)
        // and 64 bulges to (0, h, 4 times the station side).
        var points = new Vec3d[129];
        for (int i = 0; i < points.Length; i++)
        {
            double angle = Math.PI * i / (points.Length - 1);
            points[i] = LocalToWorld(
                structure,
                -4 * Math.Cos(angle),
                CableHeight(structure.Kind),
                structure.StationSide * 4 * Math.Sin(angle));
        }
        return points;
    }
}

internal static class MediumLoopMechanicalPorts
{
    internal static string At(ConstructionSiteState site, BlockPos position)
    {
        // Revision 0 stations only have ports on the origin column, "bottom" at the site's Y and
        // "roof" 8 above it.
        if (site.ProfileCode == "medium-loop-station" && site.PlanRevision == 0)
        {
            if (position.dimension != site.Dimension || position.X != site.X || position.Z != site.Z) return null;
            return position.Y == site.Y ? "bottom" : position.Y == site.Y + 8 ? "roof" : null;
        }
        if (site.ProfileCode != "medium-loop-station" || position.dimension != site.Dimension || position.Y != site.Y)
            return null;
        int dx = position.X - site.X, dz = position.Z - site.Z;
        // The origin cell is the bottom port before revision 3 and no port from then on.
        if (dx == 0 && dz == 0) return site.PlanRevision >= 3 ? null : "bottom";
        double angle = site.Heading * Math.PI / 4;
        // The side cells lie 8 blocks across the heading: heading 0 gives (0, 8) and (0, -8),
        // named south and north; heading 2 gives (-8, 0) and (8, 0), named west and east.
        int sideX = (int)Math.Round(-8 * Math.Sin(angle));
        int sideZ = (int)Math.Round(8 * Math.Cos(angle));
        if (!(dx == sideX && dz == sideZ || dx == -sideX && dz == -sideZ)) return null;
        if (dx > 0) return "east";
        if (dx < 0) return "west";
        return dz <= 0 ? "north" : "south";
    }

    internal static bool ValidPort(string port) =>
        port is "bottom" or "roof" or "north" or "east" or "south" or "west";

    internal static BlockFacing Face(string port) => port switch
    {
        "bottom" => BlockFacing.DOWN,
        "roof" => BlockFacing.UP,
        "east" => BlockFacing.EAST,
        "west" => BlockFacing.WEST,
        "south" => BlockFacing.SOUTH,
        _ => BlockFacing.NORTH,
    };

    /// <summary>
    /// Compass ports also accept power from below as well as from their own face.
    /// </summary>
    internal static bool InputFace(string port, BlockFacing face) =>
        face == Face(port) || (port is "north" or "east" or "south" or "west") && face == BlockFacing.DOWN;
}

public sealed class BEBehaviorMediumLoopConsumer : BEBehaviorMPConsumer
{
    public BEBehaviorMediumLoopConsumer(BlockEntity entity) : base(entity) { }
    /// <summary>
    /// The stored resistance is converted to torque at the current true speed before the network
    /// reads it.
    /// </summary>
    public override float GetResistance() => SharedMechanicalDriveLoad.Torque(base.Resistance, base.TrueSpeed);
    protected override CompositeShape GetShape() => new() { Base = new AssetLocation("gondolacablecar", "block/empty") };
    public override void Initialize(ICoreAPI api, Vintagestory.API.Datastructures.JsonObject properties)
    {
        base.Initialize(api, properties);
        // A block without a port variant is treated as "bottom"; the axis sign is the normal of
        // the face opposite the port, so "bottom" gives (0, 1, 0).
        var normal = MediumLoopMechanicalPorts.Face(Blockentity.Block.Variant.TryGetValue("port", out string port) ? port : "bottom").Opposite.Normali;
        AxisSign = new[] { normal.X, normal.Y, normal.Z };
    }
}
