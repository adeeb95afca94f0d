/*
 * Computes 2D positions for construction options named in fixed code arrays, plus an easing curve
 * for animating them. The small and regular lists sit on mirrored half-circle arcs, the medium
 * loop list reuses the right-hand arc shifted outward, and the large list spreads over an upper
 * half-arc. Cabins stack in one vertical column on the left.
 */
namespace GondolaCableCar;

internal static class ConstructionRadialLayout
{
    internal const string LargeCabinIcon = "large-gondola-cabin";

    internal static readonly string[] Order =
    [
        "small-station", "small-turnaround", "small-entry", "small-double-tower", "small-single-tower",
        "small-ceiling-station", "small-ceiling-turnaround", "small-ceiling-support", "small-ceiling-single-support",
        "station", "stationguide", "station-underground", "stationguide-underground",
        "station-ceiling", "tower-ceiling", "tower"
    ];
    internal static readonly string[] LoopOrder =
    [
        "medium-loop-station", "medium-loop-turnaround", "medium-loop-entry", "medium-loop-tower",
        "medium-loop-high-tower", "medium-loop-ceiling-station", "medium-loop-ceiling-turnaround", "medium-loop-ceiling-support"
    ];
    internal static readonly string[] LargeOrder =
    [
        "large-single-roofed-station", "large-single-entry", "large-single-tower", "large-single-high-tower"
    ];
    internal static readonly string[] CabinOrder =
    [
        "cabin-build-small-rustic", "cabin-build-small", "cabin-build-derelict", "cabin-build-medium",
        "cabin-build-steampunk", "cabin-build-luxury", "cabin-build-viking", "cabin-build-huge"
    ];

    /// <summary>
    /// Centres each item in an equal slice of the half-turn from -π to 0, so items never land on
    /// the arc's ends. For example, with count 2, index 0 gets -3π/4, giving about (-190.9,
    /// -247.3).
    /// </summary>
    internal static (double X, double Y) LargePosition(int index, int count)
    {
        var radians = -Math.PI + Math.PI * (index + 0.5) / count;
        return (270 * Math.Cos(radians), -120 + 180 * Math.Sin(radians));
    }

    internal static (double X, double Y) Branch(bool loop) => (200, loop ? 65 : -65);

    internal static (double X, double Y) MediumPosition(int index, int count)
    {
        // The right-hand arc is moved a further 180 to the right.
        var local = Position(false, index, count);
        return (local.X + 180, local.Y);
    }

    internal static (double X, double Y) Position(bool small, int index, int count)
    {
        // Spreads items from -π/2 to π/2 with both ends used. A count of 0 or 1 puts the item at
        // angle 0, which avoids dividing by zero. With count 3, the small arc gives (-90,-235),
        // (-325,0) and (-90,235).
        var radians = count <= 1 ? 0 : -Math.PI / 2 + Math.PI * index / (count - 1);
        return ((small ? -1 : 1) * (90 + 235 * Math.Cos(radians)), 235 * Math.Sin(radians));
    }

    /// <summary>
    /// A cubic ease-out with input clamped to 0..1. For example, 0.5 becomes 0.875.
    /// </summary>
    internal static double Ease(double progress) => 1 - Math.Pow(1 - Math.Clamp(progress, 0, 1), 3);

    /// <summary>
    /// Spaces cabins evenly from y -245 to 245 at x -335. A single cabin is centred at y 0.
    /// </summary>
    internal static (double X, double Y) CabinPosition(int index, int count) =>
        (-335, count <= 1 ? 0 : -245 + 490.0 * index / (count - 1));
}
