/*
 * Links a mechanical-power port block to a station master position, a route id and a node id, and
 * registers it with the route manager on configuration and load. It unregisters on unload or
 * removal, passing a flag that tells the two apart. On the client, a rotating axle renderer
 * replaces the static model and is oriented from the block code. SampleMechanicalContribution sets
 * the consumer's resistance from the route cabin's availability and reports the power network's
 * readings to the station power cache.
 */
using System;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar
{
    public class BlockEntityStationPowerPort : BlockEntity
    {
        /// <summary>
        /// Defaults to the origin until Configure runs or saved attributes are loaded.
        /// </summary>
        BlockPos masterPosition = new(0);
        string routeId = string.Empty;
        string nodeId = string.Empty;
        bool constructionLoadedFromTree;
        StationPowerAxleRenderer axleRenderer;
        internal BlockPos MasterPosition => masterPosition;
        internal string RouteId => routeId;
        internal string NodeId => nodeId;

        GondolaCableCarModSystem ModSystem => Api is null ? null : GondolaCableCarModSystem.For(Api);
        /// <summary>
        /// Route and node ids are compared ordinally, so case differences count as a mismatch.
        /// </summary>
        internal bool IsConfiguredFor(BlockPos master, string configuredRouteId, string configuredNodeId) =>
            masterPosition.Equals(master)
            && string.Equals(routeId, configuredRouteId, StringComparison.Ordinal)
            && string.Equals(nodeId, configuredNodeId, StringComparison.Ordinal);

        internal void Configure(BlockPos master, string configuredRouteId, string configuredNodeId)
        {
            // Copied so later changes to the caller's BlockPos cannot move this port's master.
            masterPosition = master.Copy();
            routeId = configuredRouteId;
            nodeId = configuredNodeId;
            MarkDirty(true);
            // Registration also happens in Initialize, so a configured port is registered on both
            // paths.
            ModSystem?.RouteManager?.RegisterPowerPort(this);
        }

        internal void ReassignRoute(string configuredRouteId)
        {
            // An unchanged id causes no dirty mark; the route manager registration is not redone
            // here.
            if (string.Equals(routeId, configuredRouteId, StringComparison.Ordinal)) return;
            routeId = configuredRouteId;
            MarkDirty(true);
        }

        public override void Initialize(ICoreAPI api)
        {
            base.Initialize(api);
            // The flag is true only when FromTreeAttributes ran before Initialize.
            ConstructionConversionIntent.Loaded(this, constructionLoadedFromTree);
            GondolaCableCarModSystem.For(api)?.RouteManager?.RegisterPowerPort(this);
            // The renderer exists only on the client and only when the block has a station power
            // consumer behavior.
            if (api is ICoreClientAPI client
                && GetBehavior<BEBehaviorStationPowerConsumer>() is { } consumer)
            {
                // Disposes any earlier renderer so a repeated Initialize does not leave one
                // behind.
                axleRenderer?.Dispose();
                bool bottom = this is BlockEntityCeilingStationControl || Block.Code.Path.Equals("stationpowerport-bottom", StringComparison.Ordinal);
                bool underground = Block.Code.Path.StartsWith("stationpowerportunderground-", StringComparison.Ordinal);
                // Point offset by facing suffix: "-north" 3, "-east" 0, "-south" 1, and any other
                // path, including one with no suffix, 2.
                int pointOffset = Block.Code.Path.EndsWith("-north", StringComparison.Ordinal) ? 3
                    : Block.Code.Path.EndsWith("-east", StringComparison.Ordinal) ? 0
                    : Block.Code.Path.EndsWith("-south", StringComparison.Ordinal) ? 1 : 2;
                axleRenderer = new(client, Pos, consumer, underground, pointOffset, bottom);
            }
        }

        public override void OnBlockUnloaded()
        {
            DisposeAxleRenderer();
            // false on unload versus true on removal lets the route manager tell the two cases
            // apart.
            ModSystem?.RouteManager?.UnregisterPowerPort(this, false);
            base.OnBlockUnloaded();
        }

        public override void OnBlockRemoved()
        {
            DisposeAxleRenderer();
            ModSystem?.RouteManager?.UnregisterPowerPort(this, true);
            base.OnBlockRemoved();
        }

        void DisposeAxleRenderer()
        {
            axleRenderer?.Dispose();
            axleRenderer = null;
        }

        // The dynamic axle renderer owns this block entity's visual. Keep the block's
        // original static base model as collision and selection only; otherwise it also tessellates
        // beneath the rotating upper shaft and glows beside the stationary lower half.
        public override bool OnTesselation(ITerrainMeshPool mesher, ITesselatorAPI tesselator) => true;

        internal bool SampleMechanicalContribution(StationPowerCache cache, string key)
        {
            var consumer = GetBehavior<BEBehaviorMPConsumer>();
            // Without a mechanical-power consumer behavior there is nothing to sample.
            if (consumer is null) return false;
            var config = ModSystem?.Config ?? new GondolaCableCarConfig();
            var route = ModSystem?.RouteManager?.GetRoute(routeId);
            // Available only when a cabin exists, the route is valid, the gear is not neutral and
            // the parking latch is off.
            bool available = route?.Cabin.Exists == true && route.Validity == GondolaRouteValidity.Valid
                && route.Cabin.Direction != GondolaGearDirection.Neutral && !route.Cabin.ParkingLatch;
            // The applied resistance follows actual availability, while the cache receives the
            // resistance computed as if available, together with the real availability flag.
            consumer.Resistance = GondolaPower.StationResistance(config, route?.Cabin.Variant, available);
            // With no network, the sample reports not fully loaded and network id 0.
            return cache.SampleDrivePort(key, consumer.Network != null, consumer.Network?.fullyLoaded ?? false,
                consumer.Network?.networkId ?? 0, consumer.TrueSpeed,
                GondolaPower.StationResistance(config, route?.Cabin.Variant, true), available,
                Api.World.ElapsedMilliseconds);
        }

        public override void ToTreeAttributes(ITreeAttribute tree)
        {
            base.ToTreeAttributes(tree);
            tree.SetInt("masterX", masterPosition.X);
            tree.SetInt("masterY", masterPosition.Y);
            tree.SetInt("masterZ", masterPosition.Z);
            // The dimension is stored separately because the master position is rebuilt from four
            // integers on load.
            tree.SetInt("masterDimension", masterPosition.dimension);
            tree.SetString("routeId", routeId);
            tree.SetString("nodeId", nodeId);
        }

        public override void FromTreeAttributes(ITreeAttribute tree, IWorldAccessor worldAccessForResolve)
        {
            base.FromTreeAttributes(tree, worldAccessForResolve);
            masterPosition = new(tree.GetInt("masterX"), tree.GetInt("masterY"),
                tree.GetInt("masterZ"), tree.GetInt("masterDimension"));
            routeId = tree.GetString("routeId");
            nodeId = tree.GetString("nodeId");
            // Set after reading so that Initialize can tell a loaded entity from a newly placed
            // one.
            constructionLoadedFromTree = true;
        }
    }
}
