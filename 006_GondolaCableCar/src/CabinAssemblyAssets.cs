/*
 * Loads the cabin shape assets and derives placement data from them: cabin collision maps,
 * reserved block footprints, ground contact cells and ladder cells. Source loads and caches a
 * shape per API instance and profile code. Prepare hands that shape to the assembly class for the
 * site's profile. FullState makes a copy of the site with every stage marked built, so that
 * footprints always reflect the completed cabin. Computed footprints are cached per source shape,
 * plan revision and heading, and callers offset the returned cells by the site's coordinates.
 */
using System.Text.Json; 
using ProtoBuf;
using Vintagestory.API.Common; 
using Vintagestory.API.MathTools;

namespace GondolaCableCar;
internal static class CabinAssemblyAssets
{
    /// <summary>
    /// Weakly keyed by the API instance, so a cache entry goes away with its API; the inner
    /// dictionary maps a profile code to its loaded shape.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<ICoreAPI, Dictionary<string, Shape>>
        Sources = new();

    internal static bool IsCabin(ConstructionSiteState site)
    { return CabinConstructionProfiles.ByCode.ContainsKey(site.ProfileCode); }

    internal static bool Supported(string profile)
    {
        // The four listed codes are accepted outright. Any other code is accepted only if it is a
        // registered profile whose model the medium assembly accepts (`is`/`or` bind first, then
        // `&&` before `||`).
        return profile is "cabin-build-small" or "cabin-build-small-rustic" or
                   "cabin-build-viking" or "cabin-build-huge" ||
               CabinConstructionProfiles.ByCode.TryGetValue(profile, out var next) &&
               CabinMediumAssembly.Supported(next.Model);
    }

    internal static Shape Source(ICoreAPI api, ConstructionSiteState site)
    {
        // Checked before the cache is touched, so an unsupported profile never gets a cache entry.
        if (!Supported(site.ProfileCode))
            throw new InvalidOperationException("Cabin assembly model is not authored yet: " +
                                                site.ProfileCode);
        var sources = Sources.GetOrCreateValue(api);
        // On a cache miss the result is stored and returned in one step. A "huge" model merges
        // several files through Load, "medium" loads shapes/entity/cabin.json, and any other model
        // such as "viking" loads shapes/entity/cabin-viking.json.
        return sources.TryGetValue(site.ProfileCode, out var source)
            ? source
            : sources[site.ProfileCode] = CabinConstructionProfiles.ByCode[site.ProfileCode]
                                              .Model is "huge"
                ? CabinHugeAssembly.Merge(Load)
                : Load(CabinConstructionProfiles.ByCode[site.ProfileCode].Model is "medium"
                           ? "cabin"
                           : "cabin-" +
                             CabinConstructionProfiles.ByCode[site.ProfileCode].Model);
        Shape Load(string name)
        {
            // TryGet's null result becomes an exception, so a missing asset is never cached as
            // null.
            return Shape.TryGet(
                       api,
                       new AssetLocation("gondolacablecar", "shapes/entity/" + name +
                                                                ".json")) ??
                   throw new InvalidOperationException("Cabin assembly model is unavailable: " +
                                                       name);
        }
    }

    internal static AssetLocation EntityCode(ConstructionSiteState site)
    {
        // Medium maps to cabin-universal, huge to cabin-large and any other model to
        // cabin-<model>. An unregistered profile code throws KeyNotFoundException from the
        // dictionary lookup.
        var model = CabinConstructionProfiles.ByCode[site.ProfileCode].Model;
        return new("gondolacablecar",
                   model is "medium"
                       ? "cabin-universal"
                       : model is "huge"
                           ? "cabin-large"
                           : "cabin-" + model);
    }

    internal static Shape Prepare(Shape source,
                                  ConstructionSiteState site,
                                  bool montage,
                                  bool assembly,
                                  out Dictionary<string, CabinTextureBinding> bindings)
    {
        // Dispatches on the exact profile code. Every code other than the four named ones goes to
        // the medium assembly, which matches the medium-model branch of Supported.
        if (site.ProfileCode == "cabin-build-small-rustic")
            return CabinRusticAssembly.Prepare(source, site, montage, assembly, out bindings);
        return site.ProfileCode == "cabin-build-small"
                   ? CabinSmallAssembly.Prepare(source, site, montage, assembly, out bindings)
                   : site.ProfileCode == "cabin-build-viking"
                       ? CabinVikingAssembly.Prepare(source,
                                                     site,
                                                     montage,
                                                     assembly,
                                                     out bindings)
                       : site.ProfileCode == "cabin-build-huge"
                           ? CabinHugeAssembly.Prepare(source,
                                                       site,
                                                       montage,
                                                       assembly,
                                                       out bindings)
                           : CabinMediumAssembly.Prepare(source,
                                                         site,
                                                         montage,
                                                         assembly,
                                                         out bindings);
    }

