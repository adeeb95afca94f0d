/*
 * Implements the manual control for a Large route and its connection to mechanical power. The
 * consumer behaviour connects only along the vertical axis. It draws nothing itself and reports
 * resistance from a torque value it is given. The block connects only at its bottom face. Using it
 * on the server asks LargeWorld to toggle the route, then syncs the shown state. On the server,
 * the block entity samples every 250 ms. It feeds the torque from LargeSingleControlStore.Sample
 * into the consumer's Resistance and keeps a direction of -1, 0 or 1, plus the matching "state"
 * block variant, in line with the route's drive. On the client it renders an axle and redraws from
 * the synced direction.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

/// <summary>Resistance on the exact network side of the bottom-centre connector.</summary>
public sealed class BEBehaviorLargeSingleConsumer : BEBehaviorMPConsumer
{
    public BEBehaviorLargeSingleConsumer(BlockEntity entity) : base(entity)
    {
    }

    /// <summary>
    /// Resistance is set by the block entity's Sample; here it is combined with the current
    /// TrueSpeed each time the network asks.
    /// </summary>
    public override float GetResistance()
    {
        return SharedMechanicalDriveLoad.Torque(Resistance, TrueSpeed);
    }

    protected override CompositeShape GetShape()
    {
        // Uses an empty shape; on the client the block entity creates a separate axle renderer.
        return new CompositeShape { Base = new AssetLocation("gondolacablecar", "block/empty") };
    }

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // Set after base.Initialize so the vertical axis replaces the base value, matching the
        // bottom-only connector.
        AxisSign = [0, 1, 0];
    }
}

/// <summary>Bottom-connected manual controller for the Large route.</summary>
public sealed class BlockLargeSingleControl : BlockGondolaPower
{
    public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face,
        BlockMPBase forblock)
    {
        return face == BlockFacing.DOWN;
    }

    public override Cuboidf[] GetSelectionBoxes(IBlockAccessor accessor, BlockPos pos)
    {
        return ControlSelectionTolerance.Expand(GetCollisionBoxes(accessor, pos));
    }

    public override Cuboidf[] GetCollisionBoxes(IBlockAccessor accessor, BlockPos pos)
    {
        // The first box reaches a quarter block down into the block below, the second is the body,
        // and the third is a thin upright plate between 0.59 and the top.
        return [
            new Cuboidf(0f, -1f / 4f, 0f, 1f, 1f / 4f, 1f),
            new Cuboidf(0.171875f, 1f / 4f, 0.171875f, 0.828125f, 0.65625f, 0.828125f),
            new Cuboidf(0.4f, 0.59f, 0.25f, 0.6f, 1, 0.75f)
        ];
    }

    public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
    {
        // Falls back to 0 (neutral) when no control entity is present; direction 1 gives the key
        // ending "-north-forward".
        var state = (world.BlockAccessor.GetBlockEntity(pos) as BlockEntityLargeSingleControl)?.Direction ?? 0;
        return Lang.Get("gondolacablecar:block-stationcontrollever-north-" +
            LargeSingleControlCommandsState.Name(state));
    }

    public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player,
        BlockSelection selection)
    {
        // Returns false without acting while a planner or spool is held, for a missing or
        // incomplete site, or without use access.
        if (ItemRoutePlanner.IsHeldBy(player) || ItemCableSpool.IsHeldBy(player) ||
            world.BlockAccessor.GetBlockEntity(selection.Position) is not BlockEntityLargeSingleControl control ||
            control.Site is not { Phase: ConstructionCompletionPhase.Complete } site ||
            !world.Claims.TryAccess(player, selection.Position, EnumBlockAccessFlags.Use))
        {
            return false;
        }
        // The client reports the interaction as handled but only the server changes anything.
        if (player is not IServerPlayer actor)
        {
            return true;
        }
        // Reach is measured from eye position to block centre, squared. With a picking range of
        // 4.5 the limit is 5.5² = 30.25. Out of reach or in another dimension, the click is
        // consumed without effect.
        if (player.Entity.Pos.Dimension != site.Dimension || player.Entity.Pos.XYZ
                .AddCopy(player.Entity.LocalEyePos)
                .SquareDistanceTo(LargeWorldCoordinates.Internal(selection.Position).Add(.5, .5, .5)) >
            Math.Pow(player.WorldData.PickingRange + 1f, 2d))
        {
            return true;
        }
        try
        {
            var mod = GondolaCableCarModSystem.For(world);
            if (mod?.ConstructionSites?.HasReturn(site.SiteId) == true)
            {
                return true;
            }
            var large = mod?.LargeWorld;
            if (large is null)
            {
                return true;
            }
            // On success the lever sound plays at the block centre, with range 16 and volume 0.45.
            // On failure the player gets the reason.
            if (!large.TryControl(site, out var reason))
            {
                actor.SendIngameError("large-control", reason);
            }
            else
            {
                var point = LargeWorldCoordinates.Internal(selection.Position).Add(.5, .5, .5);
                world.PlaySoundAt(new AssetLocation("gondolacablecar", "sounds/gondola/lever-detent_1"),
                    point.X, point.Y, point.Z, null, false, 16, .45f);
            }
            // Runs after both outcomes so the shown variant follows whatever the route now holds.
            control.RefreshDirection();
            return true;
        }
        catch (Exception error)
        {
            // The error is logged at most once per entity, and the player only sees a generic
            // message.
            control.ReportFailure(error);
            actor.SendIngameError("large-control",
                "The Huge control change was not completed. See the server log.");
            return true;
        }
    }

    public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer player,
        float dropQuantityMultiplier = 1)
    {
        // Removal is handled by the construction utility, on the server only.
        if (world.Side == EnumAppSide.Server && world.BlockAccessor.GetBlockEntity(pos) is { } controller)
        {
            BEBehaviorConstructionUtility.TryRemove(controller, player);
        }
    }
}

internal static class LargeSingleControlCommandsState
{
    internal static string Name(int direction)
    {
        // Only the sign matters, so -3 maps to "reverse".
        return direction > 0 ? "forward" : direction < 0 ? "reverse" : "neutral";
    }
}

/// <summary>Large bottom-connected control with state-specific rendering.</summary>
public sealed class BlockEntityLargeSingleControl : BlockEntity
{
    /// <summary>
    /// Client-only renderer; listener holds the server tick id, with 0 meaning none is registered.
    /// </summary>
    private StationPowerAxleRenderer axle;
    private long listener;
    /// <summary>
    /// Limits logging to the first failure for this entity's lifetime.
    /// </summary>
    private bool warned;
    private int direction;

    internal int Direction => direction;

    internal ConstructionSiteState Site => BEBehaviorConstructionUtility.Of(this)?.Construction.State;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        if (api.Side == EnumAppSide.Server)
        {
            listener = RegisterGameTickListener(Sample, 250);
        }
        else if (api is ICoreClientAPI clientApi &&
                 GetBehavior<BEBehaviorLargeSingleConsumer>() is { } consumer)
        {
            axle = new StationPowerAxleRenderer(clientApi, Pos, consumer, false, 0, true,
                "shapes/block/large-single-control-axle.json");
        }
    }

    private void Sample(float dt)
    {
        try
        {
            RefreshDirection();
            var mod = GondolaCableCarModSystem.For(Api);
            var site = Site;
            // Sampling stops unless the site is complete with no refund, the store exists, no
            // return is pending and a consumer is attached.
            if (site is not { Phase: ConstructionCompletionPhase.Complete, Refund: null } ||
                mod?.LargeWorld?.Store is not { } store ||
                mod.ConstructionSites?.HasReturn(site.SiteId) == true ||
                GetBehavior<BEBehaviorLargeSingleConsumer>() is not { } consumer)
            {
                return;
            }
            // When no network has formed yet but one is expected below, or the chunk below is
            // unloaded, no torque is computed.
            if (consumer.Network is null && LargeSingleControlInput.WaitingForNetwork(Api.World, Pos, (BlockMPBase)Block))
            {
                return;
            }
            LargeSingleControlStore.Sample(store, site, mod.Config,
                consumer.Network is not null, consumer.Network?.fullyLoaded == true,
                consumer.Network?.networkId ?? 0L, consumer.TrueSpeed, Api.World.ElapsedMilliseconds,
                out var torque);
            // This value is what GetResistance turns into torque on the next network query.
            consumer.Resistance = torque;
        }
        catch (Exception error)
        {
            ReportFailure(error);
        }
    }

    internal void ReportFailure(Exception error)
    {
        if (!warned)
        {
            Api.Logger.Error("[GondolaCableCar] Huge control retained at {0}: {1}", Pos, error);
        }
        warned = true;
    }

    internal void RefreshDirection()
    {
        // Only the server derives direction, and only when the route owning the site's station is
        // known.
        if (Api?.Side != EnumAppSide.Server ||
            Site is not { } site ||
            GondolaCableCarModSystem.For(Api)?.LargeWorld?.Store?.RuntimeNodeOwner(site.StationId) is not { } route)
        {
            return;
        }
        var state = LargeSingleDrive.ControlDirection(route);
        var changed = direction != state;
        direction = state;
        // The block is swapped only when the placed variant differs from the new state and that
        // variant exists; either change marks the entity dirty for clients.
        if (Block.Variant["state"] != LargeSingleControlCommandsState.Name(state) &&
            Api.World.GetBlock(Block.CodeWithVariant("state",
                LargeSingleControlCommandsState.Name(state))) is { } block)
        {
            Api.World.BlockAccessor.ExchangeBlock(block.Id, Pos);
            changed = true;
        }
        if (changed)
        {
            MarkDirty(true);
        }
    }

    public override void ToTreeAttributes(ITreeAttribute tree)
    {
        base.ToTreeAttributes(tree);
        tree.SetInt("largeControlDirection", direction);
    }

    public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor world)
    {
        base.FromTreeAttributes(tree, world);
        var value = tree.GetInt("largeControlDirection");
        var old = direction;
        // Out-of-range values fall back to neutral; for example, 2 becomes 0.
        direction = value is >= -1 and <= 1 ? value : 0;
        // Only the client re-tessellates, and only when the value actually changed.
        if (old != direction && Api?.Side == EnumAppSide.Client)
        {
            MarkDirty(true);
        }
    }

    public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tessellator)
    {
        // The mesh follows the synced direction, falling back to the placed block when no such
        // variant exists.
        var block = Api.World.GetBlock(Block.CodeWithVariant("state",
                LargeSingleControlCommandsState.Name(direction))) ?? Block;
        return BEBehaviorConstructionUtility.Tessellate(this, block, mesher, tessellator);
    }

    private void Cleanup()
    {
        // Resetting to 0 keeps a second call, from unload and then removal, from unregistering
        // twice.
        if (listener != 0)
        {
            UnregisterGameTickListener(listener);
            listener = 0;
        }
        axle?.Dispose();
        axle = null;
    }

    public override void OnBlockUnloaded()
    {
        Cleanup();
        base.OnBlockUnloaded();
    }

    public override void OnBlockRemoved()
    {
        Cleanup();
        base.OnBlockRemoved();
    }
}
