/*
 * Handles a ceiling lever block that is tied to a station. Clicking it with the route planner or
 * cable spool passes the selection on to the master station. With neither held, the server asks
 * the route manager for the route and the next gear direction, sends that as a control command,
 * then updates the lever's block variant to match. Breaking the lever either breaks its paired
 * slim station, removes an unfinished construction, or passes the utility-return check before the
 * normal break. No drops are produced while construction data is present.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

/// <summary>The optional upside-down mechanical lever for a selected slim station. Its selected route, node and owner provide the exact authority path.</summary>
public sealed class BlockCeilingStationControl : BlockGondolaPower
{
    public override ItemStack[] GetDrops(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        // While construction data is present the block drops nothing. Otherwise the returns come
        // from LegacyUtilityReturns, which is told whether the player is in creative mode.
        if (BEBehaviorConstructionUtility.Of(world.BlockAccessor.GetBlockEntity(pos))?.Construction.HasData == true)
            return [];
        return LegacyUtilityReturns.Prepare(world, "stationcontrol", byPlayer?.WorldData.CurrentGameMode == EnumGameMode.Creative);
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos) => ControlSelectionTolerance.Expand(base.GetSelectionBoxes(accessor, pos));

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer? byPlayer, float dropQuantityMultiplier = 1)
    {
        // If the lever's master is a station with a standard slim control, breaking the lever
        // breaks the whole station on the server and skips the normal break path. The client
        // returns without changing anything.
        if (world.BlockAccessor.GetBlockEntity(pos) is BlockEntityCeilingStationControl control &&
            world.BlockAccessor.GetBlockEntity(control.MasterPosition) is BlockEntityCableNode station &&
            station.HasStandardSlimControl)
        {
            if (world.Side == EnumAppSide.Server) world.BlockAccessor.BreakBlock(station.Pos, byPlayer, dropQuantityMultiplier);
            return;
        }
        var construction = world.BlockAccessor.GetBlockEntity(pos);
        // An unfinished construction is removed through its behavior instead of a normal break,
        // and a true result ends the call here.
        if (construction != null && BEBehaviorConstructionUtility.TryRemove(construction, byPlayer)) return;
        var blockEntity = world.BlockAccessor.GetBlockEntity(pos);
        // A refusal from CanBreak leaves the block in place.
        if (blockEntity != null && !LegacyUtilityReturns.CanBreak(world, blockEntity, "stationcontrol", byPlayer)) return;
        base.OnBlockBroken(world, pos, byPlayer, dropQuantityMultiplier);
    }

    /// <summary>
    /// Mechanical power connects only through the bottom face.
    /// </summary>
    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forblock) => face == BlockFacing.DOWN;
    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos) => Lang.Get("gondolacablecar:item-kit-stationcontrol");

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel)
    {
        if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BlockEntityCeilingStationControl control || !world.Claims.TryAccess(byPlayer, blockSel.Position, EnumBlockAccessFlags.Use)) return false;
        // With a planner or spool held, the selection targets the master station's position, not
        // the lever's own position.
        if (ItemRoutePlanner.IsHeldBy(byPlayer)) return ItemRoutePlanner.HandleSelection(byPlayer.Entity, control.MasterPosition);
        if (ItemCableSpool.IsHeldBy(byPlayer)) return ItemCableSpool.HandleSelection(byPlayer.Entity, control.MasterPosition);
        // Clients stop here and report the click as handled; only the server changes the gear.
        if (world.Side != EnumAppSide.Server) return true;
        var manager = GondolaCableCarModSystem.For(world)?.RouteManager;
        var route = manager?.GetRouteForNode(control.RouteId, control.NodeId);
        if (route == null) return true;
        // The next direction comes from the current direction and the last non-neutral one, and is
        // then mapped to one of the three gear commands.
        var direction = EntityGondolaCabin.NextLeverDirection(route.Cabin.Direction, route.Cabin.LastNonNeutralDirection);
        manager!.HandleControl((IServerPlayer)byPlayer, new RouteControlMessage
        {
            RouteId = route.RouteId, NodeId = control.NodeId,
            Command = direction == GondolaGearDirection.Forward ? (int)RouteControlCommand.GearForward : direction == GondolaGearDirection.Reverse ? (int)RouteControlCommand.GearReverse : (int)RouteControlCommand.GearNeutral
        });
        // Resyncs the block variant so the lever shows the cabin's new direction.
        control.RefreshLever(route);
        return true;
    }
}
