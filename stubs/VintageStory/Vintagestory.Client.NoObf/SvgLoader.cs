// Stand-in of the game's type Vintagestory.Client.NoObf.SvgLoader: the engine's SVG rasterizer; it draws nothing and hands back a transparent BGRA image of the asked size.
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

namespace Vintagestory.Client.NoObf
{
    public class SvgLoader
    {
        readonly ICoreClientAPI capi;
        public SvgLoader(ICoreClientAPI capi) { this.capi = capi; }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public byte[] rasterizeSvg(IAsset svgAsset, int textureWidth, int textureHeight, int width = 0, int height = 0, int? color = 0)
        {
            return new byte[Math.Max(0, textureWidth) * Math.Max(0, textureHeight) * 4];
        }
    }
}
