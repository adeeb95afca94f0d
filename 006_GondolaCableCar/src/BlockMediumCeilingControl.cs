/*
 * A ceiling-mounted lever block that controls a medium cable circuit. It takes mechanical power
 * only from below, widens its selection boxes, and names itself after the circuit's direction.
 * When used, it either starts a redistribution or changes the loop's state. Both sides run the
 * first checks, but only a server player goes on to the dimension, reach and route-lock checks
 * before the mod system's circuits are touched. After that the block entity refreshes the
 * direction it shows. On the server, breaking the block passes its block entity to the
 * construction utility's removal.
 */
using System;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

public sealed class BlockMediumCeilingControl : BlockGondolaPower
{
    /// <summary>
    /// Only the bottom face reports a mechanical power connector.
    /// </summary>
    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forblock)
        => face == BlockFacing.DOWN;

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos)
        => ControlSelectionTolerance.Expand(base.GetSelectionBoxes(accessor, pos));

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        MediumCircuitRecord circuit = (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityMediumCeilingControl)?.Circuit();
        // The sign of Direction picks the language key suffix. Positive gives forward and negative
        // gives reverse. Zero, or no circuit at all, gives neutral, because lifted comparisons
        // with null are false both ways.
        return Lang.Get("gondolacablecar:block-stationcontrollever-north-" + (circuit?.Direction > 0 ? "forward" : circuit?.Direction < 0 ? "reverse" : "neutral"));
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection)
    {
        if (world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityMediumCeilingControl control) return false;
        MediumCircuitRecord circuit = control.Circuit();
        // With no circuit, a denied use claim, or a route planner or cable spool in hand, the
        // interaction is reported as not handled.
        if (circuit == null || !world.Claims.TryAccess(player, selection.Position, EnumBlockAccessFlags.Use)
            || ItemRoutePlanner.IsHeldBy(player) || ItemCableSpool.IsHeldBy(player)) return false;
        // Clients report the interaction as handled and do nothing more, so every state change
        // happens on the server.
        if (player is not IServerPlayer serverPlayer) return true;
        EntityPlayer entity = player.Entity;
        // The squared distance from eye to block centre is compared with (picking range + 1)
        // squared. For example, range 5 allows up to 36, which is 6 blocks. Failing this, a
        // dimension mismatch or a locked route still consumes the interaction but changes nothing.
        if (entity.Pos.Dimension != selection.Position.dimension
            || entity.Pos.XYZ.AddCopy(entity.LocalEyePos).SquareDistanceTo(selection.Position.ToVec3d().Add(.5, .5, .5)) > Math.Pow(player.WorldData.PickingRange + 1f, 2)
            || VirtualTransportInteractionLocks.IsRouteLocked(world, false, circuit.CircuitId)) return true;
        GondolaCableCarModSystem system = GondolaCableCarModSystem.For(world);
        // A circuit that needs redistribution first tries to start it from the site's utility
        // station. The lever change runs only if that does not start or no maintenance service
        // exists.
        if (circuit.NeedsRedistribution && control.Site is { } site
            && (system.MediumMaintenance?.BeginRedistribution(serverPlayer, circuit, new BlockPos(site.UtilityStationX, site.UtilityStationY, site.UtilityStationZ, site.Dimension)) ?? false)) return true;
        if (!MediumLoopControl.TryChange(system.MediumCircuits, circuit, system.Config, out string error))
            serverPlayer.SendIngameError("medium-loop-control", error);
        else
            world.PlaySoundAt(new AssetLocation("gondolacablecar", "sounds/gondola/lever-detent_1"), selection.Position.X + .5, selection.Position.Y + .5, selection.Position.Z + .5, (IPlayer)null, false, 16f, .45f);
        // This runs after both the error and the success branch, so the block entity re-reads the
        // circuit either way.
        control.RefreshDirection();
        return true;
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer player, float dropQuantityMultiplier = 1f)
    {
        // The base break logic is not called. On the server the block entity is handed to the
        // construction utility's TryRemove along with the breaking player.
        if (world.Side != EnumAppSide.Server) return;
        BlockEntity blockEntity = world.BlockAccessor.GetBlockEntity(pos);
        if (blockEntity != null) BEBehaviorConstructionUtility.TryRemove(blockEntity, player);
    }
}
