/*
 * Station boarding platform kits are placed through a client–server exchange. A client right-click
 * sends a placement request to the server. The server handler checks the held item first. A
 * selected small ceiling add-on takes precedence; otherwise the large station chosen by
 * StationAddonSelection is checked for style, distance and placement. PlaceValidated resolves
 * every block code, writes each footprint cell and links the master and parts. If anything throws,
 * it restores the blocks it replaced.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

public sealed class ItemStationBoardingPlatformKit : Item
{
    public override void OnHeldInteractStart(
        ItemSlot slot, EntityAgent byEntity, BlockSelection? blockSel,
        EntitySelection? entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (blockSel == null) return;
        handHandling = EnumHandHandling.PreventDefaultAction;
        // Only the first client event sends the request. The server handler below takes no request
        // message and finds its target from the player's selection instead.
        if (byEntity.World.Side != EnumAppSide.Client || !firstEvent) return;

        GondolaCableCarModSystem.For(byEntity.World)?.Network.SendStructurePlacement(
            new StructurePlacementRequestMessage
            {
                X = blockSel.Position.X,
                Y = blockSel.Position.Y,
                Z = blockSel.Position.Z,
                Dimension = blockSel.Position.dimension,
                FaceIndex = blockSel.Face.Index
            });
    }

    internal static StructurePlacementResultMessage HandlePlacementRequest(
        IServerPlayer player, GondolaRouteManager manager)
    {
        if (player.InventoryManager.ActiveHotbarSlot?.Itemstack?.Collectible is
            not ItemStationBoardingPlatformKit)
        {
            return Failed("Hold a station boarding platform kit before placing it.");
        }

        GondolaUtil.ReadPlannerSelection(player.Entity);
        (SmallCircuitRecord, SmallStructureRecord)? smallAddon =
            SmallCeilingAddons.Selected(player.Entity);
        // A selected small ceiling platform is handled entirely by SmallCeilingAddons, and the
        // large-station path is skipped.
        if (smallAddon is { } selected)
        {
            return SmallCeilingAddons.PlacePlatform(
                player, selected.Item1, selected.Item2);
        }
        (RouteRecord Route, RouteNodeRecord Station)? stationSelection =
            StationAddonSelection.Find(player.Entity).Large;
        RouteRecord? route = stationSelection?.Route;
        RouteNodeRecord? station = stationSelection?.Station;
        // Supports returns false for a null station, so the null-forgiving uses of station and
        // route below depend on this check passing.
        if (!StationBoardingPlatform.Supports(station))
        {
            return Failed("Select a Slim or Ceiling gondola station with the route planner first.");
        }
        BlockPos basePosition = StationBoardingPlatform.GetBasePosition(station!);
        // Distance is measured from the platform base, not the station node. For a ceiling
        // station, that base lies six blocks lower.
        if (station!.Dimension != player.Entity.Pos.Dimension ||
            basePosition.DistanceTo(player.Entity.Pos.XYZ) > 32)
        {
            return Failed("The selected station boarding position is too far away.");
        }
        if (!StationBoardingPlatform.ValidatePlacement(
                player.Entity.World, player, station, out string reason))
        {
            return Failed(reason);
        }
        // Station yaw is snapped to whole quarter turns, which orient the footprint and pick the
        // step-block sides.
        int turns = GondolaUtil.CardinalQuarterTurns(station.YawRadians);
        return PlaceValidated(player, route!.RouteId, station.NodeId,
            station.StructureStyle, turns, basePosition);
    }

    /// <summary>
    /// PlaceValidated assumes the caller has already validated the target. The width can be
    /// overridden, but the length is always HalfLength.
    /// </summary>
    internal static StructurePlacementResultMessage PlaceValidated(
        IServerPlayer player, string routeId, string stationId,
        GondolaStructureStyle style, int turns, BlockPos basePosition,
        int halfWidth = StationBoardingPlatform.HalfWidth)
    {
        ItemSlot slot = player.InventoryManager.ActiveHotbarSlot;
        // The cells are materialised because they are walked twice: once to resolve block codes
        // and once to write blocks.
        List<(BlockPos Position, string Code)> cells =
            StationBoardingPlatform.GetPlacementCells(
                basePosition, turns, halfWidth,
                StationBoardingPlatform.HalfLength).ToList();
        // Every distinct code is resolved before any block is written. A missing asset therefore
        // fails while the world is still untouched.
        Dictionary<string, Block> blocks =
            new(StringComparer.Ordinal);
        foreach (string code in cells.Select(cell => cell.Code).Distinct(
                     StringComparer.Ordinal))
        {
            Block? block = player.Entity.World.GetBlock(
                new AssetLocation("gondolacablecar", code));
            if (block is null)
            {
                return Failed(
                    "The station boarding platform block " + code +
                    " is missing from the mod assets.");
            }
            blocks[code] = block;
        }
        if (!blocks.ContainsKey(StationBoardingPlatform.MasterBlockCode))
        {
            return Failed(
                "The station boarding platform blocks are missing from the mod assets.");
        }
        // The original block id of each cell is recorded before that cell is overwritten. Cells
        // after a failure are never recorded, so only the cells that were written get put back.
        var previous = new List<(BlockPos Position, int Id)>();
        try
        {
            foreach ((BlockPos position, string blockCode) in cells)
            {
                int id = player.Entity.World.BlockAccessor.GetBlock(position).Id;
                previous.Add((position.Copy(), id));
                player.Entity.World.BlockAccessor.SetBlock(
                    blocks[blockCode].Id, position);
            }
            // Setting the master block is expected to create its block entity at the base. If it
            // does not, the throw sends control into the rollback.
            BlockEntityStationBoardingPlatform master =
                player.Entity.World.BlockAccessor.GetBlockEntity(basePosition)
                    as BlockEntityStationBoardingPlatform ??
                throw new InvalidOperationException(
                    "Could not create the boarding platform controller.");
            master.Configure(routeId, stationId, style, turns, halfWidth,
                StationBoardingPlatform.HalfLength);
            // Each non-base cell whose block entity is a part gets pointed at the base. This is
            // what lets breaking any part find the master. Cells without a part entity are
            // skipped.
            foreach (BlockPos position in master.OccupiedPositions)
            {
                if (position.Equals(basePosition)) continue;
                if (player.Entity.World.BlockAccessor.GetBlockEntity(position)
                        is BlockEntityStationBoardingPlatformPart part)
                {
                    part.Configure(basePosition);
                }
            }
        }
        catch (Exception ex)
        {
            foreach ((BlockPos position, int id) in previous)
            {
                player.Entity.World.BlockAccessor.SetBlock(id, position);
            }
            return Failed("Boarding platform placement failed: " + ex.Message);
        }
        // One kit is taken only after every block is placed and configured; Creative mode never
        // consumes it.
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        return new StructurePlacementResultMessage
        {
            Success = true,
            Message = "Station boarding platform installed."
        };
    }

    private static StructurePlacementResultMessage Failed(string reason) => new()
        { Success = false, Message = reason };
}
