/*
 * Builds revised stage lists for the huge cabin's construction profile, one static class per
 * revision number. Each Profile method takes an earlier CabinConstructionProfile and returns a
 * copy whose Construction carries a new stage list and that revision's number. The copy keeps the
 * code, size flags, recipe and kit material, and other profile fields come over through a with
 * expression. Revisions 8 and 10 re-cost stages through dictionaries keyed by stage code, while 11
 * and 12 mainly reorder stages. Revision 12 takes its order from one profile and its stage
 * contents from another, and revision 10 also supplies a cached, retextured clone of a cabin
 * shape.
 */
namespace GondolaCableCar;

using System;
using System.Collections.Generic;
using System.Numerics;
using System.Linq;
using System.Text.Json;
using System.Collections.Concurrent;
using ProtoBuf;
using HarmonyLib;
using System.Runtime.CompilerServices;

using Vintagestory.API;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Config;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

internal static class CabinHugeBuildRevision10
{
    internal const int Revision = 10;
    /// <summary>
    /// Maps each source shape to its edited clone, so repeated calls with the same shape return the
    /// same clone. The weak keys let an entry go once the source shape is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<Shape, Shape> Sources = new();

    /// <summary>
    /// Re-costs stages from the overrides, merges all grip stages into one and moves the control
    /// and attic enclosure stages to new anchors. Codes placed by name must exist exactly once in
    /// the previous list, since Stage falls back to Single.
    /// </summary>
    internal static CabinConstructionProfile Profile(CabinConstructionProfile previous)
    {
        var old = previous.Construction;
        var overrides = new Dictionary<string, ConstructionStage>(StringComparer.Ordinal);
        // Registers a stage whose first ingredient is count of the material tagged Iron, followed
        // by the extras. Dictionary.Add throws on a repeated code, so each code may be registered
        // once.
        void Base(string code, ConstructionMaterial material, int count, params ConstructionIngredient[] extra)
            => overrides.Add(code, new ConstructionStage(code, material, new[] { new ConstructionIngredient(material, count, ConstructionMetals.Iron) }.Concat(extra)));
        Base("frame-base", ConstructionMaterial.Rod, 8);
        // Sixteen posts, frame-post-lower-0 to 7 and frame-post-upper-0 to 7, each costing four
        // debarked logs plus one iron rod.
        foreach (var deck in new[] { "lower", "upper" })
        for (int post = 0; post < 8; post++)
        {
            Base($"frame-post-{deck}-{post}", ConstructionMaterial.DebarkedLogs, 4, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        }
        Base("door-balcony-lower", ConstructionMaterial.Boards, 6, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        foreach (var side in new[] { "left", "right" })
        {
            Base($"frame-deck-upper-{side}", ConstructionMaterial.DebarkedLogs, 8, new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron));
            Base($"frame-window-upper-{side}-1", ConstructionMaterial.DebarkedLogs, 4, new ConstructionIngredient(ConstructionMaterial.Rod, 4, ConstructionMetals.Iron));
            Base($"frame-attic-{side}", ConstructionMaterial.DebarkedLogs, 6, new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron));
            Base($"roof-canopy-{side}", ConstructionMaterial.Boards, 18);
        }
        for (int row = 0; row < 2; row++)
        for (int column = 0; column < 2; column++)
        {
            Base($"door-entry-{row}-{column}", ConstructionMaterial.Boards, 6, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        }
        Base("door-captain", ConstructionMaterial.Boards, 8, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        Base("door-balcony-middle", ConstructionMaterial.Boards, 6, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        Base("ladder-attic", ConstructionMaterial.CabinLadder, 4);
        Base("ladder-terrace", ConstructionMaterial.CabinLadder, 4);
        Base("wall-attic-front", ConstructionMaterial.Boards, 32);
        Base("wall-attic-rear", ConstructionMaterial.Boards, 32);
        Base("door-hatch-attic", ConstructionMaterial.Boards, 2, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
        Base("door-hatch-terrace", ConstructionMaterial.Boards, 2, new ConstructionIngredient(ConstructionMaterial.IronIngot, 1, ConstructionMetals.Iron));
        Base("control-housing", ConstructionMaterial.Boards, 12, new ConstructionIngredient(ConstructionMaterial.Plate, 1, ConstructionMetals.Iron));
        Base("control", ConstructionMaterial.Rod, 1);
        for (int row = 0; row < 2; row++)
        for (int column = 0; column < 2; column++)
        {
            Base($"door-attic-{row}-{column}", ConstructionMaterial.Boards, 8, new ConstructionIngredient(ConstructionMaterial.Rod, 2, ConstructionMetals.Iron));
        }

        // Walks the old order once. Stages dropped by the skip test are re-added by name further
        // down, so if frame-captain or rail-upper-end is absent, the stages anchored to it
        // disappear entirely.
        var stages = new List<ConstructionStage>();
        foreach (var stage in old.Stages)
        {
            if (stage.Code is "control-housing" or "wall-attic-rear" or "control" or "wall-attic-front"
                or "roof-canopy-left" or "door-hatch-attic" or "roof-canopy-frame" or "roof-canopy-right" or "door-hatch-terrace")
            {
                continue;
            }
            // Attic glass stages are dropped with no replacement.
            if (stage.Code.StartsWith("glass-attic-", StringComparison.Ordinal))
            {
                continue;
            }
            if (stage.Code.StartsWith("grip-", StringComparison.Ordinal))
            {
                // Only the slot of grip-shoe-0 emits the merged stage, and the other grip stages
                // vanish. Without grip-shoe-0, no grip stage is produced.
                if (stage.Code != "grip-shoe-0")
                {
                    continue;
                }
                // Sums quantities per material and metals pair across every grip stage, then puts
                // rods first. OrderBy is stable, so other materials keep their first-seen order.
                // For example, Rod 2 Iron, Plate 1 Iron and Rod 3 Iron merge into Rod 5 Iron
                // followed by Plate 1 Iron.
                var allGrip = old.Stages
                    .Where(static s => s.Code.StartsWith("grip-", StringComparison.Ordinal))
                    .SelectMany(static s => s.Ingredients)
                    .GroupBy(static i => (i.Material, i.Metals))
                    .Select(static g => new ConstructionIngredient(g.Key.Material, g.Sum(i => i.Quantity), g.Key.Metals))
                    .OrderBy(static i => i.Material == ConstructionMaterial.Rod ? 0 : 1);
                stages.Add(new("grip", ConstructionMaterial.Rod, allGrip));
                continue;
            }
            // Uses the override when one exists; otherwise the old stage is kept unchanged.
            stages.Add(Stage(stage.Code));
            if (stage.Code == "frame-captain")
            {
                // The control housing and control stages follow directly after the captain frame.
                stages.Add(Stage("control-housing"));
                stages.Add(Stage("control"));
            }
            if (stage.Code == "rail-upper-end")
            {
                // The canopy, hatches and attic walls follow the upper end rail in this fixed
                // order. roof-canopy-frame has no override, so it comes from the old list as it
                // is.
                foreach (var enclosure in new[]
                {
                    "roof-canopy-frame", "roof-canopy-left", "roof-canopy-right",
                    "door-hatch-attic", "door-hatch-terrace", "wall-attic-rear", "wall-attic-front"
                }) stages.Add(Stage(enclosure));
            }
        }
        return previous with
        {
            Construction = new(old.Code, old.Small, old.Ceiling, old.Recipe, old.KitMaterial, stages, true, Revision, ConstructionOutput.Cabin)
        };

        // Single throws if the code is absent from the old stages or appears there twice.
        ConstructionStage Stage(string code)
            => overrides.GetValueOrDefault(code) ?? old.Stages.Single(s => s.Code == code);
    }

    /// <summary>
    /// On the first call for a shape, clones it and runs Mirror on each top-level element. Each
    /// element's own name becomes the root that decides which of its descendants change.
    /// </summary>
    internal static Shape Source(Shape source) => Sources.GetValue(source, static original =>
    {
        var clone = original.Clone();
        foreach (var element in clone.Elements)
        {
            Mirror(element, element.Name);
        }
        return clone;
    });

    /// <summary>
    /// Builds the same kind of stage as the Base helper in Profile: count of the material tagged
    /// Iron, then the extras.
    /// </summary>
    internal static ConstructionStage Stage(string code, ConstructionMaterial material, int count, params ConstructionIngredient[] extra)
        => new(code, material, new[] { new ConstructionIngredient(material, count, ConstructionMetals.Iron) }.Concat(extra));

    /// <summary>
    /// Turns metal faces to wood in elements under "Large attic ladder", except parts named as
    /// backing. Under a root starting with "Large attic side ", elements starting with "Attic
    /// access wooden panel" have glass faces turned to wood.
    /// </summary>
    internal static void Mirror(ShapeElement element, string root)
    {
        bool attic = root == "Large attic ladder" && !element.Name.Contains("backing", StringComparison.Ordinal);
        bool hatch = root.StartsWith("Large attic side ", StringComparison.Ordinal)
            && element.Name.StartsWith("Attic access wooden panel", StringComparison.Ordinal);
        if (element.FacesResolved is not null && (attic || hatch))
        {
            // Replaces the face array with a new array of CopyFace results before any edit, so
            // changes land on those returned faces rather than on the entries of the old array.
            // Null slots stay null.
            element.FacesResolved = element.FacesResolved.Select(static f => f is null ? null : CabinSmallAssembly.CopyFace(f)).ToArray();
            for (int i = 0; i < element.FacesResolved.Length; i++)
            {
                var f = element.FacesResolved[i];
                if (f is null) continue;
                // TrimStart lets the texture code match with or without its leading '#'.
                if (hatch && f.Texture.TrimStart('#') == "glass") f.Texture = "#wood";
                if (attic && f.Texture.TrimStart('#') == "metal")
                {
                    f.Texture = "#wood";
                    // Rungs get role 2 and other ladder parts role 1, while faces 0 to 3 map to 1
                    // and later faces to 2; a match rotates the texture 90 degrees. A rung's face
                    // 4 gives 2 == 2, so it rotates 90, while a rung's face 0 gives 0.
                    int role = element.Name.Contains("rung", StringComparison.Ordinal) ? 2 : 1;
                    f.Rotation = role == (i <= 3 ? 1 : 2) ? 90 : 0;
                }
            }
        }
        // Children inherit the top-level root, so matching depends on the top ancestor's name.
        // Null children count as none.
        foreach (var child in element.Children ?? Array.Empty<ShapeElement>()) Mirror(child, root);
    }
}

internal static class CabinHugeBuildRevision11
{
    internal const int Revision = 11;

    /// <summary>
    /// Moves the middle balcony door, its glass and the lower end rail to the end, in that order.
    /// It also re-costs the terrace hatch as two boards plus one iron rod, so each moved code must
    /// appear exactly once or Single throws.
    /// </summary>
    internal static CabinConstructionProfile Profile(CabinConstructionProfile previous)
    {
        var old = previous.Construction;
        var late = new[] { "door-balcony-middle", "glass-door-balcony-middle", "rail-lower-end" };
        // The query is deferred, so filtering, lookups and any Single failure happen when the
        // stage sequence is enumerated, not on this line.
        var stages = old.Stages
            .Where(s => !late.Contains(s.Code))
            .Select(s => s.Code == "door-hatch-terrace"
                ? new ConstructionStage(s.Code, ConstructionMaterial.Boards,
                    new ConstructionIngredient(ConstructionMaterial.Boards, 2, ConstructionMetals.Iron),
                    new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron))
                : s)
            .Concat(late.Select(code => old.Stages.Single(s => s.Code == code)));
        return previous with
        {
            Construction = new(old.Code, old.Small, old.Ceiling, old.Recipe, old.KitMaterial, stages, true, Revision, ConstructionOutput.Cabin)
        };
    }
}

internal static class CabinHugeBuildRevision12
{
    internal const int Revision = 12;
    /// <summary>
    /// Moved after all other stages in revision 12, together with its glass and the lower end rail.
    /// </summary>
    internal const string StairDoor = "door-entry-1-1";

    /// <summary>
    /// Keeps the stage order of original, moving the late stages to the end, but takes each stage's
    /// contents from fixedHatch by code. ToDictionary throws on duplicate codes, and the indexer
    /// throws when original has a code that fixedHatch lacks.
    /// </summary>
    internal static CabinConstructionProfile Profile(
        CabinConstructionProfile original, CabinConstructionProfile fixedHatch)
    {
        var late = new[] { StairDoor, "glass-door-entry-1-1", "rail-lower-end" };
        var paid = fixedHatch.Construction.Stages.ToDictionary(s => s.Code);
        var stages = original.Construction.Stages.Where(s => !late.Contains(s.Code))
            .Select(s => paid[s.Code]).Concat(late.Select(code => paid[code]));
        var old = original.Construction;
        return original with
        {
            Construction = new(old.Code, old.Small, old.Ceiling, old.Recipe, old.KitMaterial, stages, true, Revision, ConstructionOutput.Cabin)
        };
    }
}

internal static class CabinHugeBuildRevision8
{
    internal const int Revision = 8;
    internal const string CaptainLadder = "wall-captain-ladder";
    internal const string RearLadder = "wall-rear-ladder";

    /// <summary>
    /// Re-costs stages from the overrides and inserts two ladder wall stages. Unlike revision 10,
    /// the first ingredient carries no metals unless the material is CabinRod, which takes the Iron
    /// and Copper flags together.
    /// </summary>
    internal static CabinConstructionProfile Profile(CabinConstructionProfile previous)
    {
        var overrides = new Dictionary<string, ConstructionStage>(StringComparer.Ordinal);
        void Add(string code, ConstructionMaterial material, int count, params ConstructionIngredient[] extra)
            => overrides.Add(code, new ConstructionStage(code, material,
                new[] { new ConstructionIngredient(material, count, material == ConstructionMaterial.CabinRod ? ConstructionMetals.Iron | ConstructionMetals.Copper : ConstructionMetals.None) }.Concat(extra)));

        foreach (var side in new[] { "left", "right" })
        for (int bay = 0; bay < 3; bay++) Add($"floor-lower-{side}-{bay}", ConstructionMaterial.Boards, 32);
        Add("frame-base", ConstructionMaterial.CabinRod, 6);
        foreach (var deck in new[] { "lower", "upper" })
        for (int post = 0; post < 8; post++) Add($"frame-post-{deck}-{post}", ConstructionMaterial.DebarkedLogs, 4);
        foreach (var side in new[] { "left", "right" })
        {
            // Lower wall bays 0, 1 and 2 take 7, 10 and 12 boards. Upper panes 0, 1 and 2 below
            // take 3, 2 and 1 glass.
            for (int bay = 0; bay < 3; bay++) Add($"wall-lower-{side}-{bay}", ConstructionMaterial.Boards, new[] { 7, 10, 12 }[bay]);
            for (int pane = 0; pane < 3; pane++) Add($"glass-lower-{side}-{pane}", ConstructionMaterial.CabinGlass, 2);
            Add($"rail-lower-{side}", ConstructionMaterial.WoodenFence, 3);
            Add($"frame-deck-upper-{side}", ConstructionMaterial.DebarkedLogs, 6, new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Iron));
            for (int pane = 0; pane < 3; pane++) Add($"glass-upper-{side}-{pane}", ConstructionMaterial.CabinGlass, new[] { 3, 2, 1 }[pane]);
            Add($"rail-middle-{side}", ConstructionMaterial.WoodenFence, 2);
        }
        Add("wall-lower-end", ConstructionMaterial.Boards, 20);
        Add("wall-fore-partition-left", ConstructionMaterial.Boards, 8);
        Add("wall-fore-partition-right", ConstructionMaterial.Boards, 8);
        Add("frame-window-lower-end", ConstructionMaterial.DebarkedLogs, 6);
        Add("frame-fore-partition", ConstructionMaterial.DebarkedLogs, 6);
        Add("glass-lower-end", ConstructionMaterial.CabinGlass, 3);
        Add("glass-fore-partition", ConstructionMaterial.CabinGlass, 2);
        Add("rail-lower-end", ConstructionMaterial.WoodenFence, 7);
        Add("door-balcony-lower", ConstructionMaterial.Boards, 6);
        Add("frame-deck-upper-front", ConstructionMaterial.DebarkedLogs, 3);
        Add("frame-deck-upper-rear", ConstructionMaterial.DebarkedLogs, 3);
        // Treads 0 to 2 take two plank stairs each, and tread 3 takes one.
        for (int i = 0; i < 4; i++) Add($"stairs-treads-{i}", ConstructionMaterial.PlankStairs, i == 3 ? 1 : 2);
        Add("floor-upper-right-1", ConstructionMaterial.Boards, 28);
        Add("floor-upper-right-0", ConstructionMaterial.Boards, 32);
        Add("floor-upper-right-2", ConstructionMaterial.Boards, 20);
        for (int bay = 0; bay < 3; bay++) Add($"floor-upper-left-{bay}", ConstructionMaterial.Boards, 32);
        Add("rail-stairwell", ConstructionMaterial.WoodenFence, 3);
        Add("wall-upper-end", ConstructionMaterial.Boards, 20);
        Add("wall-captain-left", ConstructionMaterial.Boards, 1);
        Add("wall-captain-right", ConstructionMaterial.Boards, 12);
        Add("wall-rear-partition-right", ConstructionMaterial.Boards, 4);
        Add("frame-window-upper-end", ConstructionMaterial.DebarkedLogs, 6);
        Add("frame-captain", ConstructionMaterial.DebarkedLogs, 6);
        Add("frame-rear-partition", ConstructionMaterial.DebarkedLogs, 6);
        for (int row = 0; row < 2; row++)
        for (int column = 0; column < 2; column++) Add($"door-entry-{row}-{column}", ConstructionMaterial.Boards, 6);
        Add("door-captain", ConstructionMaterial.Boards, 8);
        Add("glass-upper-end", ConstructionMaterial.CabinGlass, 3);
        Add("glass-captain", ConstructionMaterial.CabinGlass, 2);
        Add("glass-rear-partition", ConstructionMaterial.CabinGlass, 3);
        Add("rail-middle-end", ConstructionMaterial.WoodenFence, 7);

        var old = previous.Construction;
        // An override whose code is missing from the old list would never be applied by the loop
        // below, so it is raised as an error instead.
        if (overrides.Keys.Except(old.Stages.Select(static s => s.Code), StringComparer.Ordinal).Any())
        {
            throw new InvalidOperationException("Unknown historical Huge recipe key.");
        }
        var stages = new List<ConstructionStage>();
        foreach (var stage in old.Stages)
        {
            // Keeps the old order and inserts each ladder stage right after its wall, costing two
            // boards tagged Iron.
            stages.Add(overrides.GetValueOrDefault(stage.Code) ?? stage);
            if (stage.Code == "wall-captain-right") stages.Add(new(CaptainLadder, ConstructionMaterial.Boards,
                new ConstructionIngredient(ConstructionMaterial.Boards, 2, ConstructionMetals.Iron)));
            if (stage.Code == "wall-rear-partition-right") stages.Add(new(RearLadder, ConstructionMaterial.Boards,
                new ConstructionIngredient(ConstructionMaterial.Boards, 2, ConstructionMetals.Iron)));
        }
        // The revision is written as the literal 8, which equals Revision.
        return previous with
        {
            Construction = new(old.Code, old.Small, old.Ceiling, old.Recipe, old.KitMaterial, stages, true, 8, ConstructionOutput.Cabin)
        };
    }
}
