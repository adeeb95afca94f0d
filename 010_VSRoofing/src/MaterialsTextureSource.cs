/*
 * Resolves the texture codes in roof and frame shapes to composite textures and inserts them into
 * the client block texture atlas. MaterialsTextureSource serves roof variants built from a list of
 * material collections, and FrameTextureSource serves frames built from a single collectible. Both
 * answer atlas lookups through an indexer and a preload method that share a private ResolveTexture
 * step. That step tries, in turn, the "color" alias, snow layer codes, fixed textures and then
 * textures taken from or chosen by the material's collectible. Textures chosen by material may
 * contain "{name}" placeholders, which CompositeTextureUtil fills from the collectible's variant
 * values and caches in one static dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;

namespace VSRoofing
{
    internal static partial class CompositeTextureUtil
    {
        /// <summary>
        /// Group 1 captures the text between braces: "{wood}" yields "wood" and "{}" yields an
        /// empty name. Because "[^}]*" stops at the first closing brace, braces cannot nest.
        /// </summary>
        [GeneratedRegex("{([^}]*)}")]
        private static partial Regex VariantRegex();

        /// <summary>
        /// Looks for a '{' in the base path and in every blended overlay path, and recurses into
        /// alternates and tiles. It returns true at the first hit and false only after every part
        /// has been checked.
        /// </summary>
        public static bool HasPlaceholders(CompositeTexture texture)
        {
            if (texture.Base.Path.Contains('{'))
            {
                return true;
            }

            if (texture.BlendedOverlays != null)
            {
                if (texture.BlendedOverlays.Any(o => o.Base.Path.Contains('{')))
                {
                    return true;
                }
            }

            if (texture.Alternates != null)
            {
                if (texture.Alternates.Any(HasPlaceholders))
                {
                    return true;
                }
            }

            if (texture.Tiles != null)
            {
                if (texture.Tiles.Any(HasPlaceholders))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks the same parts as HasPlaceholders and adds each placeholder name to the set. A
        /// name used in both the base and an overlay is stored once.
        /// </summary>
        private static void FindPlaceholders(CompositeTexture texture, HashSet<string> placeholders)
        {
            FindPlaceholders(texture.Base.Path, placeholders);
            if (texture.BlendedOverlays != null)
            {
                foreach (BlendedOverlayTexture overlay in texture.BlendedOverlays)
                {
                    FindPlaceholders(overlay.Base.Path, placeholders);
                }
            }

            if (texture.Alternates != null)
            {
                foreach (CompositeTexture t in texture.Alternates)
                {
                    FindPlaceholders(t, placeholders);
                }
            }

            if (texture.Tiles != null)
            {
                foreach (CompositeTexture t in texture.Tiles)
                {
                    FindPlaceholders(t, placeholders);
                }
            }
        }

        private static void FindPlaceholders(string path, HashSet<string> placeholders)
        {
            foreach (Match match in VariantRegex().Matches(path))
            {
                placeholders.Add(match.Groups[1].Value);
            }
        }

        /// <summary>
        /// Shared instances handed out by both texture sources for snow layer codes: the snow
        /// texture when the snow level is high enough, the transparent texture otherwise.
        /// </summary>
        internal static readonly CompositeTexture snowNormalTexture = new(new AssetLocation("game:block/liquid/snow/normal1"));
        internal static readonly CompositeTexture transparentTexture = new(new AssetLocation("game:block/transparent"));

        /// <summary>
        /// Static, so it is shared by every texture source. Resolve only ever adds entries to it.
        /// </summary>
        private static readonly Dictionary<string, CompositeTexture> cache = [];

        /// <summary>
        /// Returns the texture unchanged if it has no placeholders. Otherwise it returns a filled
        /// clone, cached under a key made from the variant, the code and the values of the
        /// placeholders that were found. Placeholders with no entry in variants are left out of the
        /// key and stay literal in the clone.
        /// </summary>
        public static CompositeTexture Resolve(string variant, string code, CompositeTexture texture, RelaxedReadOnlyDictionary<string, string> variants, ICoreClientAPI capi)
        {
            if (!HasPlaceholders(texture))
            {
                return texture;
            }

            HashSet<string> placeholders = [];
            FindPlaceholders(texture, placeholders);

            // Key parts are concatenated without separators, in set iteration order. For example,
            // variant "roof1", code "top" and wood=oak give "roof1topoak".
            string key = variant + code;
            foreach (string placeholder in placeholders)
            {
                if (variants.TryGetValue(placeholder, out string value))
                {
                    key += value;
                }
            }

            if (cache.TryGetValue(key, out CompositeTexture clone))
            {
                return clone;
            }

            // Filling a clone keeps the placeholders in the shared definition, so it can still be
            // filled for other variant values.
            clone = texture.Clone();
            foreach (string placeholder in placeholders)
            {
                if (variants.TryGetValue(placeholder, out string value))
                {
                    clone.FillPlaceholder("{" + placeholder + "}", value);
                }
            }

            cache.Add(key, clone);
            return clone;
        }
    }

    public class MaterialsTextureSource : ITexPositionSource
    {
        private ICoreClientAPI capi;
        private List<AutoRoofMaterialCollection> materialsCollection;
        private AutoRoofVariant variant;
        private BlockPos pos;
        /// <summary>
        /// Snow level; 0 means no snow, and every snow layer code then resolves to transparent.
        /// </summary>
        private int snow;

        /// <summary>
        /// Without a position, ResolveTextureAtPosition never picks an alternate texture.
        /// </summary>
        public MaterialsTextureSource(ICoreClientAPI capi, List<AutoRoofMaterialCollection> materials, AutoRoofVariant variant, BlockPos pos = null, int snow = 0)
        {
            this.capi = capi;
            materialsCollection = materials;
            this.variant = variant;
            this.pos = pos;
            this.snow = snow;
        }

        /// <summary>
        /// Resolves the code and inserts the texture into the block atlas if it is not already
        /// there. Returns the unknown texture position if the code does not resolve or the atlas
        /// gives back no position.
        /// </summary>
        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                CompositeTexture texture = ResolveTextureAtPosition(textureCode);
                if (texture == null)
                {
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }

                capi.BlockTextureAtlas.GetOrInsertTexture(texture, out int _, out TextureAtlasPosition textureAtlasPosition);
                return textureAtlasPosition ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }

        /// <summary>
        /// Performs the same atlas insertion ahead of time for a batch of codes and discards the
        /// positions. Codes that do not resolve are skipped.
        /// </summary>
        public void LoadIntoAtlas(IEnumerable<string> textureCodes)
        {
            foreach (string textureCode in textureCodes)
            {
                CompositeTexture texture = ResolveTextureAtPosition(textureCode);
                if (texture != null)
                {
                    capi.BlockTextureAtlas.GetOrInsertTexture(texture, out int _, out TextureAtlasPosition _);
                }
            }
        }

        private CompositeTexture ResolveTextureAtPosition(string textureCode)
        {
            CompositeTexture texture = ResolveTexture(textureCode);
            if (texture == null)
            {
                return null;
            }

            // Baking has to happen before Baked is read below.
            texture.Bake(capi.Assets);
            if (texture.Alternates == null || pos == null)
            {
                return texture;
            }
            // Hashes the block position so the same block always gets the same choice. Index 0
            // keeps the base texture, and index k selects Alternates[k-1]. With a base and two
            // alternates, BakedVariants is expected to hold 3 entries, and a hash result of 2
            // picks Alternates[1].
            int index = GameMath.MurmurHash3Mod(pos.X, pos.Y, pos.Z, texture.Baked.BakedVariants.Length);
            if (index == 0)
            {
                return texture;
            }

            CompositeTexture result = texture.Alternates[index - 1];
            // The alternate is baked on its own before it is returned for atlas insertion.
            result.Bake(capi.Assets);
            return result;
        }

        private CompositeTexture ResolveTexture(string textureCode)
        {
            CompositeTexture result = null;
            // Built from the code as passed in, before any "color" aliasing, so "color" looks for
            // "color-snow".
            string snowVariantCode = textureCode + "-snow";
            // "color" stands for the variant's ColorTextureCode. If the variant has none, the code
            // resolves to null.
            if (textureCode == "color")
            {
                if (variant.ColorTextureCode != null)
                {
                    textureCode = variant.ColorTextureCode;
                }
                else
                {
                    return null;
                }
            }

            if (textureCode.StartsWith("snow"))
            {
                if (snow > 0)
                {
                    // Substring(5) skips "snow" and one separator character, so "snow-2" gives
                    // level 2. A missing or non-numeric suffix gives level 0. With snow 3,
                    // "snow-2" shows snow; with snow 1 it is transparent.
                    int level = textureCode.Length > 5 ? textureCode.Substring(5).ToInt(0) : 0;
                    if (snow >= level)
                    {
                        result = CompositeTextureUtil.snowNormalTexture;
                    }
                    else
                    {
                        result = CompositeTextureUtil.transparentTexture;
                    }
                }
                else
                {
                    result = CompositeTextureUtil.transparentTexture;
                }
            }
            else if (snow > 0 && variant.Textures != null && variant.Textures.ContainsKey(snowVariantCode))
            {
                // Under snow, a "-snow" texture in the variant wins over the plain one, so
                // "top-snow" is used instead of "top".
                result = variant.Textures[snowVariantCode];
            }
            else if (variant.Textures != null && variant.Textures.ContainsKey(textureCode))
            {
                result = variant.Textures[textureCode];
            }
            else if (variant.TexturesFromMaterial != null && variant.TexturesFromMaterial.TryGetValue(textureCode, out AutoRoofMaterialTexture variantTexture))
            {
                // The referenced material must exist in the list. Otherwise the result stays null
                // and the indexer falls back to the unknown texture.
                if (materialsCollection.Count > variantTexture.Index)
                {
                    CollectibleObject collectible = materialsCollection[variantTexture.Index].Primary.Collectible;
                    // Borrows the named texture from the material's item or block definition. If
                    // that definition lacks the texture code, the result stays null.
                    if (collectible.ItemClass == EnumItemClass.Item && (collectible as Item).Textures.ContainsKey(variantTexture.TextureCode))
                    {
                        result = (collectible as Item).Textures[variantTexture.TextureCode];
                    }
                    else if (collectible.ItemClass == EnumItemClass.Block && (collectible as Block).Textures.ContainsKey(variantTexture.TextureCode))
                    {
                        result = (collectible as Block).Textures[variantTexture.TextureCode];
                    }
                }
            }
            else if (variant.TexturesByMaterial != null && variant.TexturesByMaterial.TryGetValue(textureCode, out AutoRoofMaterialVariantTexture variantTextures) && variantTextures.Index < materialsCollection.Count && variantTextures.Index < variant.Materials.Length)
            {
                // The first key, in dictionary order, whose wildcard matches the material's
                // collectible code is used. Its placeholders are then filled from that
                // collectible's variant values.
                foreach (AssetLocation key in variantTextures.Textures.Keys)
                {
                    if (WildcardUtil.Match(key, materialsCollection[variantTextures.Index].Primary.Collectible.Code) && variantTextures.Textures.TryGetValue(key, out CompositeTexture value))
                    {
                        result = CompositeTextureUtil.Resolve(variant.Key, textureCode, value, materialsCollection[variantTextures.Index].Primary.Collectible.Variant, capi);
                        break;
                    }
                }
            }
            return result;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
    }

    /// <summary>
    /// Works like MaterialsTextureSource but for a single collectible. It does not pick alternates
    /// by position and has no "-snow" override for ordinary codes.
    /// </summary>
    public class FrameTextureSource : ITexPositionSource
    {
        private ICoreClientAPI capi;
        public CollectibleObject collectible;
        public AutoRoofFrame frame;
        public BlockPos pos;
        private int snow;

        public FrameTextureSource(ICoreClientAPI capi, CollectibleObject collectible, AutoRoofFrame frame, int snow = 0)
        {
            this.capi = capi;
            this.collectible = collectible;
            this.frame = frame;
            this.snow = snow;
        }

        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                CompositeTexture texture = ResolveTexture(textureCode);
                if (texture == null)
                {
                    return capi.BlockTextureAtlas.UnknownTexturePosition;
                }

                capi.BlockTextureAtlas.GetOrInsertTexture(texture, out int _, out TextureAtlasPosition textureAtlasPosition);
                return textureAtlasPosition ?? capi.BlockTextureAtlas.UnknownTexturePosition;
            }
        }

        public void LoadIntoAtlas(IEnumerable<string> textureCodes)
        {
            foreach (string textureCode in textureCodes)
            {
                CompositeTexture texture = ResolveTexture(textureCode);
                if (texture != null)
                {
                    capi.BlockTextureAtlas.GetOrInsertTexture(texture, out int _, out TextureAtlasPosition _);
                }
            }
        }

        private CompositeTexture ResolveTexture(string textureCode)
        {
            CompositeTexture result = null;
            if (textureCode == "color")
            {
                // Unlike the roof source, this replaces "color" with the frame's ColorTextureCode
                // without checking it first.
                textureCode = frame.ColorTextureCode;
            }

            if (textureCode.StartsWith("snow"))
            {
                if (snow > 0)
                {
                    int level = textureCode.Length > 5 ? textureCode.Substring(5).ToInt(0) : 0;
                    if (snow >= level)
                    {
                        result = CompositeTextureUtil.snowNormalTexture;
                    }
                    else
                    {
                        result = CompositeTextureUtil.transparentTexture;
                    }
                }
                else
                {
                    result = CompositeTextureUtil.transparentTexture;
                }
            }
            else if (frame.Textures != null && frame.Textures.ContainsKey(textureCode))
            {
                result = frame.Textures[textureCode];
            }
            else if (frame.TexturesFromMaterial != null && frame.TexturesFromMaterial.TryGetValue(textureCode, out AutoRoofMaterialTexture variantTexture))
            {
                // Without a collectible, codes taken from the material resolve to null.
                if (collectible != null)
                {
                    if (collectible.ItemClass == EnumItemClass.Item && (collectible as Item).Textures.ContainsKey(variantTexture.TextureCode))
                    {
                        result = (collectible as Item).Textures[variantTexture.TextureCode];
                    }
                    else if (collectible.ItemClass == EnumItemClass.Block && (collectible as Block).Textures.ContainsKey(variantTexture.TextureCode))
                    {
                        result = (collectible as Block).Textures[variantTexture.TextureCode];
                    }
                }
            }
            else if (frame.TexturesByMaterial != null && frame.TexturesByMaterial.TryGetValue(textureCode, out AutoRoofMaterialVariantTexture variantTextures))
            {
                foreach (AssetLocation key in variantTextures.Textures.Keys)
                {
                    // Here the collectible is dereferenced without a null check, unlike the branch
                    // above.
                    if (WildcardUtil.Match(key, collectible.Code) && variantTextures.Textures.TryGetValue(key, out CompositeTexture value))
                    {
                        // The "frame-" prefix keeps these cache keys apart from roof variant keys
                        // that use the same Key value.
                        result = CompositeTextureUtil.Resolve("frame-" + frame.Key, textureCode, value, collectible.Variant, capi);
                        break;
                    }
                }
            }
            return result;
        }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
    }
}
