/*
 * Supplies texture atlas positions for a retextured construction shape, mapping each binding key
 * either to an existing face texture of the material block or to a newly built tiled texture. The
 * constructor resolves every binding up front. Untiled bindings read the block's own texture
 * source, while tiled ones bake the block texture and its variants, stitch them into a 16 by 16
 * grid with Tile and insert the result into the block atlas. Tiled textures are shared through a
 * reference-counted cache for each client API, and Dispose releases this instance's leases. Codes
 * without a binding fall through to the fallback source.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace GondolaCableCar;

internal sealed class ConstructionMaterialTextures : ITexPositionSource, IDisposable
{
    private readonly ICoreClientAPI api;
    private readonly ITexPositionSource fallback;
    /// <summary>
    /// Shared by every instance built with the same api, keyed by grain and baked texture names.
    /// </summary>
    private readonly Dictionary<string, Entry> cache;
    private readonly Dictionary<string, TextureAtlasPosition> positions = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds one cache key per tiled binding this instance counted, repeats included; Dispose
    /// decrements once per item.
    /// </summary>
    private readonly List<string> leases = [];
    /// <summary>
    /// Gives each client API object its own cache without keeping that object alive.
    /// </summary>
    private static readonly ConditionalWeakTable<ICoreClientAPI, Dictionary<string, Entry>> Caches = new();

    /// <summary>
    /// Binding keys whose block code starts with glass-.
    /// </summary>
    internal readonly HashSet<string> GlassTextures = new(StringComparer.Ordinal);

    /// <summary>
    /// Uses the original block's own textures for codes that have no binding.
    /// </summary>
    internal ConstructionMaterialTextures(ICoreClientAPI api, Block original,
        IReadOnlyDictionary<string, ConstructionTextureBinding> bindings) : this(api,
        api.Tesselator.GetTextureSource(original), bindings)
    {
    }

    public Size2i AtlasSize => fallback.AtlasSize ?? throw new InvalidOperationException("Block atlas has no size.");

    /// <summary>
    /// Binding keys are stored without the leading #, so #key and key find the same position. Other
    /// codes go to the fallback, and a null from it throws.
    /// </summary>
    public TextureAtlasPosition this[string textureCode] =>
        positions.TryGetValue(textureCode.TrimStart('#'), out var position)
            ? position
            : fallback[textureCode] ?? throw new InvalidOperationException("Missing structure texture: " + textureCode);

    internal ConstructionMaterialTextures(ICoreClientAPI api, ITexPositionSource fallback,
        IReadOnlyDictionary<string, ConstructionTextureBinding> bindings)
    {
        this.api = api;
        this.fallback = fallback ?? throw new ArgumentNullException(nameof(fallback));
        cache = Caches.GetOrCreateValue(api);
        // If any binding fails, the catch releases the leases taken so far and rethrows, so the
        // shared reference counts stay balanced.
        try
        {
            foreach (var texture in bindings)
            {
                var binding = texture.Value;
                if (binding.BlockCode.StartsWith("glass-", StringComparison.Ordinal)) GlassTextures.Add(texture.Key);
                var block = api.World.GetBlock(new AssetLocation("game", binding.BlockCode));
                // A null block, id 0 or a block without textures all count as missing.
                if (block is null || block.Id == 0 || block.Textures == null)
                    throw new InvalidOperationException("Missing construction material block: " + binding.BlockCode);
                // Untiled bindings reuse the position the block already has in the atlas for that
                // face.
                if (!binding.Tiled)
                {
                    positions[texture.Key] = api.Tesselator.GetTextureSource(block)[binding.Face] ??
                                             throw new InvalidOperationException(
                                                 "Missing material texture: " + binding);
                    continue;
                }

                // Uses the block's all texture when the named face is absent.
                if (!block.Textures.TryGetValue(binding.Face, out var source) &&
                    !block.Textures.TryGetValue("all", out source))
                    throw new InvalidOperationException("Missing construction material face: " + binding);
                var baked = source.Baked ?? CompositeTexture.Bake(api.Assets, source.Clone());
                // The base texture plus any baked variants, without duplicates. Their order
                // decides which source Tile picks for each tile.
                var paths = new[] { baked }.Concat(baked.BakedVariants ?? [])
                    .Select(static v => v.BakedName).Distinct().ToArray();
                // The same grain and the same texture list reuse one atlas entry.
                var key = binding.Grain + ":" + string.Join("|", paths.Select(static v => v.ToString()));
                if (!cache.TryGetValue(key, out var entry))
                {
                    entry = Create(api, paths, binding.Grain);
                    cache.Add(key, entry);
                }
                entry.References++;
                leases.Add(key);
                positions[texture.Key] = entry.Position;
            }
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Loads each source bitmap and requires all of them to match the first one's size. It then
    /// tiles them into a bitmap 16 times wider and taller and inserts that into the block atlas.
    /// The finally block disposes the loaded bitmaps whether insertion succeeds or not.
    /// </summary>
    private static Entry Create(ICoreClientAPI api, AssetLocation[] sources, string grain)
    {
        var bitmaps = new List<IBitmap>();
        try
        {
            foreach (var path in sources)
                bitmaps.Add(api.BlockTextureAtlas.LoadCompositeBitmap(new AssetLocationAndSource(path)) ??
                            throw new InvalidOperationException("Cannot load construction texture: " + (string)path));
            var width = bitmaps[0].Width;
            var height = bitmaps[0].Height;
            if (bitmaps.Any(b => b.Width != width || b.Height != height))
                throw new InvalidOperationException("Material texture variants have different resolutions.");
            var pixels = Tile(bitmaps.Select(static b => b.Pixels).ToArray(), width, height, grain);
            using var output = new BitmapExternal(width * 16, height * 16);
            System.Runtime.InteropServices.Marshal.Copy(pixels, 0, output.PixelsPtrAndLock, pixels.Length);
            if (!api.BlockTextureAtlas.InsertTexture(output, out var id, out var position))
                throw new InvalidOperationException("No atlas space for construction material.");
            return new() { Id = id, Position = position };
        }
        finally
        {
            foreach (var bitmap in bitmaps) (bitmap as IDisposable)?.Dispose();
        }
    }

    /// <summary>
    /// Lays out 16 by 16 tiles, each a whole source image, with the source and flip chosen per tile
    /// from a seed. The seed follows the row for grain x, follows the column for grain y, and is
    /// constant otherwise, so then every tile looks the same.
    /// </summary>
    internal static int[] Tile(int[][] sources, int width, int height, string grain)
    {
        if (width <= 0 || height <= 0 || sources.Length == 0 || sources.Any(p => p.Length != checked(width * height)))
            throw new ArgumentException("Invalid texture pixels.");
        var pixels = new int[checked(width * height * 256)];
        var stride = width * 16;
        for (var row = 0; row < 16; row++)
        for (var column = 0; column < 16; column++)
        {
            // With grain x and two sources, row 0 gives seed 8159: source 1, transform 4079 % 4 =
            // 3, flipped both ways. Row 1 gives 151 ^ 8159 = 8008: source 0, transform 0, no flip.
            // Row is at most 15, so the seed stays positive.
            var seed = unchecked(((grain == "x" ? row : grain == "y" ? column : 0) * 151) ^ 8159);
            var source = sources[seed % sources.Length];
            var transform = seed / sources.Length % 4;
            // Tile (row, column) starts at output row row*height and column column*width.
            // Transform bit 2 flips it vertically and bit 1 flips it horizontally.
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                pixels[(row * height + y) * stride + column * width + x] = source[
                    ((transform & 2) != 0 ? height - 1 - y : y) * width +
                    ((transform & 1) != 0 ? width - 1 - x : x)];
        }

        return pixels;
    }

    /// <summary>
    /// Each lease drops one reference, and the last one frees the atlas slot and removes the entry.
    /// Leases are cleared afterwards, so a second call releases nothing.
    /// </summary>
    public void Dispose()
    {
        foreach (var key in leases)
        {
            var entry = cache[key];
            if (--entry.References != 0) continue;
            api.BlockTextureAtlas.FreeTextureSpace(cache[key].Id);
            cache.Remove(key);
        }

        leases.Clear();
        positions.Clear();
    }

    /// <summary>
    /// One inserted atlas texture, with the number of leases on it across all instances that share
    /// the cache.
    /// </summary>
    private sealed class Entry
    {
        internal int Id;
        internal int References;
        internal TextureAtlasPosition Position = null!;
    }
}
