/*
 * Builds and caches the collision boxes of a house's placed furniture, and derives a cabin's lean
 * from its speed history. TryBuild walks the modules from the lowest level up, stacks each upper
 * module on the stack height of the one below, checks every shape and box, and turns the boxes
 * into house coordinates. Boxes then joins that fixed list with the door-dependent house boxes,
 * once per door mask. LargeHouseInertia records each route's constant-acceleration segments in
 * Apply and sums their damped step responses in Lean, so Apply must see samples in increasing time
 * for the lean to follow the motion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

// Immutable append-layer of placed furniture boxes, cached separately for every
// door collision state.
internal sealed class LargeHouseFurnitureGeometry
{
    private readonly IReadOnlyList<Cuboidd> furniture;
    /// <summary>
    /// One slot per door mask, filled lazily by Boxes; the array size means a mask outside 0 to
    /// 2047 throws instead of being cached.
    /// </summary>
    private readonly IReadOnlyList<Cuboidd>[] states =
        new IReadOnlyList<Cuboidd>[2048];

    private LargeHouseFurnitureGeometry(IReadOnlyList<Cuboidd> furniture) =>
        this.furniture = furniture;

    internal IReadOnlyList<Cuboidd> Boxes(LargeHouseCollision.Doors doors)
    {
        // The lock keeps two callers from building the same mask at once; once stored, a list is
        // returned unchanged for the life of the object.
        lock (states)
        {
            IReadOnlyList<Cuboidd> ready = states[doors.Mask];
            if (ready != null) return ready;
            // House boxes come first and the furniture boxes are appended after them.
            var complete = new List<Cuboidd>(
                LargeHouseCollision.Boxes(doors));
            complete.AddRange(furniture);
            return states[doors.Mask] = complete.AsReadOnly();
        }
    }

    internal static bool TryBuild(
        IReadOnlyCollection<LargeHouseModule> modules,
        Func<LargeHouseModule, LargeHouseModuleShape> shapeFor,
        out LargeHouseFurnitureGeometry geometry)
    {
        geometry = null;
        // A null argument or more than 512 modules fails at once, without building anything.
        if (modules == null ||
            shapeFor == null ||
            modules.Count > 512) return false;
        var furnishing = new LargeHouseFurnishing();
        var shapes = new Dictionary<Guid, LargeHouseModuleShape>();
        var standingModules = new Dictionary<(LargeHouseCell cell, int level), (
            LargeHouseModule module, double top)>();
        var result = new List<Cuboidd>();
        // Ordering by level makes sure the module below an upper one is already in standingModules
        // and shapes when the upper one is reached.
        foreach (LargeHouseModule module in modules.OrderBy(m => m.Level))
        {
            // Each placement is replayed into a fresh furnishing, so one that the furnishing
            // refuses fails the whole build.
            if (!furnishing.TryRestorePlacement(module,
                furnishing.Revision)) return false;
            LargeHouseModuleShape shape = shapeFor(module);
            if (!ValidShape(module, shape)) return false;
            double floor = LargeHouseWallFixtures.Floor(module.Cell);
            if (module.Upper)
            {
                // An upper module needs a module on the same cell one level lower whose shape
                // declares a stack height; otherwise the build fails.
                if (!standingModules.TryGetValue(
                        (module.Cell, module.Level - 1),
                        out var lower) ||
                    shapes[lower.module.Id].StackHeight is not double height)
                    return false;
                // Stacked floors add up: with the bottom top at 0 and a stack height of 0.75, the
                // second module sits 0.75 above the cell floor, and a third on a 0.5 stack sits
                // 1.25 above it.
                floor += lower.top + height;
            }
            // The stored top is relative to the cell floor; a second module on the same cell and
            // level makes Add throw rather than return false.
            standingModules.Add((module.Cell, module.Level),
                (module, floor - LargeHouseWallFixtures.Floor(module.Cell)));
            int level = LargeHouseWallFixtures.Deck(module.Cell);
            // Furniture may not rise above the ceiling of its deck; terrace and
            // light-mount cells are not limited.
            double support = LargeHouseLayout.Terrace(module.Cell) ||
                    LargeHouseLightMounts.IsMount(module.Cell) ? double.PositiveInfinity :
                level switch
                {
                    1 => 6.3125,
                    0 => 3.3125,
                    _ => LargeHouseCollision.RoofHeight(
                        Math.Abs(LargeHouseLayout.Z(module.Cell)) + 0.5) - 0.06
                };
            foreach (Cuboidd box in shape.Boxes)
            {
                Cuboidd world = Transform(box,
                    LargeHouseLayout.X(module.Cell), floor,
                    LargeHouseWallFixtures.Z(module.Cell), module.Rotation);
                // The 1e-7 tolerance lets a box end exactly on the ceiling.
                if (world.Y2 > support + 1e-7) return false;
                result.Add(world);
            }
            // Recorded only after the boxes pass, so an upper module can read its lower module's
            // stack height.
            shapes.Add(module.Id, shape);
        }
        geometry = new(result.AsReadOnly());
        return true;
    }

    private static bool ValidShape(LargeHouseModule module,
        LargeHouseModuleShape shape)
    {
        // A shape needs 1 to 128 boxes; only stackable container kinds and the bloomery may
        // declare a stack height, and it must be positive and finite.
        if (shape?.Boxes == null || shape.Boxes.Count == 0 ||
            shape.Boxes.Count > 128) return false;
        if (shape.StackHeight.HasValue &&
            !LargeContainerFurniture.Stackable(module.Kind) &&
            module.Kind != LargeHouseModuleKind.Bloomery)
            return false;
        if (shape.StackHeight.HasValue && (shape.StackHeight.Value <= 0 ||
            !double.IsFinite(shape.StackHeight.Value))) return false;
        // Beds may reach 1.5 on local X, one block past the usual half-block limit; every box must
        // still lie within -0.5 to 0.5 on Z and start at or above Y 0.
        double maxX = module.Kind == LargeHouseModuleKind.Bed ? 1.5 : 0.5;
        bool cap = false;
        foreach (Cuboidd box in shape.Boxes)
        {
            if (box == null || !double.IsFinite(box.X1) ||
                !double.IsFinite(box.X2) || !double.IsFinite(box.Y1) ||
                !double.IsFinite(box.Y2) || !double.IsFinite(box.Z1) ||
                !double.IsFinite(box.Z2) || box.X1 >= box.X2 ||
                box.Y1 >= box.Y2 || box.Z1 >= box.Z2 || box.X1 < -.5 ||
                box.X2 > maxX || box.Z1 < -.5 || box.Z2 > .5 ||
                box.Y1 < 0) return false;
            if (shape.StackHeight is double expected)
            {
                if (box.Y2 > expected + 1e-7) return false;
                // cap records a box whose top lies on the stack height and that covers the local
                // origin at X 0, Z 0.
                cap |= Math.Abs(box.Y2 - expected) < 1e-7 &&
                    box.X1 <= 0 && box.X2 >= 0 && box.Z1 <= 0 &&
                    box.Z2 >= 0;
            }
        }
        // Without a stack height, any set of valid boxes passes; with one, at least one capping
        // box must exist.
        return !shape.StackHeight.HasValue || cap;
    }

    /// <summary>
    /// Turns the box in quarter turns around the module origin before offsetting it; any rotation
    /// other than 0, 1 or 2 takes the last branch. With rotation 1, local X 0..1.5 and Z -0.5..0.5
    /// become X -0.5..0.5 and Z 0..1.5 around the offset.
    /// </summary>
    private static Cuboidd Transform(Cuboidd box, double x,
        double y, double z, int rotation) => rotation switch
    {
        0 => new(box.X1 + x, box.Y1 + y, box.Z1 + z, box.X2 + x,
            box.Y2 + y, box.Z2 + z),
        1 => new(-box.Z2 + x, box.Y1 + y, box.X1 + z, -box.Z1 + x,
            box.Y2 + y, box.X2 + z),
        2 => new(-box.X2 + x, box.Y1 + y, -box.Z2 + z, -box.X1 + x,
            box.Y2 + y, -box.Z1 + z),
        _ => new(box.Z1 + x, box.Y1 + y, -box.X2 + z, box.Z2 + x,
            box.Y2 + y, -box.X1 + z),
    };
}

// Deterministic damped second-order response of the cabin's lean to changes
// in its speed.  Each constant-acceleration segment contributes analytically,
// so the lean is recomputed from the stored history at any time.
internal sealed class LargeHouseInertia
{
    /// <summary>
    /// Damping and Frequency set how fast the response decays and oscillates, Length scales it
    /// down, and Lifetime is how many seconds a finished segment is kept.
    /// </summary>
    internal const double Frequency = 0.95, Damping = .45, Length = 8,
        Lifetime = 24;
    internal int Count => histories.Count;
    private readonly Dictionary<string, History> histories = new(StringComparer.Ordinal);

    internal void Apply(LargeSingleMotionState state)
    {
        // A missing cabin drops the route's history, so its lean returns to 0.
        if (!state.Exists)
        {
            histories.Remove(state.RouteId);
            return;
        }
        histories.TryGetValue(state.RouteId, out History history);
        // A different cabin on the same route starts a fresh history.
        if (history?.Cabin != state.CabinId)
        {
            histories.Remove(state.RouteId);
            history = null;
        }
        // Samples no newer than the last accepted one are ignored, so repeated or reordered
        // updates add nothing.
        if (history != null && state.SampleSeconds <= history.At) return;
        double start = state.PreviousSampleSeconds,
            before = state.PreviousSignedSpeed,
            after = state.Speed * state.Direction;
        // Non-finite inputs leave the history untouched.
        if (!double.IsFinite(start) ||
            !double.IsFinite(state.SampleSeconds) ||
            !double.IsFinite(after) || !double.IsFinite(before)) return;
        // Within a second of the last accepted sample, the segment starts from the stored time and
        // speed, so consecutive segments join without gaps.
        if (history != null && state.SampleSeconds - history.At <= 1)
        {
            start = history.At;
            before = history.Speed;
        }
        history ??= new(state.CabinId);
        histories[state.RouteId] = history;
        history.At = state.SampleSeconds;
        history.Speed = after;
        var segments = history.Segments;
        segments.RemoveAll(s => state.SampleSeconds - s.End > Lifetime);
        double seconds = state.SampleSeconds - start;
        // A gap longer than a second still updates the stored speed but adds no segment. For
        // example, speed 2 at 10.0 and speed 3 at 10.5 gives acceleration 2 from 10.0 to 10.5.
        if (seconds <= 0 || seconds > 1) return;
        double acceleration = (after - before) / seconds;
        if (Math.Abs(acceleration) < 1e-7) return;
        // A segment that continues the previous one with the same acceleration extends it instead
        // of adding a new one.
        if (segments.Count > 0 && Math.Abs(segments[^1].End - start) < 1e-6 &&
            Math.Abs(segments[^1].Acceleration - acceleration) < 1e-6)
            segments[^1] = segments[^1] with { End = state.SampleSeconds };
        else segments.Add(new(start, state.SampleSeconds, acceleration));
        // At most 256 segments are kept, dropping the oldest.
        if (segments.Count > 256)
            segments.RemoveRange(0, segments.Count - 256);
    }

    /// <summary>
    /// Unit-step response of a damped oscillator divided by Length; it is 0 before the step and
    /// settles at 1/((Damping²+Frequency²)·Length), about 0.113 with these constants.
    /// </summary>
    private static double Step(double age) => age <= 0 ? 0 :
        (1 - Math.Exp(-Damping * age) * (Math.Cos(Frequency * age) +
            Damping / Frequency *
            Math.Sin(Frequency * age))) /
            ((Damping * Damping + Frequency * Frequency) * Length);

    /// <summary>
    /// A constant acceleration between start and end is a step at start minus a step at end; once
    /// both ages are large the two cancel and the contribution fades to zero.
    /// </summary>
    internal static double Response(double acceleration, double start,
        double end, double seconds) =>
        -acceleration * (Step(seconds - start) - Step(seconds - end));

    internal double Lean(string route, double seconds)
    {
        if (!histories.TryGetValue(route, out History history) ||
            !double.IsFinite(seconds)) return 0;
        double sum = 0;
        foreach (Segment segment in history.Segments)
            sum += Response(segment.Acceleration, segment.Start,
                segment.End, seconds);
        // Segments that have not started yet add 0. The sum is clamped to ±π/45 (4 degrees): a
        // steady acceleration of 1 would give about -0.113, which is past the clamp, so the result
        // is -0.0698.
        return Math.Clamp(sum, -Math.PI / 45, Math.PI / 45);
    }

    internal void Clear() => histories.Clear();

    private sealed class History
    {
        internal readonly Guid Cabin;
        internal double At = -1, Speed;
        internal readonly List<Segment> Segments = [];
        public History(Guid cabin) => Cabin = cabin;
    }

    private readonly record struct Segment(double Start, double End,
        double Acceleration);
}
