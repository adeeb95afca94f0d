/*
 * Finds and checks the four candidate lever positions around a ceiling station. They sit six
 * blocks below the origin at the corners two blocks across and along, rotated with the station's
 * quarter turns. Nearest picks the corner closest to where the player aimed, CanPlace checks
 * placement, and RemoveForStation clears the levers of a station being removed.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

internal static class CeilingStationControl
{
    internal const string KitCode = "kit-stationcontrol";
    internal static bool Supports(RouteNodeRecord? station) =>
        station != null &&
        station.Kind == GondolaNodeKind.Station &&
        station.StructureStyle == GondolaStructureStyle.Ceiling;

    internal static IEnumerable<BlockPos> Positions(BlockPos origin, int turns)
    {
        foreach (var across in new[] { -2, 2 })
            foreach (var along in new[] { -2, 2 })
                yield return GondolaUtil.AddOffset(origin, GondolaUtil.RotateOffset(new BlockPos(across, -6, along), turns));
    }

    internal static BlockPos Nearest(RouteNodeRecord station, BlockPos target) =>
        Positions(station.BlockPosition, GondolaUtil.CardinalQuarterTurns(station.YawRadians))
            .OrderBy(pos => pos.DistanceTo(target.ToVec3d())).First();

    internal static bool CanPlace(IWorldAccessor world, IPlayer player, RouteNodeRecord station, BlockPos pos)
    {
        // The spot must be air in a loaded chunk, within 12 blocks and in the player's dimension,
        // with build rights at both the lever spot and the station.
        return Supports(station) &&
               pos.dimension == player.Entity.Pos.Dimension &&
               pos.DistanceTo(player.Entity.Pos.XYZ) <= 12 &&
               world.BlockAccessor.GetChunkAtBlockPos(pos) != null &&
               world.BlockAccessor.GetBlock(pos).Id == 0 &&
               world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak) &&
               world.Claims.TryAccess(player, station.BlockPosition, EnumBlockAccessFlags.BuildOrBreak);
    }

    internal static void RemoveForStation(IWorldAccessor world, BlockEntityCableNode station, IPlayer player)
    {
        if (world.Side != EnumAppSide.Server || station.StructureStyle != GondolaStructureStyle.Ceiling) return;
        foreach (var pos in Positions(station.StructureOrigin, station.QuarterTurns))
        {
            if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCeilingStationControl control &&
                control.NodeId == station.NodeId &&
                !BEBehaviorConstructionUtility.TryRemove(control, player))
                world.BlockAccessor.BreakBlock(pos, player, 1f);
        }
    }
}
