/*
 * Derives revision 9 of the huge cabin's construction from the previous profile by swapping in new
 * material counts for a fixed set of stage codes and leaving every other stage as it was. The two
 * attic gable wall stages are lifted out of their old place and reinserted directly after the
 * "rail-upper-end" stage, and the "roof-bindings" stage is dropped. Every override code must
 * already exist in the previous stages, so the result never gains a stage that the previous
 * profile lacked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Vintagestory.API.Common;

namespace GondolaCableCar;

internal static class CabinHugeBuildRevision9
{
    /// <summary>
    /// Stamped into the returned construction as its revision number.
    /// </summary>
    internal const int Revision = 9;

    internal static CabinConstructionProfile Profile(CabinConstructionProfile previous)
    {
        // Keys compare ordinally, and Dictionary.Add throws on a repeated code, so each stage can
        // be overridden only once.
        var overrides = new Dictionary<string, ConstructionStage>(StringComparer.Ordinal);
        // Each override lists the stage's own material at the given count first, then any extra
        // ingredients such as iron rods, and passes null as the final stage argument.
        void Add(string code, ConstructionMaterial material, int count, ConstructionIngredient[] extra) =>
            overrides.Add(code, new ConstructionStage(code, material, new[] { new ConstructionIngredient(material, count, ConstructionMetals.Iron) }.Concat(extra), null));
        // Each side gets three lower window frames plus six single stages, nine overrides per side
        // and eighteen in all.
        foreach (var side in new[] { "left", "right" })
        {
            for (var index = 0; index < 3; index++) Add($"frame-window-lower-{side}-{index}", ConstructionMaterial.DebarkedLogs, 4, Array.Empty<ConstructionIngredient>());
            Add("frame-deck-upper-" + side, ConstructionMaterial.DebarkedLogs, 8, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron) });
            Add("frame-deck-attic-" + side, ConstructionMaterial.DebarkedLogs, 6, Array.Empty<ConstructionIngredient>());
            Add("frame-attic-" + side, ConstructionMaterial.DebarkedLogs, 6, Array.Empty<ConstructionIngredient>());
            Add("floor-attic-" + side + "-0", ConstructionMaterial.Boards, 50, Array.Empty<ConstructionIngredient>());
            Add("floor-attic-" + side + "-1", ConstructionMaterial.Boards, 30, Array.Empty<ConstructionIngredient>());
            Add("rail-upper-" + side, ConstructionMaterial.WoodenFence, 3, Array.Empty<ConstructionIngredient>());
        }
        Add("frame-window-lower-end", ConstructionMaterial.DebarkedLogs, 8, Array.Empty<ConstructionIngredient>());
        Add("frame-fore-partition", ConstructionMaterial.DebarkedLogs, 8, Array.Empty<ConstructionIngredient>());
        Add("frame-deck-upper-front", ConstructionMaterial.DebarkedLogs, 6, Array.Empty<ConstructionIngredient>());
        Add("frame-deck-upper-rear", ConstructionMaterial.DebarkedLogs, 6, Array.Empty<ConstructionIngredient>());
        Add("frame-window-upper-end", ConstructionMaterial.DebarkedLogs, 8, Array.Empty<ConstructionIngredient>());
        Add("frame-captain", ConstructionMaterial.DebarkedLogs, 8, Array.Empty<ConstructionIngredient>());
        Add("frame-rear-partition", ConstructionMaterial.DebarkedLogs, 8, Array.Empty<ConstructionIngredient>());
        Add("frame-deck-attic-front", ConstructionMaterial.DebarkedLogs, 6, Array.Empty<ConstructionIngredient>());
        Add("rail-upper-end", ConstructionMaterial.WoodenFence, 7, Array.Empty<ConstructionIngredient>());
        Add("roof-frame-front", ConstructionMaterial.DebarkedLogs, 6, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        Add("roof-frame-rear", ConstructionMaterial.DebarkedLogs, 6, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron) });
        // Panels 0 to 6 take 24 boards and panel 7 takes 14, so the roof needs 7 × 24 + 14 = 182
        // boards.
        for (var panel = 0; panel < 8; panel++) Add("roof-panel-" + panel, ConstructionMaterial.Boards, panel == 7 ? 14 : 24, Array.Empty<ConstructionIngredient>());

        var old = previous.Construction;
        // Any override code that is absent from the previous stages aborts with
        // InvalidOperationException instead of being silently ignored.
        if (overrides.Keys.Except(old.Stages.Select(s => s.Code), StringComparer.Ordinal).Any()) throw new InvalidOperationException("Unknown rc.67 Huge recipe key.");
        // Both walls are captured in their previous relative order so the loop below can move them
        // as a pair.
        var gable = old.Stages.Where(s => s.Code is "wall-attic-front" or "wall-attic-rear").ToArray();
        var stages = new List<ConstructionStage>();
        foreach (var stage in old.Stages)
        {
            // The gable walls are skipped at their old position and re-added below, while
            // roof-bindings is removed outright.
            if (stage.Code is "wall-attic-front" or "wall-attic-rear" or "roof-bindings") continue;
            // Stage order follows the previous profile, and a code without an override keeps its
            // existing stage object.
            stages.Add(overrides.GetValueOrDefault(stage.Code) ?? stage);
            // The guard above guarantees that rail-upper-end exists, so the gable walls always
            // land right after it.
            if (stage.Code == "rail-upper-end") stages.AddRange(gable);
        }
        // Only Construction is replaced: the code, size flags, recipe and kit material carry over,
        // while the flag true, Revision and the Cabin output are set here.
        return previous with
        {
            Construction = new(
                old.Code,
                old.Small,
                old.Ceiling,
                old.Recipe,
                old.KitMaterial,
                stages,
                true,
                Revision,
                ConstructionOutput.Cabin)
        };
    }
}
