using System.Collections.Generic;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;

namespace UniversalDisplayLib.Materials {
    /// <summary>
    /// A texture source that serves the textures of a block's materials, falling back to the block's own texture
    /// source and then to the shape's textures for codes no material resolves.
    /// </summary>
    public sealed class MaterialTextureSource : ITexPositionSource {
        /// <summary>
        /// Whether some material texture was requested that is not available yet but is not missing either.
        /// </summary>
        public bool Waiting { get; private set; }

        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;

        /// <param name="capi">The client API.</param>
        /// <param name="block">The block whose own texture source is the fallback.</param>
        /// <param name="materials">The materials behavior that resolves texture codes.</param>
        /// <param name="types">The chosen material types.</param>
        /// <param name="shape">Optional; its own textures back the ones nothing else provides.</param>
        /// <param name="redrawAt">Optional; the position passed on when textures are fetched.</param>
        public MaterialTextureSource(ICoreClientAPI capi, Block block, BlockBehaviorMaterials materials,
                IReadOnlyDictionary<string, string> types, Shape shape, BlockPos redrawAt) {
            this.capi     = capi;
            this.materials = materials;
            this.types     = types;
            this.shape     = shape;
            this.redrawAt  = redrawAt;
            // The block's texture source is fetched once, up front, and reused for every lookup
            // that no material serves.
            fallback       = capi.Tesselator.GetTextureSource(block, 0, false);
        }

        /// <remarks>
        /// The material texture resolved for the code if it is available; otherwise the fallback texture.
        /// </remarks>
        public TextureAtlasPosition this[string textureCode] {
            get {
                // A null layer means no material resolves this code, so the code goes straight to
                // the fallback without touching Waiting.
                var (layer, masking) = materials.Resolve(types, textureCode);
                if (layer != null) {
                    if (MaterialTextures.TryGet(capi, layer, masking, redrawAt, out var texture)) return texture;
                    // A texture that is neither available nor missing is taken to be still
                    // loading, so the caller can tell the fallback is only temporary and draw
                    // again later.
                    if (!MaterialTextures.IsMissing(layer, masking)) Waiting = true;
                }

                return Fallback(textureCode);
            }
        }

        /// <summary>
        /// Lookup order is the block's texture source first, then the shape's texture for the same
        /// code, then the unknown texture.
        /// </summary>
        TextureAtlasPosition Fallback(string textureCode) {
            var texture = fallback?[textureCode];
            // The atlas's unknown texture counts as a miss here, so the shape's own texture gets a
            // chance before the placeholder is used.
            if (texture != null && texture != capi.BlockTextureAtlas.UnknownTexturePosition) return texture;

            // Otherwise the shape's own texture stands in.
            if (shape?.Textures != null && shape.Textures.TryGetValue(textureCode, out var file) &&
                file != null && MaterialTextures.TryGet(capi, file.ToString(), null, redrawAt, out var own)) return own;

            // When the fallback source exists but only yields the unknown texture, that same
            // position is returned, so the result is never null.
            return texture ?? capi.BlockTextureAtlas.UnknownTexturePosition;
        }

        readonly ICoreClientAPI                      capi;
        readonly BlockBehaviorMaterials              materials;
        readonly IReadOnlyDictionary<string, string> types;
        readonly ITexPositionSource                  fallback;
        readonly Shape                               shape;
        readonly BlockPos                            redrawAt;
    }
}
