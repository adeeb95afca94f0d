/*
 * Plans, checks and saves one cable between two Huge support rollers, and builds its preview
 * message and render geometry. TryPrepare merges the second route into the one holding the
 * gondola, rejects branches, loops, misalignment and sharp turns, and returns a plan with a bumped
 * revision plus the revisions it was built from. LargeSingleCableInstallation keeps its own copy
 * of that plan while an obstacle scan works through the corridor in budgeted steps. TryInstall
 * writes through the store only when the scan is clear, every snapshotted revision is unchanged
 * and spools are reserved. LargeSingleCableVisuals turns a saved cable into sampled runs and
 * half-ring wraps.
 */
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;
using Vintagestory.ServerMods.NoObf;

namespace GondolaCableCar;

/// <summary>Prepared, immutable Huge cable: the new route revision and its complete dependency snapshot.</summary>
internal sealed record LargeSingleCablePlan(
    LargeSingleRouteRecord Route,
    RouteEdgeRecord Cable,
    IReadOnlyDictionary<string, long> Expected);

/// <summary>
/// Deterministic installation planner. It installs one external cable at a time.
/// </summary>
internal static class LargeSingleCablePlanning
{
    internal static bool TryPrepare(
        LargeSingleRouteStore store,
        string first,
        string second,
        GondolaCableCarConfig config,
        out LargeSingleCablePlan? plan,
        out string reason)
    {
        // Either lookup may return null; the overload below turns that into a false result with
        // the default reason.
        LargeSingleRouteRecord? a = store.FindNode(first);
        LargeSingleRouteRecord? b = store.FindNode(second);
        return TryPrepare(a, b, first, second, config, out plan, out reason);
    }

