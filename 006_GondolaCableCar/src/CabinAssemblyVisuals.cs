/*
 * Builds and owns the client renderers that show a cabin construction site. The constructor
 * registers every texture in the block atlas and splits the built shape into opaque and glass
 * passes, each drawn by its own renderer. While the site has no refund, it also adds a marker over
 * the reserved cells and, if a stage remains, an outline of the next stage. If any step fails, the
 * constructor disposes what it has created.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class CabinAssemblyVisuals : IDisposable
{
    /// <summary>
    /// Every renderer created so far; Dispose releases exactly this list.
    /// </summary>
    private readonly List<IDisposable> renderers = new();

    internal CabinAssemblyVisuals(ICoreClientAPI api, ConstructionSiteState site)
    {
        Shape source = CabinAssemblyAssets.Source(api, site);
        Shape shape = CabinAssemblyAssets.Built(api, site, out Dictionary<string, CabinTextureBinding> bindings);
        Textures textures = new(api, source, bindings, site);
        BlockPos anchor = ConstructionSiteGeometry.Origin(site);
        Block block = api.World.GetBlock(new AssetLocation("gondolacablecar", "station-north"))
            ?? throw new InvalidOperationException("Cabin assembly renderer block is unavailable.");
        try
        {
            if (shape.Elements.Length > 0)
            {
                // Opaque parts and glass parts are drawn in separate passes.
                Shape persistent = Pass(shape, textures.Glass, false);
                // Both passes come from the same built shape, with keepGlass choosing which side
                // of textures.Glass each one holds.
                Shape completed = Pass(shape, textures.Glass, true);
                if (persistent.Elements.Length > 0)
                    Add(new LargeStructureRenderer(api, anchor, anchor, "cabin-assembly-" + site.SiteId,
                        -site.Heading * 45, null, null, false, persistent, block, textures));
                if (completed.Elements.Length > 0)
                    Add(new LargeStructureRenderer(api, anchor, anchor, "cabin-assembly-glass-" + site.SiteId,
                        -site.Heading * 45, null, null, false, completed, block, textures, true));
            }
            if (site.Refund == null)
            {
            Shape marker = ConstructionSiteMarkers.Create(CabinAssemblyAssets.ReservedCells(source, site), false, 0);
            Add(new LargeStructureRenderer(api, anchor, anchor, "cabin-assembly-marker-" + site.SiteId,
                0, null, null, false, marker, block, null));
            // The outline turns by +Heading × 45 degrees, opposite in sign to the structure
            // passes.
            if (site.NextStage() != null)
                renderers.Add(new ConstructionAssemblyOutlineRenderer(api, anchor,
                    CabinHugeGableGuide.For(site, CabinAssemblyAssets.Montage(api, site)), site.Heading * 45, null, 0.0025f));
            }
        }
        catch
        {
            // Since the caller never receives an instance, renderers already made must be released
            // here before rethrowing.
            Dispose();
            throw;
        }
    }

    internal static Shape Pass(Shape shape, HashSet<string> glass, bool keepGlass)
    {
        Shape pass = LargeStructureRenderer.GlassShape(shape, glass, keepGlass);
        pass.Elements = Prune(pass.Elements);
        return pass;
    }

    private void Add(LargeStructureRenderer renderer)
    {
        // A failed renderer is disposed here because it is not yet in the list that Dispose walks.
        if (!renderer.Initialised)
        {
            renderer.Dispose();
            throw new InvalidOperationException("Cabin assembly mesh could not be initialized.");
        }
        renderers.Add(renderer);
    }

    public void Dispose()
    {
        foreach (IDisposable renderer in renderers)
        {
            renderer.Dispose();
        }
        // Clearing makes a second Dispose do nothing.
        renderers.Clear();
    }

    // Drops elements without enabled faces. Faceless groups are kept
    // when they contain a drawable child.
    internal static ShapeElement[] Prune(ShapeElement[] elements)
    {
        // Children are pruned first and written back, so the input tree changes in place; a group
        // whose children all drop stays only if it has an enabled face itself.
        return elements.Where(e =>
        {
            if (e.Children != null)
            {
                e.Children = Prune(e.Children);
            }
            return e.Children is { Length: > 0 } || e.FacesResolved?.Any(f => f is { Enabled: true }) == true;
        }).ToArray();
    }

    private sealed class Textures : ITexPositionSource
    {
        public Size2i AtlasSize { get; }
        public TextureAtlasPosition this[string code]
        {
            get
            {
                // Codes are looked up without a leading '#', so "#glass" and "glass" find the same
                // entry.
                if (!positions.TryGetValue(code.TrimStart('#'), out TextureAtlasPosition position))
                {
                    throw new InvalidOperationException("Missing cabin assembly texture: " + code);
                }
                return position;
            }
        }

        /// <summary>
        /// Fills positions from three sources in order: entity textures, then source shape
        /// textures, then material bindings. A later source overwrites an earlier key, and any
        /// texture the atlas cannot place throws.
        /// </summary>
        internal Textures(ICoreClientAPI api, Shape source, Dictionary<string, CabinTextureBinding> bindings,
            ConstructionSiteState site)
        {
            positions = new(StringComparer.Ordinal);
            Glass = new(StringComparer.Ordinal) { "glass" };
            AtlasSize = api.BlockTextureAtlas.Size;
            IDictionary<string, CompositeTexture> textures = api.World.GetEntityType(
                CabinAssemblyAssets.EntityCode(site))?.Client?.Textures
                ?? throw new InvalidOperationException("Native cabin texture definitions are unavailable.");
            foreach (KeyValuePair<string, CompositeTexture> item in textures)
            {
                if (!api.BlockTextureAtlas.GetOrInsertTexture(CabinMaterialTexture.PrivateClone(item.Value),
                        out _, out TextureAtlasPosition position)
                    || position == null)
                    throw new InvalidOperationException("Missing native cabin texture: " + item.Key);
                positions[item.Key] = position;
            }
            foreach (KeyValuePair<string, AssetLocation> item in source.Textures)
            {
                if (!api.BlockTextureAtlas.GetOrInsertTexture(item.Value, out _, out TextureAtlasPosition position)
                    || position == null)
                    throw new InvalidOperationException("Missing cabin source texture: " + item.Value);
                positions[item.Key] = position;
            }
            foreach (KeyValuePair<string, CabinTextureBinding> item in bindings)
            {
                if (!api.BlockTextureAtlas.GetOrInsertTexture(CabinMaterialTexture.Resolve(api, item.Value),
                        out _, out TextureAtlasPosition position)
                    || position == null)
                    throw new InvalidOperationException("Missing cabin material texture: " + item.Value);
                positions[item.Key] = position;
                // Glass starts as just "glass" and gains each binding whose material code starts
                // with "glass-".
                if (item.Value.Code.StartsWith("glass-", StringComparison.Ordinal)) Glass.Add(item.Key);
            }
        }

        private readonly Dictionary<string, TextureAtlasPosition> positions;
        internal readonly HashSet<string> Glass;
    }
}
