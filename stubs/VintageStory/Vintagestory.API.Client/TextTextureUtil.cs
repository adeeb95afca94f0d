// Stand-in of the game's type Vintagestory.API.Client.TextTextureUtil: makes textures of text (no graphics card in the stand-in: the texture is empty).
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
    public class TextTextureUtil
    {
        readonly ICoreClientAPI capi;
        public TextTextureUtil(ICoreClientAPI capi) { this.capi = capi; }
        /// <summary>
        /// Both overloads draw no text, unlike the game; the second keeps only the given size.
        /// </summary>
        public LoadedTexture GenTextTexture(string text, CairoFont font, TextBackground background = null) => new LoadedTexture(capi);
        public LoadedTexture GenTextTexture(string text, CairoFont font, int width, int height, TextBackground background = null, EnumTextOrientation orientation = EnumTextOrientation.Left, bool demulAlpha = false) => new LoadedTexture(capi, 0, width, height);
    }
}
