// Stand-in of the game's type Vintagestory.API.Client.ITextureAtlasAPI: a texture atlas (empty in the stand-in).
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
    public interface ITextureAtlasAPI
    {
        /// <summary>
        /// Every location gives the unknown texture here, unlike the game, which looks up that
        /// texture's place in the atlas.
        /// </summary>
        TextureAtlasPosition this[AssetLocation textureLocation] => UnknownTexturePosition;
        TextureAtlasPosition UnknownTexturePosition => new TextureAtlasPosition();
        Size2i Size => new Size2i(1024, 1024);
        TextureAtlasPosition[] Positions => Array.Empty<TextureAtlasPosition>();
        List<LoadedTexture> AtlasTextures => new List<LoadedTexture> { new LoadedTexture(null) };
        int GetRandomColor(int textureSubId, int rndIndex = -1) => 0;
        int GetRandomColor(TextureAtlasPosition texPos, int rndIndex = -1) => 0;
        bool GetOrInsertTexture(AssetLocation path, out int textureSubId, out TextureAtlasPosition texPos, CreateTextureDelegate onCreate = null, float alphaTest = 0)
        { textureSubId = 0; texPos = new TextureAtlasPosition(); return true; }
        bool GetOrInsertTexture(CompositeTexture ct, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0)
        { textureSubId = 0; texPos = new TextureAtlasPosition(); return true; }
    }
}