    internal static bool TryPrepare(
        LargeSingleRouteRecord? a,
        LargeSingleRouteRecord? b,
        string first,
        string second,
        GondolaCableCarConfig config,
        out LargeSingleCablePlan? plan,
        out string reason)
    {
        plan = null;
        // This reason stays in force for every early false return that does not set its own
        // message.
        reason = "Choose two different finished Huge support rollers.";
        if (a == null || b == null || first == second) return false;
        if (!LargeSingleTopology.ValidRecord(a) || !LargeSingleTopology.ValidRecord(b) ||
            !a.Nodes.Any(n => n.Id == first) || !b.Nodes.Any(n => n.Id == second)) return false;
        if (a.Id != b.Id && a.Cabin.Exists && b.Cabin.Exists)
        {
            reason = "Two Huge lines containing gondolas cannot be merged.";
            return false;
        }
        // The snapshot holds revisions from before the change; installation later compares them
        // with the store to detect edits made in between.
        var snapshot = new Dictionary<string, long>(StringComparer.Ordinal) { [a.Id] = a.Revision };
        if (a.Id != b.Id) snapshot.Add(b.Id, b.Revision);

        // The route carrying the gondola becomes the base, so its cabin state survives a merge.
        // Two routes that both have cabins were already rejected above.
        LargeSingleRouteRecord cabinRoute = b.Cabin.Exists ? b : a;
        LargeSingleRouteRecord otherRoute = cabinRoute.Id == a.Id ? b : a;
        LargeSingleRouteRecord resultSource = cabinRoute.Copy();
        // The copy is adjusted, not the stored route. A cabin-free route with a nonzero entity id
        // is refused because its saved gondola position is not present.
        if (!LargeSingleCabinLocation.RetainStationary(resultSource, config) || (a.Id != b.Id &&
            !otherRoute.Cabin.Exists && otherRoute.Cabin.EntityId != 0L))
        {
            reason = "Stop the Huge gondola before changing its cables. Its saved position must be available.";
            return false;
        }
        if (a.Id != b.Id)
        {
            // When the endpoints lie on different routes, the other route's nodes and cables are
            // appended, and the result keeps the cabin route's id.
            resultSource.Nodes.AddRange(otherRoute.Nodes);
            resultSource.Cables.AddRange(otherRoute.Cables);
        }
        // The merged record is checked again before the lookups below, which rely on it being
        // consistent.
        if (!LargeSingleTopology.ValidRecord(resultSource)) return false;
        if (resultSource.Nodes.Count > config.MaxNodesPerRoute)
        {
            reason = "The Huge line has too many structures.";
            return false;
        }
        LargeSingleNode nodeA = resultSource.Nodes.Single(n => n.Id == first);
        LargeSingleNode nodeB = resultSource.Nodes.Single(n => n.Id == second);
        // A node with no Construction counts as finished; only an incomplete phase blocks the
        // cable.
        if (new[] { nodeA, nodeB }.Any(n => n.Construction != null &&
            n.Construction.Phase != ConstructionCompletionPhase.Complete))
        {
            reason = "Finish both Huge support structures before installing their cable.";
            return false;
        }
        if (nodeA.Kind == LargeSingleStructureKind.Station || nodeB.Kind == LargeSingleStructureKind.Station)
        {
            reason = "Use the Huge station's entry/exit support for external cables.";
            return false;
        }
        if (resultSource.Cables.Any(c => c.Matches(first, second)))
        {
            reason = "This Huge cable already exists.";
            return false;
        }
        // TryCable builds the new edge and may overwrite reason with its own message.
        if (!LargeSingleTopology.TryCable(nodeA, nodeB, config, out RouteEdgeRecord cable, out reason)) return false;
        // The adjacency is built from existing cables only, so the new cable is not yet counted in
        // these lists.
        Dictionary<string, List<string>> neighbours = resultSource.Nodes.ToDictionary(
            n => n.Id, _ => new List<string>(), StringComparer.Ordinal);
        Dictionary<string, LargeSingleNode> nodes = resultSource.Nodes.ToDictionary(n => n.Id, StringComparer.Ordinal);
        foreach (RouteEdgeRecord c in resultSource.Cables)
        {
            neighbours[c.NodeAId].Add(c.NodeBId);
            neighbours[c.NodeBId].Add(c.NodeAId);
        }
        // Every structure keeps at most two cables and both endpoints must still have a free side.
        if (neighbours.Values.Any(list => list.Count > 2) || neighbours[first].Count >= 2 || neighbours[second].Count >= 2)
        {
            reason = "Huge Single cables cannot branch.";
            return false;
        }
        var reachable = new HashSet<string>(StringComparer.Ordinal);
        var pending = new Queue<string>();
        // A breadth-first walk from the first endpoint over existing cables. If it reaches the
        // second endpoint, the new cable would close a ring.
        pending.Enqueue(first);
        while (pending.TryDequeue(out string? node))
        {
            // Add returns false for nodes already seen, which keeps the walk finite on any graph.
            if (!reachable.Add(node)) continue;
            foreach (string neighbour in neighbours[node]) pending.Enqueue(neighbour);
        }
        if (reachable.Contains(second))
        {
            reason = "Huge Single is an open line, not a loop.";
            return false;
        }
        // The cable must align with each roller's heading in either direction, and every
        // existing turn at the roller must stay within the curve limit.
        foreach ((LargeSingleNode from, LargeSingleNode to) in new[] { (nodeA, nodeB), (nodeB, nodeA) })
        {
            Vec3d cableDirection = to.Anchor - from.Anchor;
            // Heading is counted in 45 degree steps. For example, heading 2 gives pi/2 and a
            // standard direction of (-1, 0, 0).
            double standardAngle = from.Heading * Math.PI / 4.0;
            var standard = new Vec3d(-Math.Sin(standardAngle), 0.0, Math.Cos(standardAngle));
            // Taking the smaller angle to the heading and to its reverse lets the cable leave the
            // roller toward either end.
            double turn = Math.Min(CableGeometry.HorizontalTurnDegrees(standard, cableDirection),
                CableGeometry.HorizontalTurnDegrees(standard * -1f, cableDirection));
            // The 1e-6 margin keeps rounding error from rejecting a span that sits exactly on the
            // limit.
            if (turn > config.MaxCurveDegrees + 1e-6)
            {
                reason = "The Huge cable does not align with this roller.";
                return false;
            }
            foreach (string otherId in neighbours[from.Id])
            {
                LargeSingleNode other = nodes[otherId];
                // The incoming direction from the existing neighbour is compared with the outgoing
                // new cable, giving the bend the roller would carry.
                double combined = CableGeometry.HorizontalTurnDegrees(from.Anchor - other.Anchor, cableDirection);
                if (combined > config.MaxCurveDegrees + 1e-6)
                {
                    reason = "The turn at this Huge roller exceeds the curve limit.";
                    return false;
                }
            }
        }
        resultSource.Cables.Add(cable);
        // The plan carries the next revision number, while the snapshot keeps the old ones.
        resultSource.Revision++;
        if (!LargeSingleTopology.ValidRecord(resultSource))
        {
            reason = "The proposed Huge line is invalid.";
            return false;
        }
        plan = new LargeSingleCablePlan(resultSource, cable, snapshot);
        reason = string.Empty;
        return true;
    }
}

