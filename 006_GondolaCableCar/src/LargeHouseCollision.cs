/*
 * Builds axis-aligned collision boxes for a large house and moves an upright body, a square
 * footprint of half-width radius and a given height, through them. A shared shell of floors,
 * walls, attic slabs and a stepped roof is built once. Each of the 2048 door states copies that
 * shell, adds filler boxes for its closed openings, and is cached under its bitmask. Resolve
 * splits a move into at most 256 sub-steps: it sweeps Y first, then tries a step-up, then slides
 * along X and then Z, so a blocked axis does not cancel the others. Intersects and the ladder
 * tests check a body against the same per-state list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class LargeHouseCollision
{
    internal const double Slab = 0.1875, DoorHalfWidth = 0.9;
    internal const double HatchX1 = 2.85, HatchX2 = 4.1875, HatchZ1 = -0.6, HatchZ2 = 0.6;
    internal const double LadderX = 4.04, LadderZ1 = -0.35, LadderZ2 = 0.35;
    internal const double CaptainX = -3.25, CaptainDoorZ1 = -2.95, CaptainDoorZ2 = -1.65;
    internal const double BalconyZ1 = 0.6, BalconyZ2 = 1.9;
    internal const double ForeHatchX1 = -4.7, ForeHatchX2 = -3.3125;
    /// <summary>
    /// One state per combination of the eleven Doors flags, so every Mask value from 0 to 2047
    /// indexes the shells cache.
    /// </summary>
    internal const int DoorStateCount = 1 << 11;
    internal static Cuboidd CaptainConsole => new(-6.24, 3.5, -0.8, -5.64, 4.59, .8);
    internal readonly record struct Doors(bool Left, bool Right, bool Captain, bool Hatch,
        bool Balcony = false, bool ForeBalcony = false, bool ForeHatch = false,
        bool AtticLeftFore = false, bool AtticLeftRear = false,
        bool AtticRightFore = false, bool AtticRightRear = false)
    {
        /// <summary>
        /// Packs the flags into bits 0 to 10 in declaration order, which BuildState reads back by
        /// bit value. For example, Left plus Hatch gives 1 | 8 = 9.
        /// </summary>
        internal int Mask => (Left ? 1 : 0) | (Right ? 2 : 0) | (Captain ? 4 : 0) |
            (Hatch ? 8 : 0) | (Balcony ? 16 : 0) | (ForeBalcony ? 32 : 0) | (ForeHatch ? 64 : 0) |
            (AtticLeftFore ? 128 : 0) | (AtticLeftRear ? 256 : 0) |
            (AtticRightFore ? 512 : 0) | (AtticRightRear ? 1024 : 0);
        /// <summary>
        /// Inverse of Mask: FromMask(d.Mask) == d for every Doors value, and bits above 1024 are
        /// ignored.
        /// </summary>
        internal static Doors FromMask(int m) => new((m & 1) != 0, (m & 2) != 0, (m & 4) != 0, (m & 8) != 0,
            (m & 16) != 0, (m & 32) != 0, (m & 64) != 0, (m & 128) != 0, (m & 256) != 0,
            (m & 512) != 0, (m & 1024) != 0);
    }
    // Most door combinations share the same large interior. The composer still
    // opens individual doors, but caches one wall set per possible state.
    static readonly IReadOnlyList<Cuboidd>[] shells = new IReadOnlyList<Cuboidd>[DoorStateCount];
    /// <summary>
    /// Initialised after shells. BuildState copies this list, so every door state shares these
    /// boxes.
    /// </summary>
    static readonly IReadOnlyList<Cuboidd> commonShell = BuildCommon();
    internal static IReadOnlyList<Cuboidd> Boxes(Doors doors)
    {
        // The lock makes concurrent callers share one build per mask. Each list is read-only once
        // stored, so callers may keep it.
        lock (shells) return shells[doors.Mask] ??= BuildState(doors.Mask);
    }
    static IReadOnlyList<Cuboidd> BuildCommon()
    {
        var list = new List<Cuboidd>();
        // Each layout surface becomes a solid slab Slab thick whose top is exactly at the surface
        // Y, so Supported and FindSupport treat that Y as standable.
        foreach (var s in LargeHouseLayout.Surfaces)
            list.Add(new Cuboidd(s.X1, s.Y - Slab, s.Z1, s.X2, s.Y, s.Z2));
        list.Add(new(-DoorHalfWidth, 3.4375, -3.5, DoorHalfWidth, 3.5, -3.32));
        list.Add(new(-DoorHalfWidth, 3.4375, 3.32, DoorHalfWidth, 3.5, 3.5));
        list.Add(new(-6.5, 0, -3.5, -6.25, 1.02, 3.5));
        list.Add(new(-6.5, 3.5, -3.5, -6.25, 6.3125, 3.5));
        list.Add(new(-6.5, 6.5, -3.5, -6.25, 7.52, 3.5));
        list.Add(new(6.25, 0, -3.5, 6.5, 4.52, 3.5));
        // Mirrors the side walls: s = -1 gives the band z -3.5..-3.25 and s = 1 gives 3.25..3.5.
        // Between x -0.9 and 0.9 from y 3.5 to 6.25 each band is left open, and BuildState fills
        // that opening when the matching side door is closed.
        foreach (int s in new[] { -1, 1 })
        {
            double z1 = s < 0 ? -3.5 : 3.25, z2 = s < 0 ? CaptainX : 3.5;
            list.Add(new(-6.25, 0, z1, CaptainX, 1.02, z2)); list.Add(new(CaptainX, 0, z1, 6.25, 3.5, z2));
            list.Add(new(-6.25, 3.5, z1, -DoorHalfWidth, 6.25, z2));
            list.Add(new(DoorHalfWidth, 3.5, z1, 4.25, 6.25, z2));
            list.Add(new(4.25, 3.5, z1, 6.25, 4.52, z2));
            list.Add(new(CaptainX, 6.25, z1, 4.25, 6.55, z2));
            list.Add(new(CaptainX, 8.075, z1, 4.25, 8.15, z2));
            // These tuples are solid pillars between the two upper openings, x -3.125..0.4 and
            // 0.6..4.125. BuildState fills those openings through the attic bits.
            foreach (var gap in new[] { (CaptainX, -3.125), (0.4, .6), (4.125, 4.25) })
                list.Add(new(gap.Item1, 6.55, z1, gap.Item2, 8.075, z2));
            list.Add(new(-6.25, 6.5, z1, CaptainX, 7.52, z2));
        }
        // The thin wall at x -3.3125..-3.1875 leaves z -2.95..-1.65 open below the lintel at
        // 6.125. Mask bit 4 fills that gap when clear.
        list.Add(new(ForeHatchX2, 3.5, CaptainX, -3.1875, 6.3125, CaptainDoorZ1));
        list.Add(new(ForeHatchX2, 3.5, CaptainDoorZ2, -3.1875, 6.3125, 3.25));
        list.Add(new(ForeHatchX2, 6.125, CaptainDoorZ1, -3.1875, 6.3125, CaptainDoorZ2));
        list.Add(CaptainConsole);
        list.Add(new(HatchX2, 3.5, CaptainX, 4.3125, 6.3125, .6));
        list.Add(new(HatchX2, 3.5, BalconyZ2, 4.3125, 6.3125, 3.25));
        list.Add(new(HatchX2, 6.125, .6, 4.3125, 6.3125, BalconyZ2));
        // The lower wall keeps an opening at z -0.65..0.65 below y 2.625, which mask bit 32
        // closes.
        list.Add(new(ForeHatchX2, 0, CaptainX, -3.1875, 3.3125, -.65));
        list.Add(new(ForeHatchX2, 0, .65, -3.1875, 3.3125, 3.25));
        list.Add(new(ForeHatchX2, 2.625, -.65, -3.1875,
            3.3125, .65));
        list.Add(new(1.55, 3.5, 2.02, HatchX2, 4.59, 2.125));
        // The attic floor pieces at y 6.5 tile x -6.32..4.3125 and leave two holes at z -0.6..0.6:
        // x -4.7..-3.3125 and x 2.85..4.1875. A closed hatch covers its hole with a 0.06-thick
        // plate.
        double y = 6.5;
        list.Add(new(-6.32, y - Slab, -3.32, ForeHatchX1, y, 3.32));
        list.Add(new(ForeHatchX1, y - Slab, -3.32, ForeHatchX2, y, HatchZ1));
        list.Add(new(ForeHatchX1, y - Slab, HatchZ2, ForeHatchX2, y, 3.32));
        list.Add(new(ForeHatchX2, y - Slab, -3.32, HatchX1, y, 3.32));
        list.Add(new(HatchX1, y - Slab, -3.32, HatchX2, y, HatchZ1));
        list.Add(new(HatchX2, y - Slab, -3.32, 4.3125, y, 3.32));
        list.Add(new(HatchX1, y - Slab, HatchZ2, HatchX2, y, 3.32));
        // Twenty-eight strips 0.25 wide cover z -3.5..3.5. Each strip approximates the sloped roof
        // with the lower of its two edge heights, so no box rises above the curve.
        for (int i = -14; i < 14; i++)
        {
            double a = i * .25, b = (i + 1) * .25;
            double h = Math.Min(RoofHeight(a), RoofHeight(b));
            list.Add(new(ForeHatchX2, y, a, -3.1875, h, b));
            list.Add(new(HatchX2, y, a, 4.3125, h, b));
            list.Add(new(-3.35, h - .06, a, 4.35, h + .055, b));
            // Height drops linearly from 6.7 at the ridge by 0.34 over 3.5 units of |z|. For
            // example, the strip 0..0.25 sits at 6.7 - 0.25*0.34/3.5 ≈ 6.676.
            double covertZ = 6.7 - Math.Max(Math.Abs(a), Math.Abs(b)) * .34 / 3.5;
            list.Add(new(4.35, covertZ - .06, a,
                6.5, covertZ + .055, b));
        }
        return list.AsReadOnly();
    }
    static IReadOnlyList<Cuboidd> BuildState(int mask)
    {
        const double attic = 6.5;
        // Copies the shared shell, so changes made for one state never reach the cached common
        // list.
        var list = new List<Cuboidd>(commonShell);
        if ((mask & 1) == 0) list.Add(new(-DoorHalfWidth, 3.5, -3.5, DoorHalfWidth, 6.25, CaptainX));
        if ((mask & 2) == 0) list.Add(new(-DoorHalfWidth, 3.5, 3.25, DoorHalfWidth, 6.25, 3.5));
        if ((mask & 4) == 0) list.Add(new(ForeHatchX2, 3.5, CaptainDoorZ1, -3.1875, 6.125, CaptainDoorZ2));
        if ((mask & 8) == 0) list.Add(new(HatchX1, attic - .06, HatchZ1, HatchX2, attic, HatchZ2));
        if ((mask & 16) == 0) list.Add(new(HatchX2, 3.5, HatchZ2, 4.3125, 6.125, BalconyZ2));
        if ((mask & 32) == 0) list.Add(new(ForeHatchX2, 0, -.65, -3.1875, 2.625, .65));
        if ((mask & 64) == 0) list.Add(new(ForeHatchX1, attic - .06, HatchZ1, ForeHatchX2, attic, HatchZ2));
        foreach (var s in new[] { -1, 1 })
        {
            bool openDoor = (mask & (s < 0 ? 1 : 2)) != 0;
            // For an open side door, two thin slabs 0.13 deep beside the opening's x range, inset
            // from the wall band, are added instead of the filler.
            if (openDoor) foreach (var d in new[] { (-1.8, -DoorHalfWidth), (DoorHalfWidth, 1.8) })
                    list.Add(new(d.Item1, 3.5, s < 0 ? -3.265 : 3.135, d.Item2, 6.25, s < 0 ? -3.135 : 3.265));
            for (int i = 0; i < 2; i++)
            {
                // Left (negative z) uses bits 7 and 8, right uses 9 and 10. Index i = 0 is the
                // fore opening and i = 1 the rear, matching AtticLeftFore through AtticRightRear.
                int bit = 7 + (s < 0 ? 0 : 2) + i;
                if ((mask & (1 << bit)) != 0) continue;
                double x1 = i == 0 ? -3.125 : .6, x2 = i == 0 ? .4 : 4.125;
                double z1 = s < 0 ? -3.5 : 3.25, z2 = s < 0 ? CaptainX : 3.5;
                list.Add(new(x1, 6.55, z1, x2, 8.075, z2));
            }
        }
        return list.AsReadOnly();
    }
    /// <summary>
    /// Piecewise-linear and symmetric in z, continuous at each break. It is 8.86 up to |z| 1.3,
    /// 8.73 at 2.45, 8.48 at 3.125 and 8.24 at 3.5. For example, z = 2 gives 8.86 - 0.7*0.13/1.15 ≈
    /// 8.781.
    /// </summary>
    internal static double RoofHeight(double z)
    {
        double a = Math.Abs(z);
        return a <= 1.3 ? 8.86 : a <= 2.45 ? 8.86 - (a - 1.3) * .13 / 1.15 :
            a <= 3.125 ? 8.73 - (a - 2.45) * .25 / .675 : 8.48 - (a - 3.125) * .24 / .375;
    }
    internal static bool Intersects(Vec3d feet, double radius, double height, Doors doors)
        => Intersects(feet, radius, height, Boxes(doors));
    /// <summary>
    /// Overlap is strict with a 1e-7 margin, so a body only touching a face, for example standing
    /// on a top, does not count as intersecting.
    /// </summary>
    internal static bool Intersects(Vec3d feet, double radius, double height, IReadOnlyList<Cuboidd> boxes)
    {
        foreach (var b in boxes)
            if (feet.X + radius > b.X1 + 1e-7 && feet.X - radius < b.X2 - 1e-7 &&
                feet.Z + radius > b.Z1 + 1e-7 && feet.Z - radius < b.Z2 - 1e-7 &&
                feet.Y + height > b.Y1 + 1e-7 && feet.Y < b.Y2 - 1e-7) return true;
        return false;
    }
    /// <summary>
    /// Uses the rear ladder over the 2.85..4.1875 hatch or the fore ladder at x -3.46. The position
    /// must also be free in the current door state.
    /// </summary>
    internal static bool OnAtticLadder(Vec3d feet, double radius, double height, Doors doors)
    {
        return (OnLadder(feet, radius, height, HatchX1, HatchX2, LadderX) ||
            OnLadder(feet, radius, height, ForeHatchX1, ForeHatchX2, -3.46)) &&
            !Intersects(feet, radius, height, doors);
    }
    static bool OnLadder(Vec3d feet, double radius, double height, double x1, double x2, double ladder)
    {
        if (!Finite(feet) || radius <= 0 || height <= 0 ||
            feet.Y < 3.35 || feet.Y >= 6.7) return false;
        // Below 6.42 the footprint must lie wholly inside the hatch hole, within 1e-6, and overlap
        // the ladder strip from ladder - 0.5 to ladder + 0.125 in x and -0.35..0.35 in z. From
        // 6.42 up to 6.7, any overlap with the hole counts.
        if (feet.Y < 6.42)
            return feet.X - radius >= x1 - 1e-6 && feet.X + radius <= x2 + 1e-6 &&
                feet.Z - radius >= HatchZ1 - 1e-6 && feet.Z + radius <= HatchZ2 + 1e-6 &&
                feet.X + radius >= ladder - .5 && feet.X - radius <= ladder + .125 &&
                feet.Z + radius >= LadderZ1 && feet.Z - radius <= LadderZ2;
        return feet.X + radius > x1 && feet.X - radius < x2 && feet.Z + radius > HatchZ1 && feet.Z - radius < HatchZ2;
    }
    internal readonly record struct Result(Vec3d Position, bool Grounded, bool Ceiling, bool Wall, bool Stepping = false);
    internal static Result Resolve(Vec3d start, Vec3d target, double radius, double height, Doors doors,
        double stepHeight = .55) => Resolve(start, target, radius, height, Boxes(doors), stepHeight,
        double.PositiveInfinity, false);
    internal static Result Resolve(Vec3d start, Vec3d target, double radius, double height,
        IReadOnlyList<Cuboidd> boxes, double stepHeight = .55,
        double maxStepRise = double.PositiveInfinity, bool continuingStep = false)
    {
        // On invalid input, the body stays at a copy of start with every flag false. An infinite
        // maxStepRise is allowed and means unlimited rise.
        if (!Finite(start) || !Finite(target) || !double.IsFinite(radius) || !double.IsFinite(height) ||
            radius <= 0 || height <= 0 || !double.IsFinite(stepHeight) || stepHeight < 0 ||
            double.IsNaN(maxStepRise) || maxStepRise < 0)
            return new(start.Clone(), false, false, false);
        var p = start.Clone();
        // Sub-steps are about 0.1 long, at least 1 and at most 256. For example, a move of 0.35
        // gives 4 steps of 0.0875. A very long move uses 256 larger steps.
        int steps = Math.Clamp((int)Math.Ceiling(start.DistanceTo(target) / .1), 1, 256);
        var d = target.SubCopy(start).Mul(1.0 / steps);
        bool ceiling = false, wall = false, stepping = false;
        double remainingRise = maxStepRise;
        for (int i = 0; i < steps; i++)
        {
            // Vertical movement is swept at the old XZ. A result below the intended y means a box
            // top was hit from below while rising. Falling onto a floor is clamped upward and so
            // does not set ceiling.
            double y = SweepY(p, p.Y + d.Y, radius, height, boxes);
            ceiling |= y < p.Y + d.Y - 1e-7;
            var next = new Vec3d(p.X + d.X, y, p.Z + d.Z);
            // Step-up is only tried when not moving upward and when standing or continuing a step.
            // It takes the highest top within ±stepHeight under the new footprint.
            if ((Supported(p, radius, boxes) || continuingStep) && d.Y <= 1e-7 &&
                FindSupport(next, radius, y - stepHeight, y + stepHeight, boxes, out double support))
            {
                var raised = new Vec3d(next.X, support, next.Z);
                if (support > y && !Intersects(raised, radius, height, boxes) &&
                    SweepY(p, support, radius, height, boxes) >= support - 1e-7)
                {
                    // The total rise within a call is capped by maxStepRise. For example, with 0.2
                    // left and a 0.5 ledge, y rises 0.2, and stepping stays true so later
                    // sub-steps and the returned flag keep the step going.
                    double rise = Math.Min(support - y, remainingRise);
                    y += rise;
                    remainingRise -= rise;
                    stepping = y < support - 1e-7;
                    continuingStep = stepping;
                }
            }
            double x = next.X, z = next.Z;
            // X is swept against boxes grown by radius using the old Z, then Z using the already
            // clamped X. This lets a body slide along a wall instead of stopping.
            foreach (var b in boxes) if (y + height > b.Y1 + 1e-7 && y < b.Y2 - 1e-7 && p.Z + radius > b.Z1 + 1e-7 && p.Z - radius < b.Z2 - 1e-7) x = Sweep(p.X, x, b.X1 - radius, b.X2 + radius);
            foreach (var b in boxes) if (y + height > b.Y1 + 1e-7 && y < b.Y2 - 1e-7 && x + radius > b.X1 + 1e-7 && x - radius < b.X2 - 1e-7) z = Sweep(p.Z, z, b.Z1 - radius, b.Z2 + radius);
            wall |= Math.Abs(x - next.X) > 1e-7 || Math.Abs(z - next.Z) > 1e-7;
            p.Set(x, y, z);
        }
        return new(p, stepping || Supported(p, radius, boxes), ceiling, wall, stepping);
    }
    static double SweepY(Vec3d p, double y, double r, double h, IReadOnlyList<Cuboidd> boxes)
    {
        // Clamps head travel to b.Y1 - h and feet travel to b.Y2 for every box whose footprint
        // overlaps.
        foreach (var b in boxes) if (p.X + r > b.X1 + 1e-7 && p.X - r < b.X2 - 1e-7 && p.Z + r > b.Z1 + 1e-7 && p.Z - r < b.Z2 - 1e-7) y = Sweep(p.Y, y, b.Y1 - h, b.Y2);
        return y;
    }
    /// <summary>
    /// Grounded means the feet are within 1e-6 of some overlapping box's top.
    /// </summary>
    internal static bool Supported(Vec3d p, double r, IReadOnlyList<Cuboidd> boxes)
    {
        foreach (var b in boxes)
            if (Math.Abs(p.Y - b.Y2) < 1e-6 && p.X + r > b.X1 + 1e-7 && p.X - r < b.X2 - 1e-7 && p.Z + r > b.Z1 + 1e-7 && p.Z - r < b.Z2 - 1e-7) return true;
        return false;
    }
    /// <summary>
    /// Returns false, leaving y at negative infinity, when no top in [min, max] lies under the
    /// footprint.
    /// </summary>
    static bool FindSupport(Vec3d p, double r, double min, double max, IReadOnlyList<Cuboidd> boxes, out double y)
    {
        y = double.NegativeInfinity;
        foreach (var b in boxes)
            if (b.Y2 >= min - 1e-7 && b.Y2 <= max + 1e-7 && p.X + r > b.X1 + 1e-7 && p.X - r < b.X2 - 1e-7 && p.Z + r > b.Z1 + 1e-7 && p.Z - r < b.Z2 - 1e-7)
                y = Math.Max(y, b.Y2);
        return double.IsFinite(y);
    }
    /// <summary>
    /// Only blocks motion toward a face the body starts outside of. A body already inside a box can
    /// move out freely, and moving away is never clamped.
    /// </summary>
    static double Sweep(double from, double to, double min, double max)
    {
        if (to > from && from <= min + 1e-7) return Math.Min(to, min);
        if (to < from && from >= max - 1e-7) return Math.Max(to, max);
        return to;
    }
    static bool Finite(Vec3d p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}
