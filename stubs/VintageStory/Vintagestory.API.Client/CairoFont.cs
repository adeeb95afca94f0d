// Stand-in of the game's type Vintagestory.API.Client.CairoFont: a font for GUI text.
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
    public class CairoFont
    {
        public double UnscaledFontsize = 14;
        public double[] Color = { 1, 1, 1, 1 };
        public static CairoFont WhiteSmallText() => new CairoFont { UnscaledFontsize = 14 };
        public static CairoFont WhiteSmallishText() => new CairoFont { UnscaledFontsize = 16 };
    }
}
