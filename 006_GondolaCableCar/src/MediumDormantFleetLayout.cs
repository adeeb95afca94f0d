/*
 * Rebuilds a stopped circuit's cabin records to match a precomputed fleet layout. Prepare refuses
 * unless the circuit is at rest and its revision matches the layout. The path must also be valid,
 * and every cabin must have a unique id and entity id with a finite offset in [0, path length). It
 * then works on a copy with a new revision, the chosen direction and motion cleared, and places
 * each cabin on its path segment.
 */
using System;
using System.Linq;
using Vintagestory.API.Util;

namespace GondolaCableCar;

internal static class MediumDormantFleetLayout
{
    internal static MediumCircuitRecord Prepare(
        MediumCircuitRecord source,
        SmallCircuitPath path,
        MediumFleetLayout layout,
        int direction)
    {
        // Direction must be -1, 0 or 1, and a speed within 0.0001 counts as stationary.
        if (Math.Abs(direction) > 1
            || source.Revision != layout.Revision
            || !double.IsFinite(source.Speed)
            || Math.Abs(source.Speed) > 0.0001
            || !double.IsFinite(source.Progress)
            || !double.IsFinite(path.Length)
            || path.Length <= 0
            || layout.ExcessCabinIds.Count != 0
            || source.Cabins.Count != layout.Offsets.Count
            || source.Cabins.Select(c => c.CabinId).Distinct(StringComparer.Ordinal).Count() != source.Cabins.Count
            || source.Cabins.Select(c => c.EntityId).Distinct().Count() != source.Cabins.Count
            || source.Cabins.Any(c => c.EntityId <= 0
                || !layout.Offsets.TryGetValue(c.CabinId, out double offset)
                || !double.IsFinite(offset)
                || offset < 0
                || offset >= path.Length))
            throw new InvalidOperationException("Dormant Medium layout no longer matches the stationary fleet.");

        // The serializer round trip gives a copy, so the source record is not modified.
        MediumCircuitRecord clone = SerializerUtil.Deserialize<MediumCircuitRecord>(SerializerUtil.Serialize(source));
        // Overflow of the revision throws.
        clone.Revision = checked(source.Revision + 1);
        clone.Speed = 0;
        clone.Direction = direction;
        // A neutral direction keeps the last non-neutral one.
        if (direction != 0) clone.LastNonNeutralDirection = direction;
        clone.NeedsRedistribution = false;
        clone.SwayAngle = clone.SwayVelocity = 0;
        foreach (MediumLoopCabinRecord cabin in clone.Cabins)
        {
            cabin.Offset = layout.Offsets[cabin.CabinId];
            // A cabin's position is the circuit progress plus its offset, wrapped to the path
            // length.
            double progress = SmallCircuitRules.Wrap(clone.Progress + cabin.Offset, path.Length);
            SmallOrderedSegment interval = path.At(progress);
            cabin.SegmentId = interval.Segment.Id;
            // On a reversed interval, distance is measured from the segment's far end. For
            // example, with a length of 30, a start of 50 and a progress of 58, the distance is
            // 22.
            cabin.SegmentDistance = interval.Reversed
                ? interval.Segment.Length - (progress - interval.Start)
                : progress - interval.Start;
            cabin.StoppedYaw = MediumCabinBinding.Pose(path, progress).Yaw;
        }
        return clone;
    }
}
