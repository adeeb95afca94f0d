/*
 * Stores where a stopped cabin stands as a serialized record: a cable position, a yaw, a dimension
 * and one or two support node ids. Capture turns a distance along an ordered route path into this
 * record. SupportedBy checks that the ids still exist in a route, and Destination yields a
 * transport target only while the route's cabin speed is zero.
 */
using ProtoBuf;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

[ProtoContract]
public sealed class CabinStoppedLocation
{
    [ProtoMember(1)] public string SupportA { get; set; } = "";
    /// <summary>
    /// An empty SupportB means the cabin sits at node SupportA rather than on a span between two
    /// nodes.
    /// </summary>
    [ProtoMember(2)] public string SupportB { get; set; } = "";
    [ProtoMember(3)] public double X { get; set; }
    [ProtoMember(4)] public double Y { get; set; }
    [ProtoMember(5)] public double Z { get; set; }
    [ProtoMember(6)] public float Yaw { get; set; }
    [ProtoMember(7)] public int Dimension { get; set; }

    internal CabinStoppedLocation Copy() => (CabinStoppedLocation)MemberwiseClone();
    internal Vec3d CablePosition => new(X, Y, Z);

    /// <summary>
    /// With two supports, both nodes must exist and some edge must match the pair.
    /// </summary>
    internal bool SupportedBy(RouteRecord route) =>
        route.FindNode(SupportA) is not null &&
        (string.IsNullOrEmpty(SupportB) ||
            route.FindNode(SupportB) is not null &&
            route.Edges.Exists(edge => edge.Matches(SupportA, SupportB)));

    internal NativeTransportDestination Destination(RouteRecord route)
    {
        // Besides valid supports and finite values, the route's cabin speed must be within 0.0001
        // of zero.
        if (!SupportedBy(route) || !double.IsFinite(X) || !double.IsFinite(Y) ||
            !double.IsFinite(Z) || !float.IsFinite(Yaw) ||
            !double.IsFinite(route.Cabin.Speed) || Math.Abs(route.Cabin.Speed) > .0001)
            throw new InvalidOperationException(
                "Stopped cabin has no valid retained support position.");
        // The target is 5.625 below the stored cable position; X, Z, yaw and dimension pass
        // through unchanged.
        return new(new(X, Y - 5.625, Z),
            Yaw, Dimension, null);
    }

    internal static CabinStoppedLocation Capture(OrderedRoutePath path, double distance)
    {
        // Distance must be finite and within [0, TotalLength], and the path must have at least one
        // node.
        if (!double.IsFinite(distance) || distance < 0 || distance > path.TotalLength ||
            path.OrderedNodes.Count == 0)
            throw new InvalidOperationException("Invalid cabin position before topology change.");
        var pose = RouteTopology.PoseAtDistance(path, distance);
        CabinStoppedLocation location = new()
        {
            X = pose.Position.X,
            Y = pose.Position.Y,
            Z = pose.Position.Z,
            Yaw = (float)(pose.Yaw + Math.PI / 2),
            Dimension = path.OrderedNodes[0].Dimension
        };
        // Snaps to a node within 0.05; e.g. distance 10.03 beside a node at cumulative 10.0 stores
        // only SupportA.
        for (int i = 0; i < path.OrderedNodes.Count; i++)
            if (Math.Abs(distance - path.CumulativeNodeDistances[i]) <= .05)
            {
                location.SupportA = path.OrderedNodes[i].NodeId;
                return location;
            }
        // Otherwise takes the first edge whose end lies at or beyond the distance; e.g. cumulative
        // distances 0, 8, 20 with distance 12 skip edge 0 and pick nodes 1 and 2.
        for (int i = 0; i < path.OrderedEdges.Count; i++)
            if (distance <= path.CumulativeNodeDistances[i + 1])
            {
                location.SupportA = path.OrderedNodes[i].NodeId;
                location.SupportB = path.OrderedNodes[i + 1].NodeId;
                return location;
            }
        throw new InvalidOperationException("No supporting span at cabin position.");
    }
}
