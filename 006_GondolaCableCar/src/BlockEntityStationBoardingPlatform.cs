/*
 * Holds the master state of a multi-block station boarding platform: its route and station node
 * ids, style, rotation in quarter turns and half-extents, all saved to and restored from tree
 * attributes. Configure sets that state and marks the block dirty, and OccupiedPositions turns
 * rotation and extents into the footprint positions. RemoveStructure runs only on the server. It
 * first offers removal to the construction utility, then clears each footprint block whose part
 * entity points back here, clears the master and spawns any prepared kit drops. The removing flag
 * keeps the block-removal callbacks that fire during that teardown from starting it again.
 */
using System;
using System.Text;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

public sealed class BlockEntityStationBoardingPlatform : BlockEntity
{
    private string routeId = string.Empty;
    private string stationNodeId = string.Empty;
    private GondolaStructureStyle stationStyle;
    private int quarterTurns;
    /// <summary>
    /// These defaults of 2 and 1 match the fallbacks used when loading, and SetDimensions keeps
    /// both within its allowed combinations.
    /// </summary>
    private int halfWidth = 2;
    private int halfLength = 1;
    private bool removing;

    internal System.Collections.Generic.IEnumerable<BlockPos> OccupiedPositions =>
        StationBoardingPlatform.GetOccupiedPositions(Pos, quarterTurns, halfWidth, halfLength);

    internal void Configure(string configuredRouteId, string configuredStationNodeId, GondolaStructureStyle configuredStationStyle, int configuredQuarterTurns, int configuredHalfWidth = 2, int configuredHalfLength = 1)
    {
        routeId = configuredRouteId;
        stationNodeId = configuredStationNodeId;
        stationStyle = configuredStationStyle;
        // GameMath.Mod keeps the rotation in 0..3 even for negative input, so -1 becomes 3 and 5
        // becomes 1.
        quarterTurns = GameMath.Mod(configuredQuarterTurns, 4);
        SetDimensions(configuredHalfWidth, configuredHalfLength);
        MarkDirty(true);
    }

    internal bool Matches(string candidateStationNodeId)
    {
        return string.Equals(stationNodeId, candidateStationNodeId, StringComparison.Ordinal);
    }

    internal void RemoveStructure(IPlayer byPlayer, bool dropKit)
    {
        // Nothing happens while a teardown is already running, off the server, or when TryRemove
        // reports that the construction utility handled removal itself.
        if (removing || Api?.Side != EnumAppSide.Server ||
            BEBehaviorConstructionUtility.TryRemove(this, byPlayer))
        {
            return;
        }

        ItemStack[] drops = Array.Empty<ItemStack>();
        if (dropKit)
        {
            // If preparing the kit drops throws, a warning is logged and the method returns before
            // any block is touched, so the structure stays standing.
            try
            {
                drops = LegacyUtilityReturns.Prepare(Api.World, "stationplatform",
                    byPlayer?.WorldData.CurrentGameMode == EnumGameMode.Creative);
            }
            catch (Exception exception)
            {
                ConstructionStructureDrops.Warn(Api.World, this, exception, byPlayer);
                return;
            }
        }

        // This is set before any SetBlock call, so OnBlockRemoved calls caused by clearing these
        // blocks see the flag and do not call RemoveStructure again.
        removing = true;
        var dropPosition = Pos.Copy();
        foreach (var occupiedPosition in OccupiedPositions)
        {
            if (occupiedPosition.Equals(Pos)) continue;
            // Only parts whose MasterPosition equals this master are cleared, so any other block
            // or another structure's part inside the footprint is left in place.
            if (Api.World.BlockAccessor.GetBlockEntity(occupiedPosition) is BlockEntityStationBoardingPlatformPart part &&
                part.MasterPosition.Equals(Pos))
            {
                Api.World.BlockAccessor.SetBlock(0, occupiedPosition);
            }
        }
        Api.World.BlockAccessor.SetBlock(0, Pos);
        foreach (var drop in drops)
        {
            // Drops spawn at the horizontal centre of the master block, 0.75 above its base.
            Api.World.SpawnItemEntity(drop, dropPosition.ToVec3d().Add(0.5, 0.75, 0.5));
        }
    }

    public override void OnBlockRemoved()
    {
        // When the master block disappears without going through RemoveStructure, the rest of the
        // footprint is still cleared on the server, without kit drops, unless the construction
        // behaviour holds data.
        if (!removing && Api?.Side == EnumAppSide.Server && BEBehaviorConstructionUtility.Of(this)?.Construction.HasData != true)
        {
            RemoveStructure(null, false);
        }

        base.OnBlockRemoved();
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetString("routeId", routeId);
        tree.SetString("stationNodeId", stationNodeId);
        tree.SetInt("stationStyle", (int)stationStyle);
        tree.SetInt("quarterTurns", quarterTurns);
        tree.SetInt("platformHalfWidth", halfWidth);
        tree.SetInt("platformHalfLength", halfLength);
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessellator)
    {
        return BEBehaviorConstructionUtility.Tessellate(this, Block, mesher, tessellator);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
    {
        base.FromTreeAttributes(tree, worldAccessForResolve);
        // A missing key loads as null here, unlike the empty-string field defaults.
        routeId = tree.GetString("routeId", null);
        stationNodeId = tree.GetString("stationNodeId", null);
        stationStyle = (GondolaStructureStyle)tree.GetInt("stationStyle");
        quarterTurns = GameMath.Mod(tree.GetInt("quarterTurns"), 4);
        SetDimensions(
            tree.GetInt("platformHalfWidth", 2),
            tree.GetInt("platformHalfLength", 1));
    }

    private void SetDimensions(int width, int length)
    {
        // Only the exact pair 8 and 2 is kept unchanged. Any other width is clamped to 2..3 and
        // length is forced to 1, so (5, 4) becomes (3, 1), and (8, 1) becomes (3, 1).
        var extended = width == 8 && length == 2;
        halfWidth = extended
            ? width
            : Math.Clamp(width, 2, 3);
        halfLength = extended ? length : 1;
    }
}
