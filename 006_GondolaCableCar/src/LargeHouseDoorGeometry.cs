using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// Server-owned doors and hatches are interaction-only boxes. Every handle is
/// the post-rotation corridor shipped by the model: side doors retain the
/// z -3.55..-3.2 / 3.2..3.55 entryways and the captain is x -3.43..-3.07 by
/// z -1.97..-1.73.
/// </summary>
internal static partial class LargeHouseDoorGeometry
{
    /// <summary>
    /// Build indexes by the door's byte value, so this relies on the enum values running 0..10
    /// without gaps.
    /// </summary>
    internal static readonly IReadOnlyList<LargeHouseDoor> All =
        Array.AsReadOnly(Enum.GetValues<LargeHouseDoor>());

    internal const int FirstIndex = 400;

    /// <summary>
    /// Doors 0-6 map to 400-406 and attic doors 7-10 to 420-423, leaving 410 free for the control
    /// wheel; for example, door 8 maps to 421.
    /// </summary>
    internal static int Index(LargeHouseDoor door) => (byte)door < 7
        ? FirstIndex + (byte)door
        : 420 + (byte)door - 7;

    internal static bool TryDoor(int index, out LargeHouseDoor door)
    {
        // Eleven leaves: indices 400-406 and 420-423.
        door = (LargeHouseDoor)(byte)(index >= 420 ? index - 420 + 7 : index - FirstIndex);
        return index is (>= FirstIndex and <= 406) or (>= 420 and <= 423);
    }

    /// <summary>
    /// The first handle, which for sliding doors is leaf 0.
    /// </summary>
    internal static Cuboidd Box(LargeHouseDoor door, LargeHouseCollision.Doors state) =>
        Handles(door, state)[0];

    /// <summary>The handle boxes of a door (one per leaf) in the given open state.</summary>
    internal static Cuboidd[] Handles(LargeHouseDoor door, LargeHouseCollision.Doors state) =>
        boxes[(byte)door][(state.Mask & (1 << (byte)door)) != 0 ? 1 : 0];

    private static Cuboidd[][][] Build()
    {
        Cuboidd[][][] boxes = new Cuboidd[All.Count][][];
        foreach (LargeHouseDoor door in All)
        {
            boxes[(byte)door] = new Cuboidd[2][];
            bool attic = (byte)door >= 7;
            bool sliding = door is LargeHouseDoor.Left or LargeHouseDoor.Right || attic;
            for (int open = 0; open < 2; open++)
            {
                // The mask sets only this door's bit when open is 1 and is empty when open is 0,
                // so each entry reflects a single door.
                LargeHouseCollision.Doors state = LargeHouseCollision.Doors.FromMask(open << (byte)door);
                // Side doors and attic doors have two leaves, every other door only one.
                boxes[(byte)door][open] = sliding
                    ? [Create(door, state, 0), Create(door, state, 1)]
                    : [Create(door, state, 0)];
            }
        }
        return boxes;
    }

