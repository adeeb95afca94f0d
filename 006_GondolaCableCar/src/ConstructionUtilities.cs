/*
 * Defines build profiles for the two station utilities, platform and control, in three tables. For
 * picks the table per site: medium-loop sites use MediumLoopProfiles, plan revision 0 uses
 * LegacyProfiles, and any other site uses Profiles. Unchanged profiles and stages are shared
 * between tables as the same instances. The width and length helpers give the platform footprint
 * for each station kind.
 */
using System.Collections.Generic;
using Vintagestory.API.Common;
namespace GondolaCableCar; 

internal static class ConstructionUtilities {
    internal const string Platform = "stationplatform";
    internal const string Control = "stationcontrol";
    internal static readonly IReadOnlyDictionary<string, ConstructionProfile> LegacyProfiles;
    internal static readonly IReadOnlyDictionary<string, ConstructionProfile> Profiles;
    internal static readonly IReadOnlyDictionary<string, ConstructionProfile> MediumLoopProfiles;
    /// <summary>
    /// "large-single-control" counts as a utility and a control, yet it has no entry in these
    /// tables.
    /// </summary>
    internal static bool IsUtility(string code) => code == Platform || code == Control || code == "large-single-control";
    internal static bool IsControl(string code) => code == Control || code == "large-single-control";
    internal static IReadOnlyDictionary<string, ConstructionProfile> For(ConstructionSiteState site) =>
        site.UtilityMediumLoop ? MediumLoopProfiles : site.PlanRevision == 0 ? LegacyProfiles : Profiles;
    /// <summary>
    /// Width is 8 for a medium loop, 3 for a small station and 2 otherwise. The medium loop wins if
    /// both flags are set.
    /// </summary>
    internal static int PlatformWidth(ConstructionSiteState site) =>
        site.UtilityMediumLoop ? 8 : site.UtilitySmallStation ? 3 : 2;
    internal static int PlatformLength(ConstructionSiteState site) => site.UtilityMediumLoop ? 2 : 1;

    /// <summary>
    /// Order matters: Profiles and MediumLoopProfiles read entries from tables built before them.
    /// </summary>
    static ConstructionUtilities() {
        // Legacy platform needs 12 slabs in one stage. Legacy control has three stages: an iron
        // axle, a floor block body and a copper rod.
        LegacyProfiles = new Dictionary<string, ConstructionProfile>(System.StringComparer.Ordinal) {
            [Platform] = new(Platform, false, false, "", new(ConstructionMaterial.Slab, 0, ConstructionMetals.Iron), new ConstructionStage[] {
                new("platform", ConstructionMaterial.Slab, new[] { new ConstructionIngredient(ConstructionMaterial.Slab, 12, ConstructionMetals.Iron) }) }, true, 0, ConstructionOutput.Structure),
            [Control] = new(Control, false, false, "", new(ConstructionMaterial.Axle, 0, ConstructionMetals.Iron), new ConstructionStage[] {
                new("control-axle", ConstructionMaterial.Axle, new[] { new ConstructionIngredient(ConstructionMaterial.Axle, 1, ConstructionMetals.Iron) }),
                new("control-body", ConstructionMaterial.FloorBlock, new[] { new ConstructionIngredient(ConstructionMaterial.FloorBlock, 1, ConstructionMetals.Iron) }),
                new("control", ConstructionMaterial.Rod, new[] { new ConstructionIngredient(ConstructionMaterial.Rod, 1, ConstructionMetals.Copper) }) }, true, 0, ConstructionOutput.Structure)
        };
        // Reuses the legacy platform and the control's first and third stages, swaps the body to
        // planks, and passes 1 where the legacy control passes 0.
        Profiles = new Dictionary<string, ConstructionProfile>(System.StringComparer.Ordinal) {
            [Platform] = LegacyProfiles[Platform],
            [Control] = new(Control, false, false, "", new(ConstructionMaterial.Axle, 0, ConstructionMetals.Iron), new ConstructionStage[] {
                LegacyProfiles[Control].Stages[0],
                new("control-body", ConstructionMaterial.Planks, new[] { new ConstructionIngredient(ConstructionMaterial.Planks, 1, ConstructionMetals.Iron) }),
                LegacyProfiles[Control].Stages[2] }, true, 1, ConstructionOutput.Structure)
        };
        // The medium-loop platform needs 68 slabs, and its control is the same instance as in
        // Profiles.
        MediumLoopProfiles = new Dictionary<string, ConstructionProfile>(System.StringComparer.Ordinal) {
            [Platform] = new(Platform, false, false, "", new(ConstructionMaterial.Slab, 0, ConstructionMetals.Iron), new ConstructionStage[] {
                new("platform", ConstructionMaterial.Slab, new[] { new ConstructionIngredient(ConstructionMaterial.Slab, 68, ConstructionMetals.Iron) }) }, true, 1, ConstructionOutput.Structure),
            [Control] = Profiles[Control]
        };
    }
}