/// <summary>
/// Holds one prepared cable while its clearance corridor is scanned, then installs it at most once.
/// </summary>
internal sealed class LargeSingleCableInstallation
{
    private readonly LargeSingleRouteStore store;
    private LargeSingleCablePlan plan;
    private readonly CableObstacleScan scan;
    private readonly GondolaCableCarConfig config;
    private bool scanned;
    private bool clear;
    internal bool Completed { get; private set; }
    /// <summary>
    /// Stays true until Refresh has run at least once, and after that while the scan has unscanned
    /// work or missing columns.
    /// </summary>
    internal bool HasMoreWork => !scanned || scan.HasMoreWork || scan.MissingColumns.Count > 0;
    /// <summary>
    /// The plan and its cable are replaced by TryRefreshPlan, so this value reads the current plan.
    /// </summary>
    internal int RequiredSpools => plan.Cable.CableSpoolCount;

    internal LargeSingleCableInstallation(
        LargeSingleRouteStore store, LargeSingleCablePlan source, GondolaCableCarConfig? config)
        : this(store, source, LargeSingleCableClearance.Cells(source, config), config) { }

    internal LargeSingleCableInstallation(
        LargeSingleRouteStore store, LargeSingleCablePlan source, IEnumerable<BlockPos> corridor,
        GondolaCableCarConfig? config = null)
    {
        this.store = store;
        this.config = config ?? new GondolaCableCarConfig();
        // The route is copied and the cable is found again inside the copy, so the installation
        // never shares objects with the caller's plan.
        LargeSingleRouteRecord route = source.Route.Copy();
        RouteEdgeRecord cable = route.Cables.Single(c => c.Matches(source.Cable.NodeAId, source.Cable.NodeBId));
        plan = new LargeSingleCablePlan(route, cable,
            new Dictionary<string, long>(source.Expected, StringComparer.Ordinal));
        // The scan is keyed by the two endpoint ids joined with a colon and uses the cable's sag
        // over the corridor cells.
        scan = new CableObstacleScan(cable.NodeAId + ":" + cable.NodeBId, cable.NodeAId, cable.Sag, corridor);
        if (scan.CandidateCount == 0) throw new ArgumentException("Large clearance requires a nonempty corridor.", nameof(corridor));
    }

    internal IReadOnlyList<BlockPos> Refresh(Func<BlockPos, bool?> obstacle, int budget = 2048)
    {
        // After a completed install no scanning is done, and an empty list is returned.
        if (Completed) return Array.Empty<BlockPos>();
        var obstructions = scan.Refresh(obstacle, budget);
        scanned = true;
        // Clear needs both no obstructions in this pass and no remaining work; a partial pass
        // leaves clear false even with nothing found.
        clear = obstructions.Count == 0 && !HasMoreWork;
        return obstructions;
    }

    internal void Changed(BlockPos position)
    {
        if (Completed) return;
        scan.Changed(position);
        // Any block change drops clear until a later Refresh confirms the corridor again.
        clear = false;
    }

