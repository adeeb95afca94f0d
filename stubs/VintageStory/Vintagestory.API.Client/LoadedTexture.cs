// Stand-in of the game's type Vintagestory.API.Client.LoadedTexture: a texture on the graphics card (none in the stand-in).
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

namespace Vintagestory.API.Client
{
    public class LoadedTexture : IDisposable
    {
        public int TextureId;
        public int Width, Height;
        public ICoreClientAPI capi;
        public LoadedTexture(ICoreClientAPI capi) { this.capi = capi; }
        public LoadedTexture(ICoreClientAPI capi, int textureId, int width, int height) { this.capi = capi; TextureId = textureId; Width = width; Height = height; }
        /// <summary>
        /// This stub only clears the id and frees nothing on the graphics card, unlike the game,
        /// which deletes the texture.
        /// </summary>
        public virtual void Dispose() { TextureId = 0; }
    }
}
