/*
 * Validates persisted Huge Single route data (nodes, cables and cabin state), works out where a
 * station's entry support must sit, builds cable edges between two nodes and turns a route into
 * one ordered open path. ValidNode and ValidRecord form the data gate that TryPath calls first.
 * TryPath then builds an adjacency map, walks each open chain from its ends and picks the chain
 * that holds a station. It re-runs TryCable on every consecutive pair so the stored cables are
 * checked against the current geometry and config. IsApproach and EntryOrigin decide which cables
 * count as built-in station approaches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;
namespace GondolaCableCar;
/// <summary>Topology and validation helpers for Huge Single routes.</summary>
internal static class LargeSingleTopology
{
    /// <summary>
    /// A node is valid only if its heading is 0–7, and even for kinds with four headings. Its
    /// coordinates must stay within the world bounds. Control power, controls and gates may be
    /// non-empty only on a RoofedStation, and controls must be unique by id and by position. An
    /// Entry must name a different station and a side of -1 or 1. Every other kind must have an
    /// empty StationId and side 0.
    /// </summary>
    internal static bool ValidNode(LargeSingleNode n) => n is not null && Id(n.Id) && Enum.IsDefined(n.Kind) &&
        n.Heading is >= 0 and <= 7 && (LargeSingleStructureDesign.For(n.Kind).HeadingCount != 4 || n.Heading % 2 == 0) &&
        Math.Abs((long)n.X) < 30_000_000 && Math.Abs((long)n.Z) < 30_000_000 && Math.Abs((long)n.Y) < 100_000 &&
        n.ControlPower is not null && n.ControlPower.Count <= LargeSingleControls.Capacity + LargeSingleSidePower.Corners.Length && (n.Kind == LargeSingleStructureKind.RoofedStation || n.ControlPower.Count == 0) && n.ControlPower.All(p => Id(p.Key) && ValidPower(p.Value)) &&
        LargeStationGates.ValidMask(n.GateMask) && (n.Kind == LargeSingleStructureKind.RoofedStation || n.GateMask == 0) && n.StructureRevision >= 0 && n.StructureRevision <= LargeSingleConstructionAssembly.Profiles[n.Kind].PlanRevision && n.Controls is not null && n.Controls.Count <= LargeSingleControls.Capacity && (n.Kind == LargeSingleStructureKind.RoofedStation || n.Controls.Count == 0) && n.Controls.All(c => LargeSingleControls.ValidRecord(n, c)) && n.Controls.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() == n.Controls.Count &&
        n.Controls.Select(c => (c.X, c.Y, c.Z)).Distinct().Count() == n.Controls.Count && (n.RollerWear is null || ValidWear(n.Kind, n.RollerWear)) &&
        (n.Kind != LargeSingleStructureKind.Entry || (Id(n.StationId) && n.StationId != n.Id && n.StationSide is -1 or 1)) &&
        (n.Kind == LargeSingleStructureKind.Entry || (n.StationId == string.Empty && n.StationSide == 0));
    internal static bool ValidWear(LargeSingleStructureKind kind, RollerWearState? wear)
    {
        // The wear part codes must match the layout for this kind exactly as a set, so a missing
        // code or an extra code both fail.
        if (wear?.Parts is null || !RollerWearLayout.LargeSingle(kind).Select(l => l.Code).ToHashSet().SetEquals(wear.Parts.Keys)) return false;
        // LastDecayUpdate is optional, but when present it must be finite and non-negative.
        return (wear.LastDecayUpdate is null || double.IsFinite(wear.LastDecayUpdate.Value) && wear.LastDecayUpdate.Value >= 0) && wear.Parts.Values.All(p => p is not null && float.IsFinite(p.Durability) && float.IsFinite(p.RepairedDurability) && float.IsFinite(p.ProtectionModifier) && float.IsFinite(p.DecayModifier));
    }
    internal static bool ValidRecord(LargeSingleRouteRecord? route)
    {
        // The suspension datum is accepted only at one of these three exact values.
        if (route is null || !Id(route.Id) || route.Revision < 0 || route.ControlRevision < 0 || route.MotionSequence < 0 || route.Nodes is null || route.Cables is null || route.Cabin is null || route.CabinSuspensionDatum is not (0d or 11.75 or 10.75)) return false;
        // An empty node list passes the single-dimension check, because the distinct dimension
        // count is then 0.
        if (route.Nodes.Count > 32768 || route.Cables.Count > 32768 || route.OwnerUid is null || route.OwnerUid.Length > 128 || !route.Nodes.All(ValidNode) || route.Nodes.Select(n => n.Id).Distinct(StringComparer.Ordinal).Count() != route.Nodes.Count || route.Nodes.Select(n => n.Dimension).Distinct().Count() > 1) return false;
        HashSet<string> ids = route.Nodes.Select(n => n.Id).ToHashSet(StringComparer.Ordinal);
        // Cables must join two different known nodes, with sag from 0 to 64 and positive lengths.
        // Built-in cables must carry zero spools.
        if (route.Cables.Any(e => e is null || !ids.Contains(e.NodeAId) || !ids.Contains(e.NodeBId) || e.NodeAId == e.NodeBId || !double.IsFinite(e.Sag) || e.Sag < 0 || e.Sag > 64 || !double.IsFinite(e.HorizontalLength) || e.HorizontalLength <= 0 || !double.IsFinite(e.ApproximateLength) || e.ApproximateLength <= 0 || e.CableSpoolCount < 0 || e.BuiltIn && e.CableSpoolCount != 0)) return false;
        CabinRouteState cabin = route.Cabin;
        // The speed cap of 4 has a small tolerance for float rounding. Requested stops may only
        // name nodes of this route, and an existing cabin needs a non-empty identity.
        return double.IsFinite(cabin.DistanceAlongRoute) && cabin.DistanceAlongRoute >= 0 && double.IsFinite(cabin.Speed) && cabin.Speed >= 0 && cabin.Speed <= 4.00001 &&
            cabin.DirectionValue is >= -1 and <= 1 && cabin.Variant == "passenger" && double.IsFinite(cabin.DwellSecondsRemaining) && cabin.DwellSecondsRemaining >= 0 &&
            cabin.RequestedStopNodeIds is not null && cabin.RequestedStopNodeIds.Count <= route.Nodes.Count && cabin.RequestedStopNodeIds.All(ids.Contains) &&
            (!cabin.Exists || route.CabinIdentity != Guid.Empty);
    }
    /// <summary>
    /// An id must be non-blank and no longer than 128 characters.
    /// </summary>
    private static bool Id(string? id) => !string.IsNullOrWhiteSpace(id) && id.Length <= 128;
    /// <summary>
    /// A power cache allows at most 6 port samples, each with a unique valid key and a finite,
    /// non-negative contribution.
    /// </summary>
    private static bool ValidPower(StationPowerCache? cache) => cache is not null && double.IsFinite(cache.Contribution) && cache.Contribution >= 0 && cache.PortSamples is not null && cache.PortSamples.Count <= 6 && cache.PortSamples.All(p => p is not null && Id(p.Key) && double.IsFinite(p.Contribution) && p.Contribution >= 0) && cache.PortSamples.Select(p => p.Key).Distinct(StringComparer.Ordinal).Count() == cache.PortSamples.Count;
    internal static BlockPos EntryOrigin(LargeSingleNode station, int side, int entryRevision = -1)
    {
        // Throws instead of returning false, so callers must pass a valid RoofedStation and a side
        // of ±1.
        if (!ValidNode(station) || station.Kind != LargeSingleStructureKind.RoofedStation || side is not (-1 or 1)) throw new ArgumentException("Large entries require a Large station and an opposite port.");
        // Entries built at revision 0, and stations with GeometryRevision below 2, use a 16-block
        // offset; all others use 15. With the default of -1, only the station's revision decides.
        // Example: side -1 on a newer station gives the cell (0, 0, -15).
        int half = entryRevision == 0 || station.GeometryRevision < 2 ? 16 : 15;
        // The offset cell is rotated by the station heading and then placed relative to the
        // station origin.
        return LargeSingleSiteGeometry.World(LargeSingleSiteGeometry.Rotate(new CollisionCell(0, 0, side * half), station.Heading), station.Origin);
    }
    internal static bool IsApproach(LargeSingleNode a, LargeSingleNode b)
    {
        // If a is not a station, b is taken as the station, and the Kind check below rejects pairs
        // that contain no station.
        LargeSingleNode station = a.Kind == LargeSingleStructureKind.RoofedStation ? a : b, entry = ReferenceEquals(station, a) ? b : a;
        // The entry's own GeometryRevision is passed along, so entries placed under the older
        // layout still match their 16-block origin.
        return station.Kind == LargeSingleStructureKind.RoofedStation && entry.Kind == LargeSingleStructureKind.Entry && entry.StationId == station.Id && entry.Heading == station.Heading && entry.Origin.Equals(EntryOrigin(station, entry.StationSide, entry.GeometryRevision));
    }
    internal static bool TryCable(LargeSingleNode a, LargeSingleNode b, GondolaCableCarConfig config, out RouteEdgeRecord? cable, out string reason)
    {
        cable = null; reason = "Invalid Huge cable endpoints.";
        // The default reason set above covers every early return on this line.
        if (!ValidNode(a) || !ValidNode(b) || a.Id == b.Id || a.Dimension != b.Dimension) return false;
        bool approach = IsApproach(a, b);
        // A station may only be cabled to its own snapped entry support.
        if ((a.Kind == LargeSingleStructureKind.RoofedStation || b.Kind == LargeSingleStructureKind.RoofedStation) && !approach) { reason = "A Huge station needs its matching snapped entry/exit support."; return false; }
        // Approach cables use a fixed 4–16 block span window but keep the configured grade and
        // sample spacing.
        GondolaCableCarConfig calculationConfig = approach ? new GondolaCableCarConfig { MinSpanBlocks = 4, MaxSpanBlocks = 16, MaxGrade = config.MaxGrade, CableSampleSpacing = config.CableSampleSpacing } : config;
        if (!CableGeometry.TryCalculateSpan(a.Anchor, b.Anchor, calculationConfig, out RouteEdgeRecord? e, out reason, approach)) return false;
        // Tower guide fitting applies only to external cables.
        if (!approach && !LargeTowerGuides.Fit(a, b, config, e, out reason)) return false;
        // Built-in approach cables cost no spools. External cables are priced from their
        // approximate length.
        e!.NodeAId = a.Id; e.NodeBId = b.Id; e.BuiltIn = approach; e.CableSpoolCount = approach ? 0 : CableSpoolEconomy.RequiredSpools(e.ApproximateLength);
        // External cables start with ClearanceValid false, and TryPath rejects that state when
        // requireOperational is set.
        e.ClearanceValid = approach; e.ClearanceMessage = approach ? string.Empty : e.ClearanceMessage;
        cable = e; return true;
    }
    internal static bool TryPath(LargeSingleRouteRecord route, GondolaCableCarConfig config, out OrderedRoutePath? path, out LargeSinglePathFailure failure, out string reason, bool requireOperational = true, string? preferredNode = null)
    {
        // ValidRecord also ensures unique ids, which keeps the ToDictionary call below from
        // throwing.
        path = null; failure = LargeSinglePathFailure.InvalidData; reason = "Invalid Huge route data."; if (!ValidRecord(route) || route.Nodes.Count > config.MaxNodesPerRoute) return false;
        Dictionary<string, LargeSingleNode> nodes = route.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        Dictionary<string, List<string>> neighbors = nodes.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        Dictionary<(string, string), RouteEdgeRecord> edges = new(); foreach (RouteEdgeRecord e in route.Cables)
        {
            // Key orders each pair, so A–B and B–A count as the same duplicate connection.
            if (!edges.TryAdd(Key(e.NodeAId, e.NodeBId), e)) { reason = "Duplicate Huge cable connection."; return false; }
            neighbors[e.NodeAId].Add(e.NodeBId); neighbors[e.NodeBId].Add(e.NodeAId);
        }
        // Any node with more than two cables makes a branch.
        if (neighbors.Values.Any(n => n.Count > 2)) return Error(out failure, out reason, LargeSinglePathFailure.Branch, "Huge Single routes cannot branch.");
        // Ends are sorted by ordinal so the chains are always walked in the same order.
        string[] ends = neighbors.Where(n => n.Value.Count == 1).Select(n => n.Key).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        // No ends but at least one cable means every connected node lies on a cycle.
        if (ends.Length == 0 && edges.Count > 0) return Error(out failure, out reason, LargeSinglePathFailure.Loop, "Huge Single requires an open line, not a loop.");
        // This also catches a route with no cables at all.
        if (ends.Length < 2) return Error(out failure, out reason, LargeSinglePathFailure.Incomplete, "Connect a Huge station through its entry support to another support or station.");
        List<List<string>> components = []; HashSet<string> seen = new(StringComparer.Ordinal);
        foreach (string e in ends)
        {
            if (seen.Contains(e)) continue;
            List<string> c = []; string? current = e, previous = null;
            // Each step follows the neighbor that is not the previous node. At the far end the
            // only neighbor is the previous one, so next becomes null and the walk stops. That far
            // end is then already seen and is skipped by the outer loop.
            while (current is not null && seen.Add(current)) { c.Add(current); string? next = neighbors[current].FirstOrDefault(id => id != previous); previous = current; current = next; }
            components.Add(c);
        }
        // Nodes with cables that no walk from an end reached must sit on a separate closed loop.
        // Isolated nodes are ignored.
        if (seen.Count != neighbors.Count(p => p.Value.Count > 0)) return Error(out failure, out reason, LargeSinglePathFailure.Loop, "Huge Single requires an open line, not a loop.");
        // A station line is a chain that holds a station and at least one external, non-built-in
        // cable.
        List<List<string>> stationLines = components.Where(c => c.Any(id => nodes[id].Kind == LargeSingleStructureKind.RoofedStation) && c.Zip(c.Skip(1)).Any(p => !edges[Key(p.First, p.Second)].BuiltIn)).ToList();
        // An existing cabin anchors the choice to its stopped support or last docked node.
        // Otherwise the caller's preferred node is used.
        string? far = route.Cabin.Exists ? (route.Cabin.StoppedLocation?.SupportA ?? route.Cabin.LastDockedNodeId) : preferredNode;
        // Without an anchor node there must be exactly one station line. With an anchor, the chain
        // containing it is used; chains are disjoint, so at most one can match.
        List<string>? selected = string.IsNullOrEmpty(far) ? (stationLines.Count == 1 ? stationLines[0] : null) : stationLines.SingleOrDefault(c => c.Contains(far));
        // More than one chain is reported as an ambiguous station choice. A single chain means the
        // station lacks an external connection.
        if (selected is null) return Error(out failure, out reason, components.Count > 1 ? LargeSinglePathFailure.StationChoice : LargeSinglePathFailure.StationConnection, "Connect this Large station to an unbranched line with an external cable.");
        // A dangling Entry at either end of the chain is trimmed from the running path.
        List<string> terminalOrder = nodes[selected[0]].Kind == LargeSingleStructureKind.Entry ? selected.Skip(1).ToList() : selected;
        if (nodes[terminalOrder[^1]].Kind == LargeSingleStructureKind.Entry) terminalOrder = terminalOrder.Take(terminalOrder.Count - 1).ToList();
        LargeSingleNode[] pn = terminalOrder.Select(id => nodes[id]).ToArray(); List<RouteEdgeRecord> eo = []; List<double> d = [0]; List<LargeSingleGuideSpan?> gs = [];
        HashSet<(string Station, int Side)> usedStation = [];
        foreach (LargeSingleNode entry in pn.Where(n => n.Kind == LargeSingleStructureKind.Entry))
        {
            // Each entry on the path needs its station present and matching, a direct cable to it,
            // and a station side not already claimed by another entry.
            if (!nodes.TryGetValue(entry.StationId, out LargeSingleNode? station) || !IsApproach(station, entry) || !neighbors[entry.Id].Contains(station.Id) || !usedStation.Add((station.Id, entry.StationSide))) return Error(out failure, out reason, LargeSinglePathFailure.StationEntry, "Huge entry/exit support has no unique matching station port.");
            // The horizontal dot product of station→entry and entry→next support must be positive.
            // Example: an inward vector (0, 0, 15) with a cable of (3, 0, 10) gives 150, which
            // passes; a cable of (0, 0, -5) gives -75, which fails.
            foreach (string far2 in neighbors[entry.Id].Where(id => id != station.Id)) { Vec3d inward = entry.Anchor - station.Anchor, cable = nodes[far2].Anchor - entry.Anchor; if (inward.X * cable.X + inward.Z * cable.Z <= 0) return Error(out failure, out reason, LargeSinglePathFailure.StationEntry, "The cable must continue outwards from its Huge station."); }
        }
        // For each pair, the stored BuiltIn flag must agree with the approach test. The span is
        // recomputed under the current config, and a clone of the stored edge takes the fresh sag
        // and lengths. The cumulative distance grows by each edge length. A guide span is added
        // only when either endpoint is tower-supported.
        for (int i = 0; i < pn.Length - 1; i++) { LargeSingleNode a = pn[i], b = pn[i + 1]; RouteEdgeRecord e = edges[Key(a.Id, b.Id)]; bool approach = IsApproach(a, b); if (e.BuiltIn != approach || (a.Kind == LargeSingleStructureKind.RoofedStation || b.Kind == LargeSingleStructureKind.RoofedStation) && !approach) return Error(out failure, out reason, LargeSinglePathFailure.StationEntry, "Huge stations connect through their built-in entry cable only."); if (!TryCable(a, b, config, out RouteEdgeRecord? fresh, out string why) || fresh is null) return Error(out failure, out reason, LargeSinglePathFailure.Span, why); if (requireOperational && !e.ClearanceValid) return Error(out failure, out reason, LargeSinglePathFailure.Clearance, "A Huge cable corridor has not passed its installation check."); RouteEdgeRecord resolved = e.DeepClone(); resolved.Sag = fresh.Sag; resolved.HorizontalLength = fresh.HorizontalLength; resolved.ApproximateLength = fresh.ApproximateLength; eo.Add(resolved); d.Add(d[^1] + resolved.ApproximateLength); gs.Add(LargeTowerGuides.Supported(a) || LargeTowerGuides.Supported(b) ? new LargeSingleGuideSpan(a, b, resolved) : null); }
        // Only interior nodes have a turn. The 0.001 tolerance absorbs rounding against the
        // configured limit.
        for (int i = 1; i < pn.Length - 1; i++) if (CableGeometry.HorizontalTurnDegrees(pn[i].Anchor - pn[i - 1].Anchor, pn[i + 1].Anchor - pn[i].Anchor) > config.MaxCurveDegrees + 0.001) return Error(out failure, out reason, LargeSinglePathFailure.Curve, "The Huge cable exceeds the configured curve limit.");
        if (requireOperational && pn.Any(n => n.RollerWear?.Parts.Values.Any(p => p.IsBroken) == true)) return Error(out failure, out reason, LargeSinglePathFailure.WornWheel, "Replace the broken Gondola Metal Wheel before running the Huge line.");
        // The distance list holds one more entry than the edge list. Example: edges of 10 and 20
        // give distances 0, 10 and 30.
        path = new OrderedRoutePath(pn.Select(n => n.PathNode()).ToList(), eo, d) { LargeGuides = gs }; failure = LargeSinglePathFailure.None; reason = string.Empty; return true;
    }
    /// <summary>
    /// Orders the pair by ordinal comparison, so the key does not depend on cable direction.
    /// </summary>
    private static (string, string) Key(string a, string b) => string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);
    /// <summary>
    /// Returns false, so each caller can return the result of this helper directly.
    /// </summary>
    private static bool Error(out LargeSinglePathFailure failure, out string reason, LargeSinglePathFailure value, string message) { failure = value; reason = message; return false; }
}
