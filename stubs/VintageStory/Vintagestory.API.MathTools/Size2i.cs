// Stand-in of the game's type Vintagestory.API.MathTools.Size2i: a 2D size.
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

namespace Vintagestory.API.MathTools
{
    public class Size2i
    {
        public int Width, Height;
        public Size2i() { }
        public Size2i(int width, int height) { Width = width; Height = height; }
    }
}
