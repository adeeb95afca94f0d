/*
 * Caches collision maps built from shape assets, keyed by structure kind, heading and mounting,
 * with all cache access under one lock. Heading counts eighth-turns (0 to 7) and is split into a
 * quarter-turn rotation plus a -45 degree offset for odd headings. Also derives shape names and
 * kit codes, the blocks beneath the origin layer that need support, the cells to clear on removal,
 * and ladder cells. Clear empties both caches.
 */
using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal static class SmallStructureAssets
{
    private static readonly object Sync = new();
    /// <summary>
    /// Key is (kind, heading, ceiling). The value maps cell offsets from the origin to that cell's
    /// boxes.
    /// </summary>
    private static readonly Dictionary<(SmallStructureKind Kind, int Heading, bool Ceiling), Dictionary<CollisionCell, Cuboidf[]>> maps = [];
    /// <summary>
    /// Keyed by heading plus 8 for single towers, so keys run 0 to 15.
    /// </summary>
    private static readonly Dictionary<int, HashSet<CollisionCell>> ladderCells = [];
    internal static string KitCode(SmallStructureRecord structure) => "kit-" + ShapeName(structure.Kind, structure.CeilingMounted);
    /// <summary>
    /// Unknown kinds fall back to the generic ceiling support when ceiling-mounted, and throw
    /// otherwise.
    /// </summary>
    internal static string ShapeName(SmallStructureKind kind, bool ceiling = false) => ceiling ? kind switch
    {
        SmallStructureKind.Station => "small-ceiling-station",
        SmallStructureKind.Turnaround => "small-ceiling-turnaround",
        SmallStructureKind.SingleTower => "small-ceiling-single-support",
        _ => "small-ceiling-support"
    } : kind switch
    {
        SmallStructureKind.Station => "small-station",
        SmallStructureKind.Entry => "small-entry",
        SmallStructureKind.DoubleTower => "small-double-tower",
        SmallStructureKind.SingleTower => "small-single-tower",
        SmallStructureKind.Turnaround => "small-turnaround",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };
    internal static bool TryGetMap(ICoreAPI api, SmallStructureKind kind, int heading, out Dictionary<CollisionCell, Cuboidf[]>? map, bool ceiling = false)
    {
        map = null;
        // Invalid input is rejected before taking the lock.
        if (!Enum.IsDefined(kind) || heading < 0 || heading > 7) return false;
        lock (Sync)
        {
            if (maps.TryGetValue((kind, heading, ceiling), out map)) return true;
            Shape? authored = Shape.TryGet(api, new AssetLocation("gondolacablecar", $"shapes/block/{ShapeName(kind, ceiling)}.json"));
            // A missing asset is not cached, so it is retried on the next call.
            if (authored is null) return false;
            map = BuildMap(authored.Elements, heading);
            // A ceiling single tower drops every cell below the origin layer (Y < 0).
            if (ceiling && kind == SmallStructureKind.SingleTower)
                foreach (CollisionCell key in map.Keys.Where(c => c.Y < 0).ToArray())
                    map.Remove(key);
            maps.Add((kind, heading, ceiling), map);
            return true;
        }
    }
    /// <summary>
    /// Yields the block under each origin-layer cell whose box reaches the cell floor (Y1 within
    /// 0.00001), only for ground-mounted entries.
    /// </summary>
    internal static IEnumerable<BlockPos> EntryFoundation(ICoreAPI api, SmallStructureRecord structure)
    {
        if (structure.Kind != SmallStructureKind.Entry || structure.CeilingMounted ||
            !TryGetMap(api, structure.Kind, structure.Heading, out Dictionary<CollisionCell, Cuboidf[]>? map)) yield break;
        if (map is null) yield break;
        foreach (var cell in map)
            if (cell.Key.Y == 0 && Array.Exists(cell.Value, box => box.Y1 <= 0.00001f))
                yield return new BlockPos(structure.X + cell.Key.X, structure.Y - 1, structure.Z + cell.Key.Z, structure.Dimension);
    }
    /// <summary>
    /// Same test as EntryFoundation, applied to any ground-mounted kind.
    /// </summary>
    internal static IEnumerable<BlockPos> GroundBearings(ICoreAPI api, SmallStructureRecord structure)
    {
        if (structure.CeilingMounted || !TryGetMap(api, structure.Kind, structure.Heading, out Dictionary<CollisionCell, Cuboidf[]>? map)) yield break;
        if (map is null) yield break;
        foreach (var cell in map)
            if (cell.Key.Y == 0 && Array.Exists(cell.Value, box => box.Y1 <= 0.00001f))
                yield return new BlockPos(structure.X + cell.Key.X, structure.Y - 1, structure.Z + cell.Key.Z, structure.Dimension);
    }
    /// <summary>
    /// Heading 5 becomes quarter-turn 2 with a -45 offset; heading 4 becomes quarter-turn 2 with no
    /// offset.
    /// </summary>
    internal static Dictionary<CollisionCell, Cuboidf[]> BuildMap(ShapeElement[] elements, int heading) =>
        LargeStructureCollision.BuildShapeCollisionMap(elements, heading / 2, heading % 2 == 0 ? 0 : -45);

    /// <summary>
    /// Returns the current cells, extended with cells from the other shape assets named below,
    /// deduplicated. Missing assets add nothing.
    /// </summary>
    internal static IEnumerable<CollisionCell> RemovalCells(ICoreAPI api, SmallStructureKind kind, int heading,
        IEnumerable<CollisionCell> current, bool ceiling = false)
    {
        if (ceiling)
        {
            if (kind != SmallStructureKind.SingleTower) return current;
            Shape? ceilingOld = Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/towerceilinglarge.json"));
            Shape? normalOld = Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/small-ceiling-single-support.json"));
            return current.Concat(ceilingOld is null ? [] : BuildMap(ceilingOld.Elements, heading).Keys)
                .Concat(normalOld is null ? [] : BuildMap(normalOld.Elements, heading).Keys).Distinct().ToArray();
        }
        if (kind is SmallStructureKind.DoubleTower or SmallStructureKind.SingleTower)
        {
            Shape? old = Shape.TryGet(api, new AssetLocation("gondolacablecar", $"shapes/block/{ShapeName(kind)}-legacy060.json"));
            return current.Concat(old is null ? [] : BuildMap(old.Elements, heading).Keys).Distinct().ToArray();
        }
        if (kind == SmallStructureKind.Station)
        {
            // A station adds one cell a layer above the origin at its power offset.
            CollisionCell power = SmallStationControl.PowerOffset(heading);
            return current.Append(new CollisionCell(power.X, 1, power.Z));
        }
        if (kind != SmallStructureKind.Turnaround) return current;
        Shape? legacyBench = Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/small-turnaround-legacy.json"));
        Shape? original = Shape.TryGet(api, new AssetLocation("gondolacablecar", "shapes/block/small-turnaround-legacy058.json"));
        return current.Concat(legacyBench is null ? [] : BuildMap(legacyBench.Elements, heading).Keys)
            .Concat(original is null ? [] : BuildMap(original.Elements, heading).Keys).Distinct().ToArray();
    }
    internal static bool LadderCell(SmallStructureRecord structure, BlockPos pos)
    {
        if (structure.CeilingMounted || structure.Kind is not (SmallStructureKind.DoubleTower or SmallStructureKind.SingleTower)) return false;
        // Ladders span ten layers starting at the origin layer.
        if (pos.Y < structure.Y || pos.Y >= structure.Y + 10) return false;
        lock (Sync)
        {
            int ladder = structure.Heading + (structure.Kind == SmallStructureKind.SingleTower ? 8 : 0);
            if (!ladderCells.TryGetValue(ladder, out HashSet<CollisionCell>? cells))
            {
                cells = [];
                var layout = new SmallStructureRecord { Heading = structure.Heading };
                // Samples 13 points across local X from -0.315 to 0.315 (0.0525 × 12 = 0.63), at
                // local Z of ±0.46, and floors each into a cell. Y is fixed at 0, so every layer
                // shares the same cells.
                for (int step = 0; step <= 12; step++)
                {
                    Vec3d world = SmallStructureGeometry.LocalToWorld(layout,
                        -0.315 + step * 0.0525, 0,
                        structure.Kind == SmallStructureKind.SingleTower ? 0.46 : -0.46);
                    cells.Add(new CollisionCell((int)Math.Floor(world.X), 0, (int)Math.Floor(world.Z)));
                }
                ladderCells.Add(ladder, cells);
            }
            // Only the X and Z offsets are compared; height was already range-checked above.
            return cells.Contains(new CollisionCell(pos.X - structure.X, 0, pos.Z - structure.Z));
        }
    }
    internal static void Clear()
    {
        lock (Sync) { maps.Clear(); ladderCells.Clear(); }
    }
}
