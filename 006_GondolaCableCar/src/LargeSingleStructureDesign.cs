/*
 * Holds the fixed build recipes, wheel positions and footprint sizes for four large structures:
 * roofed station, entry, tower and high tower. One private builder produces a design per kind for
 * one combination of revision flags. Each combination is cached in a static read-only list. For
 * maps a saved revision number and kind to one of those lists and then picks the kind's entry by
 * position. The pit and excavation helpers describe the cells dug out under a station, relative to
 * its centre.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using ProtoBuf;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Client;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Common.CommandAbbr;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

/// <summary>Build step recipes for the large station, entry and tower structures, per saved revision.</summary>
internal sealed record LargeSingleStructureDesign(LargeSingleStructureKind Kind, string Code, int Width, int Length, int Height, double CableHeight, int HeadingCount, IReadOnlyList<LargeBuildStep> Steps, IReadOnlyList<Vec3d> Wheels)
{
    /// <summary>
    /// Offset of the controller block relative to the structure origin; the tower and high tower
    /// kinds both fall through to (-6, 0, -3).
    /// </summary>
    internal (int X, int Y, int Z) ControllerCell => Kind switch { LargeSingleStructureKind.RoofedStation => (-8, 0, -10), LargeSingleStructureKind.Entry => (-6, 0, -2), _ => (-6, 0, -3) };
    /// <summary>
    /// Arms are tried in order. Revision 1 gives an entry the BeforeHouseRework set, and revision 3
    /// gives it All. Revision 4 gives a tower All, and -1 or any unknown revision gives All for
    /// every kind. The index relies on the kind's integer value matching the array order built in
    /// Build: station, entry, tower, high tower.
    /// </summary>
    internal static LargeSingleStructureDesign For(LargeSingleStructureKind kind, int revision = -1) => (revision switch
    {
        0 => Legacy,
        1 when kind == LargeSingleStructureKind.RoofedStation => PreviousStation,
        1 when kind is LargeSingleStructureKind.Tower or LargeSingleStructureKind.HighTower => Previous,
        2 when kind == LargeSingleStructureKind.RoofedStation => StationRevision2,
        _ when (revision == 3 && kind == LargeSingleStructureKind.RoofedStation) || (revision == 1 && kind == LargeSingleStructureKind.Entry) || (revision == 2 && kind is LargeSingleStructureKind.Tower or LargeSingleStructureKind.HighTower) => BeforeHouseRework,
        3 when kind is LargeSingleStructureKind.Tower or LargeSingleStructureKind.HighTower => BeforeTowerAccess,
        _ when (revision == 4 && kind == LargeSingleStructureKind.RoofedStation) || (revision == 2 && kind == LargeSingleStructureKind.Entry) => BeforeSplitRoofs,
        _ => All
    })[(int)kind];
    /// <summary>
    /// Mortar is stored as a separate ingredient, so it is counted here. For example, a current
    /// station has 6 foundation steps of 30 stone plus 30 mortar, giving Total(Mortar) = 180.
    /// </summary>
    internal int Total(LargeBuildMaterial material) => Steps.Sum(s => s.Ingredients.Where(i => i.Material == material).Sum(i => i.Quantity));
    /// <summary>
    /// Yields 9 × 5 × 17 = 765 cells, with y as the outermost loop.
    /// </summary>
    internal static IEnumerable<(int X, int Y, int Z)> StationPit()
    { for (int y = -4; y <= 0; y++) for (int z = -8; z <= 8; z++) for (int x = -4; x <= 4; x++) yield return (x, y, z); }
    /// <summary>
    /// Same bounds as StationPit, checked without enumerating.
    /// </summary>
    internal static bool InStationPit(int x, int y, int z) => x is >= -4 and <= 4 && y is >= -4 and <= 0 && z is >= -8 and <= 8;
    internal static IEnumerable<(int X, int Y, int Z)> StationExcavation(int revision = -1)
    {
        foreach (var pit in StationPit()) yield return pit;
        // Revision 0 stations dig only the pit, with no foundation holes.
        if (revision == 0) yield break;
        // Adds a 3×3×3 block (y -3 to -1) around each of the six foundation centres. At x = ±7
        // these lie outside the pit's x range of ±4, so none of the 162 cells repeat a pit cell.
        foreach (var centre in Foundations) for (int y = -3; y < 0; y++) for (int z = centre.Z - 1; z <= centre.Z + 1; z++) for (int x = centre.X - 1; x <= centre.X + 1; x++) yield return (x, y, z);
    }
    /// <summary>
    /// Must stay consistent with StationExcavation; the &amp;&amp; binds tighter than ||, so the
    /// foundation test applies only when revision is not 0.
    /// </summary>
    internal static bool InStationExcavation(int x, int y, int z, int revision = -1) => InStationPit(x, y, z) || revision != 0 && y is >= -3 and < 0 && Foundations.Any(f => Math.Abs(x - f.X) <= 1 && Math.Abs(z - f.Z) <= 1);
    internal const int EntrySnapDistance = 15;
    internal const int LegacyEntrySnapDistance = 16;

    /// <summary>
    /// Each list holds four designs in Build's order. They are built once, when the type is first
    /// touched.
    /// </summary>
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> All = Array.AsReadOnly(Build(splitRoofs: true));
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> BeforeSplitRoofs = Array.AsReadOnly(Build());
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> Legacy = Array.AsReadOnly(Build(legacy: true));
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> Previous = Array.AsReadOnly(Build(previous: true));
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> PreviousStation = Array.AsReadOnly(Build(stationPrevious: true));
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> StationRevision2 = Array.AsReadOnly(Build(stationRevision2: true));
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> BeforeHouseRework = Array.AsReadOnly(Build(beforeHouseRework: true));
    /// <summary>
    /// Uses the same default flags as BeforeSplitRoofs, so both lists share identical content.
    /// </summary>
    internal static readonly IReadOnlyList<LargeSingleStructureDesign> BeforeTowerAccess = Array.AsReadOnly(Build());
    /// <summary>
    /// Twelve points at x = ±6, height 0.75, paired along z from -10 to 10 in steps of 4.
    /// </summary>
    internal static readonly IReadOnlyList<Vec3d> ControlSnaps = Array.AsReadOnly(new[] { new Vec3d(-6, .75, -10), new Vec3d(6, .75, -10), new Vec3d(-6, .75, 10), new Vec3d(6, .75, 10),
        new Vec3d(-6, .75, -6), new Vec3d(6, .75, -6), new Vec3d(-6, .75, -2), new Vec3d(6, .75, -2), new Vec3d(-6, .75, 2), new Vec3d(6, .75, 2), new Vec3d(-6, .75, 6), new Vec3d(6, .75, 6) });
    /// <summary>
    /// Two thin boxes, 0.125 high and 1.8 deep, on either side of the station between |x| 3.27 and
    /// 4.5.
    /// </summary>
    internal static readonly IReadOnlyList<Cuboidd> StationEntryBridges = Array.AsReadOnly(new[] { new Cuboidd(-4.5, .625, -.9, -3.27, .75, .9), new Cuboidd(3.27, .625, -.9, 4.5, .75, .9) });
    internal static readonly (int X, int Z)[] Foundations = { (-7, -10), (7, -10), (-7, 0), (7, 0), (-7, 10), (7, 10) };
    private static LargeSingleStructureDesign[] Build(bool legacy = false, bool previous = false, bool stationPrevious = false, bool stationRevision2 = false, bool beforeHouseRework = false, bool splitRoofs = false)
    {
        // Only the newest layouts (no flags, or just splitRoofs) are raised. This adds one block
        // to tower height and cable height and lifts the platform from 8 to 9.
        bool raised = !(legacy | previous | stationPrevious | stationRevision2 | beforeHouseRework);
        LargeSingleStructureDesign Tower(bool high)
        {
            var steps = new List<LargeBuildStep>();
            // A high tower has four bracing and ladder stages, a normal one three.
            int stages = high ? 4 : 3;
            Add(steps, "post", 4, LargeBuildMaterial.DebarkedLog, high ? 36 : 24);
            if (legacy)
            {
                // Legacy towers alternate bracing and ladder per stage, with a single unsided
                // code.
                for (int i = 0; i < stages; i++) { steps.Add(Step($"bracing-{i}", LargeBuildMaterial.DebarkedLog, 8)); steps.Add(Step($"ladder-{i}", LargeBuildMaterial.WoodenLadder, high ? 9 : 8)); }
            }
            else
            {
                // All left-side stages come before all right-side ones. With previous set, each
                // stage lists its ladder before its bracing.
                foreach (string side in new[] { "left", "right" }) for (int i = 0; i < stages; i++)
                    {
                        var bracing = Step($"bracing-{side}-{i}", LargeBuildMaterial.DebarkedLog, 8);
                        var ladder = Step($"ladder-{side}-{i}", LargeBuildMaterial.WoodenLadder, high ? 9 : 8);
                        steps.Add(previous ? ladder : bracing);
                        steps.Add(previous ? bracing : ladder);
                    }
            }
            // The lighter 6-log cross-frame applies only to the stationPrevious, stationRevision2
            // and beforeHouseRework sets.
            Add(steps, "cross-frame", 2, LargeBuildMaterial.DebarkedLog, legacy || previous || raised ? 14 : 6);
            if (!legacy) { Add(steps, "upper-frame", 2, LargeBuildMaterial.DebarkedLog, previous ? 14 : 6); Add(steps, "bearing-frame", 2, LargeBuildMaterial.DebarkedLog, previous ? 8 : 4); }
            // Codes ending in "-0" match the prefix-index naming that Add produces.
            steps.Add(Step("roller-mount-0", legacy || previous ? LargeBuildMaterial.IronRod : LargeBuildMaterial.EngineeredMetalFitting, 2));
            steps.Add(Step("wheel-0", LargeBuildMaterial.Wheel, 1));
            // Width is 13 for legacy and 15 otherwise, with a length of 7. For example, a raised
            // high tower is 37 tall with its cable and single wheel at 35.75. A current high tower
            // has 28 steps: 4 posts, 16 stage steps, 6 frame steps, a mount and a wheel.
            return new(high ? LargeSingleStructureKind.HighTower : LargeSingleStructureKind.Tower, high ? "large-single-high-tower" : "large-single-tower", legacy ? 13 : EntrySnapDistance, 7, (high ? 36 : 24) + (raised ? 1 : 0), (high ? 34.75 : 22.75) + (raised ? 1 : 0), 8, Array.AsReadOnly(steps.ToArray()), Array.AsReadOnly(new[] { new Vec3d(0, (high ? 34.75 : 22.75) + (raised ? 1 : 0), 0) }));
        }
        double platformY = raised ? 9 : 8;
        var roofed = new List<LargeBuildStep>();
        bool oldRoof = legacy || previous;
        // Foundation steps carry mortar equal to their stone.
        Add(roofed, "foundation", 6, LargeBuildMaterial.Stone, oldRoof ? 24 : 30, true);
        Add(roofed, "platform", oldRoof || stationPrevious ? 6 : 8, LargeBuildMaterial.Floor, 24);
        Add(roofed, oldRoof ? "post-pair" : "post", oldRoof ? 6 : 12, LargeBuildMaterial.DebarkedLog, oldRoof ? 18 : 8);
        Add(roofed, "cross-frame", 6, LargeBuildMaterial.DebarkedLog, oldRoof ? 10 : 14);
        Add(roofed, "longitudinal-frame", 2, LargeBuildMaterial.DebarkedLog, oldRoof ? LegacyEntrySnapDistance : 30);
        // Split roofs replace 6 roof steps with 12, six per side, each needing 128 boards.
        if (splitRoofs)
            foreach (string side in new[] { "left", "right" })
                Add(roofed, $"roof-{side}", 6, LargeBuildMaterial.Board, 128);
        else
            Add(roofed, "roof", 6, oldRoof ? LargeBuildMaterial.Board : LargeBuildMaterial.EngineeredRoofing, 24);
        // Rail count is 4 (old or stationPrevious), 8 (revision 2) or 6, and quantity is 12 only
        // for stationPrevious.
        Add(roofed, "safety-rail", oldRoof || stationPrevious ? 4 : stationRevision2 ? 8 : 6, oldRoof ? LargeBuildMaterial.IronFence : LargeBuildMaterial.WrittenSteelProfile, oldRoof ? 8 : stationPrevious ? 12 : 8);
        Add(roofed, "roller-mount", 3, LargeBuildMaterial.IronRod, 2);
        Add(roofed, "wheel", 3, LargeBuildMaterial.Wheel, 1);
        var entry = new List<LargeBuildStep>();
        // Unlike the station's oldRoof, the older entry layout also covers stationPrevious.
        bool oldEntry = legacy || previous || stationPrevious;
        Add(entry, oldEntry ? "post-pair" : "post", oldEntry ? 2 : 4, LargeBuildMaterial.DebarkedLog, oldEntry ? 18 : 9);
        Add(entry, "cross-frame", 2, LargeBuildMaterial.DebarkedLog, 10);
        if (!oldEntry) Add(entry, "longitudinal-frame", 1, LargeBuildMaterial.DebarkedLog, 8);
        if (splitRoofs)
            foreach (string side in new[] { "left", "right" })
                Add(entry, $"roof-{side}", 2, LargeBuildMaterial.Board, 64);
        else
            Add(entry, "roof", 2, oldEntry ? LargeBuildMaterial.Board : LargeBuildMaterial.EngineeredRoofing, 12);
        entry.Add(Step("roller-mount-0", LargeBuildMaterial.IronRod, 2));
        entry.Add(Step("wheel-0", LargeBuildMaterial.Wheel, 1));
        // The station is 17 by 25 by 12 with wheels at z -10, 0 and 10 on the platform height. The
        // entry is 13 by 5 by 12 with one central wheel.
        return new[] { new LargeSingleStructureDesign(LargeSingleStructureKind.RoofedStation, "large-single-roofed-station", 17, 25, 12, platformY, 4, Array.AsReadOnly(roofed.ToArray()), Array.AsReadOnly(new[] { new Vec3d(0, platformY, -10), new Vec3d(0, platformY, 0), new Vec3d(0, platformY, 10) })), new LargeSingleStructureDesign(LargeSingleStructureKind.Entry, "large-single-entry", 13, 5, 12, platformY, 4, Array.AsReadOnly(entry.ToArray()), Array.AsReadOnly(new[] { new Vec3d(0, platformY, 0) })), Tower(false), Tower(true) };
    }
    /// <summary>
    /// With mortar set, mortar is added as a second ingredient in the same quantity.
    /// </summary>
    internal static LargeBuildStep Step(string code, LargeBuildMaterial material, int quantity, bool mortar = false) => new(code, Array.AsReadOnly(mortar ? new[] { new LargeBuildIngredient(material, quantity), new LargeBuildIngredient(LargeBuildMaterial.Mortar, quantity) } : new[] { new LargeBuildIngredient(material, quantity) }));
    /// <summary>
    /// Codes run prefix-0 to prefix-(count-1); a count of zero adds nothing.
    /// </summary>
    internal static void Add(List<LargeBuildStep> steps, string prefix, int count, LargeBuildMaterial material, int quantity, bool mortar = false) { for (int i = 0; i < count; i++) steps.Add(Step(prefix + "-" + i, material, quantity, mortar)); }
}
