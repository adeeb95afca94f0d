/*
 * Computes small rendered tilt angles for a cabin as pure functions of route state, position, wind
 * and calendar time, with no stored state. A moving cabin sways along its length as it passes near
 * stations. A stopped cabin plays a decaying settling oscillation from the stop time and strength
 * that GondolaCabinSimulation.Advance records. Crosswind lean and gusts are scaled down near
 * stations by StationWindScale. A creak interval is also derived from speed and a random unit
 * value.
 */
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Approximate, deterministic sway of the rendered cabin from station passes, stops and wind.
/// </summary>
internal static class GondolaCabinVisualEffects
{
    internal const float MaximumStationSwayRadians = 0.07853982f;
    internal const float MaximumStopSettlingRadians = 0.027925268f;
    internal const float MaximumWindSwayRadians = 0.05235988f;
    internal const float MaximumWindLeanRadians = 0.013962634f;
    internal const double StationSwayRange = 12;
    internal const double FullyInsideStationRadius = 4;
    internal const double StationWindTransitionRadius = 6;
    internal const float InStationWindScale = 0.10f;

    /// <summary>
    /// Height of the suspension pivot above the model origin, and the renderer selection height
    /// that keeps that pivot inside the selection box.
    /// </summary>
    internal const float SuspensionPivotHeight = 5.625f;
    /// <summary>
    /// This is twice the suspension pivot height.
    /// </summary>
    internal const float RendererSelectionHeightForSuspensionPivot = 11.25f;

    internal static float StationLongitudinalAngle(
        Vec3d cabinPosition,
        float cabinYaw,
        RouteRecord? route,
        double calendarTotalHours,
        double effectiveCalendarSpeed)
    {
        if (route is null)
        {
            return 0;
        }
        // This uses the same 0.03 stop threshold as Advance, so a stopped cabin switches from
        // station sway to the settling motion.
        if (route.Cabin.Speed <= 0.03)
        {
            return StopSettlingAngle(route.Cabin, calendarTotalHours, effectiveCalendarSpeed);
        }

        int direction = route.Cabin.Direction switch
        {
            GondolaGearDirection.Forward => 1,
            GondolaGearDirection.Reverse => -1,
            _ => 0
        };
        if (direction == 0)
        {
            return 0;
        }

        RouteNodeRecord? nearest = null;
        double nearestDistance = double.MaxValue;
        foreach (RouteNodeRecord node in route.Nodes)
        {
            if (node.Kind != GondolaNodeKind.Station)
            {
                continue;
            }
            double deltaX = cabinPosition.X - node.AnchorPosition.X;
            double deltaZ = cabinPosition.Z - node.AnchorPosition.Z;
            double candidateDistance = deltaX * deltaX + deltaZ * deltaZ;
            if (candidateDistance < nearestDistance)
            {
                nearestDistance = candidateDistance;
                nearest = node;
            }
        }
        // Comparisons use squared horizontal distances. A cabin exactly on an anchor returns zero,
        // which also avoids dividing by zero below, and a cabin 12 or more units from every
        // station gets no sway.
        if (nearest is null ||
            nearestDistance <= 1e-6 ||
            nearestDistance >= StationSwayRange * StationSwayRange)
        {
            return 0;
        }

        double distance = Math.Sqrt(nearestDistance);
        double offsetX = cabinPosition.X - nearest.AnchorPosition.X;
        double offsetZ = cabinPosition.Z - nearest.AnchorPosition.Z;
        // Subtracting a quarter turn undoes the offset that GondolaCabinSimulation.CabinYaw adds,
        // which gives back the route heading.
        double headingYaw = cabinYaw - MathF.PI / 2f;
        double forwardX = Math.Sin(headingYaw) * direction;
        double forwardZ = Math.Cos(headingYaw) * direction;
        // This is the cosine between the travel direction and the offset from the station. It is
        // positive when moving away from the station and negative when approaching it.
        double alignment = Math.Clamp((forwardX * offsetX + forwardZ * offsetZ) / distance, -1, 1);
        // The sine oscillates with distance and the exponential fades it out. At a distance of 2,
        // sin(2.3) ≈ 0.75 and exp(-0.44) ≈ 0.64, so the sway is about 0.48 of the maximum times
        // the alignment.
        double tension = Math.Sin(distance * 1.15);
        double envelope = Math.Exp(-distance / 4.5);
        return (float)(
            -alignment * direction *
            MaximumStationSwayRadians * tension * envelope);
    }

    /// <summary>
    /// Compute a restrained crosswind response in radians: a lateral lean of up to 0.8 degrees plus
    /// a gusting sway of up to three degrees, both fading out in calm air below 0.8 world units.
    /// <paramref name="entityId"/> only supplies a stable per-cabin phase.
    /// </summary>
    internal static float WindSideAngle(
        Vec3d wind,
        float cabinYaw,
        double calendarElapsedSeconds,
        long entityId,
        float stationScale)
    {
        double horizontalSpeed = Math.Sqrt(wind.X * wind.X + wind.Z * wind.Z);
        if (horizontalSpeed <= 0.001)
        {
            return 0;
        }

        double headingYaw = cabinYaw - MathF.PI / 2f;
        double sinYaw = Math.Sin(headingYaw);
        double cosYaw = Math.Cos(headingYaw);
        // Side is wind dotted with cabin-right.
        double right = wind.X * cosYaw - wind.Z * sinYaw;
        // Both values ramp linearly up to 0.8. For example, a rightward component of 0.4 gives
        // half of the maximum lean.
        double envelope = Math.Clamp(horizontalSpeed / 0.8, 0, 1);
        double alignment = Math.Clamp(right / 0.8, -1, 1);

        // A deterministic multi-frequency surge avoids a monotone, mechanical shove without
        // introducing server state or random-number use inside model rendering.
        double phase = PositiveModulo(entityId, 997) * 0.017;
        double surge = 0.68 * Math.Sin(calendarElapsedSeconds * 0.045 + phase) +
            0.32 * Math.Sin(calendarElapsedSeconds * 0.073 + phase * 1.71 + 1.2);
        float boundedScale = Math.Clamp(stationScale, 0f, 1f);
        return boundedScale * (float)(
            alignment * MaximumWindLeanRadians +
            envelope * MaximumWindSwayRadians * surge);
    }

