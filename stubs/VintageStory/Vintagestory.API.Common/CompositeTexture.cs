// Stand-in of the game's type Vintagestory.API.Common.CompositeTexture: a texture reference.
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

namespace Vintagestory.API.Common
{
    public class CompositeTexture
    {
        public AssetLocation Base;
        public BlendedOverlayTexture[] BlendedOverlays;
        public CompositeTexture[] Alternates;
        public CompositeTexture[] Tiles;
        public BakedCompositeTexture Baked;
        public CompositeTexture() { }
        public CompositeTexture(AssetLocation @base) { Base = @base; }
        public CompositeTexture Clone() => (CompositeTexture)MemberwiseClone();
    }
}
