/*
 * Decides, for a cabin at a given distance along an ordered route, whether removing a cable edge
 * or a node affects it, and which node should take it over. A position within NodeSnapTolerance of
 * a node counts as sitting at that node. Any other position maps to the edge that contains it.
 */
using System;
using System.Linq;
namespace GondolaCableCar;

/// <summary>
/// Pure route-topology rules for an unbuilt cabin.
/// </summary>
internal static class CabinRecoveryLogic
{
    internal const double NodeSnapTolerance = 0.05;

    internal static bool RemovedCableCarriesCabin(
        OrderedRoutePath path,
        double distanceAlongRoute,
        string first,
        string second)
    {
        // Non-finite distances and routes without edges never match.
        if (!double.IsFinite(distanceAlongRoute) || path.OrderedEdges.Count == 0)
        {
            return false;
        }

        var distance = Math.Clamp(distanceAlongRoute, 0.0, path.TotalLength);
        foreach (var nodeDistance in path.CumulativeNodeDistances)
        {
            // A cabin resting on a node is not carried by any single cable, so removing a cable
            // leaves it in place.
            if (Math.Abs(distance - nodeDistance) <= NodeSnapTolerance)
            {
                return false;
            }
        }

        var edgeIndex = EdgeIndexAtDistance(path, distance);
        return edgeIndex >= 0 && path.OrderedEdges[edgeIndex].Matches(first, second);
    }

    internal static bool RemovedNodeCarriesCabin(
        OrderedRoutePath path,
        double distanceAlongRoute,
        string removedNodeId)
    {
        if (path.OrderedNodes.Count == 0 || string.IsNullOrEmpty(removedNodeId))
        {
            return false;
        }

        var distance = Math.Clamp(distanceAlongRoute, 0.0, path.TotalLength);
        for (var i = 0; i < path.CumulativeNodeDistances.Count; i++)
        {
            if (Math.Abs(distance - path.CumulativeNodeDistances[i]) <= NodeSnapTolerance)
            {
                // At a node, only that node's removal affects the cabin. Between nodes, removing
                // either endpoint of the containing edge does.
                return string.Equals(path.OrderedNodes[i].NodeId, removedNodeId, StringComparison.Ordinal);
            }
        }

        var edgeIndex = EdgeIndexAtDistance(path, distance);
        return edgeIndex >= 0 && (
            string.Equals(path.OrderedNodes[edgeIndex].NodeId, removedNodeId, StringComparison.Ordinal) ||
            string.Equals(path.OrderedNodes[edgeIndex + 1].NodeId, removedNodeId, StringComparison.Ordinal));
    }

    internal static string PreferredSurvivingNode(
        OrderedRoutePath path,
        double distanceAlongRoute,
        string removedNodeId)
    {
        if (path.OrderedNodes.Count == 0)
        {
            return string.Empty;
        }

        var distance = Math.Clamp(distanceAlongRoute, 0.0, path.TotalLength);
        // Prefers the nearest node. If that is the removed one, it tries the containing edge's
        // endpoints, then the first other node on the route, and returns empty when the removed
        // node is the only node.
        var nearest = path.OrderedNodes[RouteTopology.NearestNodeIndex(path, distance)].NodeId;
        if (!string.Equals(nearest, removedNodeId, StringComparison.Ordinal))
        {
            return nearest;
        }

        var edgeIndex = EdgeIndexAtDistance(path, distance);
        if (edgeIndex >= 0)
        {
            var from = path.OrderedNodes[edgeIndex].NodeId;
            var to = path.OrderedNodes[edgeIndex + 1].NodeId;
            if (!string.Equals(from, removedNodeId, StringComparison.Ordinal)) return from;
            if (!string.Equals(to, removedNodeId, StringComparison.Ordinal)) return to;
        }

        return path.OrderedNodes.Find(node => !string.Equals(node.NodeId, removedNodeId, StringComparison.Ordinal))?.NodeId
               ?? string.Empty;
    }

    /// <summary>
    /// Returns the first edge whose end distance is at or beyond the given distance, reading
    /// CumulativeNodeDistances as one entry per node. Example: [0, 10, 25] with distance 12 gives
    /// edge 1, and a distance past every entry falls back to the last edge.
    /// </summary>
    private static int EdgeIndexAtDistance(OrderedRoutePath path, double distance)
    {
        if (path.OrderedEdges.Count == 0) return -1;
        for (var i = 0; i < path.OrderedEdges.Count; i++)
            if (distance <= path.CumulativeNodeDistances[i + 1]) return i;
        return path.OrderedEdges.Count - 1;
    }
}
