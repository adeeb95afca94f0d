// Stand-in of the game's type Vintagestory.API.Client.IBlockTextureAtlasAPI: the block texture atlas (empty in the stand-in).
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
    public interface IBlockTextureAtlasAPI : ITextureAtlasAPI
    {
        BitmapRef LoadCompositeBitmap(AssetLocationAndSource path) => null;
        /// <summary>
        /// Reports success with sub-id 0 and a blank position but stores nothing, where the game
        /// packs the bitmap into the atlas.
        /// </summary>
        bool InsertTexture(IBitmap bmp, out int textureSubId, out TextureAtlasPosition texPos, float alphaTest = 0) { textureSubId = 0; texPos = new TextureAtlasPosition(); return true; }
        void FreeTextureSpace(int textureSubId) { }
    }
}
