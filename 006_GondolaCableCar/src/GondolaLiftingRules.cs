using System;
using System.Linq;
using ProtoBuf;
using Vintagestory.API;
using Vintagestory.API.Server;
using Vintagestory.API.Common;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.API.Config;
using Vintagestory.GameContent;
using Vintagestory.Server;
using Vintagestory.GameContent.Mechanics;

namespace GondolaCableCar;

internal static class GondolaLiftingRules
{
    internal const double BoardingHalfLength = 1.25;

    // The first station node whose distance along the path lies within BoardingHalfLength of the given distance;
    // null when no stop is close enough.
    internal static RouteNodeRecord? BoardingStation(OrderedRoutePath path, double distance)
    {
        // A NaN or infinite distance can't match any stop, so it returns null right away.
        if (!double.IsFinite(distance)) return null;
        for (int index = 0; index < path.OrderedNodes.Count; index++)
            if (path.OrderedNodes[index].Kind == GondolaNodeKind.Station &&
                Math.Abs(path.CumulativeNodeDistances[index] - distance) <= BoardingHalfLength)
                return path.OrderedNodes[index];
        return null;
    }

    /// <summary>
    /// Infinite and NaN speeds never count as stationary. Speeds under 0.0001 in either direction
    /// do.
    /// </summary>
    internal static bool Stationary(double speed) => double.IsFinite(speed) && Math.Abs(speed) < 0.0001;

    // True when the cabin-local eye position is within reach of the cabin's box (half width 2, or 4.5 for the
    // viking cabin; half depth 1.5; height 3).
    internal static bool WithinReach(Vec3d eyeLocal, string variant, double reach)
    {
        // A non-finite or non-positive reach, or a non-finite eye position, always counts as out
        // of reach.
        if (!double.IsFinite(reach) || reach <= 0 || !double.IsFinite(eyeLocal.X) || !double.IsFinite(eyeLocal.Y) || !double.IsFinite(eyeLocal.Z)) return false;
        double halfX = variant == GondolaConstants.VikingCabinVariant ? 4.5 : 2;
        double excessX = Math.Max(0, Math.Abs(eyeLocal.X) - halfX);
        double excessZ = Math.Max(0, Math.Abs(eyeLocal.Z) - 1.5);
        // The box spans Y from 0 to 3. Below is the distance below the floor or above the top,
        // whichever applies.
        double below = Math.Max(0, Math.Max(-eyeLocal.Y, eyeLocal.Y - 3));
        // Checks the distance from the eye to the box against reach. For example, eye (3, 4, 0)
        // with reach 1.5 on a non-viking cabin gives excesses 1 and 1, so 1 + 1 = 2 ≤ 2.25 and it
        // is in reach.
        return excessX * excessX + below * below + excessZ * excessZ <= reach * reach;
    }
}
