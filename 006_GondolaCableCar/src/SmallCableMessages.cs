/*
 * Describes the small-cable preview message and checks each block of a planned small-cable
 * corridor for obstructions. Positions builds the corridor for the sagging span plus any path
 * inside a station or turnaround at either end. Probe classifies each block, ignoring the
 * candidate circuit's own structures and their bearing blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Protobuf message; member numbers fix the wire format, so existing numbers should keep their
/// meaning.
/// </summary>
[ProtoContract]
internal sealed class SmallCablePreviewMessage
{
    [ProtoMember(1)] public string First { get; set; } = string.Empty;
    [ProtoMember(2)] public string FirstPort { get; set; } = string.Empty;
    [ProtoMember(3)] public string Second { get; set; } = string.Empty;
    [ProtoMember(4)] public string SecondPort { get; set; } = string.Empty;
    [ProtoMember(5)] public double Sag { get; set; }
    [ProtoMember(6)] public int Status { get; set; }
    [ProtoMember(7)] public List<ObstacleBlockMessage> Obstacles { get; set; } = new();
}

internal sealed class SmallCableWorldProbe
{
    private readonly ICoreAPI api;
    private readonly IPlayer player;
    private readonly HashSet<string> ignored;
    private readonly HashSet<BlockPos> protectedBearings;
    private readonly CorridorGroundColumns ground = new();
    internal bool Denied { get; private set; }

    internal SmallCableWorldProbe(ICoreAPI api, IPlayer player, SmallCircuitRecord candidate)
    {
        this.api = api;
        this.player = player;
        ignored = candidate.Structures.Select(s => s.Id).ToHashSet(StringComparer.Ordinal);
        protectedBearings = candidate.Structures.SelectMany(s => SmallCeilingMounting.ProtectedRoof(s)
            .Concat(SmallStructureAssets.EntryFoundation(api, s))).ToHashSet();
        foreach (var structure in candidate.Structures)
        {
            foreach (var pos in SmallStructureAssets.GroundBearings(api, structure)) ground.Add(pos);
        }
    }

    /// <summary>
    /// Returns null for an unloaded chunk, true when the block obstructs, false when it is clear. A
    /// claim denial counts as obstructing and sets Denied, and is checked before the candidate's
    /// own blocks are skipped.
    /// </summary>
    internal bool? Probe(BlockPos pos)
    {
        if (api.World.BlockAccessor.GetChunkAtBlockPos(pos) == null) return null;
        if (!api.World.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) { Denied = true; return true; }
        if (api.World.BlockAccessor.GetBlockEntity(pos) is BlockEntitySmallStructure existing &&
            existing.Structure != null && ignored.Contains(existing.Structure.Id)) return false;
        if (CorridorAddonOwnership.Matches(api.World, pos, ignored)) return false;
        // Roof, entry-foundation and ground-bearing positions are clear only while they hold no
        // block entity.
        if (api.World.BlockAccessor.GetBlockEntity(pos) == null &&
            (protectedBearings.Contains(pos) || ground.Contains(pos))) return false;
        return CableTerrainObstacle.Blocks(api.World.BlockAccessor, pos);
    }

    internal static List<BlockPos> Positions(
        SmallStructureRecord a, string aPort, SmallStructureRecord b, string bPort,
        SmallCableRecord cable, GondolaCableCarConfig config)
    {
        var first = new SmallPortId(a.Id, aPort);
        var second = new SmallPortId(b.Id, bPort);
        var firstPoint = SmallStructureGeometry.Port(a, aPort);
        var secondPoint = SmallStructureGeometry.Port(b, bPort);
        // The span is sampled every 0.25 along its sag, and Build throws if the configured
        // clearance margin is outside 0 to 2.
        var result = SmallCableCorridor.Build(
            new SmallPathSegment("cable:" + cable.Id, first, second,
                                 CableGeometry.SampleSpan(firstPoint, secondPoint, cable.Sag, .25), false, false),
            a.Dimension, config.CabinClearanceMargin).ToList();
        foreach (var (structure, port) in new[] { (a, aPort), (b, bPort) })
        {
            Vec3d[]? points = null;
            if (structure.Kind == SmallStructureKind.Station)
            {
                // A station end adds the path between the front and rear rollers of the side named
                // by the port prefix; any prefix other than "left" means right.
                string side = port.StartsWith("left", StringComparison.Ordinal) ? "left" : "right";
                points = new[]
                {
                    SmallStructureGeometry.Port(structure, side + "-front"),
                    SmallStructureGeometry.Port(structure, side + "-rear")
                };
            }
            else if (structure.Kind == SmallStructureKind.Turnaround)
            {
                // A turnaround end adds a 65-point half-circle of radius 2 at cable height: local
                // (-2, 0) through (0, side × 2) to (2, 0).
                points = Enumerable.Range(0, 65).Select(i =>
                    SmallStructureGeometry.LocalToWorld(structure,
                        -2 * Math.Cos(Math.PI * i / 64), SmallStructureGeometry.CableHeight(structure),
                        structure.StationSide * 2 * Math.Sin(Math.PI * i / 64))).ToArray();
            }
            if (points == null) continue;
            var internalVolume = SmallCableCorridor.Build(new SmallPathSegment("internal", first, second, points, true, false),
                a.Dimension, config.CabinClearanceMargin);
            // The first structure's internal volume goes before the cable corridor and the
            // second's after it.
            if (structure.Id == a.Id) result.InsertRange(0, internalVolume);
            else result.AddRange(internalVolume);
        }
        return result.Distinct().ToList();
    }
}