    internal bool TryRefreshPlan(
        LargeSingleCablePlan current)
    {
        // A new plan is accepted only for the same endpoints and unchanged geometry, so the
        // existing scan results still apply.
        if (Completed || current.Cable.NodeAId != plan.Cable.NodeAId ||
            current.Cable.NodeBId != plan.Cable.NodeBId ||
            !new LargeSinglePlanningMessage { Routes = new List<LargeSingleRouteRecord> { plan.Route } }.SameGeometry(
                new LargeSinglePlanningMessage { Routes = new List<LargeSingleRouteRecord> { current.Route } }))
        {
            return false;
        }
        LargeSingleRouteRecord route = current.Route.Copy();
        plan = new LargeSingleCablePlan(route,
            route.Cables.Single(c => c.Matches(current.Cable.NodeAId, current.Cable.NodeBId)),
            new Dictionary<string, long>(current.Expected, StringComparer.Ordinal));
        return true;
    }

    internal bool TryInstall(
        IEnumerable<ItemSlot> slots, bool creative, Func<bool> authorized, out string reason)
    {
        // A route that is missing from the store fails this check just like a revision mismatch.
        bool Current() => plan.Expected.All(
            p => store.Find(p.Key)?.Revision is long revision && revision == p.Value);
        reason = "The Huge gondola corridor has not been cleared.";
        if (Completed || !clear || HasMoreWork) return false;
        if (!Current())
        {
            reason = "The Huge line changed. Select the cable again.";
            return false;
        }
        if (!authorized())
        {
            reason = "The cable is outside your reach or build permissions.";
            return false;
        }
        // Creative mode reserves zero spools, and that zero is also what gets saved on the cable.
        int spools = creative ? 0 : RequiredSpools;
        if (!SmallSpoolPayment.TryReserve(slots, spools, out SmallSpoolPayment payment))
        {
            reason = $"This span requires {spools} gondola cable spools.";
            return false;
        }
        using (payment)
        {
            // Everything is checked again after the reservation, because the route, permissions or
            // corridor may have changed in between.
            if (!Current() || !authorized() || !clear || HasMoreWork)
            {
                reason = "The Huge line changed during cable installation.";
                return false;
            }
            // The saved cable is built on a fresh copy, so a failed join leaves the held plan
            // untouched.
            LargeSingleRouteRecord route = plan.Route.Copy();
            RouteEdgeRecord cable = route.Cables.Single(c => c.Matches(plan.Cable.NodeAId, plan.Cable.NodeBId));
            cable.ClearanceValid = true;
            cable.ClearanceMessage = string.Empty;
            cable.CableSpoolCount = spools;
            // If the join fails, the payment is disposed without Commit, which matches the message
            // that nothing was consumed.
            if (!store.TryJoinCable(new LargeSingleCablePlan(route, cable, plan.Expected), config))
            {
                reason = "The Huge cable could not be saved. No material was consumed.";
                return false;
            }
            // Commit runs only after the store accepted the cable, and Completed blocks any second
            // install.
            payment.Commit();
            Completed = true;
            reason = string.Empty;
            return true;
        }
    }

}

[ProtoContract]
internal sealed class LargeSingleCablePreviewMessage
{
    [ProtoMember(1)] public int Version { get; set; } = 1;
    [ProtoMember(2)] public string First { get; set; } = string.Empty;
    [ProtoMember(3)] public string Second { get; set; } = string.Empty;
    [ProtoMember(4)] public double Sag { get; set; }
    [ProtoMember(5)] public int Status { get; set; }
    [ProtoMember(6)] public List<ObstacleBlockMessage> Obstacles { get; set; } = new();
    [ProtoMember(7)] public bool Cancelled { get; set; }

    /// <summary>
    /// Coordinates are widened to long before Math.Abs, because Math.Abs(int.MinValue) throws an
    /// OverflowException.
    /// </summary>
    internal bool Valid() =>
        Version == 1 && !string.IsNullOrWhiteSpace(First) && First.Length <= 128 &&
        !string.IsNullOrWhiteSpace(Second) && Second.Length <= 128 && First != Second &&
        double.IsFinite(Sag) && Sag is >= 0 and <= 64 && Enum.IsDefined((CablePreviewStatus)Status) &&
        Obstacles != null && Obstacles.Count <= 100 &&
        Obstacles.All(p => p != null && Math.Abs((long)p.X) < 30_000_000 && Math.Abs((long)p.Z) < 30_000_000 &&
            Math.Abs((long)p.Y) < 100_000);
}

