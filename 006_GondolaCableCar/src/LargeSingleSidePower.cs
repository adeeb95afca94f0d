/*
 * Provides mechanical power side ports at the corner guards of a large roofed station. The
 * consumer behaviour derives its axis from the port facing and turns the resistance set by
 * sampling into torque at the current speed. On the server, the block entity samples every 250 ms:
 * it checks ownership, store and the adjoining network, then writes the resistance returned by
 * LargeSingleSidePower.Sample. On the client it only renders an axle. The static helper maps a
 * position to one of four corner sockets, and it gives owned resistance only for a completed node
 * whose completion operation matches the site.
 */
namespace GondolaCableCar;

using System;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent.Mechanics;

// Mechanical power consumer at a corner guard port of a large roofed station.
public sealed class BEBehaviorLargeSingleSideConsumer : BEBehaviorMPConsumer
{
    public BEBehaviorLargeSingleSideConsumer(BlockEntity entity) : base(entity) { }
    /// <summary>
    /// Resistance holds the value written by Sample; the torque returned scales it by the current
    /// TrueSpeed.
    /// </summary>
    public override float GetResistance()
        => SharedMechanicalDriveLoad.Torque(this.Resistance, this.TrueSpeed);

    public override void Initialize(ICoreAPI api, JsonObject properties)
    {
        base.Initialize(api, properties);
        // The axis points away from the port face; for example, an "east" port gives the WEST
        // normal (-1, 0, 0).
        Vec3i axis = BlockFacing.FromCode(this.Blockentity.Block.Variant["port"]).Opposite.Normali;
        this.AxisSign = new[] { axis.X, axis.Y, axis.Z };
    }

    // Paired Power consumer is a connection target, not a small axle winding mesh.
    protected override CompositeShape GetShape()
        => new() { Base = new AssetLocation("gondolacablecar", "block/empty") };
}

public sealed class BlockLargeSingleSidePower : BlockLargeSinglePowerFloor
{
    /// <summary>
    /// The block connects only on its port face; every other face reports no connector.
    /// </summary>
    public override bool HasMechPowerConnectorAt(
        IWorldAccessor world, BlockPos pos, BlockFacing face, BlockMPBase forBlock)
        => face == BlockFacing.FromCode(this.Variant["port"]);
}

public sealed class BlockEntityLargeSingleSidePower : BlockEntityLargeSingleStructure
{
    private long listener;
    private StationPowerAxleRenderer? axle;
    private bool warned;

    public override void Initialize(ICoreAPI api)
    {
        base.Initialize(api);
        // The server registers sampling and returns, so the client never samples and the server
        // never renders.
        if (api.Side == EnumAppSide.Server)
        {
            this.listener = this.RegisterGameTickListener(this.Sample, 250, 0);
            return;
        }
        // Port codes map to renderer rotation indices: east 0, south 1, west 2, and anything else
        // (north) 3.
        if (api is ICoreClientAPI client
            && this.GetBehavior<BEBehaviorLargeSingleSideConsumer>() is { } consumer)
            this.axle = new StationPowerAxleRenderer(
                client, this.Pos, consumer, true,
                this.Block.Variant["port"] switch
                {
                    "east" => 0,
                    "south" => 1,
                    "west" => 2,
                    _ => 3,
                },
                false, "shapes/block/small-poweraxle.json");
    }

    private void Sample(float dt)
    {
        try
        {
            GondolaCableCarModSystem? mod = GondolaCableCarModSystem.For(this.Api);
            LargeSingleBlockOwner? owner = this.Owner;
            LargeSingleRouteStore? store = mod?.LargeWorld?.Store;
            // Returns without touching resistance when owner or store is missing, the site has a
            // pending return, or the consumer behaviour is absent.
            if (owner == null || store == null || mod!.ConstructionSites?.HasReturn(owner.SiteId) == true ||
                this.GetBehavior<BEBehaviorLargeSingleSideConsumer>() is not { } consumer) return;

            // A spoofed or floating ordinary port contacts air, a plain block entity
            // or an incompatible producer. Spin it down immediately rather than
            // trusting route/node ownership alone.
            if (consumer.Network == null)
            {
                BlockFacing face = BlockFacing.FromCode(this.Block.Variant["port"]);
                BlockPos neighbor = this.Pos.AddCopy(face);
                IBlockAccessor accessor = this.Api.World.BlockAccessor;
                // Without a network, only an unloaded neighbour chunk or a producer that connects
                // back on this face skips the sample. Any other neighbour is sampled as
                // disconnected.
                if (accessor.GetChunkAtBlockPos(neighbor) is null
                    || (accessor.GetBlock(neighbor) is BlockMPBase producer
                        && producer.HasMechPowerConnectorAt(
                            this.Api.World, neighbor, face.Opposite, (BlockMPBase)this.Block)))
                    return;
            }

            // The boolean result is discarded; resistance is assigned either way, whether it is
            // the idle value or the owned one.
            _ = LargeSingleSidePower.Sample(
                store, owner.SiteView(), this.Pos, mod.Config,
                consumer.Network != null,
                consumer.Network?.fullyLoaded == true,
                consumer.Network?.networkId ?? 0,
                consumer.TrueSpeed, this.Api.World.ElapsedMilliseconds,
                out float resistance);
            consumer.Resistance = resistance;
        }
        catch (Exception exception)
        {
            // Only the first failure for this block entity is logged, and the consumer keeps its
            // previous resistance.
            if (!this.warned) this.Api.Logger.Error(
                "[GondolaCableCar] Huge side power sample retained at {0}: {1}",
                this.Pos, exception);
            this.warned = true;
        }
    }