    private static Cuboidd Create(LargeHouseDoor door, LargeHouseCollision.Doors state, int leaf)
    {
        // The rest corridor through which the handle opens is the interaction
        // box itself; a parted leaf contributes the exact slid volume below.
        Cuboidd rest = door switch
        {
            LargeHouseDoor.Left => new(
                leaf == 0 ? -0.18D : 0.04D, 4.38D, -3.55D,
                leaf == 0 ? -0.04D : 0.18D, 4.96D, -3.2D),
            LargeHouseDoor.Right => new(
                leaf == 0 ? -0.18D : 0.04D, 4.38D, 3.2D,
                leaf == 0 ? -0.04D : 0.18D, 4.96D, 3.55D),
            LargeHouseDoor.Captain => new(-3.43D, 4.27D, -1.97D, -3.07D, 4.67D, -1.73D),
            LargeHouseDoor.Hatch => new(2.94D, 6.36D, -0.24D, 3.18D, 6.64D, .24D),
            LargeHouseDoor.Balcony => new(4.07D, 4.27D, .73D, 4.43D, 4.67D, .97D),
            LargeHouseDoor.ForeBalcony => new(-3.43D, .77D, .28D, -3.07D, 1.17D, .52D),
            LargeHouseDoor.ForeHatch => new(-4.62D, 6.36D, -0.24D, -4.38D, 6.64D, .24D),
            _ => AtticHandle(door, leaf)
        };
        // The displayed leaf is what the companion animates, from its own
        // per-door start and slide constants (see LargeCabinDoorAnimation),
        // so the volume follows the visual leaf exactly even for the
        // captain's stepped door.
        if ((state.Mask & (1 << (byte)door)) == 0)
        {
            // A closed door keeps its rest box unchanged, with no matrix applied.
            return rest;
        }
        LargeCabinModelPart part = door switch
        {
            LargeHouseDoor.Captain => LargeCabinModelPart.CaptainDoor,
            LargeHouseDoor.Hatch => LargeCabinModelPart.HatchLeft,
            LargeHouseDoor.Balcony => LargeCabinModelPart.BalconyDoor,
            LargeHouseDoor.ForeBalcony => LargeCabinModelPart.ForeBalconyDoor,
            LargeHouseDoor.ForeHatch => LargeCabinModelPart.ForeHatch,
            LargeHouseDoor.Left => leaf == 0 ? LargeCabinModelPart.DoorLeft0 : LargeCabinModelPart.DoorLeft1,
            LargeHouseDoor.Right => leaf == 0 ? LargeCabinModelPart.DoorRight0 : LargeCabinModelPart.DoorRight1,
            _ => LargeCabinDoorAnimation.AtticPart(door, leaf)
        };
        // Progress 1 is the fully opened pose; all eight rest corners go through the column-major
        // matrix, and their axis-aligned bounds become the opened box.
        float[] matrix = LargeCabinDoorAnimation.LocalMatrix(new Matrixf(), part, 1f);
        Vec3d low = new(
            double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        Vec3d high = new(
            double.NegativeInfinity, double.NegativeInfinity, double.NegativeInfinity);
        foreach (double x in new[] { rest.X1, rest.X2 })
        {
            foreach (double y in new[] { rest.Y1, rest.Y2 })
            {
                foreach (double z in new[] { rest.Z1, rest.Z2 })
                {
                    double xx = matrix[0] * x + matrix[4] * y + matrix[8] * z + matrix[12];
                    double yy = matrix[1] * x + matrix[5] * y + matrix[9] * z + matrix[13];
                    double zz = matrix[2] * x + matrix[6] * y + matrix[10] * z + matrix[14];
                    low.X = Math.Min(low.X, xx); low.Y = Math.Min(low.Y, yy); low.Z = Math.Min(low.Z, zz);
                    high.X = Math.Max(high.X, xx); high.Y = Math.Max(high.Y, yy); high.Z = Math.Max(high.Z, zz);
                }
            }
        }
        return new(low.X, low.Y, low.Z, high.X, high.Y, high.Z);
    }

    private static Cuboidd AtticHandle(LargeHouseDoor door, int leaf)
    {
        int index = (byte)door - 7;
        // Attic leaves alternate between the two x positions; the first pair
        // sits at the negative-z portal, the second at the positive one.
        double slope = index % 2 == 0 ? -1.3625D : 2.3625D;
        // Attic doors 7 and 8 sit at z -3.375 and doors 9 and 10 at +3.375, each box extending
        // ±0.18 along z.
        double portal = index < 2 ? -3.375D : 3.375D;
        return new(
            slope + (leaf == 0 ? -0.17D : 0.04D), 7.05D, portal - 0.18D,
            slope + (leaf == 0 ? -0.04D : 0.17D), 7.47D, portal + 0.18D);
    }

    /// <summary>
    /// Declared after All, so static initialisation in textual order builds with All already
    /// filled.
    /// </summary>
    private static readonly Cuboidd[][][] boxes = Build();
}