    /// <summary>
    /// Returns the completed cabin (montage false, assembly true) along with its texture bindings.
    /// </summary>
    internal static Shape Built(ICoreAPI api,
                                ConstructionSiteState site,
                                out Dictionary<string, CabinTextureBinding> bindings)
    { return Prepare(Source(api, site), site, false, true, out bindings); }

    /// <summary>
    /// Same as Built, but with the montage flag set and the bindings discarded.
    /// </summary>
    internal static Shape Montage(ICoreAPI api, ConstructionSiteState site)
    {
        return Prepare(Source(api, site), site, true, true, out _);
    }

    internal static Dictionary<CollisionCell, Cuboidf[]> Map(ICoreAPI api,
                                                             ConstructionSiteState site,
                                                             bool montage)
    {
        // Heading is halved by integer division before the byte cast, so headings 4 and 5 both
        // give rotation 2.
        return LargeStructureCollision.BuildShapeCollisionMap((montage ? Montage(api, site) : Built(api, site, out _)).Elements, (byte)(site.Heading / 2), 0);
    }

    internal static ConstructionSiteState FullState(ConstructionSiteState site)
    {
        // Protobuf deep clone, so resetting fields below leaves the caller's site untouched.
        var full = Serializer.DeepClone(site);
        full.Refund = null;
        full.Phase = ConstructionCompletionPhase.Building;
        full.CompletionOperationId = string.Empty;
        // Every stage gets a creative receipt, with a material variant picked from its main
        // material. Materials that are not listed fall back to "oak".
        full.Built = CabinConstructionProfiles.For(site)
                         .Construction.Stages
                         .Select(s => new ConstructionStageReceipt
                         {
                             StageCode = s.Code,
                             Creative = true, MaterialVariant = s.MainMaterial switch
                             {
                                 ConstructionMaterial.CabinGlass => "glass-plain",
                                 ConstructionMaterial.CabinPlate or
                                 ConstructionMaterial.CabinRod => "iron",
                                 ConstructionMaterial.LuxuryPlate or
                                 ConstructionMaterial.LuxuryRod => "silver",
                                 ConstructionMaterial.CabinCloth => "blue",
                                 _ => "oak"
                             }
                         })
                         .ToList();
        return full;
    }

    /// <summary>
    /// Weakly keyed by the source shape. The inner key is "profile:revision:heading", for example
    /// "cabin-build-viking:3:4", so changing the plan revision or the heading yields a fresh
    /// footprint.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<
        Shape,
        Dictionary<string, Footprint>> Footprints = new();

    private sealed record Footprint(
        CollisionCell[] Reserved,
        CollisionCell[] Ground);

    internal static CollisionCell[] ReservedCells(Shape source, ConstructionSiteState site)
    { return FootprintFor(source, site).Reserved; }

    private static Footprint FootprintFor(Shape source, ConstructionSiteState site)
    {
        var all = Footprints.GetOrCreateValue(source);
        var key = site.ProfileCode + ":" + site.PlanRevision + ":" + site.Heading;
        // On a miss, the reserved cells are computed first because the ground contacts for the
        // huge profile are derived from them.
        if (all.TryGetValue(key, out var next)) return next;
        var reserved = CreateReserved(source, site);
        all.Add(key, next = new(reserved, CreateGround(source, site, reserved)));
        return next;
    }

    private static CollisionCell[] CreateReserved(Shape source, ConstructionSiteState site)
    {
        // Built from FullState, so the footprint covers the geometry of all stages, not just those
        // already placed at the site.
        var cells = LargeStructureCollision.BuildShapeCollisionMap(Prepare(source,
                                                                           FullState(site),
                                                                           false,
                                                                           true,
                                                                           out _)
                                                                       .Elements,
                                                                   (byte)(site.Heading / 2),
                                                                   0);
        // Thrown explicitly because the Min/Max calls below would otherwise fail on an empty key
        // set.
        if (cells.Count == 0) throw new InvalidOperationException("Empty cabin assembly footprint.");
        var result = new List<CollisionCell>();
        // Fills the whole bounding box of the occupied cells, including gaps. For example, cells
        // at (0,0,0) and (1,2,0) reserve 2×3×1 = 6 cells.
        for (var y = cells.Keys.Min(c => c.Y); y <= cells.Keys.Max(c => c.Y); y++)
            for (var x = cells.Keys.Min(c => c.X); x <= cells.Keys.Max(c => c.X); x++)
                for (var z = cells.Keys.Min(c => c.Z); z <= cells.Keys.Max(c => c.Z); z++)
                    result.Add(new(x, y, z));
        // Ensures the site origin is always reserved, even when the box lies entirely away from
        // it.
        if (!result.Contains(new(0, 0, 0))) result.Add(new(0, 0, 0));
        return result.ToArray();
    }

