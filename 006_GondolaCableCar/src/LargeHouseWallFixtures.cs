/*
 * Maps large-house wall-fixture cells to placement data: whether a fixture may mount there, its
 * rotation, a unique index, deck, height, Z and empty selection box. Every query checks in the
 * same priority order: the two rack cells, then light mounts (delegated to LargeHouseLightMounts),
 * then legacy wall cells on decks 3–4 at Z ±3. Cells() yields the legacy cells, then light mounts,
 * then both racks.
 */
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class LargeHouseWallFixtures
{
  internal static readonly LargeHouseCell RackCell = new(6, 500, 500);
  internal static readonly LargeHouseCell InteriorRackCell = new(6, 501, 500);
  internal static bool RackMount(LargeHouseCell cell)
    => cell == RackCell || cell == InteriorRackCell;
  internal static double RackX(LargeHouseCell cell)
    => cell == InteriorRackCell ? -2.6875 : 4.8125;
  /// <summary>
  /// Legacy cells: on Z -3, X is -5, -2, 2 or 5; on Z +3, only -5 or 2. That gives six per deck,
  /// twelve in all, matching Cells().
  /// </summary>
  internal static bool LegacyMount(LargeHouseCell cell)
    => cell.Deck is >= 3 and <= 4 && Math.Abs((long)cell.Z) == 3 && (cell.Z < 0
    ? cell.X is -5 or -2 or 2 or 5 : cell.Z > 0 && cell.X is -5 or 2);
  internal static bool CanMount(LargeHouseCell cell)
    => RackMount(cell) || LegacyMount(cell) || LargeHouseLightMounts.IsMount(cell);
  internal static int Rotation(LargeHouseCell cell)
    => RackMount(cell) ? 3 : LargeHouseLightMounts.IsMount(cell)
    ? LargeHouseLightMounts.Get(cell).Turn : cell.Z < 0 ? 0 : 2;
  /// <summary>
  /// Racks map to 31000 + (X - 500), so 31000 and 31001. Legacy example: deck 4, X 2, Z 3 gives
  /// 4096 + 24 + 14 + 1 = 4135.
  /// </summary>
  internal static int Index(LargeHouseCell cell)
    => RackMount(cell) ? 31000 + cell.X - 500 : LargeHouseLightMounts.IsMount(cell)
    ? 30000 + cell.X - 500 : 4096 + (cell.Deck - 3) * 24
    + (cell.X + 5) * 2 + (cell.Z > 0 ? 1 : 0);
  internal static IEnumerable<LargeHouseCell> Cells()
  {
    for (int deck = 3; deck < 5; ++deck)
      foreach (int x in new[] { -5, -2, 2, 5 })
      {
        yield return new LargeHouseCell(deck, x, -3);
        if (x is -5 or 2) yield return new LargeHouseCell(deck, x, 3);
      }
    foreach (var cell in LargeHouseLightMounts.Cells()) yield return cell;
    yield return RackCell;
    yield return InteriorRackCell;
  }
  internal static double Z(LargeHouseCell cell)
    => RackMount(cell) ? 0.0 : LargeHouseLightMounts.IsMount(cell)
    ? LargeHouseLightMounts.Get(cell).Z : LegacyMount(cell)
    ? Math.Sign(cell.Z) * 2.75 : LargeHouseLayout.Z(cell);
  internal static int Deck(LargeHouseCell cell)
    => RackMount(cell) ? 1 : LargeHouseLightMounts.IsMount(cell)
    ? LargeHouseLightMounts.Get(cell).Deck : LegacyMount(cell)
    ? cell.Deck - 3 : cell.Deck;
  internal static double Floor(LargeHouseCell cell)
  {
    if (RackMount(cell)) return cell == InteriorRackCell ? 4.705 : 4.58;
    if (LargeHouseLightMounts.IsMount(cell)) return LargeHouseLightMounts.Get(cell).Y;
    // Legacy deck 4 → deck 1 → 3.5 + 1.75 = 5.25.
    return (Deck(cell) == 0 ? 0.0 : Deck(cell) == 1 ? 3.5 : 6.5)
      + (LegacyMount(cell) ? 1.75 : 0.0);
  }
  internal static Cuboidd EmptyBox(LargeHouseCell cell)
  {
    if (LargeHouseLightMounts.IsMount(cell))
      return LargeHouseLightMounts.EmptyBox(cell);
    if (RackMount(cell))
      return LargeHousePicking.Transform(LargeToolRackFurniture.BodyBox,
        cell, Rotation(cell));
    // A 0.75-wide, 0.125-thick slab at Z ±3.1875. For example, legacy deck 3, Z -3 spans Y
    // 1.8125–2.625 and Z -3.25 to -3.125.
    double floor = Floor(cell), z = Math.Sign(cell.Z) * 3.1875;
    return new Cuboidd(cell.X - .375, floor + .0625,
      z - .0625, cell.X + .375, floor + .875, z + .0625);
  }
}
