/*
 * Caches per-profile medium loop geometry, collision maps and ladder cell sets behind one shared
 * lock, and uses them for placed structures. It also removes an unconnected completed structure,
 * selects a structure for the route planner, and previews cables between two structures. The model
 * cache feeds the other two caches: collision and ladder lookups first fetch the model through
 * Model and then apply the visual heading. Clear empties all three caches together.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Runtime.InteropServices;
using Vintagestory.API;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace GondolaCableCar
{
    internal static class MediumLoopStructureAssets
    {
        internal const string BlockCode = "medium-loop-structure";
        static readonly object sync = new();
        /// <summary>
        /// Model geometry is keyed without heading because heading is applied only when collision
        /// or element maps are built from it.
        /// </summary>
        static readonly Dictionary<(string Profile, int Revision), MediumLoopModelGeometry> models = [];
        static readonly Dictionary<(string Profile, int Heading, int Revision), Dictionary<CollisionCell, Cuboidf[]>> maps = [];
        /// <summary>
        /// The string part of the key is the sorted, comma-joined set of built ladder stage codes,
        /// so each distinct built subset gets its own cell set.
        /// </summary>
        static readonly Dictionary<(string Profile, int Heading, int Revision, string ReceiptIdentity), HashSet<CollisionCell>> ladders = [];

        /// <summary>
        /// Builds a throwaway site state from the profile definition so geometry can be requested
        /// without a placed site.
        /// </summary>
        internal static MediumLoopModelGeometry Model(ICoreAPI api, string profile) =>
            Model(api, ConstructionSiteState.Create(MediumLoopConstructionProfiles.ByCode[profile], "geometry"));
        internal static MediumLoopModelGeometry Model(ICoreAPI api, ConstructionSiteState site)
        {
            lock (sync)
            {
                if (!models.TryGetValue((site.ProfileCode, site.PlanRevision), out var geometry))
                {
                    // A missing shape throws out of the lock before Add, so nothing is cached and
                    // the next call retries the load.
                    geometry = MediumLoopSiteGeometry.Model(site, name =>
                        Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/" + name + ".json"))
                        ?? throw new InvalidOperationException("Missing medium loop shape: " + name));
                    models.Add((site.ProfileCode, site.PlanRevision), geometry);
                }
                return geometry;
            }
        }

        internal static IReadOnlyDictionary<CollisionCell, Cuboidf[]> Map(ICoreAPI api, ConstructionSiteState site)
        {
            lock (sync)
            {
                (string Profile, int Heading, int Revision) key = (
                    site.ProfileCode,
                    MediumLoopSiteGeometry.VisualHeading(site),
                    site.PlanRevision);
                if (!maps.TryGetValue(key, out var cached))
                {
                    // Collision uses every stage code of the profile, not site.Built, so the map
                    // describes the fully built structure for that heading and revision.
                    var stages = ConstructionProfiles.For(site).Stages.Select(static s => s.Code)
                        .ToHashSet(StringComparer.Ordinal);
                    maps.Add(key, cached = Model(api, site).BuiltCollision(stages, key.Heading));
                }
                return cached;
            }
        }

        internal static IReadOnlyDictionary<CollisionCell, Cuboidf[]> Map(
            ICoreAPI api,
            MediumLoopStructureRecord structure)
        {
            RouteNodeRecord? adopted = structure.AdoptedNode;
            if (adopted is not null)
            {
                // Adopted supports bypass the medium caches and take their collision from the
                // large-structure support map, after the adoption is checked.
                if (!MediumSingleSupportAdoption.Valid(structure))
                    throw new InvalidOperationException("Invalid adopted support geometry.");
                LargeStructureCollision.Initialize(api);
                return LargeStructureCollision.SupportMap(adopted);
            }
            ConstructionSiteState? site = structure.Construction;
            if (site is null)
                throw new InvalidOperationException("Medium structure has no completed geometry receipt.");
            return Map(api, site);
        }
        internal static bool LadderCell(ICoreAPI api, ConstructionSiteState site, BlockPos pos)
        {
            lock (sync)
            {
                // Only tower, high tower and turnaround profiles qualify, and only once some stage
                // named "ladder" or starting with "ladder-" is built, and only in the site's
                // dimension.
                if (site.Dimension != pos.dimension || site.ProfileCode is not (
                        "medium-loop-tower" or "medium-loop-high-tower" or "medium-loop-turnaround") ||
                    !site.Built.Any(s => s.StageCode == "ladder" ||
                        s.StageCode.StartsWith("ladder-")))
                    return false;

                var stages = site.Built.Where(static s => s.StageCode == "ladder" ||
                    s.StageCode.StartsWith("ladder-"))
                    .Select(static s => s.StageCode).ToHashSet(StringComparer.Ordinal);
                // Sorting makes the key independent of Built order. For example, built stages
                // "ladder-2" and "ladder" both give "ladder,ladder-2".
                var key = (site.ProfileCode, MediumLoopSiteGeometry.VisualHeading(site), site.PlanRevision,
                    string.Join(",", stages.OrderBy(static s => s)));
                if (!ladders.TryGetValue(key, out var rungs))
                {
                    rungs = SmallStructureAssets.BuildMap(Model(api, site).Built(stages).Elements, key.Item2)
                        .Keys.ToHashSet();
                    ladders.Add(key, rungs);
                }
                // Cells are relative to the site origin. For example, a site at (100,60,200) and
                // pos (101,63,200) look up cell (1,3,0).
                return rungs.Contains(new CollisionCell(pos.X - site.X, pos.Y - site.Y, pos.Z - site.Z));
            }
        }
        internal static void Clear()
        {
            lock (sync) { models.Clear(); maps.Clear(); ladders.Clear(); }
        }
    }

    internal static class MediumLoopStructureRemoval
    {
        /// <summary>
        /// Removal without dismantling requires no cabins, a valid structure record from the same
        /// completion operation, no cable ending at the site, and no structure naming it as its
        /// station.
        /// </summary>
        internal static bool CanRemoveUnconnected(MediumCircuitRecord circuit, ConstructionSiteState site) =>
            circuit.Cabins.Count == 0 &&
            circuit.Structures.Any(s => s.Id == site.SiteId && s.Construction?.CompletionOperationId ==
                site.CompletionOperationId && BlockEntityMediumLoopStructure.Valid(s)) &&
            !circuit.Cables.Any(c => c.StructureA == site.SiteId || c.StructureB == site.SiteId) &&
            !circuit.Structures.Any(s => s.StationId == site.SiteId);

        internal static bool TryRemoveUnconnected(IWorldAccessor world, BlockPos pos, IPlayer? player)
        {
            // Runs only on the server, and only for a block entity whose construction reached the
            // Complete phase.
            if (world.Side != EnumAppSide.Server || world.BlockAccessor.GetBlockEntity(pos)
                    is not BlockEntityMediumLoopStructure bridge ||
                bridge.Structure?.Construction is not { Phase: ConstructionCompletionPhase.Complete } source)
                return false;
            var system = GondolaCableCarModSystem.For(world);
            var circuits = system?.MediumCircuits;
            var construction = system?.ConstructionSites;
            if (circuits?.Writable != true || construction?.Writable != true) return false;

            try
            {
                var circuit = circuits.FindStructure(source.SiteId);
                // A structure that belongs to no circuit only resumes its pending return, and the
                // result reports whether a return exists.
                if (circuit is null)
                {
                    construction.ResumeReturn(source.SiteId);
                    return construction.HasReturn(source.SiteId);
                }
                // Anything still connected, or anything utility removal would pick up, is handed
                // to the dismantling flow instead.
                if (!CanRemoveUnconnected(circuit, source) ||
                    MediumUtilityRemoval.Select(circuit, [source.SiteId], construction.Snapshot()).Length != 0)
                    return system?.MediumDismantling?.Begin(pos, player) == true;
                // Reach check from the eye to the block centre in squared units. For example, a
                // picking range of 5 allows 6.75² = 45.5625.
                if (player is not null && (player.Entity.Pos.Dimension != source.Dimension ||
                        player.Entity.Pos.XYZ.Add(player.Entity.LocalEyePos)
                            .SquareDistanceTo(pos.ToVec3d().Add(0.5, 0.5, 0.5)) >
                        Math.Pow(player.WorldData.PickingRange + 1.75, 2)))
                    return false;

                var retained = circuit.Structures.Single(s => s.Id == source.SiteId);
                // Roller wear comes from the circuit record when present, otherwise from the
                // construction state.
                if (!construction.PrepareFinishedReturn(source, retained.RollerWear ?? ConstructionWear.Read(source),
                        player, pos))
                    return false;
                // The revision seen before the edit is what TryReplace compares against. When the
                // last structure goes, an empty list is passed instead of the circuit.
                var expected = circuit.Revision;
                circuit.Structures.RemoveAll(s => s.Id == source.SiteId);
                circuit.Revision++;
                if (!circuits.TryReplace(
                        new Dictionary<string, long>(StringComparer.Ordinal) { [circuit.CircuitId] = expected },
                        circuit.Structures.Count == 0 ? [] : [circuit], out var error)) return false;
                // The circuit is updated first, and the construction store confirms removal only
                // after that succeeds.
                if (construction.Find(source.SiteId) is not { } removed || !construction.ConfirmFinishedRemoval(removed))
                    return false;
                construction.ResumeReturn(source.SiteId);
                return true;
            }
            catch (Exception error)
            {
                world.Logger.Error("[GondolaCableCar] Medium structure removal retained for retry: {0}",
                    error.Message);
                return false;
            }
        }
    }

    internal static class MediumPlannerSelection
    {
        /// <summary>
        /// Returns a selection only when exactly one structure in the circuit has the id, and
        /// records the circuit revision at that moment.
        /// </summary>
        internal static PlannerSelection? Selection(MediumCircuitRecord? owner, string nodeId) =>
            owner?.Structures.Count(s => s.Id == nodeId) == 1
                ? new PlannerSelection(owner.CircuitId, nodeId, owner.Revision)
                : null;

        internal static bool Select(EntityAgent actor, BlockPos position)
        {
            var structure = MediumCableInteraction.Resolve(actor.World, position);
            if (structure is null)
                return false;
            // Once a structure resolves, failed player, dimension, reach or claim checks still
            // return true, so the interaction counts as handled but selects nothing.
            if (actor is not EntityPlayer { Player: { } player } ||
                actor.Pos.Dimension != position.dimension ||
                actor.Pos.XYZ.AddCopy(actor.LocalEyePos).SquareDistanceTo(position.ToVec3d().Add(0.5, 0.5, 0.5)) >
                    Math.Pow(player.WorldData.PickingRange + 1.75, 2) ||
                !actor.World.Claims.TryAccess(player, position, EnumBlockAccessFlags.Use))
                return true;

            var mods = GondolaCableCarModSystem.For(actor.World);
            // The server looks up the owning circuit in its authoritative circuit store, and the
            // client looks it up in its client-side copy.
            var owner = actor.World.Side == EnumAppSide.Server
                ? mods?.MediumCircuits?.FindStructure(structure.Id)
                : mods?.ClientMediumCircuits?.FindStructure(structure.Id);
            if (Selection(owner, structure.Id) is not { } selected)
                return true;
            GondolaUtil.WritePlannerSelection(actor, selected);
            // The watched tree is marked dirty after the system flag is set so the planner state
            // syncs.
            actor.WatchedAttributes.GetTreeAttribute("gondolacablecarPlanner")?.SetInt("system", PlannerSystem.Medium);
            actor.WatchedAttributes.MarkPathDirty("gondolacablecarPlanner");
            RoutePlannerDurability.ChargeSelection(actor, structure.Id);
            // The id is shortened to at most eight characters for the message.
            GondolaUtil.Notify(player, $"Selected {structure.Kind} node {structure.Id[..Math.Min(8, structure.Id.Length)]}.");
            return true;
        }
    }

    internal sealed record MediumPreviewCable(
        Vec3d Start, Vec3d End, double Sag, double Length, Vec3d[] Points);

    internal static class MediumPlanningCablePreview
    {
        internal static MediumPreviewCable[] Create(
            MediumLoopStructureRecord? from, MediumLoopStructureRecord to, GondolaCableCarConfig config)
        {
            // Preview runs only from a non-station, non-turnaround structure to a tower, high
            // tower or double ceiling support in the same dimension.
            if (from is null || from.Id == to.Id || from.Dimension != to.Dimension ||
                MediumLoopGeometry.IsStation(from.Kind) || MediumLoopGeometry.IsTurnaround(from.Kind) ||
                to.Kind is not (MediumLoopStructureKind.Tower or MediumLoopStructureKind.HighTower
                    or MediumLoopStructureKind.DoubleCeilingSupport))
                return [];

            var starts = MediumLoopGeometry.Ports(from.Kind)
                .Select(p => (Port: p, Position: MediumLoopGeometry.Port(from, p))).ToArray();
            var ends = MediumLoopGeometry.Ports(to.Kind)
                .Select(p => (Port: p, Position: MediumLoopGeometry.Port(to, p))).ToArray();
            // With two ports on each side, the ends are swapped when crossed pairing is shorter.
            // For example, starts at x=0 and x=4 with ends at x=4 and x=0 give a straight sum of
            // 16+16 = 32 and a crossed sum of 0, so the ends reverse.
            if (starts.Length == 2 && ends.Length == 2 &&
                starts[0].Position.SquareDistanceTo(ends[1].Position) + starts[1].Position.SquareDistanceTo(ends[0].Position) <
                starts[0].Position.SquareDistanceTo(ends[0].Position) + starts[1].Position.SquareDistanceTo(ends[1].Position))
                Array.Reverse(ends);
            // A single start port is paired with only its nearest end port.
            if (starts.Length == 1)
                ends = ends.OrderBy(e => starts[0].Position.SquareDistanceTo(e.Position)).Take(1).ToArray();

            // Zip stops at the shorter array. A failed measurement gives sag 0 and length 0, but
            // points are still sampled.
            return starts.Zip(ends, (start, end) =>
            {
                bool measured = MediumCableGeometry.Measure(from, start.Port, to, end.Port, config,
                    out var route, out _);
                var cable = new MediumLoopCableRecord
                    { PortA = start.Port, PortB = end.Port, Sag = measured ? route.Sag : 0,
                      GeometryRevision = 1 };
                return new MediumPreviewCable(start.Position, end.Position, cable.Sag,
                    measured ? route.ApproximateLength : 0,
                    MediumCableGeometry.Samples(cable, from, to, config.CableSampleSpacing));
            }).Where(p => p.Start.SquareDistanceTo(p.End) <= 4 * config.MaxSpanBlocks * config.MaxSpanBlocks).ToArray();
        }
    }
}
