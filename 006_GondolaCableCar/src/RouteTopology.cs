using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Resolves a route record into its single travel line and answers positions along it.
/// </summary>
internal static class RouteTopology
{
    /// <summary>
    /// A route runs when its nodes form one unbranched open line in one dimension, with a station at
    /// both ends and no turn above the configured curve limit. An end guide that only leads to its
    /// own station is left off the path, so the line starts and stops at stations. The line starts
    /// at the end whose node id sorts first (ordinal), so forward is the same on every rebuild.
    /// </summary>
    internal static bool TryBuildOrderedPath(RouteRecord route, GondolaCableCarConfig config,
        out OrderedRoutePath? path, out GondolaRouteValidity validity, out string reason)
    {
        path = null;
        if (route.Nodes.Count > config.MaxNodesPerRoute)
            return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "The route exceeds the configured node limit.");
        var nodes = new Dictionary<string, RouteNodeRecord>(StringComparer.Ordinal);
        foreach (var node in route.Nodes)
            if (!nodes.TryAdd(node.NodeId, node))
                return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "The route lists a node twice.");
        var neighbours = nodes.Keys.ToDictionary(id => id, _ => new List<string>(), StringComparer.Ordinal);
        var edges = new Dictionary<(string, string), RouteEdgeRecord>();
        foreach (var edge in route.Edges)
        {
            if (!nodes.ContainsKey(edge.NodeAId) || !nodes.ContainsKey(edge.NodeBId) || edge.NodeAId == edge.NodeBId
                || !edges.TryAdd(Key(edge.NodeAId, edge.NodeBId), edge))
                return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "The route has an invalid cable.");
            neighbours[edge.NodeAId].Add(edge.NodeBId);
            neighbours[edge.NodeBId].Add(edge.NodeAId);
        }
        if (nodes.Count < 2 || edges.Count == 0)
            return Fail(out validity, out reason, GondolaRouteValidity.Incomplete, "Connect two stations with a cable.");
        if (neighbours.Values.Any(n => n.Count > 2))
            return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "Routes cannot branch.");
        if (nodes.Values.Select(n => n.Dimension).Distinct().Count() > 1)
            return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "A route must stay in one dimension.");
        string[] ends = neighbours.Where(n => n.Value.Count <= 1).Select(n => n.Key).OrderBy(id => id, StringComparer.Ordinal).ToArray();
        if (ends.Length == 0)
            return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "A route must be an open line, not a loop.");
        // Walk from the first end; every node must be reached, else part of the route is cut off.
        var order = new List<string>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        string? current = ends[0], previous = null;
        while (current is not null && seen.Add(current))
        {
            order.Add(current);
            string? next = neighbours[current].FirstOrDefault(id => id != previous);
            previous = current; current = next;
        }
        if (order.Count != nodes.Count)
            return Fail(out validity, out reason, GondolaRouteValidity.Incomplete, "Part of the route is not connected.");
        if (order.Count > 2 && IsEndGuide(nodes[order[0]], nodes[order[1]])) order.RemoveAt(0);
        if (order.Count > 2 && IsEndGuide(nodes[order[^1]], nodes[order[^2]])) order.RemoveAt(order.Count - 1);
        if (nodes[order[0]].Kind != GondolaNodeKind.Station || nodes[order[^1]].Kind != GondolaNodeKind.Station)
            return Fail(out validity, out reason, GondolaRouteValidity.Incomplete, "Both ends of the route must be stations.");
        var orderedNodes = order.Select(id => nodes[id]).ToList();
        for (int i = 1; i < orderedNodes.Count - 1; i++)
        {
            double degrees = CableGeometry.HorizontalTurnDegrees(
                orderedNodes[i].AnchorPosition - orderedNodes[i - 1].AnchorPosition,
                orderedNodes[i + 1].AnchorPosition - orderedNodes[i].AnchorPosition);
            if (degrees > config.MaxCurveDegrees + 0.001)
                return Fail(out validity, out reason, GondolaRouteValidity.Invalid,
                    $"The route turns {degrees:0.0}° at one support, maximum is {config.MaxCurveDegrees:0.0}°.");
        }
        var orderedEdges = new List<RouteEdgeRecord>();
        var distances = new List<double> { 0 };
        for (int i = 0; i < orderedNodes.Count - 1; i++)
        {
            RouteEdgeRecord edge = edges[Key(orderedNodes[i].NodeId, orderedNodes[i + 1].NodeId)];
            if (!double.IsFinite(edge.ApproximateLength) || edge.ApproximateLength <= 0)
                return Fail(out validity, out reason, GondolaRouteValidity.Invalid, "A cable of the route has no length.");
            orderedEdges.Add(edge);
            distances.Add(distances[^1] + edge.ApproximateLength);
        }
        path = new OrderedRoutePath(orderedNodes, orderedEdges, distances);
        validity = GondolaRouteValidity.Valid;
        reason = string.Empty;
        return true;
    }

    /// <summary>
    /// The pose on the cable at a distance from the path start, clamped to the path. The edge is the
    /// first whose end reaches the distance, and the fraction along it follows its cable length.
    /// </summary>
    internal static RoutePose PoseAtDistance(OrderedRoutePath path, double distance)
    {
        if (path.OrderedEdges.Count == 0)
        {
            Vec3d only = path.OrderedNodes.Count > 0 ? path.OrderedNodes[0].AnchorPosition : new Vec3d();
            return new RoutePose(only, new Vec3d(0, 0, 1), 0, 0);
        }
        distance = Math.Clamp(distance, 0, path.TotalLength);
        int index = path.OrderedEdges.Count - 1;
        for (int i = 0; i < path.OrderedEdges.Count; i++)
            if (distance <= path.CumulativeNodeDistances[i + 1]) { index = i; break; }
        double length = path.CumulativeNodeDistances[index + 1] - path.CumulativeNodeDistances[index];
        double t = length <= 0 ? 0 : (distance - path.CumulativeNodeDistances[index]) / length;
        return CableGeometry.PoseOnSpan(path.OrderedNodes[index].AnchorPosition,
            path.OrderedNodes[index + 1].AnchorPosition, path.OrderedEdges[index].Sag, t);
    }

    /// <summary>Index of the node closest along the path; the earlier node wins a tie.</summary>
    internal static int NearestNodeIndex(OrderedRoutePath path, double distance)
    {
        int best = 0;
        for (int i = 1; i < path.CumulativeNodeDistances.Count; i++)
            if (Math.Abs(path.CumulativeNodeDistances[i] - distance) < Math.Abs(path.CumulativeNodeDistances[best] - distance)) best = i;
        return best;
    }

    internal static double HorizontalDistance(Vec3d a, Vec3d b)
    {
        double dx = a.X - b.X, dz = a.Z - b.Z;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// A guide placed at a station port that already has a cable on that side goes between the
    /// station and that neighbour: true with the neighbour and the port when a connected
    /// neighbour lies on the guide's side of the station (positive horizontal dot product).
    /// </summary>
    internal static bool TryFindStationGuideInsertionNeighbor(RouteRecord route, RouteNodeRecord station,
        Vec3d guideAnchor, GondolaCableCarConfig config, out RouteNodeRecord? neighbour, out int port)
    {
        neighbour = null; port = 0;
        if (station.Kind != GondolaNodeKind.Station) return false;
        Vec3d outward = guideAnchor - station.AnchorPosition;
        foreach (string id in route.NeighborsOf(station.NodeId))
        {
            RouteNodeRecord? candidate = route.FindNode(id);
            if (candidate is null || candidate.Kind == GondolaNodeKind.StationGuide && candidate.AttachedStationNodeId == station.NodeId) continue;
            Vec3d toward = candidate.AnchorPosition - station.AnchorPosition;
            if (outward.X * toward.X + outward.Z * toward.Z <= 0) continue;
            // The neighbour must lie beyond the guide, so the guide really sits on the cable between them.
            if (HorizontalDistance(candidate.AnchorPosition, station.AnchorPosition) <= HorizontalDistance(guideAnchor, station.AnchorPosition)) continue;
            neighbour = candidate;
            Vec3d portAxis = StructureDefinition.GetStationGuideSnapPosition(station, 1, config).ToVec3d().Add(0.5, 0, 0.5) - station.AnchorPosition;
            port = portAxis.X * outward.X + portAxis.Z * outward.Z >= 0 ? 1 : -1;
            return true;
        }
        return false;
    }

    private static bool IsEndGuide(RouteNodeRecord end, RouteNodeRecord next) =>
        end.Kind == GondolaNodeKind.StationGuide && next.Kind == GondolaNodeKind.Station
        && string.Equals(end.AttachedStationNodeId, next.NodeId, StringComparison.Ordinal);

    private static (string, string) Key(string a, string b) => string.CompareOrdinal(a, b) < 0 ? (a, b) : (b, a);

    private static bool Fail(out GondolaRouteValidity validity, out string reason, GondolaRouteValidity value, string text)
    {
        validity = value; reason = text; return false;
    }
}
