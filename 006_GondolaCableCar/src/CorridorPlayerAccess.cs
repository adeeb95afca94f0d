/*
 * Helpers for deciding whether blocks belong to a station corridor. CorridorGroundColumns keeps
 * only the highest Y per dimension and column, so membership is a single lookup.
 * CorridorAddonOwnership decides whether the block at a position is an add-on owned by one of the
 * given stations.
 */
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Corridor matching without allocating large station sets.</summary>
internal sealed class CorridorGroundColumns
{
    private readonly Dictionary<(int Dimension, int X, int Z), int> ceilings = new();

    internal void Add(BlockPos top)
    {
        var key = (top.dimension, top.X, top.Z);
        // Only the highest top is kept: adding Y 70 then 65 leaves 70.
        if (!ceilings.TryGetValue(key, out var current) || top.Y > current)
            ceilings[key] = top.Y;
    }

    internal bool Contains(BlockPos pos)
    {
        // There is no lower bound, so anything at or below the stored top in that column matches.
        return ceilings.TryGetValue((pos.dimension, pos.X, pos.Z), out var ceiling)
            && pos.Y <= ceiling;
    }
}

internal static class CorridorAddonOwnership
{
    internal static bool Matches(
        IWorldAccessor world,
        BlockPos position,
        IReadOnlySet<string> stations)
    {
        var entity = world.BlockAccessor.GetBlockEntity(position);
        // Platform parts redirect once to their master platform.
        if (entity is BlockEntityStationBoardingPlatformPart part)
            entity = world.BlockAccessor.GetBlockEntity(part.MasterPosition);
        if (entity is BlockEntityStationBoardingPlatform platform
            && stations.Any(platform.Matches)) return true;
        if (entity is BlockEntityStationPowerPort port
            && stations.Contains(port.NodeId)) return true;
        // A construction utility counts only when complete and not refunded.
        var site = entity is null
            ? null
            : BEBehaviorConstructionUtility.Of(entity)?.Construction.State;
        return site is
        {
            Phase: ConstructionCompletionPhase.Complete,
            Refund: null,
        } && stations.Contains(site.StationId);
    }
}
