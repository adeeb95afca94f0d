/*
 * Resolves the collision geometry of a large construction site from its shape asset and caches it
 * per API instance. ModelCode picks the asset name, adding a version suffix for older plan
 * revisions of certain profiles. Geometry validates the profile and heading, then looks up or
 * builds the geometry under a key of kind, heading and revision, using double-checked locking.
 */
namespace GondolaCableCar;

using System;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

internal static class LargeSingleSiteAssets
{
    /// <summary>
    /// Towers below revision 8, roofed stations below 5 and entries below 3 get "-v" plus the
    /// revision. For example, tower revision 7 gives "large-single-tower-v7" while revision 8 gives
    /// "large-single-tower"; other profiles are never suffixed.
    /// </summary>
    internal static string ModelCode(ConstructionSiteState site)
        => site.ProfileCode + (site.PlanRevision < 8
                               && (site.ProfileCode == "large-single-tower"
                                   || site.ProfileCode == "large-single-high-tower")
                               ? "-v" + site.PlanRevision
                               : site.PlanRevision < 5
                                 && site.ProfileCode
                                         == "large-single-roofed-station"
                                 ? "-v" + site.PlanRevision
                                 : site.PlanRevision < 3
                                   && site.ProfileCode == "large-single-entry"
                                   ? "-v" + site.PlanRevision : "");

    /// <summary>
    /// Keyed weakly by API instance, so each API object has its own cache and the cache goes when
    /// the API is collected.
    /// </summary>
    private static readonly ConditionalWeakTable<ICoreAPI,
        System.Collections.Concurrent.ConcurrentDictionary<
            (LargeSingleStructureKind Kind, int Heading, int Revision), LargeSingleSiteGeometry>>
        Worlds = new();

    internal static LargeSingleSiteGeometry Geometry(
        ICoreAPI api, ConstructionSiteState site)
    {
        if (!ConstructionProfiles.TryFor(site, out _) ||
            !LargeSingleConstructionAssembly.TryKind(
                site.ProfileCode, out LargeSingleStructureKind kind))
            throw new ArgumentException("Not a supported Large construction site.", nameof(site));
        LargeSingleStructureDesign design = LargeSingleStructureDesign.For(kind);
        // Headings run from 0 to 7; designs with only four headings accept even values only.
        if (site.Heading is < 0 or > 7 || design.HeadingCount == 4 && site.Heading % 2 != 0)
            throw new ArgumentException("Unsupported Large construction heading.", nameof(site));
        System.Collections.Concurrent.ConcurrentDictionary<
            (LargeSingleStructureKind, int, int), LargeSingleSiteGeometry> cache = Worlds.GetOrCreateValue(api);
        (LargeSingleStructureKind, int, int) key = (kind, site.Heading, site.PlanRevision);
        if (cache.TryGetValue(key, out LargeSingleSiteGeometry? geometry)) return geometry;
        lock (cache)
        {
            // Checked again under the lock so a thread that waited does not reload geometry
            // another thread has just cached.
            if (cache.TryGetValue(key, out geometry)) return geometry;
            var path = new AssetLocation("gondolacablecar",
                "shapes/block/" + ModelCode(site) + ".json");
            // A missing or unparseable asset throws before anything is cached, so later calls try
            // again.
            string json = (api.Assets.TryGet(path, loadAsset: true)
                ?? throw new InvalidOperationException("Missing Large construction model: " + path))
                .ToText();
            Shape shape = JsonObject.FromJson(json).AsObject<Shape>()
                ?? throw new InvalidOperationException("Invalid Large construction model: " + path);
            shape.ResolveReferences(api.Logger, (string)path);
            geometry = new LargeSingleSiteGeometry(shape, kind, site.Heading, site.PlanRevision);
            cache[key] = geometry;
            return geometry;
        }
    }
}
