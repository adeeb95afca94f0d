using System;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

/// <summary>
/// The hall console's own block, added as an interaction volume docked
/// against the inside of the port wall just fore of the hall bulkhead, deck
/// level, with the canopy overhead.
/// </summary>
internal static class LargeCabinControlGeometry
{
    /// <summary>
    /// Cabin-local metres, roughly 0.45 by 0.51 by 0.56 across.
    /// </summary>
    internal static readonly Cuboidd Box = new(-6.08, 4.52, -0.28, -5.63, 5.03, .28);

    /// <summary>
    /// Midpoint of Box, about (-5.855, 4.775, 0).
    /// </summary>
    internal static Vec3d Centre => new(
        (Box.X1 + Box.X2) / 2D, (Box.Y1 + Box.Y2) / 2D, (Box.Z1 + Box.Z2) / 2D);
    /// <summary>
    /// Selection index of the cabin control wheel.
    /// </summary>
    internal const int Index = 410;
}
