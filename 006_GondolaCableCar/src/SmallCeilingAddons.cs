/*
 * Manages the add-ons of a ceiling-mounted single-tower station: a boarding platform and control
 * levers, both four blocks below the station origin. Cell positions come only from the station
 * record, through PlatformBase and ControlPositions. PlacePlatform and PlaceControl first require
 * the station's master block entity to be loaded, the route to be unlocked, and the target cells
 * to be free, near and claimable. ClearInstalled and RemoveControl take add-ons down, trying
 * construction-utility removal first and otherwise clearing blocks directly.
 * BlockSmallCeilingStationControl sends breaking to RemoveControl and names itself after the
 * circuit's direction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace GondolaCableCar
{
    internal static class SmallCeilingAddons
    {
        internal static (SmallCircuitRecord Circuit, SmallStructureRecord Station)? Selected(EntityAgent actor) => StationAddonSelection.Find(actor).Small;
        /// <summary>
        /// Builds the "x,y,z" key for a lever's entry in a station's ControlPower; for example,
        /// (10,64,-3) gives "10,64,-3". RemoveControl uses it to drop that entry.
        /// </summary>
        internal static string PowerKey(BlockPos pos) => $"{pos.X},{pos.Y},{pos.Z}";
        internal static IEnumerable<BlockPos> AddonCells(SmallStructureRecord station)
        {
            // Only ceiling-mounted single towers have add-on cells; every other station yields an
            // empty sequence.
            if (station.Kind != SmallStructureKind.SingleTower || !station.CeilingMounted)
            {
                return Enumerable.Empty<BlockPos>();
            }
            // Adds the control cells with the legacy offsets included, so cells held by levers at
            // older positions are reported too.
            return StationBoardingPlatform.GetOccupiedPositions(PlatformBase(station), station.Heading / 2, 3, 1).Concat(ControlPositions(station, true));
        }

        /// <summary>
        /// Yields only add-ons that still belong to this station: the platform must match the
        /// station id, and a control's block entity must point at the same structure id.
        /// </summary>
        internal static IEnumerable<(BlockPos Position, string Kind)> Installed(IWorldAccessor world, SmallStructureRecord station)
        {
            if (station.Kind != SmallStructureKind.SingleTower || !station.CeilingMounted)
            {
                yield break;
            }
            var basePosition = PlatformBase(station);
            if (world.BlockAccessor.GetBlockEntity(basePosition) is BlockEntityStationBoardingPlatform platform && platform.Matches(station.Id))
            {
                yield return (basePosition, "kit-stationplatform");
            }
            // Legacy offsets are included here, so levers at the old ±4 positions are still found
            // and can be cleared.
            foreach (var position in ControlPositions(station, true))
            {
                if (world.BlockAccessor.GetBlock(position) is BlockSmallCeilingStationControl)
                {
                    if (world.BlockAccessor.GetBlockEntity(position) is BlockEntitySmallStationControl control && control.Structure?.Id == station.Id)
                    {
                        yield return (position, "kit-stationcontrol");
                    }
                }
            }
        }

        /// <summary>
        /// Removes the station's construction sites first, then each installed add-on.
        /// </summary>
        internal static void ClearInstalled(IWorldAccessor world, SmallStructureRecord station, IPlayer? player = null)
        {
            ConstructionUtilityNative.RemoveSites(world, station.Id, player);
            // ToArray reads every add-on before any block changes, because Installed is lazy and
            // reads the world while it is being enumerated.
            foreach (var addon in Installed(world, station).ToArray())
            {
                // Construction-utility removal is tried first; the direct fallback runs only when
                // there is no block entity or that removal returns false.
                if (world.BlockAccessor.GetBlockEntity(addon.Position) is not { } addonEntity ||
                    !BEBehaviorConstructionUtility.TryRemove(addonEntity, player))
                {
                    if (world.BlockAccessor.GetBlockEntity(addon.Position) is BlockEntityStationBoardingPlatform platform)
                    {
                        // A platform is removed through its own RemoveStructure rather than by
                        // overwriting only its base cell.
                        platform.RemoveStructure(null, false);
                    }
                    else
                    {
                        // Any other add-on is replaced with air (block id 0).
                        world.BlockAccessor.SetBlock(0, addon.Position);
                    }
                }
            }
        }
        /// <summary>
        /// A platform part is first resolved to its master position, so a click on any cell of the
        /// platform is checked against the platform that owns it.
        /// </summary>
        internal static bool IsOwnPlatform(IWorldAccessor world, BlockPos pos, HashSet<string> stationIds)
        {
            BlockEntity? entity = world.BlockAccessor.GetBlockEntity(pos);
            if (entity is BlockEntityStationBoardingPlatformPart part)
            {
                entity = world.BlockAccessor.GetBlockEntity(part.MasterPosition);
            }
            return entity is BlockEntityStationBoardingPlatform platform &&
                stationIds.Any(platform.Matches);
        }

        /// <summary>
        /// Unrotated offset four blocks straight down; for example, a station at (100,70,50) gives
        /// a base at (100,66,50).
        /// </summary>
        internal static BlockPos PlatformBase(SmallStructureRecord station) => new(station.X, station.Y - 4, station.Z, station.Dimension);
        /// <summary>
        /// Offsets are local (x, z) at local y -4, turned to world cells by LocalToWorld. The
        /// current positions are ±2 along local z; legacy adds ±4 along local x.
        /// </summary>
        internal static IEnumerable<BlockPos> ControlPositions(SmallStructureRecord station, bool includeLegacy = false)
        {
            foreach (var offset in includeLegacy ? new[] { (0, -2), (0, 2), (-4, 0), (4, 0) } : new[] { (0, -2), (0, 2) })
            {
                var point = SmallStructureGeometry.LocalToWorld(station, offset.Item1, -4, offset.Item2);
                yield return new BlockPos((int)Math.Floor(point.X), (int)point.Y, (int)Math.Floor(point.Z), station.Dimension);
            }
        }
        /// <summary>
        /// Every condition must hold: same dimension, within 32 blocks of the player, a loaded
        /// chunk, an air block, and build/break claim access.
        /// </summary>
        internal static bool Available(IWorldAccessor world, IPlayer player, BlockPos pos) =>
            pos.dimension == player.Entity.Pos.Dimension && pos.DistanceTo(player.Entity.Pos.XYZ) <= 32 &&
            world.BlockAccessor.GetChunkAtBlockPos(pos) is not null && world.BlockAccessor.GetBlock(pos).Id == 0 &&
            world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak);

        /// <summary>
        /// The platform can be placed only if every cell of its footprint passes Available.
        /// </summary>
        internal static bool PlatformAvailable(IWorldAccessor world, IPlayer player, SmallStructureRecord station) =>
            StationBoardingPlatform.GetOccupiedPositions(PlatformBase(station), station.Heading / 2, 3, 1).All(position => Available(world, player, position));

        /// <summary>
        /// Requires the master block entity at the station origin to be loaded and to still carry
        /// this station's id, so placement is refused in unloaded areas and for stale records.
        /// </summary>
        private static bool MasterLoaded(IWorldAccessor world, SmallStructureRecord station)
        {
            return world.BlockAccessor.GetBlockEntity(new BlockPos(station.X, station.Y, station.Z, station.Dimension)) is BlockEntitySmallStructure master &&
                master.Structure?.Id == station.Id;
        }

        internal static StructurePlacementResultMessage PlacePlatform(IServerPlayer player, SmallCircuitRecord circuit, SmallStructureRecord station)
        {
            if (!MasterLoaded(player.Entity.World, station) || !PlatformAvailable(player.Entity.World, player, station) ||
                VirtualTransportInteractionLocks.IsRouteLocked(player.Entity.World, true, circuit.CircuitId))
            {
                return new StructurePlacementResultMessage { Message = "The platform area is unavailable, protected or already occupied." };
            }
            // The heading is halved the same way as in AddonCells and PlatformAvailable, so the
            // kit checks the same footprint.
            return ItemStationBoardingPlatformKit.PlaceValidated(player, circuit.CircuitId, station.Id,
                GondolaStructureStyle.Ceiling, station.Heading / 2, PlatformBase(station), 3);
        }
        internal static StructurePlacementResultMessage PlaceControl(IServerPlayer player, StructurePlacementRequestMessage request, SmallCircuitRecord circuit, SmallStructureRecord station)
        {
            IWorldAccessor world = player.Entity.World;
            if (request.Dimension != station.Dimension || !MasterLoaded(world, station) ||
                VirtualTransportInteractionLocks.IsRouteLocked(world, true, circuit.CircuitId))
            {
                return new StructurePlacementResultMessage { Message = "The selected station is unavailable." };
            }
            var target = new Vec3d(request.X, request.Y, request.Z);
            // Chooses the current control position nearest the requested point; for example, a
            // request near the local z=+2 side lands on that cell. First cannot fail because two
            // positions are always produced.
            var position = ControlPositions(station).OrderBy(point => point.DistanceTo(target)).First();
            if (!Available(world, player, position))
            {
                return new StructurePlacementResultMessage { Message = "The control position is occupied, protected or too far away." };
            }
            // The block code uses the side derived from the heading and always starts in the
            // neutral state.
            var item = world.GetBlock(new AssetLocation("gondolacablecar", $"small-ceiling-control-{SmallStationControl.Side(station.Heading)}-neutral"));
            if (item is not BlockSmallCeilingStationControl block)
            {
                return new StructurePlacementResultMessage { Message = "The control assets are unavailable." };
            }
            try
            {
                world.BlockAccessor.SetBlock(item.Id, position);
                if (world.BlockAccessor.GetBlockEntity(position) is not BlockEntitySmallStationControl entity)
                {
                    throw new InvalidOperationException("Missing controller.");
                }
                // The entity receives its circuit and station before the placement hook and the
                // direction refresh run.
                entity.Configure(circuit.CircuitId, station);
                block.WasPlaced(world, position, BlockFacing.DOWN);
                entity.RefreshDirection();
            }
            catch (Exception exception)
            {
                // Any failure after SetBlock puts air back, so a half-configured lever never stays
                // in the world.
                world.BlockAccessor.SetBlock(0, position);
                world.Logger.Error("[GondolaCableCar] Small ceiling control placement failed: {0}", exception);
                return new StructurePlacementResultMessage { Message = "The control could not be placed." };
            }
            // One item is taken from the active hotbar slot only after a successful placement, and
            // never in Creative mode.
            if (player.WorldData.CurrentGameMode != EnumGameMode.Creative)
            {
                player.InventoryManager.ActiveHotbarSlot.TakeOut(1);
                player.InventoryManager.ActiveHotbarSlot.MarkDirty();
            }
            return new StructurePlacementResultMessage { Success = true };
        }

        internal static void RemoveControl(IWorldAccessor world, BlockPos pos, IPlayer? player)
        {
            // Acts only on the server and only on a configured control. The claim check is skipped
            // when no player is given.
            if (world.Side != EnumAppSide.Server ||
                world.BlockAccessor.GetBlockEntity(pos) is not BlockEntitySmallStationControl part ||
                part.Structure is null || player is not null && !world.Claims.TryAccess(player, pos, EnumBlockAccessFlags.BuildOrBreak)) return;
            var system = GondolaCableCarModSystem.For(world);
            var circuit = system?.SmallCircuits?.FindStructure(part.Structure.Id);
            // While the route is locked the lever stays in place, with no drops and no change to
            // power.
            if (circuit is not null && VirtualTransportInteractionLocks.IsRouteLocked(world, true, circuit.CircuitId)) return;
            // If construction-utility removal succeeds, it has handled the removal and the drops,
            // so nothing below runs.
            if (BEBehaviorConstructionUtility.TryRemove(part, player)) return;
            ItemStack[] drops;
            // Drops are prepared before anything changes; if preparation throws, a warning is
            // issued and the block and power entry stay as they were.
            try
            {
                drops = LegacyUtilityReturns.Prepare(world, "stationcontrol", player?.WorldData.CurrentGameMode == EnumGameMode.Creative);
            }
            catch (Exception exception)
            {
                ConstructionStructureDrops.Warn(world, part, exception, player);
                return;
            }
            if (circuit is not null)
            {
                circuit.Structures.FirstOrDefault(s => s.Id == part.Structure.Id)?.ControlPower.Remove(PowerKey(pos));
            }
            if (circuit is not null)
            {
                // The circuit's runtime is woken after its station loses this lever's power entry.
                system?.SmallRuntime?.Wake(circuit.CircuitId);
            }
            world.BlockAccessor.SetBlock(0, pos);
            // Drops are spawned at the block centre.
            foreach (var drop in drops) world.SpawnItemEntity(drop, pos.ToVec3d().Add(0.5, 0.5, 0.5), null);
        }
    }

    /// <summary>
    /// Ceiling control lever: it takes mechanical power only through its bottom face, shares
    /// interaction handling with the standard small station control, and leaves removal and drops
    /// to SmallCeilingAddons.RemoveControl.
    /// </summary>
    public sealed class BlockSmallCeilingStationControl : BlockGondolaPower
    {
        public override bool HasMechPowerConnectorAt(IWorldAccessor world, BlockPos pos, BlockFacing face, Vintagestory.GameContent.Mechanics.BlockMPBase forblock) => face == BlockFacing.DOWN;
        public override bool OnBlockInteractStart(IWorldAccessor world, IPlayer player, BlockSelection selection) => BlockSmallStationControl.HandleInteraction(world, player, selection);
        public override string GetPlacedBlockName(IWorldAccessor world, BlockPos pos)
        {
            var station = (world.BlockAccessor.GetBlockEntity(pos) as BlockEntitySmallStationControl)?.Structure;
            var system = GondolaCableCarModSystem.For(world);
            // The server looks the circuit up in SmallCircuits and the client in
            // ClientSmallCircuits. A missing station id searches with an empty string.
            var circuit = world.Side != EnumAppSide.Client ? system?.SmallCircuits?.FindStructure(station?.Id ?? "") : system?.ClientSmallCircuits.FindStructure(station?.Id ?? "");
            // A positive Direction reads "forward", a negative one "reverse" and zero "neutral".
            // Without a circuit, the block's own state variant is used.
            string direction = circuit is null ? Variant["state"] : circuit.Direction > 0 ? "forward" : circuit.Direction < 0 ? "reverse" : "neutral";
            // The name always uses the north variant's lang key, whatever the lever's side.
            return Lang.Get("gondolacablecar:block-stationcontrollever-north-" + direction);
        }
        public override void OnBlockBroken(IWorldAccessor world, BlockPos pos, IPlayer player, float dropQuantityMultiplier = 1) => SmallCeilingAddons.RemoveControl(world, pos, player);
    }
}
