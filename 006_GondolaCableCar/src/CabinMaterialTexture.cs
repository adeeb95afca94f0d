using System.Collections.Generic;
using System.IO;
using Vintagestory.API.Client;
using Vintagestory.API.Common;

namespace GondolaCableCar;

// Resolves a cabin material's texture from the game's own block or item and
// returns a private copy, so the shared definition is never changed. A baked
// location is preferred; otherwise the copy drops its bake.

internal static class CabinMaterialTexture
{
    /// <summary>
    /// Sheet-metal plates sample only this share of the texture, so 16 units map to 9 texels of UV.
    /// </summary>
    internal const float FlatPlateUvScale = 0.5625f;

    internal static CompositeTexture Resolve(ICoreClientAPI api, CabinTextureBinding binding)
    {
        var code = new AssetLocation("game", binding.Code);
        var textures = binding.Item ? api.World.GetItem(code)?.Textures : api.World.GetBlock(code)?.Textures;
        // Sheet metal always looks up the "metal" texture, whatever face the binding names.
        var original = Find(textures, binding.SheetMetal ? "metal" : binding.Face)
            ?? throw new InvalidDataException("Cabin material texture is unavailable: " + binding.Code + "/" + binding.Face);
        return PrivateClone(original);
    }

    private static CompositeTexture? Find(IDictionary<string, CompositeTexture>? textures, string face)
    {
        static bool Valid(CompositeTexture texture)
        {
            // A baked name wins over the base location; empty paths and "unknown" count as
            // unresolved.
            var location = texture.Baked?.BakedName ?? texture.Base;
            return location is { Path.Length: > 0 } and not { Path: "unknown" };
        }

        if (textures is null) return null;
        // The requested face wins, then "all", then "metal"; the first valid entry is taken.
        foreach (var name in new[] { face, "all", "metal" })
            if (textures.TryGetValue(name, out var texture) && Valid(texture)) return texture;

        // A one-texture block or item uses that texture for every face. Never
        // widen a multi-texture one: its faces need not match.
        if (textures.Count == 1)
            foreach (var texture in textures.Values)
                if (Valid(texture)) return texture;

        return null;
    }

    internal static CompositeTexture PrivateClone(CompositeTexture original)
    {
        var baked = original.Baked?.BakedName;
        // A usable baked location becomes the new texture's base, so the copy shares nothing with
        // the original.
        if (baked is not null && baked.Path != "unknown")
            return new(baked.Clone());

        // Without a usable bake the clone drops it, so the copy bakes afresh.
        var copy = original.Clone();
        copy.Baked = null;
        return copy;
    }
}
