/*
 * Places a ceiling station control from a held kit. On the first interact event the client sends
 * the target block and face to the server. The server tries a small-addon placement first.
 * Otherwise it rechecks the large station selection, picks the nearest of four lever slots, checks
 * access and loading, and sets a neutral lever facing the station's direction. It then links the
 * lever to the controller, route and node and syncs its state. A failed setup resets the block to
 * air, and the kit is consumed only on success outside creative mode.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar;

public sealed class ItemCeilingStationControlKit : Item
{
    public override void OnHeldInteractStart(ItemSlot slot, EntityAgent byEntity, BlockSelection blockSel, EntitySelection entitySel, bool firstEvent, ref EnumHandHandling handHandling)
    {
        if (blockSel == null) return;
        // The default action is suppressed for any block click on both sides, so the kit never
        // places a block by itself.
        handHandling = EnumHandHandling.PreventDefaultAction;
        if (byEntity.World.Side != EnumAppSide.Client || !firstEvent) return;
        // When the selection was not offset, the target is the neighbor on the clicked face.
        var target = blockSel.DidOffset ? blockSel.Position : blockSel.Position.AddCopy(blockSel.Face);
        GondolaCableCarModSystem.For(byEntity.World)?.Network.SendStructurePlacement(new StructurePlacementRequestMessage
        {
            X = target.X, Y = target.Y, Z = target.Z, Dimension = target.dimension,
            FaceIndex = blockSel.Face.Index
        });
    }

    internal static StructurePlacementResultMessage HandlePlacementRequest(IServerPlayer player, StructurePlacementRequestMessage message, GondolaRouteManager manager)
    {
        StructurePlacementResultMessage Fail(string text) => new() { Success = false, Message = text };
        var slot = player.InventoryManager.ActiveHotbarSlot;
        if (slot?.Itemstack?.Collectible is not ItemCeilingStationControlKit) return Fail("Hold a ceiling station control kit.");
        var addon = SmallCeilingAddons.Selected(player.Entity);
        // A selected small addon takes priority and handles the whole placement.
        if (addon != null) return SmallCeilingAddons.PlaceControl(player, message, addon.Value.Item1, addon.Value.Item2);
        // A large controller intent is deliberately independent of a newer small
        // auxiliary selection. Revalidate the selected station now.
        GondolaUtil.ReadPlannerSelection(player.Entity);
        var large = StationAddonSelection.Find(player.Entity).Large;
        var route = large?.Item1;
        var station = large?.Item2;
        if (!CeilingStationControl.Supports(station))
            return Fail("Select a Ceiling gondola station with the route planner first.");
        if (message.Dimension != station!.Dimension) return Fail("The selected station is in another dimension.");
        // The aimed position only chooses among the four slots, so the lever may land on a
        // different block than the one clicked.
        var target = CeilingStationControl.Nearest(station, new BlockPos(message.X, message.Y, message.Z, message.Dimension));
        var world = player.Entity.World;
        if (!CeilingStationControl.CanPlace(world, player, station, target)) return Fail("The control position is occupied, protected or too far away.");
        var controller = StationBoardingPlatform.FindStationController(world, station);
        if (controller == null) return Fail("The selected ceiling station is not loaded.");
        // Quarter turns index the direction name, for example 1 gives east, so the lever faces
        // like the station.
        var direction = new[] { "north", "east", "south", "west" }[GondolaUtil.CardinalQuarterTurns(station.YawRadians)];
        var block = world.GetBlock(new AssetLocation("gondolacablecar", $"ceilingstationcontrol-{direction}-neutral"));
        if (block is not BlockCeilingStationControl ceilingBlock)
            return Fail("The ceiling station control assets are missing.");
        try
        {
            world.BlockAccessor.SetBlock(block.Id, target);
            var entity = world.BlockAccessor.GetBlockEntity(target) as BlockEntityCeilingStationControl ?? throw new InvalidOperationException("The control block entity was not created.");
            entity.Configure(controller.Pos, route!.RouteId, station.NodeId);
            // The lever starts neutral; RefreshLever then switches the variant if the cabin is
            // already in gear.
            ceilingBlock.WasPlaced(world, target, BlockFacing.DOWN);
            entity.RefreshLever(route);
        }
        catch (Exception exception)
        {
            // Any exception after SetBlock clears the spot back to air, so no half-linked lever
            // remains.
            world.BlockAccessor.SetBlock(0, target);
            world.Logger.Error("[GondolaCableCar] Ceiling control placement failed: {0}", exception);
            return Fail("The ceiling station control could not be placed.");
        }
        if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
        {
            slot.TakeOut(1);
            slot.MarkDirty();
        }
        return new StructurePlacementResultMessage { Success = true };
    }
}
