/*
 * Advances a small circuit's shared progress and speed in fixed substeps, limiting speed by
 * available power and by the braking distance from any cabin to its next slow zone, then records
 * each cabin's segment and its distance along that segment.
 */
using System;
using System.Linq;

namespace GondolaCableCar;

internal static class SmallCircuitSimulation
{
    /// <summary>
    /// Power needed for full speed is 0.0675 per cabin, so 4 cabins need 0.27; a negative count
    /// gives 0.
    /// </summary>
    internal static double FullSpeedPower(int count) => Math.Max(0, count) * 0.33749999999999997 / 5.0;

    /// <summary>
    /// Weighted form where rustic cabins count 0.65: two standard and one rustic need 2.65 × 0.0675
    /// ≈ 0.179.
    /// </summary>
    internal static double FullSpeedPower(System.Collections.Generic.IEnumerable<SmallCabinRecord> cabins)
        => cabins.Sum(c => c.Variant == "rustic" ? 0.65 : 1.0) * 0.33749999999999997 / 5.0;

    /// <summary>
    /// Gives the highest speed from which every cabin can still brake to 1 before its next slow
    /// zone: sqrt(1 + 2·braking·distance), capped at 6. With braking 1 and 10 to go, that is
    /// sqrt(21) ≈ 4.58. Direction follows the current speed, or the command when stopped; with
    /// neither, the limit is 0.
    /// </summary>
    internal static double SpeedLimit(SmallCircuitRecord circuit, SmallCircuitPath path, double braking)
    {
        var limit = 6.0;
        var direction = circuit.Speed < 0 ? -1 : circuit.Speed > 0 ? 1 : Math.Sign(circuit.Direction);
        if (direction == 0) return 0;
        foreach (var cabin in circuit.Cabins)
        {
            var distance = path.DistanceToSlowZone(SmallCircuitRules.Wrap(circuit.Progress + cabin.Offset, path.Length), direction);
            if (distance == 0) return 1; // direct posts may creep
            limit = Math.Min(limit, Math.Sqrt(1 + 2 * braking * distance));
        }
        return limit;
    }

    /// <summary>
    /// Non-positive or non-finite time is ignored, and empty or redistribution-pending circuits
    /// stop dead. At most 0.25 s is simulated, in 0.025 s substeps, so 0.1 s runs four steps.
    /// Throttle is power divided by full-speed power, clamped to 0..1.
    /// </summary>
    internal static void Tick(SmallCircuitRecord circuit, SmallCircuitPath path, double power,
        double elapsedSeconds, double acceleration, double braking)
    {
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0) return;
        if (circuit.Cabins.Count == 0 || circuit.NeedsRedistribution) { circuit.Speed = 0; return; }
        if (!double.IsFinite(power) || power < 0) power = 0;
        acceleration = Math.Max(0.01, acceleration);
        braking = Math.Max(0.01, braking);
        var throttle = Math.Clamp(power / FullSpeedPower(circuit.Cabins), 0, 1);
        var remaining = Math.Min(elapsedSeconds, .25);
        while (remaining > 1e-6)
        {
            var dt = Math.Min(.025, remaining);
            remaining -= dt;
            var target = Math.Min(6 * throttle, SpeedLimit(circuit, path, braking)) * Math.Sign(circuit.Direction);
            if (circuit.Speed * target < 0) target = 0; // reverse requires a stop and fresh command
            // Slowing down uses the braking rate and speeding up uses acceleration; the change in
            // each substep is capped at rate × dt.
            var rate = Math.Abs(target) < Math.Abs(circuit.Speed) ? braking : acceleration;
            var start = circuit.Speed;
            circuit.Speed += Math.Clamp(target - circuit.Speed, -rate * dt, rate * dt);
            // Progress moves by the mean of old and new speed over the substep, then wraps into
            // the path length.
            circuit.Progress = SmallCircuitRules.Wrap(circuit.Progress + (start + circuit.Speed) * .5 * dt, path.Length);
        }
        // Segment distance counts from the segment's own start, so on a reversed segment it counts
        // back from the segment's length.
        foreach (var cabin in circuit.Cabins)
        {
            var progress = SmallCircuitRules.Wrap(circuit.Progress + cabin.Offset, path.Length);
            var located = path.At(progress);
            cabin.SegmentId = located.Segment.Id;
            var ordinary = progress - located.Start;
            cabin.SegmentDistance = located.Reversed ? located.Segment.Length - ordinary : ordinary;
        }
    }
}
