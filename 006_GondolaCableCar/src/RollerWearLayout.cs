/*
 * Builds, for each kind of structure, the array of wear part locations that Pick tests, in the
 * structure's local frame. Each part's code comes from its array index through
 * RollerWearCodec.PartCode, so array order fixes which code names which wheel. Turnaround kinds
 * get one disc part. Other kinds get cylinder parts, either lowered below design wheel or cable
 * positions or placed on wheel pivots.
 */
using System;
using System.Collections.Generic;
using Vintagestory.API.MathTools;

namespace GondolaCableCar {
    internal static class RollerWearLayout {
        internal static RollerWearLocation[] LargeSingle(LargeSingleStructureKind kind) {
            var design = LargeSingleStructureDesign.For(kind);
            var wheels = design.Wheels;
            var result = new RollerWearLocation[wheels.Count];
            for (int index = 0; index < result.Length; index++) {
                // Each centre sits half a block below its design wheel position, so the codes
                // follow the order of the design's wheels.
                result[index] = new RollerWearLocation(
                    RollerWearCodec.PartCode(index),
                    new Vec3d(wheels[index].X, wheels[index].Y - 0.5, wheels[index].Z),
                    false,
                    0.56);
            }
            return result;
        }

        internal static RollerWearLocation[] MediumLoop(MediumLoopStructureRecord structure) {
            // An undefined kind value throws instead of producing a layout.
            if (!Enum.IsDefined(typeof(MediumLoopStructureKind), structure.Kind)) {
                throw new ArgumentOutOfRangeException(nameof(structure));
            }
            // A medium turnaround is one disc of radius 4.2, centred on the axis at the kind's
            // cable height.
            if (MediumLoopGeometry.IsTurnaround(structure.Kind)) {
                return [
                    new RollerWearLocation(RollerWearCodec.PartCode(0), new Vec3d(
                        0.0,
                        MediumLoopGeometry.CableHeight(structure.Kind),
                        0.0), true, 4.2)
                ];
            }
            // Single-wheel kinds get 1 part, stations 6 and other kinds 2, each centred on the
            // wheel pivot for its index.
            int count = MediumWheelMotion.Single(structure.Kind)
                ? 1
                : MediumLoopGeometry.IsStation(structure.Kind) ? 6 : 2;
            var result = new RollerWearLocation[count];
            for (int index = 0; index < count; index++) {
                Vec3f pivot = MediumWheelMotion.Pivot(structure, index);
                result[index] = new RollerWearLocation(
                    RollerWearCodec.PartCode(index),
                    new Vec3d(pivot.X, pivot.Y, pivot.Z),
                    false,
                    2.2);
            }
            return result;
        }

        internal static RollerWearLocation[] Medium(string shape) {
            (float cableHeight, float[] offsets) = LargeRollerVisuals.Layout(shape);
            var result = new RollerWearLocation[offsets.Length];
            for (int index = 0; index < result.Length; index++) {
                result[index] = new RollerWearLocation(
                    RollerWearCodec.PartCode(index),
                    new Vec3d(0.0, cableHeight - 0.375, offsets[index]),
                    false,
                    2.2);
            }
            return result;
        }

        internal static RollerWearLocation[] Small(SmallStructureRecord structure) {
            if (!Enum.IsDefined(typeof(SmallStructureKind), structure.Kind)) {
                throw new ArgumentOutOfRangeException(nameof(structure));
            }
            // A small turnaround is one disc at cable height using the record's default radius of
            // 2.2.
            if (structure.Kind == SmallStructureKind.Turnaround) {
                return [new RollerWearLocation(RollerWearCodec.PartCode(0), new Vec3d(
                    0.0, SmallStructureGeometry.CableHeight(structure), 0.0), true)];
            }
            var result = new List<RollerWearLocation>(capacity: 4);
            // A single tower has one column, at x 0 when ceiling mounted and x 2 otherwise; other
            // kinds have x −2 and 2. Stations double each column at z ±1.5, so up to 4
            // locations.
            foreach (int x in structure.Kind == SmallStructureKind.SingleTower
                ? new[] { structure.CeilingMounted ? 0 : 2 }
                : new[] { -2, 2 }) {
                foreach (double z in structure.Kind == SmallStructureKind.Station
                    ? new[] { -1.5, 1.5 } : new[] { 0.0 }) {
                    // Codes follow insertion order. For a station that is x −2 then 2, each with z
                    // −1.5 then 1.5, so part 0 is at (−2, h, −1.5) and part 3 at (2, h, 1.5).
                    result.Add(new RollerWearLocation(
                        RollerWearCodec.PartCode(result.Count),
                        new Vec3d(
                            x,
                            SmallStructureGeometry.CableHeight(structure)
                                - 0.375,
                            z),
                        false));
                }
            }
            return [.. result];
        }
    }
}
