// Stand-in of the game's type Vintagestory.GameContent.EntityBehaviorWritingSurface: the behavior of an entity that can be written on.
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

namespace Vintagestory.GameContent
{
    public abstract class EntityBehaviorWritingSurface : EntityBehavior
    {
        public string Text;
        public string SurfaceName;
        public EntityBehaviorWritingSurface(Entity entity) : base(entity) { }
        /// <summary>Texture of the written text, made during tesselation on the client (one seven-argument GenTextTexture call, as in the game).</summary>
        public LoadedTexture TextTexture;
        public int TextureWidth = 128, TextureHeight = 64;
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void OnTesselation(ref Shape entityShape, string shapePathForLogging, ref bool shapeIsCloned, ref string[] willDeleteElements)
        {
            if (entity.Api is not ICoreClientAPI capi || string.IsNullOrEmpty(Text)) return;
            var font = CairoFont.WhiteSmallText();
            var background = new TextBackground();
            TextTexture?.Dispose();
            TextTexture = capi.Gui.TextTexture.GenTextTexture(Text, font, TextureWidth, TextureHeight, background, EnumTextOrientation.Center, false);
        }
    }
}
