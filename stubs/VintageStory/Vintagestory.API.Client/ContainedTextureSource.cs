// Stand-in of the game's type Vintagestory.API.Client.ContainedTextureSource: the texture source of an item shown inside a container (the callers name it without Vintagestory.GameContent).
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
    public class ContainedTextureSource : ITexPositionSource
    {
        private readonly ICoreClientAPI capi;
        private readonly ITextureAtlasAPI targetAtlas;
        public Dictionary<string, AssetLocation> Textures;
        private readonly string sourceForErrorLogging;
        public ContainedTextureSource(ICoreClientAPI capi, ITextureAtlasAPI targetAtlas, Dictionary<string, AssetLocation> textures, string sourceForErrorLogging)
        {
            this.capi = capi; this.targetAtlas = targetAtlas; Textures = textures; this.sourceForErrorLogging = sourceForErrorLogging;
        }
        /// <summary>
        /// In this stub every texture code gives null and AtlasSize is always 16 by 16; the game
        /// looks the code up in Textures and the target atlas.
        /// </summary>
        public Size2i AtlasSize => new Size2i(16, 16);
        public TextureAtlasPosition this[string textureCode] => null;
    }
}