internal static class LargeSingleCableVisuals
{
    /// <summary>
    /// Returns a copy, leaving node.Anchor unchanged; this matches the lowest sample of Wrap at a
    /// node's anchor.
    /// </summary>
    internal static Vec3d Bottom(LargeSingleNode node)
    {
        // A cap's bottom is one full metre below its anchor.
        return node.Anchor.AddCopy(0.0, -1.0, 0.0);
    }

    /// <summary>
    /// Yields the outbound and return sample runs for the edge, then any end wraps.
    /// </summary>
    internal static IEnumerable<Vec3d[]> Runs(
        LargeSingleRouteRecord route,
        RouteEdgeRecord edge,
        IReadOnlyDictionary<string, LargeSingleNode> nodes,
        ILookup<string, RouteEdgeRecord> incident,
        double spacing)
    {
        LargeSingleNode a = nodes[edge.NodeAId];
        LargeSingleNode b = nodes[edge.NodeBId];
        yield return LargeTowerGuides.Samples(a, b, edge.Sag, spacing).ToArray();
        yield return LargeTowerGuides.ReturnSamples(a, b, edge.Sag, spacing).ToArray();
        foreach (LargeSingleNode node in new[] { a, b })
        {
            IEnumerable<RouteEdgeRecord> local = incident[node.Id];
            // Only the node's first incident edge emits wraps, so a node shared by two cables gets
            // them once.
            if (!ReferenceEquals(local.First(), edge)) continue;
            if (node.Kind == LargeSingleStructureKind.Station)
            {
                // Bit 1 stands for side -1 and bit 2 for side +1. Each built-in entry of this
                // station clears the bit for its side.
                int resources = 3;
                foreach (RouteEdgeRecord station in local.Where(c => c.BuiltIn))
                {
                    LargeSingleNode stationNode = nodes[station.NodeAId == node.Id ? station.NodeBId : station.NodeAId];
                    if (stationNode.Kind == LargeSingleStructureKind.Entry && stationNode.StationId == node.Id)
                        resources &= ~(stationNode.StationSide < 0 ? 1 : 2);
                }
                // A wrap is drawn only when exactly one side is still open. For example, an entry
                // on side -1 leaves 2, which gives side +1.
                if (resources is 1 or 2)
                {
                    int side = resources == 1 ? -1 : 1;
                    yield return Wrap(node, node.Anchor, side);
                }
            }
            else if (node.Kind is LargeSingleStructureKind.StationEntry or LargeSingleStructureKind.StationExit &&
                local.Count() == 1)
            {
                LargeSingleNode mate = node.Id == a.Id ? b : a;
                // The wrap goes on the side facing away from the other end of the cable.
                double heading = node.Heading * Math.PI / 4.0;
                // The bracketed term projects the mate's offset onto the heading direction, and
                // side takes the opposite sign. A mate exactly crosswise gives zero, and then no
                // wrap is drawn.
                int side = -Math.Sign(-(mate.Anchor.X - node.Anchor.X) * Math.Sin(heading) + (mate.Anchor.Z - node.Anchor.Z) * Math.Cos(heading));
                if (side != 0) yield return Wrap(node, node.Anchor, side);
            }
        }
    }

    // A wrap is a connected seventeen-sample half ring of half a metre radius.
    internal static Vec3d[] Wrap(LargeSingleNode node, Vec3d top, int side)
    {
        if (side is not (-1 or 1)) throw new ArgumentOutOfRangeException(nameof(side));
        var wrap = new Vec3d[17];
        double heading = node.Heading * Math.PI / 4.0;
        for (int i = 0; i <= 16; i++)
        {
            // Tracing the loop: i=0 gives top; i=8 gives 0.5 outward and 0.5 lower; i=16 comes
            // back inline, one metre below top.
            double angle = i * Math.PI / 16.0;
            double outward = side * 0.5 * Math.Sin(angle);
            // The outward offset runs along the heading direction (-sin, 0, cos) used by
            // TryPrepare, and side picks which way along it.
            wrap[i] = top.AddCopy(
                -outward * Math.Sin(heading),
                0.5 * (Math.Cos(angle) - 1.0),
                outward * Math.Cos(heading));
        }
        return wrap;
    }
}
