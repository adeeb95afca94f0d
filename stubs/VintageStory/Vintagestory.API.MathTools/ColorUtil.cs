// Stand-in of the game's type Vintagestory.API.MathTools.ColorUtil: colour packing in ints (r in the low byte, a in the high byte).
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
    public static class ColorUtil
    {
        public const int WhiteArgb = -1;
        public static int ColorFromRgba(int r, int g, int b, int a) => r | (g << 8) | (b << 16) | (a << 24);
    }
}
