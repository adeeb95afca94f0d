/*
 * Shared rules for station boarding platforms cover which stations qualify and where the platform
 * sits. A surface platform sits at the station; a ceiling platform sits six blocks below it. The
 * rules also cover which cells the footprint covers after rotation and which block code each cell
 * takes. Lookups find a station's controller and its installed platform. ValidatePlacement
 * combines these before kit placement, and RemoveForStation tears down a station's add-ons when
 * the station goes.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class StationBoardingPlatform
{
    internal const string KitCode = "kit-stationplatform";
    internal const string MasterBlockCode = "stationplatform-master";
    internal const string PartBlockCode = "stationplatform-part";
    internal const string StepBlockCode = "stationplatform-step";
    /// <summary>
    /// With the defaults, the footprint is 5 cells across (x from -2 to 2) by 3 along (z from -1 to
    /// 1), giving 15 cells.
    /// </summary>
    internal const int HalfWidth = 2;
    internal const int HalfLength = 1;
    internal const double Height = 0.75;

    /// <summary>
    /// A null station yields false, because a null Kind never equals Station.
    /// </summary>
    internal static bool Supports(RouteNodeRecord? station) =>
        station?.Kind == GondolaNodeKind.Station &&
        station.StructureStyle is
            GondolaStructureStyle.Surface or GondolaStructureStyle.Ceiling;

    /// <summary>
    /// Ceiling platforms sit six blocks below the node; for example, a node at Y = 80 gives a base
    /// at Y = 74.
    /// </summary>
    internal static BlockPos GetBasePosition(RouteNodeRecord station) =>
        station.StructureStyle == GondolaStructureStyle.Ceiling
            ? station.BlockPosition.AddCopy(0, -6, 0)
            : station.BlockPosition;

    /// <summary>
    /// This overload applies the same rule to a placed cable-node entity, using its
    /// StructureOrigin. Both branches return a new position.
    /// </summary>
    internal static BlockPos GetBasePosition(BlockEntityCableNode station) =>
        station.StructureStyle == GondolaStructureStyle.Ceiling
            ? station.StructureOrigin.AddCopy(0, -6, 0)
            : station.StructureOrigin.Copy();

    /// <summary>
    /// The offsets are generated in the same x-then-z order as GetPlacementCells, so both walks
    /// visit cells in the same sequence.
    /// </summary>
    internal static IEnumerable<BlockPos> GetOffsets(
        int quarterTurns, int halfWidth = HalfWidth, int halfLength = HalfLength)
    {
        for (int x = -halfWidth; x <= halfWidth; x++)
        for (int z = -halfLength; z <= halfLength; z++)
        {
            yield return GondolaUtil.RotateOffset(
                new BlockPos(x, 0, z), quarterTurns);
        }
    }

    internal static IEnumerable<BlockPos> GetOccupiedPositions(
        BlockPos basePosition, int quarterTurns,
        int halfWidth = HalfWidth, int halfLength = HalfLength)
    {
        foreach (BlockPos offset in GetOffsets(
                     quarterTurns, halfWidth, halfLength))
        {
            yield return GondolaUtil.AddOffset(basePosition, offset);
        }
    }

    /// <summary>
    /// The centre cell is the master. Cells with |x| &lt; halfWidth are parts, and the two outer
    /// columns are steps. With the defaults, that makes 1 master, 8 parts and 6 steps.
    /// </summary>
    internal static IEnumerable<(BlockPos Position, string Code)> GetPlacementCells(
        BlockPos basePosition, int quarterTurns,
        int halfWidth = HalfWidth, int halfLength = HalfLength)
    {
        for (int x = -halfWidth; x <= halfWidth; x++)
        for (int z = -halfLength; z <= halfLength; z++)
        {
            BlockPos offset = GondolaUtil.RotateOffset(
                new BlockPos(x, 0, z), quarterTurns);
            BlockPos position = GondolaUtil.AddOffset(basePosition, offset);
            if (x == 0 && z == 0) yield return (position, MasterBlockCode);
            else if (Math.Abs(x) < halfWidth) yield return (position, PartBlockCode);
            else
            {
                // Before rotation, this vector points from the step back toward the centre column.
                // For x = 2 it is (-1, 0, 0); rotated by the turns, it picks the step block's side
                // suffix.
                BlockPos outward = GondolaUtil.RotateOffset(
                    new BlockPos(-Math.Sign(x), 0, 0), quarterTurns);
                yield return (position,
                    StepBlockCode + "-" + CardinalSide(outward));
            }
        }
    }

    /// <summary>
    /// "north" is returned whenever X is zero and Z is not positive, which includes a zero vector.
    /// </summary>
    private static string CardinalSide(BlockPos direction) =>
        direction.X > 0 ? "east" :
        direction.X < 0 ? "west" :
        direction.Z > 0 ? "south" : "north";

    /// <summary>
    /// The controller position comes from the structure definition, with the node's own position as
    /// a fallback. Whichever entity is found must carry the station's NodeId, or null is returned.
    /// </summary>
    internal static BlockEntityCableNode? FindStationController(
        IWorldAccessor world, RouteNodeRecord station)
    {
        int turns = GondolaUtil.CardinalQuarterTurns(station.YawRadians);
        BlockPos position = StructureDefinition.GetControllerPosition(
            station.BlockPosition, station.Kind, turns, station.StructureStyle);
        return (world.BlockAccessor.GetBlockEntity(position)
                    as BlockEntityCableNode ??
                world.BlockAccessor.GetBlockEntity(station.BlockPosition)
                    as BlockEntityCableNode) is { } entity &&
               entity.NodeId == station.NodeId
            ? entity
            : null;
    }

    /// <summary>
    /// Requiring a NodeId match keeps a platform belonging to another station at the same base from
    /// being reported.
    /// </summary>
    internal static BlockEntityStationBoardingPlatform? FindInstalled(
        IWorldAccessor world, RouteNodeRecord station) =>
        world.BlockAccessor.GetBlockEntity(GetBasePosition(station))
            is BlockEntityStationBoardingPlatform entity &&
        entity.Matches(station.NodeId)
            ? entity
            : null;

    /// <summary>
    /// The checks run in order, and the first failure sets the reason and stops. Claim access and
    /// obstruction are then tested for every occupied cell.
    /// </summary>
    internal static bool ValidatePlacement(
        IWorldAccessor world, IPlayer? player,
        RouteNodeRecord station, out string reason)
    {
        if (!Supports(station))
        {
            reason = "Select a Slim or Ceiling gondola station first.";
            return false;
        }
        if (FindStationController(world, station) is null)
        {
            reason = "The selected station is not currently available.";
            return false;
        }
        if (FindInstalled(world, station) is not null)
        {
            reason = "This station already has a boarding platform.";
            return false;
        }
        BlockPos basePosition = GetBasePosition(station);
        int turns = GondolaUtil.CardinalQuarterTurns(station.YawRadians);
        foreach (BlockPos position in GetOccupiedPositions(
                     basePosition, turns))
        {
            if (!world.Claims.TryAccess(player, position, EnumBlockAccessFlags.BuildOrBreak))
            {
                reason = "The boarding platform crosses an area you cannot build in.";
                return false;
            }
            Block existing = world.BlockAccessor.GetBlock(position);
            // A cell is free when it holds air (id 0) or a block with a Replaceable value of at
            // least 6000.
            if (existing.Id != 0 && existing.Replaceable < 6000)
            {
                reason = $"The boarding platform is blocked at " +
                         $"{position.X}, {position.Y}, {position.Z}.";
                return false;
            }
        }
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Copies of an installed platform's cells are added to the caller's set; nothing is added when
    /// no matching platform exists.
    /// </summary>
    internal static void AddIgnoredPositionsIfInstalled(
        IWorldAccessor world, RouteNodeRecord station,
        HashSet<BlockPos> ignoredPositions)
    {
        if (FindInstalled(world, station) is not { } installed) return;
        foreach (BlockPos position in installed.OccupiedPositions)
        {
            ignoredPositions.Add(position.Copy());
        }
    }

    internal static void RemoveForStation(
        IWorldAccessor world, BlockEntityCableNode station, IPlayer? byPlayer = null)
    {
        // Control and construction-site removal run on every call, whatever the side or station
        // kind. The platform itself is removed only on the server, and only for supported
        // stations.
        CeilingStationControl.RemoveForStation(world, station, byPlayer);
        ConstructionUtilityNative.RemoveSites(world, station.NodeId, byPlayer);
        if (world.Side != EnumAppSide.Server ||
            station.Kind != GondolaNodeKind.Station ||
            station.StructureStyle is
                not (GondolaStructureStyle.Surface or GondolaStructureStyle.Ceiling))
        {
            return;
        }
        BlockPos basePosition = GetBasePosition(station);
        // The NodeId match keeps this call from removing a platform that belongs to a different
        // station.
        if (world.BlockAccessor.GetBlockEntity(basePosition)
                is BlockEntityStationBoardingPlatform entity &&
            entity.Matches(station.NodeId))
        {
            entity.RemoveStructure(byPlayer, true);
        }
    }
}