    /// <summary>
    /// Shared by unload and removal so the server listener and the client renderer are both
    /// released.
    /// </summary>
    private void Cleanup()
    {
        if (this.listener != 0) _ = this.UnregisterGameTickListener(this.listener);
        this.listener = 0;
        this.axle?.Dispose();
        this.axle = null;
    }
    public override void OnBlockUnloaded() { this.Cleanup(); base.OnBlockUnloaded(); }
    public override void OnBlockRemoved() { this.Cleanup(); base.OnBlockRemoved(); }
}

internal static class LargeSingleSidePower
{
    // Four corner sockets only.
    internal static readonly (int Post, int Z)[] Corners =
        { (-8, -10), (-8, 10), (8, -10), (8, 10) };

    internal static (string Port, BlockFacing Facing)? At(
        ConstructionSiteState site, BlockPos pos)
    {
        // Only roofed-station sites at plan revision 4 or later, in the same dimension, have side
        // ports.
        if (site.ProfileCode != "large-single-roofed-station" ||
            site.PlanRevision < 4 ||
            pos.dimension != site.Dimension) return null;
        foreach ((int post, int z) in Corners)
        {
            CollisionCell offset = LargeSingleSiteGeometry.Rotate(
                new CollisionCell(post, 0, z), site.Heading);
            if (LargeSingleSiteGeometry.World(
                offset, ConstructionSiteGeometry.Origin(site)).Equals(pos))
            {
                // The port faces inward from this guard.
                CollisionCell inward = LargeSingleSiteGeometry.Rotate(
                    new CollisionCell(-Math.Sign(post), 0, 0), site.Heading);
                // The rotated inward vector is snapped to a cardinal face by testing X against
                // ±0.5 first, then Z, with north as the fallback.
                BlockFacing port = inward.X > .5 ? BlockFacing.EAST
                                   : inward.X < -.5 ? BlockFacing.WEST
                                   : inward.Z > .5 ? BlockFacing.SOUTH : BlockFacing.NORTH;
                // The name keeps the raw signed numbers: corner (-8, 10) yields "side--8-10".
                return ($"side-{post}-{z}", port);
            }
        }
        return null;
    }

    // Unauthored ports or a node whose construction is not complete return
    // ordinary idle resistance.
    internal static bool Sample(
        LargeSingleRouteStore store, ConstructionSiteState site, BlockPos pos,
        GondolaCableCarConfig config, bool connected, bool loaded, long network,
        float speed, long now, out float resistance)
    {
        // The idle default is set first, so a false return caused by a failed check leaves idle
        // resistance.
        resistance = config.IdleStationResistance;
        (string Port, BlockFacing Facing)? authored = At(site, pos);
        LargeSingleRouteRecord? route = store.RuntimeNodeOwner(site.SiteId);
        // SingleOrDefault throws if two nodes share the id; the calling block entity catches that.
        LargeSingleNode? node = route?.Nodes.SingleOrDefault(n => n.Id == site.SiteId);
        ConstructionSiteState? construction = node?.Construction;
        // Owned sampling requires an authored port, a complete construction with no refund, and a
        // completion operation id equal to the site's.
        return authored != null
            && construction is { Phase: ConstructionCompletionPhase.Complete, Refund: null }
            && construction.CompletionOperationId == site.CompletionOperationId
            && LargeSingleControlStore.SampleOwned(
                store, route!, node!, authored.Value.Port, config, connected, loaded,
                network, speed, now, out resistance);
    }
}
