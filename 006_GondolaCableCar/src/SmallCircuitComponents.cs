/*
 * Splits a small circuit into connected groups of structures, where cables and station links are
 * the edges. It builds a trimmed circuit record for any group. TrySeparateClosedComponent keeps
 * the group containing a chosen structure as a deep copy of the source, which retains the source's
 * id, cabins and other data. Each other group becomes a new circuit with a fresh id and the same
 * owner. The split is refused when a saved cabin cannot be placed on the kept group's path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Util;

namespace GondolaCableCar
{
    internal static class SmallCircuitComponents
    {
        internal static List<HashSet<string>> Find(SmallCircuitRecord circuit)
        {
            // Ordinal keys, one per structure; ToDictionary throws if two structures share an id.
            var neighbors = circuit.Structures.ToDictionary(s => s.Id, _ => new List<string>(), StringComparer.Ordinal);
            void Link(string a, string b)
            {
                // Edges that name a structure not in this circuit are ignored.
                if (!neighbors.ContainsKey(a) || !neighbors.ContainsKey(b)) return;
                neighbors[a].Add(b); neighbors[b].Add(a);
            }
            foreach (var cable in circuit.Cables) Link(cable.StructureA, cable.StructureB);
            foreach (var structure in circuit.Structures) if (!string.IsNullOrEmpty(structure.StationId)) Link(structure.Id, structure.StationId!);
            var remaining = neighbors.Keys.ToHashSet(StringComparer.Ordinal);
            var groups = new List<HashSet<string>>();
            // Breadth-first flood from any remaining id. Remove returns false for ids already
            // visited, which stops cycles and duplicate edges. For example, a cable A–B with C
            // alone gives {A,B} and {C}.
            while (remaining.Count > 0)
            {
                var group = new HashSet<string>(StringComparer.Ordinal);
                var queue = new Queue<string>();
                queue.Enqueue(remaining.First());
                while (queue.TryDequeue(out var id)) if (remaining.Remove(id))
                {
                    group.Add(id);
                    foreach (var next in neighbors[id]) queue.Enqueue(next);
                }
                groups.Add(group);
            }
            return groups;
        }

        /// <summary>
        /// Fills only Structures and Cables, keeping a cable only when both of its ends are in the
        /// group; all other fields keep their defaults.
        /// </summary>
        internal static SmallCircuitRecord View(SmallCircuitRecord source, HashSet<string> ids) => new()
        {
            Structures = source.Structures.Where(s => ids.Contains(s.Id)).ToList(),
            Cables = source.Cables.Where(c => ids.Contains(c.StructureA) && ids.Contains(c.StructureB)).ToList()
        };
        /// <summary>
        /// Single throws if the structure id is in no group.
        /// </summary>
        internal static SmallCircuitRecord ConnectedView(SmallCircuitRecord source, string structureId) => View(source, Find(source).Single(g => g.Contains(structureId)));
        internal static bool TrySeparateClosedComponent(SmallCircuitRecord source, string structureId,
            GondolaCableCarConfig config, out List<SmallCircuitRecord> replacements, out string reason)
        {
            replacements = new List<SmallCircuitRecord> { source };
            reason = string.Empty;
            var groups = Find(source);
            // With a single group there is nothing to split, and the source is returned unchanged.
            if (groups.Count < 2) return true;
            var selected = groups.Single(g => g.Contains(structureId));
            if (!SmallCircuitTopology.TryBuild(View(source, selected), out var selectedPath, out var _, config))
            {
                // If the kept group cannot form a topology, the split is skipped and the source is
                // kept whole, still reporting success.
                return true;
            }
            // Every saved cabin must map onto the kept group's path; otherwise nothing is split
            // and the reason is reported.
            if (source.Cabins.Any(c => !selectedPath.TryRestoreDistance(c.SegmentId, c.SegmentDistance, out _)))
            {
                reason = "A saved cabin belongs to another disconnected section. Reconnect that section first.";
                return false;
            }
            // A serialize round trip gives an independent copy that keeps the source's circuit id,
            // cabins and settings, trimmed to the kept group.
            var survivor = SerializerUtil.Deserialize<SmallCircuitRecord>(SerializerUtil.Serialize(source));
            survivor.Structures = survivor.Structures.Where(s => selected.Contains(s.Id)).ToList();
            survivor.Cables = survivor.Cables.Where(c => selected.Contains(c.StructureA) && selected.Contains(c.StructureB)).ToList();
            replacements = new List<SmallCircuitRecord> { survivor };
            foreach (var group in groups.Where(g => g != selected))
            {
                var replacement = View(source, group);
                // Each other group gets a fresh 32-hex-digit id and the source's owner; apart from
                // its structures and cables, nothing else is carried over.
                replacement.CircuitId = Guid.NewGuid().ToString("N");
                replacement.OwnerUid = source.OwnerUid;
                replacements.Add(replacement);
            }
            return true;
        }
    }
}
