/*
 * Records in two tree attributes which medium circuit and cabin an entity belongs to, and places
 * cabins on a circuit path. TryBind and Resolve both refuse an entity with a non-empty routeId,
 * which keeps route and loop bindings apart. Pose gives a moving cabin's position and heading from
 * a path distance. Stationary rebuilds a stopped cabin's place from its saved segment, distance
 * and yaw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class MediumCabinBinding
{
    internal const string CircuitKey = "mediumCircuitId", CabinKey = "mediumCabinId";

    internal static bool IsLoop(ITreeAttribute attributes) =>
        attributes.HasAttribute(CircuitKey) || attributes.HasAttribute(CabinKey);

    internal static bool TryBind(ITreeAttribute attributes, string? circuit, string? cabin)
    {
        if (string.IsNullOrWhiteSpace(circuit) || string.IsNullOrWhiteSpace(cabin) ||
            !string.IsNullOrEmpty(attributes.GetString("routeId")))
            return false;
        // An existing binding can only be written again with the same ids. Repeating a bind
        // succeeds, but moving the entity to another circuit or cabin fails.
        if (IsLoop(attributes) && (attributes.GetString(CircuitKey) != circuit ||
                                   attributes.GetString(CabinKey) != cabin)) return false;
        attributes.SetString(CircuitKey, circuit); attributes.SetString(CabinKey, cabin);
        return true;
    }

    internal static MediumLoopCabinRecord? Resolve(ITreeAttribute attributes, long entityId, MediumCircuitRecord? circuit)
    {
        if (entityId <= 0 || circuit is null ||
            attributes.GetString(CircuitKey) != circuit.CircuitId ||
            !string.IsNullOrEmpty(attributes.GetString("routeId"))) return null;
        var id = attributes.GetString(CabinKey);
        // The cabin must match both the stored cabin id and the entity id; otherwise the result is
        // null.
        return circuit.Cabins.FirstOrDefault(c => c.CabinId == id && c.EntityId == entityId);
    }

    internal static (Vec3d Position, float Yaw) Pose(SmallCircuitPath path, double distance)
    {
        if (!double.IsFinite(distance)) throw new ArgumentOutOfRangeException(nameof(distance));
        var position = path.Position(distance);
        var before = path.Position(distance - 0.025);
        var after = path.Position(distance + 0.025);
        // The heading comes from a central difference 0.025 to either side of the distance. A
        // negative RightHandDirection flips both components, which turns the heading by half a
        // turn.
        var yaw = (float)(Math.Atan2((after.X - before.X) * path.RightHandDirection,
                                     (after.Z - before.Z) * path.RightHandDirection) - Math.PI / 2d);
        // The cabin hangs 5.625 below the path point; Stationary applies the same drop, so stopped
        // and moving poses line up.
        return (new Vec3d(position.X, position.Y - 5.625, position.Z), yaw);
    }

    internal static NativeTransportDestination Stationary(MediumLoopCabinRecord cabin,
        IReadOnlyDictionary<string, SmallPathSegment> sections, int dimension)
    {
        // The distance may run up to 1e-4 past the segment length. A missing segment, a non-finite
        // or out-of-range distance, or a missing or non-finite stopped yaw throws instead of
        // producing a pose.
        if (!sections.TryGetValue(cabin.SegmentId, out var path) || !double.IsFinite(cabin.SegmentDistance) ||
            cabin.SegmentDistance < 0 || cabin.SegmentDistance > path.Length + 1e-4 || cabin.StoppedYaw is not { } yaw ||
            !float.IsFinite(yaw)) throw new InvalidOperationException("Interrupted Medium cabin has no verified stationary position.");
        var position = path.Position(cabin.SegmentDistance);
        position.Y -= 5.625;
        // The saved yaw is used as stored, not recomputed from the path direction.
        return new NativeTransportDestination(position, yaw, dimension);
    }
}
