/*
 * Works out which block cells a planned single cable would sweep, and checks those cells against
 * the live world. Cells gathers the corridor along the sagged cable between its two end nodes. It
 * adds straight spans from entry ends back to their stations, then removes duplicates and sorts by
 * horizontal distance from end A. The probe indexes the plan's nodes and the ground cells under
 * their footings once, then answers per position whether the cell is blocked, clear or unknown,
 * latching Denied on permission or dimension failures.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;

namespace GondolaCableCar
{
    internal static class LargeSingleCableClearance
    {
        internal static System.Collections.Generic.IReadOnlyList<Vintagestory.API.MathTools.BlockPos>
            Cells(LargeSingleCablePlan plan, GondolaCableCarConfig config)
        {
            // Single throws unless exactly one route node carries each end id, so a cable pointing
            // at a missing or duplicated node fails here instead of yielding a partial corridor.
            var a = plan.Route.Nodes.Single(n => n.Id == plan.Cable.NodeAId);
            var b = plan.Route.Nodes.Single(n => n.Id == plan.Cable.NodeBId);
            var cells = new System.Collections.Generic.List<Vintagestory.API.MathTools.BlockPos>(
                LargeCableCorridor.Path(
                    LargeTowerGuides.Samples(a, b, plan.Cable.Sag, 0.5),
                    a.Dimension, config.CabinClearanceMargin, 0.03));
            foreach (var end in new[] { a, b })
            {
                // Only entry ends get an extra span; a missing station, or one that is not an
                // approach for this end, adds nothing.
                if (end.Kind != LargeSingleStructureKind.Entry) continue;
                var station = plan.Route.Nodes.SingleOrDefault(n => n.Id == end.StationId);
                if (station == null || !LargeSingleTopology.IsApproach(station, end)) continue;
                cells.AddRange(LargeCableCorridor.Span(
                    station.Anchor, end.Anchor, 0, end.Dimension,
                    config.CabinClearanceMargin, 0.5, 0.03));
            }
            // Ordering uses the cell centre's squared horizontal distance to A's anchor and
            // ignores Y: with A at (0, y, 0), cell (3, 70, 4) scores 3.5² + 4.5² = 32.5, so cells
            // run outward from end A.
            return [.. cells.Distinct().OrderBy(p =>
                Math.Pow(p.X + .5 - a.Anchor.X, 2) + Math.Pow(p.Z + .5 - a.Anchor.Z, 2))];
        }
    }
    internal sealed class LargeSingleCableWorldProbe
    {
        /// <summary>
        /// Once set, it stays true for the probe's lifetime; nothing here resets it.
        /// </summary>
        internal bool Denied { get; private set; }
        private readonly Vintagestory.API.Common.ICoreAPI api;
        private readonly Vintagestory.API.Common.IPlayer player;
        private readonly System.Collections.Generic.Dictionary<string, LargeSingleNode> owners;
        private readonly System.Collections.Generic.HashSet<string> stations;
        private readonly GondolaCableCar.CorridorGroundColumns ground;
        internal LargeSingleCableWorldProbe(Vintagestory.API.Common.ICoreAPI api,
            Vintagestory.API.Common.IPlayer player, LargeSingleCablePlan plan)
        {
            this.api = api;
            this.player = player;
            // ToDictionary throws on a duplicate node id; keys compare ordinally.
            owners = plan.Route.Nodes.ToDictionary(n => n.Id, System.StringComparer.Ordinal);
            stations = [.. owners.Values.Where(n => n.Kind == LargeSingleStructureKind.RoofedStation).Select(n => n.Id)];
            ground = new GondolaCableCar.CorridorGroundColumns();
            foreach (LargeSingleNode node in owners.Values)
            {
                // A node without construction state gets a fresh one from its kind's profile; the
                // placement fields are then set from the node so the geometry is read at the
                // planned position.
                ConstructionSiteState state = node.Construction ?? ConstructionSiteState.Create(
                    GondolaCableCar.LargeSingleConstructionAssembly.Profiles[node.Kind], node.Id);
                state.PlanRevision = node.GeometryRevision;
                state.X = node.X; state.Y = node.Y; state.Z = node.Z;
                state.Dimension = node.Dimension; state.Heading = node.Heading;
                foreach (var entry in LargeSingleSiteAssets.Geometry(api, state).CompleteCollision)
                {
                    // Only collision cells at or below origin level whose boxes reach the cell
                    // floor count as footings; the cell beneath each is recorded as ground the
                    // structure stands on, so it is not treated as an obstacle.
                    if (entry.Key.Y > 0) continue;
                    if (!entry.Value.Any(b => b.Y1 <= 1e-05f)) continue;
                    ground.Add(GondolaCableCar.LargeSingleSiteGeometry.World(
                        new GondolaCableCar.CollisionCell(entry.Key.X, entry.Key.Y - 1, entry.Key.Z), node.Origin));
                }
            }
        }
        /// <summary>
        /// True means blocked, false means clear, and null means the chunk is not loaded, so
        /// callers can tell an unknown cell from a clear one.
        /// </summary>
        internal bool? Probe(Vintagestory.API.MathTools.BlockPos position)
        {
            var accessor = api.World.BlockAccessor;
            // A different dimension is checked before chunk loading and counts as a denial rather
            // than an unknown cell.
            if (position.dimension != player.Entity.Pos.Dimension)
            {
                Denied = true; return true;
            }
            if (accessor.GetChunkAtBlockPos(position) == null) return null;
            if (!api.World.Claims.TryAccess(player, position, Vintagestory.API.Common.EnumBlockAccessFlags.BuildOrBreak))
            {
                Denied = true; return true;
            }
            var block = accessor.GetBlockEntity(position);
            // A structure block owned by one of this plan's sites is clear only when profile,
            // position, dimension, heading and, if present, construction ownership all match the
            // plan.
            if (block is GondolaCableCar.BlockEntityLargeSingleStructure e && e.Owner is { } owner
                && owners.TryGetValue(owner.SiteId, out LargeSingleNode node))
            {
                return owner.Profile != LargeSingleStructureDesign.For(node.Kind).Code
                    || owner.X != node.X || owner.Y != node.Y || owner.Z != node.Z
                    || owner.Dimension != node.Dimension || owner.Heading != node.Heading
                    || (node.Construction != null && !owner.Owns(node.Construction));
            }
            if (GondolaCableCar.CorridorAddonOwnership.Matches(api.World, position, stations))
            {
                return false;
            }
            // Any other block entity blocks before the footing and terrain checks, and footing
            // cells skip the terrain check.
            if (block != null) return true;
            if (ground.Contains(position)) return false;
            return GondolaCableCar.CableTerrainObstacle.Blocks(accessor, position);
        }
    }
}
