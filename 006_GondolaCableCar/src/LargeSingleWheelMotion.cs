using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>Compact shared medium-family wheel phase used by the huge standard route model.</summary>
internal sealed class LargeSingleWheelMotion
{
    internal const double Radius = 0.5;
    private readonly MediumWheelMotion phase = new();
    private OrderedRoutePath path;
    private int orientation;

    /// <summary>Unbounded signed radians; zero cache or speed holds the same phase.</summary>
    internal float Angle(ClientLargeSingleMotionCache cache, string site, int heading, long now)
    {
        // A null cache or unknown site yields no route, so orientation becomes zero and the angle
        // stops changing.
        string routeId = cache?.RouteForNode(site);
        OrderedRoutePath nextPath = routeId == null ? null : cache.Path(routeId);
        // Direction is recomputed only when the path object changes, not every frame.
        if (!ReferenceEquals(path, nextPath))
        {
            path = nextPath;
            orientation = nextPath == null ? 0 : Direction(nextPath, site, heading);
        }
        // The final flag tells the phase there is no path; speed is zero without a route.
        double unsigned = phase.Advance(now,
            routeId == null ? 0d : cache.SignedSpeed(routeId), nextPath == null);
        // Arc length divided by radius gives radians; with radius 0.5, travelling 1 block turns 2
        // radians.
        return (float)(unsigned * orientation / Radius);
    }

    /// <summary>Three station wheel axles, or the single wheel centre of other structures.</summary>
    internal static Vec3f Pivot(LargeSingleStructureKind kind, int wheel,
        int revision = -1)
    {
        // Station structures carry three axles 10 blocks apart along Z (-10, 0, 10); others have one
        // centred wheel.
        int wheels = kind == LargeSingleStructureKind.Station ? 3 : 1;
        if (wheel < 0 || wheel >= wheels) throw new ArgumentOutOfRangeException(nameof(wheel));
        LargeSingleStructureDesign design = LargeSingleStructureDesign.For(kind, revision);
        // The axle sits one radius below cable height so the cable rests on the wheel top.
        return new Vec3f(0f, (float)(design.CableHeight - Radius),
            wheels == 3 ? (wheel - 1) * 10f : 0f);
    }

    /// <summary>Path direction along the heading's signed local X axis.</summary>
    internal static int Direction(OrderedRoutePath path, string site, int heading)
    {
        int index = path.OrderedNodes.FindIndex(n => n.NodeId == site);
        // Unknown site, a single-node path or a heading outside the eight 45-degree steps gives
        // zero.
        if (index < 0 || path.OrderedNodes.Count < 2
            || heading is < 0 or > 7) return 0;
        // End nodes clamp to themselves, so the chord still spans one real segment.
        Vec3d previous = path.OrderedNodes[Math.Max(0, index - 1)].AnchorPosition;
        Vec3d next = path.OrderedNodes[Math.Min(path.OrderedNodes.Count - 1, index + 1)].AnchorPosition;
        // Heading 2 gives yaw pi/2, so only the X delta counts, with its sign flipped.
        double yaw = heading * Math.PI / 4;
        return Math.Sign(
            -(next.X - previous.X) * Math.Sin(yaw)
            + (next.Z - previous.Z) * Math.Cos(yaw));
    }
}
