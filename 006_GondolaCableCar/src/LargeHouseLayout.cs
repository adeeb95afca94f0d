using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

/// <summary>
/// The furnishing grid of the Large house, in cabin-local blocks (X along the cabin from -6.25 to
/// 6.25, Z across from -3.32 to 3.32; decks at 0, 3.5 and the attic at 6.5).
/// <para>Cells come in families told apart by their X value, as LargeHousePicking numbers them:
/// legacy cells (X -5..5, Z -2..2, one block apart, decks 0 and 1) from houses saved before the
/// grid; compact cells (X 100..111, Z 100..103), the current grid of twelve cells along and four
/// across on every deck; and the authored (X 200..299), current (300..349) and centre (350..399)
/// bands, which are kept apart in the numbering but hold no cells of this grid.</para>
/// </summary>
internal static class LargeHouseLayout
{
    private const int CompactX = 100, CompactZ = 100, Columns = 12, Rows = 4, Decks = 3;
    private const double Across = 1.5;

    /// <summary>The walking floors: one slab a deck, the attic under the roof's flat part.</summary>
    internal static readonly IReadOnlyList<(double X1, double Z1, double X2, double Z2, double Y)> Surfaces =
    [
        (-6.25, -3.32, 6.25, 3.32, 0.0),
        (-6.25, -3.32, 6.25, 3.32, 3.5),
        (-6.25, -2.45, 6.25, 2.45, 6.5),
    ];

    internal static bool CompactCell(LargeHouseCell cell) =>
        cell.Deck is >= 0 and < Decks && cell.X is >= CompactX and < CompactX + Columns && cell.Z is >= CompactZ and < CompactZ + Rows;
    internal static bool AuthoredCell(LargeHouseCell cell) => cell.X is >= 200 and < 300;
    internal static bool CurrentCell(LargeHouseCell cell) => cell.X is >= 300 and < 350;
    internal static bool CentreCell(LargeHouseCell cell) => cell.X is >= 350 and < 400;
    private static bool LegacyCell(LargeHouseCell cell) => cell.Deck is 0 or 1 && Math.Abs(cell.X) <= 5 && Math.Abs(cell.Z) <= 2;

    /// <summary>The cell's centre along the cabin; a rack or light mount's cell (virtual X from 500) is its mount's place.</summary>
    internal static double X(LargeHouseCell cell) => LargeHouseWallFixtures.RackMount(cell) ? LargeHouseWallFixtures.RackX(cell)
        : LargeHouseLightMounts.IsMount(cell) ? LargeHouseLightMounts.Get(cell).X
        : CompactCell(cell) ? -5.5 + (cell.X - CompactX) : cell.X;

    /// <summary>The cell's centre across the cabin.</summary>
    internal static double Z(LargeHouseCell cell) => CompactCell(cell) ? -2.25 + Across * (cell.Z - CompactZ) : cell.Z;

    /// <summary>The spacing of the cell's grid along the cabin.</summary>
    internal static double Pitch(LargeHouseCell cell) => 1;

    /// <summary>Free height above the cell's floor: to the deck above, or to the roof in the attic.</summary>
    internal static double Clearance(LargeHouseCell cell) => cell.Deck switch
    {
        0 => 3.3125,
        1 => 6.3125 - 3.5,
        _ => LargeHouseCollision.RoofHeight(Math.Abs(Z(cell)) + .5) - .06 - 6.5
    };

    /// <summary>
    /// The fore terrace: attic cells fore of the gable wall (the fore partition plane), under no roof.
    /// </summary>
    internal static bool Terrace(LargeHouseCell cell) =>
        CompactCell(cell) && cell.Deck == 2 && X(cell) + .5 <= LargeHouseCollision.ForeHatchX2;