    /// <summary>
    /// A radial envelope from the nearest route station: fully damped within four units, fading
    /// into normal wind by six units.
    /// </summary>
    internal static float StationWindScale(Vec3d cabinPosition, RouteRecord? route)
    {
        double nearestDistance = NearestStationHorizontalDistance(cabinPosition, route);
        if (nearestDistance <= FullyInsideStationRadius)
        {
            return InStationWindScale;
        }
        if (nearestDistance >= StationWindTransitionRadius)
        {
            return 1;
        }
        // Dividing by 2 spans the gap between the 4 and 6 radii, and the smoothstep eases both
        // ends. At a distance of 5, blend and smoothstep are both 0.5, which gives 0.10 + 0.9 ×
        // 0.5 = 0.55.
        double blend = (nearestDistance - FullyInsideStationRadius) / 2.0;
        double smoothStep = blend * blend * (3 - 2 * blend);
        return (float)(InStationWindScale + (1f - InStationWindScale) * smoothStep);
    }

    /// <summary>
    /// A small damped-oscillator settling motion after the cabin stops, evaluated from the
    /// calendar time of the recorded stop.
    /// </summary>
    internal static float StopSettlingAngle(
        CabinRouteState cabin,
        double calendarTotalHours,
        double effectiveCalendarSpeed)
    {
        // A stop time of zero or below counts as no recorded stop, and a zero direction gives no
        // lever side.
        if (cabin.Speed > 0.03 ||
            cabin.LastVisualStationStopTotalHours <= 0 ||
            cabin.LastVisualStationStopDirectionValue == 0)
        {
            return 0;
        }

        const double decaySeconds = 1.05;
        const double oscillationRate = 4.8;
        // Calendar hours become real seconds by dividing game seconds by the calendar speed. At a
        // speed of 60, 0.001 hours is 3.6 game seconds, which is 0.06 real seconds. The 0.001
        // floor keeps a zero speed from causing a division by zero.
        double elapsedSeconds = ((calendarTotalHours - cabin.LastVisualStationStopTotalHours) *
            3600) /
            Math.Max(0.001, effectiveCalendarSpeed);
        if (elapsedSeconds < 0 || elapsedSeconds > 4)
        {
            return 0;
        }

        double damping = Math.Exp(-elapsedSeconds / decaySeconds);
        double oscillation = Math.Sin(elapsedSeconds * oscillationRate);
        int leverSideSign = Math.Sign(cabin.LastVisualStationStopDirectionValue);
        // A strength of zero or below falls back to 1, and other values are held between 0.35 and
        // 2.2. Advance writes 1 for docking and 0.7 for other stops.
        double strength = cabin.LastVisualStopStrength <= 0
            ? 1
            : Math.Clamp(
                cabin.LastVisualStopStrength,
                0.35,
                2.2);
        return (float)(leverSideSign * MaximumStopSettlingRadians * strength * damping * oscillation);
    }

    internal static int CreakIntervalMilliseconds(double speed, double randomUnit)
    {
        // At speed 0 the interval is 2200 + r × 1400, ranging from 2200 to 3600 ms. At speed 5 or
        // more it is 1350 + r × 950, ranging from 1350 to 2300 ms.
        double speedRatio = Math.Clamp(speed / 5, 0, 1);
        double baseInterval = 2200 - 850 * speedRatio;
        double spread = 1400 - 450 * speedRatio;
        return (int)Math.Round(
            baseInterval + Math.Clamp(randomUnit, 0, 1) * spread);
    }

    private static double NearestStationHorizontalDistance(
        Vec3d cabinPosition,
        RouteRecord? route)
    {
        if (route is null)
        {
            return double.MaxValue;
        }
        double nearest = double.MaxValue;
        foreach (RouteNodeRecord node in route.Nodes)
        {
            if (node.Kind != GondolaNodeKind.Station)
            {
                continue;
            }
            double deltaX = cabinPosition.X - node.AnchorPosition.X;
            double deltaZ = cabinPosition.Z - node.AnchorPosition.Z;
            nearest = Math.Min(nearest, deltaX * deltaX + deltaZ * deltaZ);
        }
        // A null route or a route with no stations yields double.MaxValue, which StationWindScale
        // treats as full wind.
        return nearest == double.MaxValue ? double.MaxValue : Math.Sqrt(nearest);
    }

    private static long PositiveModulo(long value, long modulus)
    {
        // C# remainder keeps the dividend's sign, so -5 % 997 gives -5, which is shifted to 992.
        long result = value % modulus;
        return result >= 0 ? result : result + modulus;
    }
}
