/*
 * Turns large single-structure designs into construction profiles, with one table per plan
 * revision, and uses a profile's ordered stage list to cut and retexture a model shape. Each
 * design step becomes a stage whose main material is its first ingredient, and For picks the
 * profile for a kind and revision, falling back to the newest table. Built, Montage and
 * GeometrySource first require the shape's top-level groups to match the stage codes in order.
 * They then clone the shape, keep the groups they need and walk every face, pointing wood,
 * darkwood and stone textures at per-group binding keys. Built also checks receipts against the
 * stage order and strips wheel parts from groups whose roller is broken.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Vintagestory.API.Common;
namespace GondolaCableCar;

internal static class LargeSingleConstructionAssembly
{
    /// <summary>
    /// Newest profiles, used when no older revision matches; the revision stamped into each profile
    /// is 3 for Entry, 5 for Station and 8 for any other kind.
    /// </summary>
    internal static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> Profiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.All.ToDictionary(d => d.Kind, d => Profile(d, d.Kind == LargeSingleStructureKind.Entry ? 3 : d.Kind == LargeSingleStructureKind.Station ? 5 : 8)));
    /// <summary>
    /// Each older table stamps its profiles with the revision number that For maps to it, so a
    /// profile fetched for revision 4 also reports revision 4.
    /// </summary>
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> BeforeSplitRoofProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.BeforeSplitRoofs.ToDictionary(d => d.Kind, d => Profile(d, d.Kind == LargeSingleStructureKind.Entry ? 2 : 4)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> BeforeReturnGuidesProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.All.ToDictionary(d => d.Kind, d => Profile(d, 7)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> FittedAccessProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.All.ToDictionary(d => d.Kind, d => Profile(d, 6)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> LadderBypassProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.All.ToDictionary(d => d.Kind, d => Profile(d, 5)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> PreviousAccessProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.All.ToDictionary(d => d.Kind, d => Profile(d, 4)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> BeforeAccessProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.BeforeTowerAccess.ToDictionary(d => d.Kind, d => Profile(d, 3)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> BeforeHouseProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.BeforeHouseRework.ToDictionary(d => d.Kind, d => Profile(d, d.Kind == LargeSingleStructureKind.Entry ? 1 : d.Kind == LargeSingleStructureKind.Station ? 3 : 2)));
    /// <summary>
    /// Station's older plans are single designs, so each takes the first entry of its list rather
    /// than a per-kind table.
    /// </summary>
    private static readonly ConstructionProfile PreviousStationProfile =
        Profile(LargeSingleStructureDesign.PreviousStation[0], 1);
    private static readonly ConstructionProfile StationRevision2Profile =
        Profile(LargeSingleStructureDesign.StationRevision2[0], 2);
    /// <summary>
    /// Entry and Platform get revision 1 and any other kind in this list gets 0, the same numbers
    /// For uses to reach them.
    /// </summary>
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> PreviousProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.Previous.ToDictionary(d => d.Kind, d => Profile(d, d.Kind == LargeSingleStructureKind.Entry || d.Kind == LargeSingleStructureKind.Platform ? 1 : 0)));
    private static readonly IReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile> LegacyProfiles =
        new ReadOnlyDictionary<LargeSingleStructureKind, ConstructionProfile>(LargeSingleStructureDesign.Legacy.ToDictionary(d => d.Kind, d => Profile(d, 0)));
    /// <summary>
    /// Every profile carries a zero-quantity iron rod ingredient and the fixed flags shown; only
    /// code, stages and revision vary between designs.
    /// </summary>
    private static ConstructionProfile Profile(LargeSingleStructureDesign design, int revision) => new(
        design.Code, false, false, string.Empty,
        new ConstructionIngredient(ConstructionMaterial.Rod, 0, ConstructionMetals.Iron),
        design.Steps.Select(Step), true, revision, ConstructionOutput.Structure);
    /// <summary>
    /// The branches are checked top to bottom and the first match wins, so order matters. For
    /// example, Platform with revision 5 gives LadderBypassProfiles, and Station with revision 4
    /// gives BeforeSplitRoofProfiles. The default of -1, or any unlisted pair such as Station with
    /// revision 6, falls through to Profiles. If the chosen table lacks the kind, the dictionary
    /// indexer throws KeyNotFoundException.
    /// </summary>
    internal static ConstructionProfile For(LargeSingleStructureKind kind, int revision = -1) => revision == 0 ? LegacyProfiles[kind]
        : revision == 1 && kind == LargeSingleStructureKind.Station ? PreviousStationProfile
        : revision == 1 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? PreviousProfiles[kind]
        : revision == 2 && kind == LargeSingleStructureKind.Station ? StationRevision2Profile
        : revision == 3 && kind == LargeSingleStructureKind.Station || revision == 1 && kind == LargeSingleStructureKind.Entry ? BeforeHouseProfiles[kind]
        : revision == 2 && kind == LargeSingleStructureKind.Platform ? BeforeHouseProfiles[kind]
        : revision == 3 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? BeforeAccessProfiles[kind]
        : revision == 4 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? PreviousAccessProfiles[kind]
        : revision == 5 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? LadderBypassProfiles[kind]
        : revision == 6 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? FittedAccessProfiles[kind]
        : revision == 7 && kind is LargeSingleStructureKind.Entry or LargeSingleStructureKind.Platform ? BeforeReturnGuidesProfiles[kind]
        : (revision == 4 && kind == LargeSingleStructureKind.Station) || (revision == 2 && kind == LargeSingleStructureKind.Entry) ? BeforeSplitRoofProfiles[kind]
        : Profiles[kind];
    /// <summary>
    /// Resolves a saved site; a ProfileCode absent from Kinds throws KeyNotFoundException before
    /// any revision lookup.
    /// </summary>
    internal static ConstructionProfile For(ConstructionSiteState site) => For(Kinds[site.ProfileCode], site.PlanRevision);
    internal static bool TryKind(string code, out LargeSingleStructureKind kind) => Kinds.TryGetValue(code, out kind);
    /// <summary>
    /// Built from the current design list with ordinal matching; ToDictionary throws during type
    /// initialisation if two designs share a code.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, LargeSingleStructureKind> Kinds =
        new ReadOnlyDictionary<string, LargeSingleStructureKind>(LargeSingleStructureDesign.All.ToDictionary(d => d.Code, d => d.Kind, StringComparer.Ordinal));
    /// <summary>
    /// Any build material without a case here throws, which surfaces while the static tables are
    /// being built.
    /// </summary>
    private static ConstructionMaterial Material(LargeBuildMaterial material) => material switch
    {
        LargeBuildMaterial.Stone => ConstructionMaterial.CleanStone,
        LargeBuildMaterial.Mortar => ConstructionMaterial.Mortar,
        LargeBuildMaterial.Floor => ConstructionMaterial.FloorBlock,
        LargeBuildMaterial.Roof => ConstructionMaterial.RoofBlock,
        LargeBuildMaterial.DebarkedLog => ConstructionMaterial.DebarkedLogs,
        LargeBuildMaterial.Board => ConstructionMaterial.Boards,
        LargeBuildMaterial.WoodenLadder => ConstructionMaterial.Ladder,
        LargeBuildMaterial.IronRod => ConstructionMaterial.Rod,
        LargeBuildMaterial.IronPlate => ConstructionMaterial.Plate,
        LargeBuildMaterial.WoodenFence => ConstructionMaterial.WoodenFence,
        LargeBuildMaterial.RoofPlanks => ConstructionMaterial.Planks,
        LargeBuildMaterial.Wheel => ConstructionMaterial.Wheel,
        LargeBuildMaterial.EngineeredMetalFitting => ConstructionMaterial.EngineeredMetalFitting,
        LargeBuildMaterial.EngineeredRoofing => ConstructionMaterial.EngineeredRoofing,
        LargeBuildMaterial.IronFence => ConstructionMaterial.IronFence,
        LargeBuildMaterial.WrittenSteelProfile => ConstructionMaterial.WrittenSteelProfile,
        _ => throw new ArgumentOutOfRangeException(nameof(material))
    };
    private static ConstructionStage Step(LargeBuildStep step)
    {
        // The first ingredient decides the stage's main material, which later drives variant
        // checks and texture binding; a step with no ingredients throws here.
        var material = Material(step.Ingredients[0].Material);
        // Wheel stages get a roller name made by dropping the first six characters of the id, so
        // "wheel-upper" becomes "roller-upper". The prefix itself is not checked, and an id
        // shorter than six characters throws.
        return new(step.Id, material, step.Ingredients.Select(i => new ConstructionIngredient(Material(i.Material), i.Quantity, ConstructionMetals.Iron)), material == ConstructionMaterial.Wheel ? "roller-" + step.Id["wheel-".Length..] : null);
    }
    internal static Shape Built(Shape source, LargeSingleStructureKind kind, IReadOnlyList<ConstructionStageReceipt> receipts, out IReadOnlyDictionary<string, ConstructionTextureBinding> bindings, int revision = -1)
    {
        var profile = For(kind, revision);
        ValidateGroups(source, profile);
        // Receipts must equal the first receipts.Count stage codes in the same order. With stages
        // [a, b, c], [a, b] is accepted, while [b] or [a, c] throws.
        if (receipts.Count > profile.Stages.Count || !receipts.Select(r => r.StageCode).SequenceEqual(profile.Stages.Take(receipts.Count).Select(s => s.Code)))
            throw new ArgumentException("Large assembly receipts must be the exact ordered construction prefix.", nameof(receipts));
        var shape = source.Clone();
        var selected = new HashSet<string>(receipts.Select(r => r.StageCode), StringComparer.Ordinal);
        // The groups already match the stages in order, and the receipts form a prefix. The kept
        // elements are therefore exactly the first receipts.Count groups, which lets index i below
        // align element, receipt and stage.
        shape.Elements = shape.Elements.Where(e => selected.Contains(e.Name)).ToArray();
        var textures = new Dictionary<string, ConstructionTextureBinding>(StringComparer.Ordinal);
        for (var i = 0; i < shape.Elements.Length; i++)
        {
            var element = shape.Elements[i];
            var receipt = receipts[i];
            var material = profile.Stages[i].MainMaterial;
            // Materials that need a variant cannot be drawn without one, so an unpaid variant
            // fails the whole build instead of using a default texture.
            if (ConstructionMaterials.NeedsVariant(material) && string.IsNullOrEmpty(receipt.MaterialVariant))
                throw new ArgumentException("Large assembly has no paid material variant: " + element.Name, nameof(receipts));
            Visit(element, material, receipt.MaterialVariant, element.Name, textures);
            // A broken roller strips its heavy wheel groove and flange parts from that group's
            // geometry only.
            if (receipt.Roller?.IsBroken == true) Fracture(element);
        }
        // Each binding key is written once per distinct group, texture key and, for per-face
        // materials, face index; a later write with the same key replaces the earlier one.
        bindings = new ReadOnlyDictionary<string, ConstructionTextureBinding>(textures);
        return shape;
    }
    /// <summary>
    /// Shows only the group for the next stage, index completedStages. With three stages and one
    /// completed, the second stage's group is returned, and with all three completed the shape is
    /// empty.
    /// </summary>
    internal static Shape Montage(Shape source, LargeSingleStructureKind kind, int completedStages, int revision = -1)
    {
        var profile = For(kind, revision);
        ValidateGroups(source, profile);
        if (completedStages < 0 || completedStages > profile.Stages.Count) throw new ArgumentOutOfRangeException(nameof(completedStages));
        var shape = source.Clone();
        shape.Elements = completedStages == profile.Stages.Count ? Array.Empty<ShapeElement>()
            : shape.Elements.Where(e => e.Name == profile.Stages[completedStages].Code).ToArray();
        // Faces are retargeted with rod bindings, but the dictionary is discarded, so only the
        // cloned faces and their new texture keys remain.
        foreach (var element in shape.Elements)
            Visit(element, ConstructionMaterial.Rod, string.Empty, element.Name, new Dictionary<string, ConstructionTextureBinding>());
        return shape;
    }
    /// <summary>
    /// Keeps every group and applies the same rod retexturing as Montage, giving the full geometry
    /// independent of progress.
    /// </summary>
    internal static Shape GeometrySource(Shape source, LargeSingleStructureKind kind, int revision = -1)
    {
        ValidateGroups(source, For(kind, revision));
        var shape = source.Clone();
        foreach (var element in shape.Elements)
            Visit(element, ConstructionMaterial.Rod, string.Empty, element.Name, new Dictionary<string, ConstructionTextureBinding>());
        return shape;
    }
    private static void ValidateGroups(Shape source, ConstructionProfile profile)
    {
        // A null element array, a missing group, an extra group or a reordered group all throw,
        // because the other methods rely on index alignment between groups and stages.
        if (source.Elements == null || !source.Elements.Select(g => g.Name).SequenceEqual(profile.Stages.Select(s => s.Code)))
            throw new ArgumentException("Large model groups do not match their explicit construction profile.", nameof(source));
    }
    private static void Fracture(ShapeElement element)
    {
        if (element.Children == null) return;
        // Only children whose names start with "Heavy wheel " are candidates; all other children
        // are kept.
        element.Children = element.Children.Where(child =>
        {
            var name = child.Name ?? string.Empty;
            if (!name.StartsWith("Heavy wheel ", StringComparison.Ordinal)) return true;
            if (!(name.Contains(" groove ", StringComparison.Ordinal) || name.Contains(" flange ", StringComparison.Ordinal))) return true;
            // The last space-separated token is read as a row number. "Heavy wheel groove 2" is
            // removed, while "Heavy wheel flange 4" and "Heavy wheel groove x" are kept.
            var suffix = name[(name.LastIndexOf(' ') + 1)..];
            return !int.TryParse(suffix, out var row) || row < 1 || row > 3;
        }).ToArray();
        // The recursion runs only into children that survived the filter, since removed parts take
        // their subtrees with them.
        foreach (var child in element.Children) Fracture(child);
    }
    /// <summary>
    /// group stays the top-level element name through the recursion, so every nested face in a
    /// group shares that group's binding keys.
    /// </summary>
    private static void Visit(ShapeElement element, ConstructionMaterial material, string variant, string group, Dictionary<string, ConstructionTextureBinding> bindings)
    {
        if (element.FacesResolved != null)
            for (var i = 0; i < element.FacesResolved.Length; i++)
            {
                var face = element.FacesResolved[i];
                if (face == null) continue;
                // The changed face is a new object built from the old face's fields, with Uv and
                // wind arrays copied by ToArray.
                var clone = new ShapeElementFace { Texture = face.Texture, Uv = face.Uv?.ToArray(), Enabled = face.Enabled, Glow = face.Glow,
                    Rotation = face.Rotation, ReflectiveMode = face.ReflectiveMode, WindMode = face.WindMode?.ToArray(), WindData = face.WindData?.ToArray() };
                element.FacesResolved[i] = clone;
                var key = clone.Texture?.TrimStart('#') ?? string.Empty;
                // Only the wood, darkwood and stone placeholders are rebound; any other texture
                // keeps its original reference.
                if (key is not ("wood" or "darkwood" or "stone")) continue;
                // Darkwood on debarked logs uses a fixed log-side texture named from the variant
                // instead of the general material binding.
                var binding = material == ConstructionMaterial.DebarkedLogs && key == "darkwood"
                    ? new ConstructionTextureBinding("debarkedlog-" + variant + "-we", "up", false, "x")
                    : ConstructionMaterialShape.Binding(material, variant, key);
                if (binding == null) continue;
                // Masonry floor or roof blocks, and clean stone, bind each cube face to its own
                // block side: index 0 is north, 1 east, 2 south, 3 west, 4 up, and anything higher
                // is down.
                if (material is ConstructionMaterial.FloorBlock or ConstructionMaterial.RoofBlock && ConstructionMaterials.IsMasonry(variant) || material == ConstructionMaterial.CleanStone)
                    binding = binding with { Face = i switch { 0 => "north", 1 => "east", 2 => "south", 3 => "west", 4 => "up", _ => "down" } };
                // The same per-face case adds the face index to the key. For group "pillar" in
                // clean stone, face 2 becomes "large-build-pillar-stone-2", while wood faces share
                // "large-build-pillar-wood".
                var recipeKey = "large-build-" + group + "-" + key + (((material == ConstructionMaterial.FloorBlock || material == ConstructionMaterial.RoofBlock) && ConstructionMaterials.IsMasonry(variant) || material == ConstructionMaterial.CleanStone) ? "-" + i : string.Empty);
                bindings[recipeKey] = binding;
                // The face now names the new key, which a caller resolves through the returned
                // bindings.
                clone.Texture = "#" + recipeKey;
            }
        if (element.Children != null) foreach (var child in element.Children) Visit(child, material, variant, group, bindings);
    }
}