    /// <summary>
    /// The captain's cabin: upper-deck cells fore of the captain partition, which take only a seat
    /// (turned toward the console).
    /// </summary>
    internal static bool SeatOnly(LargeHouseCell cell) =>
        CompactCell(cell) && cell.Deck == 1 && X(cell) + .5 <= LargeHouseCollision.ForeHatchX2;

    /// <summary>A cell of the current grid whose floor area lies on its deck's surface.</summary>
    internal static bool CanFurnish(LargeHouseCell cell)
    {
        if (!CompactCell(cell)) return false;
        var surface = Surfaces[cell.Deck];
        double x = X(cell), z = Z(cell);
        return x - .5 >= surface.X1 - 1e-7 && x + .5 <= surface.X2 + 1e-7 && z - .5 >= surface.Z1 - 1e-7 && z + .5 <= surface.Z2 + 1e-7;
    }

    /// <summary>A cell of the layout saved before the grid.</summary>
    internal static bool LegacyCanFurnish(LargeHouseCell cell) => LegacyCell(cell);

    /// <summary>A cell a workplace may be placed at: a furnishable grid cell or a wall fixture.</summary>
    internal static bool CanPlace(LargeHouseCell cell) => CanFurnish(cell) || LargeHouseWallFixtures.CanMount(cell);

    /// <summary>
    /// The neighbour one step in a quarter-turn direction: 0 toward -Z, 1 toward +X, 2 toward +Z,
    /// 3 toward -X.
    /// </summary>
    internal static LargeHouseCell Adjacent(LargeHouseCell cell, int direction) => GameMath.Mod(direction, 4) switch
    {
        0 => cell with { Z = cell.Z - 1 },
        1 => cell with { X = cell.X + 1 },
        2 => cell with { Z = cell.Z + 1 },
        _ => cell with { X = cell.X - 1 }
    };

    /// <summary>The cells a module covers: its own, and for a bed also the one it points to.</summary>
    internal static IEnumerable<LargeHouseCell> Footprint(LargeHouseCell cell, int rotation, bool bed)
    {
        yield return cell;
        if (bed) yield return Adjacent(cell, rotation);
    }

    /// <summary>A bed anchored here and turned this way has its foot on a furnishable cell.</summary>
    internal static bool BedNeighbours(LargeHouseCell cell, int rotation) => CanFurnish(Adjacent(cell, rotation)) || LegacyCell(cell) && LegacyCell(Adjacent(cell, rotation));

    /// <summary>Two cells whose one-block footprints overlap on the same deck.</summary>
    internal static bool Overlaps(LargeHouseCell a, LargeHouseCell b) =>
        a.Deck == b.Deck && Math.Abs(X(a) - X(b)) < 1 - 1e-7 && Math.Abs(Z(a) - Z(b)) < 1 - 1e-7;

    /// <summary>Every furnishable cell of the current grid.</summary>
    internal static IEnumerable<LargeHouseCell> PlacementCells()
    {
        for (int deck = 0; deck < Decks; deck++)
            for (int x = 0; x < Columns; x++)
                for (int z = 0; z < Rows; z++)
                {
                    var cell = new LargeHouseCell(deck, CompactX + x, CompactZ + z);
                    if (CanFurnish(cell)) yield return cell;
                }
    }

    /// <summary>Where a rider steps off a seat or bed: half a block toward the centre aisle.</summary>
    internal static double DismountZ(LargeHouseCell cell) => Z(cell) - Math.Sign(Z(cell)) * .75;

    /// <summary>The quarter turn (0 to 3) an aim in cabin space points to, as Adjacent counts them.</summary>
    internal static int FacingAim(double x, double z) =>
        Math.Abs(z) >= Math.Abs(x) ? (z < 0 ? 0 : 2) : (x > 0 ? 1 : 3);

    /// <summary>The quarter turn a player faces relative to the cabin's yaw.</summary>
    internal static int FacingTurn(float playerYaw, float cabinYaw) =>
        GameMath.Mod((int)Math.Round((playerYaw - cabinYaw) / (Math.PI / 2)), 4);
}