    internal static BlockPos[] Reserved(ICoreAPI api, ConstructionSiteState site)
    {
        // Converts the relative cells to world positions in the site's dimension.
        return ReservedCells(Source(api, site), site)
            .Select(c => new BlockPos(site.X + c.X,
                                      site.Y + c.Y,
                                      site.Z + c.Z,
                                      site.Dimension))
            .ToArray();
    }

    internal static CollisionCell[] GroundContacts(Shape source, ConstructionSiteState site)
    { return FootprintFor(source, site).Ground; }

    private static CollisionCell[] CreateGround(Shape source,
                                                ConstructionSiteState site,
                                                CollisionCell[] reserved)
    {
        // The huge cabin needs one contact under every distinct X/Z column of its reserved box,
        // one block below the origin level.
        if (site.ProfileCode == "cabin-build-huge")
            return reserved.Select(c => new CollisionCell(c.X, -1, c.Z))
                .Distinct()
                .ToArray();
        // Other cabins count only the first built stage (two for viking), so the contacts follow
        // the base rather than the whole cabin.
        var grounded = FullState(site);
        grounded.Built = grounded.Built.Take(site.ProfileCode is
                                            "cabin-build-viking"
                                                 ? 2
                                                 : 1)
            .ToList();
        var fullSource = Prepare(source, grounded, false, true, out _);
        var cells =
            LargeStructureCollision
                .BuildShapeCollisionMap(fullSource.Elements, (byte)(site.Heading / 2), 0)
                .Keys.ToArray();
        // An empty base would make these Min/Max calls throw InvalidOperationException.
        var minX = cells.Min(c => c.X);
        var maxX = cells.Max(c => c.X);
        var minZ = cells.Min(c => c.Z);
        var maxZ = cells.Max(c => c.Z);
        // Uses the four corners of the base rectangle at y = -1. Distinct merges coincident
        // corners, so a base one cell wide (minX == maxX) gives two contacts.
        return new CollisionCell[] {new(minX, -1, minZ), new(maxX, -1, minZ), new(minX, -1, maxZ),
                new(maxX, -1, maxZ)}
            .Distinct()
            .ToArray();
    }

    internal static bool SupportedGround(ICoreAPI api, ConstructionSiteState site)
    {
        // Succeeds only if every contact is Clear; a contact in an unloaded chunk makes the whole
        // check fail.
        return GroundContacts(Source(api, site),
                   site)
               .All(c =>
                    {
                        var position = new BlockPos(
                            site.X + c.X,
                            site.Y + c.Y,
                            site.Z + c.Z,
                            site.Dimension);
                        return ProbeGround(api, position) ==
                               LargePlacementCellState.Clear;
                    });
    }

    internal static LargePlacementCellState ProbeGround(ICoreAPI api, BlockPos position)
    {
        var accessor = api.World.BlockAccessor;
        // An unloaded chunk is reported as Unavailable rather than Blocked, so callers can tell
        // "not loaded" from "no support".
        if (accessor.GetChunkAtBlockPos(position) is null) return LargePlacementCellState.Unavailable;
        // A cell counts as ground only when its block's upward face is solid.
        return accessor.GetBlock(position).SideSolid[BlockFacing.UP.Index]
                   ? LargePlacementCellState.Clear
                   : LargePlacementCellState.Blocked;
    }

    internal static IReadOnlySet<CollisionCell> Ladders(ICoreAPI api,
                                                        ConstructionSiteState site)
    {
        // Only the huge profile has ladder cells; every other profile gets an empty set.
        if (site.ProfileCode != "cabin-build-huge") return new HashSet<CollisionCell>();
        var shape = Built(api, site, out _);
        // Keeps only the first root element's direct children named exactly "Large attic ladder".
        // This rewrites the Children arrays of the shape that Built returned.
        shape.Elements[0].Children =
            shape.Elements[0].Children.Where(
                     e => e.Name == "Large attic ladder")
                .ToArray();
        // Then removes grandchildren whose names contain "ladder backing" (ordinal,
        // case-sensitive), so those pieces add no cells to the collision map below.
        foreach (var child in shape.Elements[0].Children)
            child.Children = child.Children
                .Where(e => !e.Name.Contains("ladder backing",
                                             StringComparison.Ordinal))
                .ToArray();
        return LargeStructureCollision
            .BuildShapeCollisionMap(shape.Elements,
                                    (byte)(site.Heading /
                                           2),
                                    0)
            .Keys.ToHashSet();
    }
}
