/*
 * Describes a small gondola cabin and its rustic variant, and moves a person inside it.
 * SmallCabinLayout holds the entity and item codes, slot and selection codes, and the boxes for
 * the doors and the shell. SmallCabinCollision takes feet positions in cabin-local space and runs
 * them through a push-out pass, then a stepped sweep against the shell, the doors and any module
 * boxes. The sweep snaps the feet to the floor and reports ground, ceiling and wall contacts.
 * SmallDoorTransition turns a time into a 0..1 door progress, the same kind of value Door and
 * Resolve take.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace GondolaCableCar;

internal static class SmallCabinLayout
{
    internal const string EntityCode = "cabin-small";
    internal const string ItemCode = "gondola-cabin-small";
    internal const string RusticVariant = "rustic";
    /// <summary>
    /// Any variant other than the exact rustic string, including empty or null, maps to the plain
    /// code; VariantForItem likewise yields rustic only for the exact rustic item code.
    /// </summary>
    internal static string EntityCodeFor(string variant) =>
        variant == RusticVariant ? "cabin-small-rustic" : EntityCode;
    internal static string ItemCodeFor(string variant) =>
        variant == RusticVariant ? "gondola-cabin-small-rustic" : ItemCode;
    internal static string VariantForItem(string code) =>
        code == "gondola-cabin-small-rustic" ? RusticVariant : "";
    internal const int LowerSlot = 0;
    internal const int UpperSlot = 1;
    internal const int InventorySize = 2;
    internal const double CablePivotY = 3.625;
    internal const double DoorTravel = 1.03125;
    internal const int DoorMilliseconds = 900;
    internal static readonly string[] SlotCodes = { "small-lower", "small-upper" };
    internal static readonly string[] SelectionCodes =
        { "small-lower-ap", "small-upper-ap", "small-seat-ap", "small-left-door-ap", "small-right-door-ap" };

    internal static float CollisionYaw(float entityYaw) => entityYaw + MathF.PI / 2f;
    /// <summary>
    /// The upper slot is offered only when the lower slot holds a container that is not also a
    /// seat.
    /// </summary>
    internal static bool UpperAvailable(bool lowerIsContainer, bool lowerIsSeat) =>
        lowerIsContainer && !lowerIsSeat;
    internal static bool CanRemoveLower(bool upperOccupied, bool seatOccupied) =>
        !upperOccupied && !seatOccupied;
    internal static bool ContainsPerson(Vec3d origin, float yaw, Vec3d feet)
    {
        // The feet are mapped into cabin space with the quarter-turned collision yaw, then tested
        // against a box of ±1.05 in X, ±1.425 in Z and -0.30..2.70 in Y.
        var local = GondolaCabinPlatformPhysics.ToLocalPoint(origin, CollisionYaw(yaw), feet);
        return Math.Abs(local.X) < 1.05 && Math.Abs(local.Z) < 1.425
            && local.Y > -0.30 && local.Y < 2.70;
    }

    internal static Cuboidf Door(bool left, double progress)
    {
        // The left face is (-3.2-8)/16 = -0.7 and the right face is (18.75-8)/16 = 0.671875; each
        // door is 0.028125 thick.
        float faceX = (float)((left ? -3.2 : 18.75) - 8.0) / 16f;
        // The door is DoorTravel long and slides along Z. At progress 0 it spans -0.9375..0.09375,
        // which covers the doorway; at progress 1 it spans 0.09375..1.125.
        float z = (float)(-0.9375 + DoorTravel * Math.Clamp(progress, 0, 1));
        return new Cuboidf(faceX, 0.125f, z, faceX + 0.028125f, 2.2125f, z + (float)DoorTravel);
    }
    internal static Cuboidf DoorHandle(bool left, double progress)
    {
        float faceX = (float)((left ? -3.2 : 18.75) - 8.0) / 16f;
        float z = (float)(-0.84375 + DoorTravel * Math.Clamp(progress, 0, 1));
        return new Cuboidf(faceX - 0.05625f, 0.9375f, z, faceX + 0.0875f, 1.21875f, z + 0.103125f);
    }
    internal static IReadOnlyList<Cuboidf> ShellCollision()
    {
        var s = new[] { new Cuboidf(-0.75f,0,-0.75f,0.75f,.0625f,.75f), new Cuboidf(-.75f,2.3125f,-.75f,.75f,2.5f,.75f), new Cuboidf(-.75f,.0625f,-.75f,.75f,2.3125f,-.699999988f), new Cuboidf(-.75f,.0625f,.699999988f,.75f,2.3125f,.75f), new Cuboidf(-.75f,.0625f,-.699999988f,-.709375f,2.3125f,-.625f), new Cuboidf(.709375f,.0625f,-.699999988f,.75f,2.3125f,-.625f), new Cuboidf(-.75f,.0625f,.0625f,-.709375f,2.3125f,.699999988f), new Cuboidf(.709375f,.0625f,.0625f,.75f,2.3125f,.699999988f) };
        // The boxes are written on ±0.75 in Z and stretched by 1.5 to ±1.125, which matches
        // OverFloor. Each call builds new boxes, so scaling them in place touches no shared data.
        // The side posts then end at -0.9375 and start at 0.09375, leaving the plain doorway gap.
        foreach (var b in s) { b.Z1 *= 1.5f; b.Z2 *= 1.5f; }
        return s;
    }
}

internal static class SmallCabinCollision
{
    /// <summary>
    /// Works out to 0.0625, the top of the floor slab.
    /// </summary>
    internal const double Floor = SmallCabinLayout.CablePivotY - 3.625 + 1.0 / 16.0;
    private static readonly IReadOnlyList<Cuboidf> Shell = SmallCabinLayout.ShellCollision();
    private static readonly IReadOnlyList<Cuboidf> RusticShell = BuildRusticShell();
    internal static readonly IReadOnlyList<Cuboidf> Seat = new[]
    {
        new Cuboidf(-0.3125f, 0.0625f, 0.359375f, 0.3125f, 0.5625f, 1.046875f),
    };
    internal static Vec3d DismountPosition => new Vec3d(0, 0.0635, -0.32);

    private static IReadOnlyList<Cuboidf> BuildRusticShell()
    {
        var cuboids = new List<Cuboidf>
        {
            new Cuboidf(-0.75f, 0f, -1.125f, 0.75f, 0.0625f, 1.125f),
            new Cuboidf(-0.75f, 2.3125f, -1.125f, 0.75f, 2.5f, 1.125f),
            new Cuboidf(-0.75f, 0.0625f, -1.115625f, 0.75f, 1.25f, -1.071875f),
            new Cuboidf(-0.75f, 0.0625f, 1.071875f, 0.75f, 1.25f, 1.115625f),
            new Cuboidf(-0.740625f, 0.0625f, 0.0625f, -0.68125f, 2.3125f, 0.125f),
            new Cuboidf(0.68125f, 0.0625f, 0.0625f, 0.740625f, 2.3125f, 0.125f),
            new Cuboidf(-0.740625f, 0.0625f, 0.125f, -0.68125f, 1.25f, 1.04375f),
            new Cuboidf(0.68125f, 0.0625f, 0.125f, 0.740625f, 1.25f, 1.04375f),
        };
        // Adds four corner posts at X ±0.6875 and Z ±1.09375, each 0.1 wide and 0.04375 deep.
        foreach (var x in new[] { -0.6875f, 0.6875f })
            foreach (var z in new[] { -1.09375f, 1.09375f })
                cuboids.Add(new Cuboidf(x - 0.05f, 0.0625f, z - 0.021875f, x + 0.05f, 2.3125f, z + 0.021875f));
        return cuboids;
    }

    internal static bool OverFloor(Vec3d p, double radius) =>
        Math.Abs(p.X) < 0.75 + radius && Math.Abs(p.Z) < 1.125 + radius;

    /// <summary>
    /// Holds only when the feet are toward a side wall (|X| &gt; 0.4) and the whole radius fits
    /// between the opening's Z edges, which differ for the rustic shell.
    /// </summary>
    internal static bool Doorway(Vec3d p, double radius, bool rustic = false) =>
        Math.Abs(p.X) > 0.4 && p.Z - radius >= (rustic ? -1.071875 : -0.9375) &&
        p.Z + radius <= (rustic ? 0.0625 : 0.09375);

    internal static bool Intersects(Vec3d feet, double radius, double height, double leftOpen, double rightOpen,
        IReadOnlyList<Cuboidf>? modules = null, bool rustic = false)
    {
        // Strict overlap with a 1e-7 margin, so boxes that only touch at a face do not count as a
        // hit.
        bool Hit(Cuboidf c) =>
            feet.X + radius > c.X1 + 1e-7 && feet.X - radius < c.X2 - 1e-7 &&
            feet.Z + radius > c.Z1 + 1e-7 && feet.Z - radius < c.Z2 - 1e-7 &&
            feet.Y + height > c.Y1 + 1e-7 && feet.Y < c.Y2 - 1e-7;
        foreach (var c in rustic ? RusticShell : Shell)
            if (Hit(c)) return true;
        // The rustic shell has no sliding doors, so only the plain shell tests them.
        if (!rustic && (Hit(SmallCabinLayout.Door(true, leftOpen)) || Hit(SmallCabinLayout.Door(false, rightOpen)))) return true;
        if (modules != null) foreach (var c in modules) if (Hit(c)) return true;
        return false;
    }

    internal readonly record struct Result(Vec3d Position, bool Grounded, bool Ceiling, bool Wall);

    internal static Result Resolve(Vec3d start, Vec3d target, double radius, double height,
        double leftOpen, double rightOpen, IReadOnlyList<Cuboidf>? modules = null, bool rustic = false)
    {
        // Any non-finite or non-positive input returns an unmoved copy of the start with every
        // flag false.
        if (!Finite(start) || !Finite(target) || !double.IsFinite(radius) || !double.IsFinite(height)
            || radius <= 0 || height <= 0 || !double.IsFinite(leftOpen) || !double.IsFinite(rightOpen))
            return new Result(start.Clone(), false, false, false);
        // A door lets a person through only once it is at least 0.999 open; a partly open door
        // still blocks.
        bool leftPassable = leftOpen >= 0.999, rightPassable = rightOpen >= 0.999;
        var left = SmallCabinLayout.Door(true, leftOpen);
        var right = SmallCabinLayout.Door(false, rightOpen);
        var position = start.Clone();
        // Splits the move into 0.05 steps, clamped to 1..64. A 0.3 move gives 6 steps, a 5.0 move
        // gives 64 steps of about 0.078, and a zero move still gives 1 step.
        int steps = Math.Clamp((int)Math.Ceiling(start.DistanceTo(target) / (0.25 / 5.0)), 1, 64);
        var motion = target.SubCopy(start).Mul(1.0 / steps);
        bool grounded = false, ceiling = false, wall = false;
        // Pushes the person out in X to whichever door face is nearer their centre.
        void PushDoor(Cuboidf door) {
            if (position.Y + height <= door.Y1 || position.Y >= door.Y2 || position.Z + radius <= door.Z1 || position.Z - radius >= door.Z2 || position.X + radius <= door.X1 || position.X - radius >= door.X2) return;
            position.X = position.X < (door.X1 + door.X2) / 2f ? door.X1 - radius : door.X2 + radius;
            wall = true;
        }
        var shell = rustic ? RusticShell : Shell;
        foreach (var c in shell) {
            // Only boxes whose bottom lies in (0, Floor+0.01] are used here, which means the wall
            // pieces starting at 0.0625. The floor slab and the roof are skipped.
            if (c.Y1 <= 0 || c.Y1 > Floor + 0.01) continue;
            if (position.Y + height <= c.Y1 || position.Y >= c.Y2) continue;
            double xMin = c.X1 - radius, xMax = c.X2 + radius, zMin = c.Z1 - radius, zMax = c.Z2 + radius;
            if (position.X <= xMin || position.X >= xMax || position.Z <= zMin || position.Z >= zMax) continue;
            double removeX = position.X < (xMin + xMax) / 2 ? xMin - position.X : xMax - position.X;
            double removeZ = position.Z < (zMin + zMax) / 2 ? zMin - position.Z : zMax - position.Z;
            // Pushes out along the axis with the smaller overlap. Example: 0.02 past a face in X
            // and 0.3 in Z moves the feet 0.02 in X.
            if (Math.Abs(removeX) < Math.Abs(removeZ)) position.X += removeX; else position.Z += removeZ;
            wall = true;
        }
        if (!rustic) { PushDoor(left); PushDoor(right); }
        for (int step = 0; step < steps; step++)
        {
            var next = position.AddCopy(motion);
            // An open doorway on the person's side allows snapping up from as far as 0.6 below the
            // floor instead of 0.1, so they can step in from outside.
            bool passable = Doorway(next, radius, rustic) && (next.X < 0 ? leftPassable : rightPassable);
            // Snaps to the floor only over the footprint, when not moving upward, and when the
            // step would end at or below Floor+0.025.
            if (OverFloor(next, radius) && motion.Y <= 1e-6 && next.Y <= Floor + 0.025 &&
                position.Y >= Floor - (passable ? 0.6 : 0.1)) { next.Y = Floor; grounded = true; }
            double tx = next.X, tz = next.Z, ty = next.Y;
            // X is clipped first, then Z using the clipped X, then Y using both. Each box sees the
            // targets already cut by earlier boxes, so the order of the boxes can change the
            // result.
            void Clip(Cuboidf c) {
                if (position.Y + height > c.Y1 && ty < c.Y2) {
                    if (position.Z + radius > c.Z1 && position.Z - radius < c.Z2) tx = Sweep(position.X, tx, c.X1 - radius, c.X2 + radius);
                    if (tx + radius > c.X1 && tx - radius < c.X2) tz = Sweep(position.Z, tz, c.Z1 - radius, c.Z2 + radius);
                }
                if (tx + radius > c.X1 && tx - radius < c.X2 && tz + radius > c.Z1 && tz - radius < c.Z2)
                    ty = Sweep(position.Y, ty, c.Y1 - height, c.Y2);
            }
            foreach (var c in shell) Clip(c);
            if (!rustic) { Clip(left); Clip(right); }
            if (modules != null) foreach (var c in modules) Clip(c);
            // A horizontal cut counts as a wall contact, and a lowered Y counts as a ceiling
            // contact.
            wall |= Math.Abs(tx - next.X) > 1e-8 || Math.Abs(tz - next.Z) > 1e-8;
            ceiling |= ty < next.Y - 1e-8;
            position.Set(tx, ty, tz);
        }
        // Grounded needs both a snap in some step and a final Y within 1e-3 of the floor.
        return new Result(position, grounded && Math.Abs(position.Y - Floor) < 1e-3, ceiling, wall);
    }

    /// <summary>
    /// Clamps only a move that crosses into [min, max] from outside. Example: before 0.5, after
    /// 0.7, min 0.6 gives 0.6. A start already inside is left alone.
    /// </summary>
    private static double Sweep(double before, double after, double min, double max)
    {
        if (after > before && before <= min && after > min) return min;
        if (after < before && before >= max && after < max) return max;
        return after;
    }
    private static bool Finite(Vec3d p) => double.IsFinite(p.X) && double.IsFinite(p.Y) && double.IsFinite(p.Z);
}

// Pure timeline for normal SmallCabinLayout.DoorMilliseconds door motion. Reversal starts
// from the exact current progress, so a rapid toggle sequence has no discrete jump.
internal readonly record struct SmallDoorTransition(double Start, bool Open, long StartedAt)
{
    internal double Progress(long now)
    {
        // A negative elapsed time counts as zero, so a future StartedAt reports the Start
        // progress.
        double target = Open ? 1 : 0, elapsed = Math.Max(0, (double)now - StartedAt);
        double max = elapsed / SmallCabinLayout.DoorMilliseconds;
        // Moves toward the target at 1/900 per millisecond without passing it. Example: Start 0.4
        // opening, 450 ms later, max is 0.5 and the gap is 0.6, so progress is 0.9.
        return Math.Clamp(Start + Math.Sign(target - Start) * Math.Min(Math.Abs(target - Start), max), 0, 1);
    }
    internal SmallDoorTransition Toggle(long now) => new SmallDoorTransition(Progress(now), !Open, now);
    /// <summary>
    /// True only when the door is heading closed and has reached 0.
    /// </summary>
    internal bool FullyClosed(long now) => !Open && Progress(now) <= 0;
}
