// Stand-in of the game's type Vintagestory.GameContent.EntityNameTagRendererRegistry: hands out the name tag renderer of an entity (the engine draws nothing: the default renderer gives an empty texture).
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
    public class EntityNameTagRendererRegistry : ModSystem
    {
        public static NameTagRendererDelegate DefaultNameTagRenderer = (capi, entity) => new LoadedTexture(capi);

        public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Client;

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public NameTagRendererDelegate GetNameTagRenderer(Entity entity) => DefaultNameTagRenderer;
    }
}
