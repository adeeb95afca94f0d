// Stand-in of the game's type Vintagestory.API.Client.TextureAtlasPosition: a texture's place in an atlas.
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
    public class TextureAtlasPosition
    {
        public int atlasTextureId;
        public byte atlasNumber;
        public float x1, y1, x2, y2;
        public int AvgColor;
        public int[] RndColors = new int[30];
    }
}
