using System.Numerics;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>Route support markers (non-anchor nodes) by distance, for nearest and crossing queries.</summary>
internal sealed class LargeSingleAudioSupports
{
    private readonly double[] distances;
    internal LargeSingleAudioSupports(OrderedRoutePath path)
    {
        // Anchor nodes are skipped, but each marker keeps the cumulative distance at its original
        // node index.
        Markers = path.OrderedNodes.Select((node, index) => (node, index)).Where(p => p.node.Kind != GondolaNodeKind.Terminal)
            .Select(p => new Marker(path.CumulativeNodeDistances[p.index], LargeWorldCoordinates.Internal(p.node.AnchorPosition, p.node.Dimension))).ToArray();
        // This array stays sorted only if the cumulative path distances never decrease, which
        // BinarySearch depends on.
        distances = Markers.Select(m => m.Distance).ToArray();
    }
    internal Marker[] Markers { get; }
    internal (Marker Marker, double Distance)? Nearest(double distance)
    {
        if (Markers.Length == 0 || !double.IsFinite(distance)) return null;
        int index = Array.BinarySearch(distances, distance);
        if (index < 0) index = ~index;
        // Picks the closer neighbouring marker; before the first or past the last, the end marker.
        int selected = index == 0 ? 0 : index >= distances.Length ? distances.Length - 1 :
            distances[index] - distance < distance - distances[index - 1] ? index : index - 1;
        return (Markers[selected], distances[selected] - distance);
    }
    // Returns the first marker passed when moving from before to after; very large or tiny steps report none.
    internal Marker Crossed(double before, double after)
    {
        double delta = after - before;
        if (!double.IsFinite(delta) || Math.Abs(delta) > 12d || Math.Abs(delta) <= 1e-5 || Markers.Length == 0) return null;
        int index = Array.BinarySearch(distances, before);
        // A marker sitting exactly at the start distance is excluded, so the same marker is not
        // reported twice on consecutive steps.
        if (delta > 0) index = index < 0 ? ~index : index + 1; else index = index < 0 ? ~index - 1 : index - 1;
        return index >= 0 && index < Markers.Length && (delta > 0 ? distances[index] <= after : distances[index] >= after) ? Markers[index] : null;
    }
    internal sealed record Marker(double Distance, Vec3d Position);
}
