/*
 * Records where a route's cabin sits as two node ids and a fraction between them, so the position
 * can be stored and reapplied after the route path is rebuilt. Capture prefers the cabin's exact
 * stopped location and otherwise converts its distance along the ordered path; Restore turns the
 * anchor back into a distance.
 */
using System;
using System.Linq;

namespace GondolaCableCar;

/// <summary>
/// Route vertex or directed edge with fraction 0..1 and an optional exact stopped location.
/// </summary>
internal readonly record struct CabinPathAnchor(string From, string To, double Fraction,
    CabinStoppedLocation? Location)
{
    /// <summary>
    /// Returns null when no cabin exists, when an exact location's two supports coincide
    /// horizontally, or when no ordered path can be built.
    /// </summary>
    internal static CabinPathAnchor? Capture(RouteRecord route, GondolaCableCarConfig config)
    {
        if (!route.Cabin.Exists) return null;
        CabinStoppedLocation? exact = route.Cabin.StoppedLocation;
        if (exact?.SupportedBy(route) == true)
        {
            // Keep From and the exact fraction so rebuilding the same presentation
            // cannot drift.
            if (string.IsNullOrEmpty(exact.SupportB))
                return new(exact.SupportA, exact.SupportA, 0, exact.Copy());
            // Projects the stopped point onto the horizontal segment between the supports, clamped
            // to 0..1; supports at x 0 and 10 with the point at x 4 give 0.4.
            var start = route.FindNode(exact.SupportA).AnchorPosition;
            var outward = route.FindNode(exact.SupportB).AnchorPosition;
            double dx = outward.X - start.X, dz = outward.Z - start.Z;
            double squared = dx * dx + dz * dz;
            if (squared > 0.000001)
                return new(exact.SupportA, exact.SupportB,
                    Math.Clamp(((exact.X - start.X) * dx + (exact.Z - start.Z) * dz) /
                    squared, 0, 1), exact.Copy());
            return null;
        }
        if (!route.Cabin.Exists ||
            !RouteTopology.TryBuildOrderedPath(route, config, out var path,
                out _, out _) || path == null ||
            !double.IsFinite(route.Cabin.DistanceAlongRoute)) return null;
        double distance = Math.Clamp(route.Cabin.DistanceAlongRoute,
            0, path.TotalLength);
        // Picks the first edge whose end distance reaches the clamped distance; with cumulative
        // distances 0, 10 and 25, an edge length of 15 and distance 14, that is the second edge,
        // fraction (14 - 10) / 15, about 0.27.
        for (int i = 0; i < path.OrderedEdges.Count; i++)
        {
            if (distance <= path.CumulativeNodeDistances[i + 1])
                return new(path.OrderedNodes[i].NodeId,
                    path.OrderedNodes[i + 1].NodeId,
                    Math.Clamp((distance - path.CumulativeNodeDistances[i]) /
                        Math.Max(0.001, path.OrderedEdges[i].ApproximateLength), 0, 1),
                    CabinStoppedLocation.Capture(path, distance));
        }
        return null;
    }

    // An edge matches in either direction; a reversed match uses the
    // complementary fraction.
    internal bool Restore(RouteRecord route, GondolaCableCarConfig config)
    {
        if (!route.Cabin.Exists) return false;
        // A stored exact location is copied back only while the route still supports it.
        if (Location?.SupportedBy(route) == true) route.Cabin.StoppedLocation = Location.Copy();
        if (!RouteTopology.TryBuildOrderedPath(route, config,
            out var path, out _, out _) || path == null)
        {
            // Without a buildable path the cabin is halted by zeroing its speed.
            route.Cabin.Speed = 0;
            return false;
        }
        if (From == To)
        {
            // Vertices are resolved by name, never by route-list position.
            string nodeId = From;
            int vertex = path.OrderedNodes.FindIndex(n => n.NodeId == nodeId);
            if (vertex < 0) return false;
            route.Cabin.DistanceAlongRoute = path.CumulativeNodeDistances[vertex];
            route.Cabin.StoppedLocation = null;
            return true;
        }
        for (int i = 0; i < path.OrderedEdges.Count; i++)
        {
            string a = path.OrderedNodes[i].NodeId;
            string b = path.OrderedNodes[i + 1].NodeId;
            if (!(a == From && b == To || a == To && b == From)) continue;
            // An anchor from B to A at 0.25 on path edge A to B starting at distance 10 with
            // length 20 gives local 0.75 and distance 25.
            double local = a == From ? Fraction : 1 - Fraction;
            route.Cabin.DistanceAlongRoute = path.CumulativeNodeDistances[i]
                + local * path.OrderedEdges[i].ApproximateLength;
            route.Cabin.StoppedLocation = null;
            return true;
        }
        return false;
    }
}
