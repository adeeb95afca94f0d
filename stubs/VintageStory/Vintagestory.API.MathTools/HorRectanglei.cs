// Stand-in of the game's type Vintagestory.API.MathTools.HorRectanglei: a horizontal int rectangle (x/z).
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

namespace Vintagestory.API.MathTools
{
    public class HorRectanglei
    {
        public int X1, Z1, X2, Z2;
        public HorRectanglei() { }
        public HorRectanglei(int x1, int z1, int x2, int z2) { X1 = x1; Z1 = z1; X2 = x2; Z2 = z2; }
        public int MinX => Math.Min(X1, X2); public int MinZ => Math.Min(Z1, Z2);
        public int MaxX => Math.Max(X1, X2); public int MaxZ => Math.Max(Z1, Z2);
    }
}
