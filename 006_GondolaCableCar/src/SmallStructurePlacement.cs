/*
 * Places and removes small cable-car structures on the server, keeping the world blocks and the
 * stored circuit records in step. Placement checks the planner selection, the mounting face,
 * station snapping, span limits and free space. It then fills the structure's cells with blocks
 * that each carry a configured block entity, and commits an edited copy of the circuit against its
 * old revision, undoing the blocks if anything fails. Removal either hands circuits with cabins or
 * cables to a separate removal process, or commits a copy without the structure before clearing
 * blocks and spawning drops. Both paths then move players' planner selection, stored in the
 * "gondolacablecarPlanner" watched-attribute tree, to a structure that still exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

internal static class SmallStructurePlacement
{
    internal const string BlockCode = "small-structure";

    /// <summary>
    /// Actors that are not players pass a null player to the notification helper.
    /// </summary>
    internal static void NotifySelection(EntityAgent actor, SmallStructureRecord structure) =>
        GondolaUtil.Notify(
            (actor as EntityPlayer)?.Player,
            $"Selected: {Lang.Get("gondolacablecar:item-" + SmallStructureAssets.KitCode(structure))}.");

    /// <summary>
    /// Writes the shared selection with index 0, then adds the small-system marker and, when a
    /// structure is given, its position, heading, kind and mounting to the same tree.
    /// </summary>
    internal static void Select(EntityAgent actor, string circuitId, string nodeId,
        SmallStructureRecord structure = null) {
        GondolaUtil.WritePlannerSelection(actor, new PlannerSelection(circuitId, nodeId, 0));
        ITreeAttribute attributes = actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner");
        attributes.SetInt("system", PlannerSystem.Small);
        if (structure != null) {
            attributes.SetInt("x", structure.X);
            attributes.SetInt("y", structure.Y);
            attributes.SetInt("z", structure.Z);
            attributes.SetInt("dimension", structure.Dimension);
            attributes.SetInt("heading", structure.Heading);
            attributes.SetInt("kind", (int)structure.Kind);
            attributes.SetBool("ceiling", structure.CeilingMounted);
        }
        // Marking the path dirty flags the edited watched attributes for sync to clients.
        actor.WatchedAttributes.MarkPathDirty("gondolacablecarPlanner");
    }

    /// <summary>
    /// Returns false with a reason. The exits that keep the default reason are: not on the server,
    /// a store that cannot be written, and missing asset maps or block types.
    /// </summary>
    internal static bool TryPlace(IPlayer player, BlockSelection selection, SmallStructureKind kind, out string reason,
        float? placementYaw = null, bool ceiling = false, StructurePlacementRequestMessage request = null) {
        reason = "Small structure placement is not available.";
        IWorldAccessor world = player.Entity.World;
        var system = GondolaCableCarModSystem.For(world);
        SmallCircuitStore store = system?.SmallCircuits;
        if (world.Side != EnumAppSide.Server || store?.Writable != true) return false;
        // Ceiling placement must target the bottom face of the clicked block, and floor placement
        // its top face.
        if (selection.Face != (ceiling ? BlockFacing.DOWN : BlockFacing.UP)) {
            reason = ceiling ? "Place this structure beneath a solid ceiling." : "Place this structure on top of a block.";
            return false;
        }

        PlannerSelection selected = GondolaUtil.ReadPlannerSelection(player.Entity);
        // An empty id is looked up when nothing is selected, so sourceCircuit stays null and a new
        // circuit is started later.
        SmallCircuitRecord sourceCircuit = store.FindStructure(selected.NodeId ?? string.Empty);
        if (ConstructionPlanning.IsSite(selected) && sourceCircuit == null) {
            reason = "Complete the selected construction site before using a complete structure kit.";
            return false;
        }
        if (sourceCircuit != null && system.SmallPlacement?.IsLocked(sourceCircuit.CircuitId) == true) {
            reason = "Wait for the current cabin operation to finish.";
            return false;
        }
        // previous is the selected structure inside its circuit, or null when no stored structure
        // is selected.
        SmallStructureRecord previous = sourceCircuit?.Structures.FirstOrDefault(s => s.Id == selected.NodeId);
        // The requested kind can be replaced by a role chosen from the mounting, the nearby
        // station anchor and the target column.
        kind = SmallCeilingMounting.PlacementRole(kind, ceiling, StationAnchor(sourceCircuit, previous),
            selection.Position.X, selection.Position.Z, selection.Position.dimension);
        SmallStructureRecord record = new() {
            Id = Guid.NewGuid().ToString("N"),
            Kind = kind,
            X = selection.Position.X,
            Y = selection.Position.Y + (selection.DidOffset ? 0 : (ceiling ? -1 : 1)),
            Z = selection.Position.Z,
            Dimension = selection.Position.dimension,
            Heading = HeadingForYaw(placementYaw ?? player.Entity.Pos.Yaw, kind),
            CeilingMounted = ceiling
        };
        // Entries and turnarounds must attach to a station. The anchor is either the selected
        // station or the station the selected structure belongs to. A non-null anchor implies
        // sourceCircuit is non-null, because both lookups read from it.
        if (kind == SmallStructureKind.Entry || kind == SmallStructureKind.Turnaround) {
            previous = StationAnchor(sourceCircuit, previous);
            if (previous?.Kind != SmallStructureKind.Station || previous.Dimension != record.Dimension) {
                reason = "Select a small station first.";
                return false;
            }
            if (previous.CeilingMounted != ceiling) {
                reason = "Use the support matching the station's mounting type.";
                return false;
            }
            SnapToStation(record, previous);
            // When both station sides are already taken, the side stays unchanged and the check
            // below rejects the placement.
            UseFreeStationSide(record, previous, sourceCircuit);
            if (sourceCircuit.Structures.Any(s => s.StationId == previous.Id && s.StationSide == record.StationSide)) {
                reason = "This station side already has a support.";
                return false;
            }
        }
        // A request resolved on the client is compared with the final snapped position, so a
        // station port that moved in the meantime is caught.
        if (request != null && !request.MatchesResolvedTarget(record.X, record.Y, record.Z)) {
            reason = "The planned station port has changed. Select the placement again.";
            return false;
        }
        // Squared horizontal distance is compared with the squared span limit. For example,
        // previous (0,0) and record (30,40) give 2500; with a limit of 40 (1600) the selection is
        // cleared.
        if (previous != null && (previous.Dimension != record.Dimension ||
                                 Math.Pow(previous.X - record.X, 2) + Math.Pow(previous.Z - record.Z, 2) >
                                 Math.Pow(GondolaCableCarModSystem.For(world).Config.MaxSpanBlocks, 2))) {
            GondolaUtil.ClearPlannerSelection(player.Entity);
            reason = "The previous planning point is too far away. Selection cleared.";
            return false;
        }
        if (!SmallCeilingMounting.Supported(world, record)) {
            reason = "Every ceiling mounting plate needs a solid ceiling block above it.";
            return false;
        }
        if (!SmallPlanningRules.Valid(sourceCircuit, previous, record,
                GondolaCableCarModSystem.For(world).Config)) {
            reason = "The planned span exceeds the roller turn, slope or distance limit.";
            return false;
        }
        // An empty string marks a structure that was not planned from an earlier point.
        record.PlannedPreviousStructureId = previous?.Id ?? string.Empty;
        record.RollerWear = GondolaRollerWear.ReadKit(player.InventoryManager.ActiveHotbarSlot?.Itemstack);

        if (!SmallStructureAssets.TryGetMap(world.Api, kind, record.Heading,
                out Dictionary<CollisionCell, Cuboidf[]> cells, ceiling)) return false;
        // Only floor stations get the extra control and power blocks.
        bool placesControl = kind == SmallStructureKind.Station && !ceiling;
        CollisionCell offset = SmallStationControl.Offset(record.Heading);
        CollisionCell powerOffset = SmallStationControl.PowerOffset(record.Heading);
        // The origin cell and, for floor stations, the control and power offsets join the
        // collision cells. Distinct stops a shared cell from being checked or set twice.
        BlockPos[] positions = cells.Keys.Append(new CollisionCell(0, 0, 0))
            .Concat(placesControl ? new[] { offset, powerOffset } : Array.Empty<CollisionCell>()).Distinct().ToArray()
            .Select(c =>
                new BlockPos(record.X + c.X, record.Y + c.Y, record.Z + c.Z, record.Dimension)).ToArray();
        Block part = world.GetBlock(new AssetLocation("gondolacablecar", BlockCode));
        if (part == null || part.Id == 0) return false;
        Block control = placesControl
            ? world.GetBlock(new AssetLocation("gondolacablecar",
                "small-station-control-" + SmallStationControl.Side(record.Heading) + "-neutral"))
            : null;
        if (placesControl && control is not BlockSmallStationControl) return false;
        Block power = placesControl
            ? world.GetBlock(new AssetLocation("gondolacablecar",
                "small-station-power-" + SmallStationControl.Side(record.Heading)))
            : null;
        if (placesControl && power is not BlockSmallStationPower) return false;
        // Every cell must be in a loaded chunk, hold air (id 0) or a block with Replaceable of at
        // least 6000, and pass the player's build claim.
        foreach (BlockPos position in positions)
            if (world.BlockAccessor.GetChunkAtBlockPos(position) == null ||
                world.BlockAccessor.GetBlock(position).Id != 0 &&
                world.BlockAccessor.GetBlock(position).Replaceable < 6000 ||
                !world.Claims.TryAccess(player, position, EnumBlockAccessFlags.BuildOrBreak)) {
                reason = "The structure's space must be empty and within your build permissions.";
                return false;
            }

        // The serialization round trip edits a detached copy, so the stored circuit is unchanged
        // until commit. A new circuit is owned by the placing player.
        SmallCircuitRecord circuit = sourceCircuit != null
            ? SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(sourceCircuit))
            : new SmallCircuitRecord { CircuitId = Guid.NewGuid().ToString("N"), OwnerUid = player.PlayerUID };
        // A new circuit gets revision 0, from -1 + 1; an existing revision 3 becomes 4 and is
        // committed against the expected 3.
        circuit.Revision = (sourceCircuit?.Revision ?? -1) + 1;
        circuit.Structures.Add(record);
        AddBuiltInCables(circuit, record);
        var placed = new List<BlockPos>();
        // Block ids are captured before any SetBlock call, so a rollback can restore replaceable
        // blocks such as plants.
        Dictionary<BlockPos, int> originalBlocks = positions.ToDictionary(pos => pos,
            pos => world.BlockAccessor.GetBlock(pos).Id);
        try {
            foreach (BlockPos position in positions) {
                // Control and power cells are recognised by their offset from the structure
                // origin.
                bool controlCell = placesControl && position.X - record.X == offset.X &&
                                   position.Y - record.Y == offset.Y && position.Z - record.Z == offset.Z;
                bool powerCell = placesControl && position.X - record.X == powerOffset.X &&
                                 position.Y - record.Y == powerOffset.Y && position.Z - record.Z == powerOffset.Z;
                world.BlockAccessor.SetBlock(controlCell ? control.Id : powerCell ? power.Id : part.Id, position);
                placed.Add(position);
                // The control and power blocks must also provide a BlockEntitySmallStructure, or
                // the placement is undone.
                if (world.BlockAccessor.GetBlockEntity(position) is not BlockEntitySmallStructure entity)
                    throw new InvalidOperationException("Missing small structure block entity.");
                entity.Configure(circuit.CircuitId, record);
                // The power block's placement hook is called explicitly here, with a null item
                // stack.
                if (powerCell) ((BlockSmallStationPower)power).WasPlaced(world, position, null);
            }
            // A failed commit means the stored revision no longer matches the copied one; the
            // exception routes into the rollback below.
            if (!store.TryCommit(circuit, sourceCircuit?.Revision ?? -1))
                throw new InvalidOperationException("Circuit revision changed during placement.");
        }
        catch (Exception ex) {
            // Rollback touches only placed cells that still hold one of this method's block ids. A
            // cell is restored only if its entity is unconfigured or belongs to this record, so a
            // structure configured there in between is kept.
            foreach (BlockPos position in placed) {
                int id = world.BlockAccessor.GetBlock(position).Id;
                if (id != part.Id && id != control?.Id && id != power?.Id) continue;
                if (world.BlockAccessor.GetBlockEntity(position) is not BlockEntitySmallStructure entity ||
                    entity.Structure == null || entity.Structure.Id == record.Id)
                    world.BlockAccessor.SetBlock(originalBlocks[position], position);
            }
            world.Logger.Error("[GondolaCableCar] Small structure placement rolled back: {0}", ex.Message);
            return false;
        }

        // After a turnaround, planning continues from the station's entry if one exists, otherwise
        // from the station; after any other kind it continues from the placed structure.
        SmallStructureRecord planned = PlanningAfterPlacement(circuit, record);
        Select(player.Entity, circuit.CircuitId, planned.Id, planned);
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// Bogies and single towers use eight 45° steps, and single towers are turned half a circle.
    /// For example, yaw π/2 rounds to 2, so a bogie gets -2 mod 8 = 6 and a single tower gets 2.
    /// Other kinds use negated cardinal quarter turns doubled, giving 0, 2, 4 or 6.
    /// </summary>
    internal static int HeadingForYaw(float yaw, SmallStructureKind kind) =>
        kind is SmallStructureKind.Bogie or SmallStructureKind.SingleTower
            ? GameMath.Mod(-(int)Math.Round(yaw / (Math.PI / 4)) + (kind == SmallStructureKind.SingleTower ? 4 : 0), 8)
            : GameMath.Mod(-GondolaUtil.CardinalQuarterTurns(yaw), 4) * 2;

    /// <summary>
    /// Heading units are 45°. sign projects the clicked offset onto the station's local sideways
    /// axis. At heading 0, sign equals dz, so dz 3 gives side 1, and dz 0 also gives side 1. The
    /// support then takes the station's heading and height and sits 4 blocks (entry) or 5 blocks
    /// (turnaround) out on that side.
    /// </summary>
    internal static void SnapToStation(SmallStructureRecord record, SmallStructureRecord anchor) {
        double angle = anchor.Heading * Math.PI / 4;
        double sign = -(record.X - anchor.X) * Math.Sin(angle) + (record.Z - anchor.Z) * Math.Cos(angle);
        record.StationSide = sign >= 0 ? 1 : -1;
        record.StationId = anchor.Id;
        record.Heading = anchor.Heading;
        record.Y = anchor.Y;
        int distance = record.Kind == SmallStructureKind.Entry ? 4 : 5;
        Vec3d portal = SmallStructureGeometry.LocalToWorld(anchor, 0, 0, record.StationSide * distance);
        // Subtracting 0.5 before rounding turns the returned point into the integer block
        // coordinate.
        record.X = (int)Math.Round(portal.X - 0.5);
        record.Z = (int)Math.Round(portal.Z - 0.5);
    }

    /// <summary>
    /// Returns the selection itself when it is a station, otherwise the station named by its
    /// StationId. Returns null when the circuit or selection is null or no such station exists.
    /// </summary>
    internal static SmallStructureRecord StationAnchor(SmallCircuitRecord circuit, SmallStructureRecord selected) =>
        selected?.Kind == SmallStructureKind.Station ? selected
            : circuit?.Structures.FirstOrDefault(s => s.Kind == SmallStructureKind.Station && s.Id == selected?.StationId);

    /// <summary>
    /// Flips to the opposite side only when the chosen side is taken and the other is free, then
    /// recomputes the position at the same 4 or 5 block distance.
    /// </summary>
    internal static void UseFreeStationSide(SmallStructureRecord record, SmallStructureRecord anchor,
        SmallCircuitRecord circuit) {
        bool occupied(int side) =>
            circuit.Structures.Any(s => s.StationId == anchor.Id && s.StationSide == side);
        if (!occupied(record.StationSide) || occupied(-record.StationSide)) return;
        record.StationSide = -record.StationSide;
        Vec3d portal = SmallStructureGeometry.LocalToWorld(anchor, 0, 0,
            record.StationSide * (record.Kind == SmallStructureKind.Entry ? 4 : 5));
        record.X = (int)Math.Round(portal.X - 0.5);
        record.Z = (int)Math.Round(portal.Z - 0.5);
    }

    internal static SmallStructureRecord PlanningAfterPlacement(SmallCircuitRecord circuit,
        SmallStructureRecord placed) =>
        placed.Kind == SmallStructureKind.Turnaround
            ? circuit.Structures.FirstOrDefault(s => s.Kind == SmallStructureKind.Entry && s.StationId == placed.StationId)
              ?? circuit.Structures.First(s => s.Id == placed.StationId)
            : placed;

    /// <summary>
    /// Candidates are tried in order: the structure it was planned from, its station, then cable
    /// neighbours from the pre-removal circuit. The first one still found in the store wins. Each
    /// online player who had the removed node selected is moved to it, or cleared when none
    /// remains.
    /// </summary>
    internal static void RestorePlanningAfterRemoval(IWorldAccessor world, SmallStructureRecord removed,
        SmallCircuitRecord original) {
        var store = GondolaCableCarModSystem.For(world)?.SmallCircuits;
        SmallStructureRecord previous = new[] { removed.PlannedPreviousStructureId, removed.StationId }
            .Concat(original.Cables.Where(c => c.StructureA == removed.Id || c.StructureB == removed.Id)
                .Select(c => c.StructureA == removed.Id ? c.StructureB : c.StructureA))
            .Select(id => store?.FindStructure(id)?.Structures.FirstOrDefault(s => s.Id == id))
            .FirstOrDefault(s => s != null);
        foreach (IPlayer candidate in world.AllOnlinePlayers)
            if (GondolaUtil.ReadPlannerSelection(candidate.Entity).NodeId == removed.Id)
                if (previous == null) GondolaUtil.ClearPlannerSelection(candidate.Entity);
                else Select(candidate.Entity, store.FindStructure(previous.Id).CircuitId, previous.Id, previous);
    }

    /// <summary>
    /// Adds left and right rails from the station's front or rear port, chosen by support side, to
    /// the support. The ids are derived from the support id, and the rails have no sag and no paid
    /// spools.
    /// </summary>
    internal static void AddBuiltInCables(SmallCircuitRecord circuit, SmallStructureRecord support) {
        if (support.Kind is not (SmallStructureKind.Entry or SmallStructureKind.Turnaround)) return;
        foreach (string rail in new[] { "left", "right" })
            circuit.Cables.Add(new SmallCableRecord {
                Id = "built-in:" + support.Id + ":" + rail,
                StructureA = support.StationId,
                PortA = rail + (support.StationSide > 0 ? "-front" : "-rear"),
                StructureB = support.Id, PortB = rail,
                Sag = 0, PaidSpools = 0, ClearanceValid = true, BuiltIn = true
            });
    }

    /// <summary>
    /// Returns false for blocks without a configured structure, an unwritable store, a failed break
    /// check or a locked circuit.
    /// </summary>
    internal static bool TryRemove(IWorldAccessor world, BlockPos clicked, IPlayer player) {
        if (world.BlockAccessor.GetBlockEntity(clicked) is not BlockEntitySmallStructure part || part.Structure == null)
            return false;
        SmallCircuitStore store = GondolaCableCarModSystem.For(world)?.SmallCircuits;
        SmallCircuitRecord original = store?.FindStructure(part.Structure.Id);
        if (store?.Writable != true || original == null || !ConstructionStructureDrops.CanBreakSmall(world,
                original.Structures.First(s => s.Id == part.Structure.Id), player, clicked)) return false;
        if (GondolaCableCarModSystem.For(world)?.SmallPlacement?.IsLocked(original.CircuitId) == true) return false;
        // Circuits with cabins or cables, and ceiling stations, are removed through BeginRemoval.
        // Only server players can start it; others get false.
        if (original.Cabins.Count > 0 || original.Cables.Count > 0 ||
            (part.Structure.CeilingMounted && part.Structure.Kind == SmallStructureKind.Station)) {
            if (player is IServerPlayer server)
                return GondolaCableCarModSystem.For(world)?.SmallPlacement
                    ?.BeginRemoval(server, clicked, part.Structure) == true;
            return false;
        }
        SmallStructureRecord record = part.Structure;
        if (!SmallStructureAssets.TryGetMap(world.Api, record.Kind, record.Heading,
                out Dictionary<CollisionCell, Cuboidf[]> cells, record.CeilingMounted)) return false;
        // Removal cells come from the asset's removal list plus the origin, and the control offset
        // for floor stations.
        BlockPos[] positions = SmallStructureAssets
            .RemovalCells(world.Api, record.Kind, record.Heading, cells.Keys, record.CeilingMounted)
            .Append(new CollisionCell(0, 0, 0))
            .Concat(record.Kind == SmallStructureKind.Station && !record.CeilingMounted
                ? new[] { SmallStationControl.Offset(record.Heading) }
                : Array.Empty<CollisionCell>())
            .Distinct()
            .Select(c => new BlockPos(record.X + c.X, record.Y + c.Y, record.Z + c.Z, record.Dimension)).ToArray();
        // Any cell outside the player's build claim blocks removal; a null player skips this
        // check.
        if (player != null && positions.Any(p => !world.Claims.TryAccess(player, p, EnumBlockAccessFlags.BuildOrBreak))) return false;
        ItemStack[] drops;
        // Drops are computed before anything changes, so an exception here aborts with world and
        // store untouched.
        try {
            drops = ConstructionStructureDrops.Small(world, original.Structures.First(s => s.Id == record.Id),
                player?.WorldData.CurrentGameMode == EnumGameMode.Creative);
        }
        catch { return false; }
        // The structure is removed from a detached copy and committed against the original
        // revision before any block is cleared.
        SmallCircuitRecord circuit = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(original));
        circuit.Structures.RemoveAll(s => s.Id == record.Id);
        circuit.Revision++;
        if (!store.TryCommit(circuit, original.Revision)) return false;
        // Only cells whose entity still belongs to this record are set to air.
        foreach (BlockPos position in positions.Where(p =>
                     world.BlockAccessor.GetBlockEntity(p) is BlockEntitySmallStructure entity &&
                     entity.Structure?.Id == record.Id))
            world.BlockAccessor.SetBlock(0, position);
        // A circuit left with no structures is removed from the store at its new revision.
        if (circuit.Structures.Count == 0)
            store.TryRemove(circuit.CircuitId, circuit.Revision);
        RestorePlanningAfterRemoval(world, record, original);
        GondolaCableCarModSystem.For(world)?.ConstructionSites?.ResumeReturn(record.Id);
        foreach (ItemStack drop in drops)
            world.SpawnItemEntity(drop, clicked.ToVec3d().Add(0.5));
        return true;
    }
}
