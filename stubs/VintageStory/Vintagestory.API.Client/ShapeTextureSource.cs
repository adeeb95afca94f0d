// Stand-in of the game's type Vintagestory.API.Client.ShapeTextureSource: the textures a shape names, looked up in the block atlas.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace Vintagestory.API.Client
{
    public class ShapeTextureSource : ITexPositionSource
    {
        readonly ICoreClientAPI capi;
        readonly Shape shape;
        readonly string filenameForLogging;
        public ShapeTextureSource(ICoreClientAPI capi, Shape shape, string filenameForLogging) { this.capi = capi; this.shape = shape; this.filenameForLogging = filenameForLogging; }
        public TextureAtlasPosition this[string textureCode]
        {
            get
            {
                // A code the shape lacks gives the unknown texture without any log entry, since
                // filenameForLogging is never used here.
                if (shape?.Textures == null || !shape.Textures.TryGetValue(textureCode, out var location)) return capi.BlockTextureAtlas.UnknownTexturePosition;
                capi.BlockTextureAtlas.GetOrInsertTexture(location, out _, out var position);
                return position;
            }
        }
        public Size2i AtlasSize => capi.BlockTextureAtlas.Size;
    }
}
