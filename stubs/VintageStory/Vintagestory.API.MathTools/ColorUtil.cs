// Stand-in of the game's type Vintagestory.API.MathTools.ColorUtil: packs and unpacks int colours.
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
        public static int ColorFromRgba(int r, int g, int b, int a) => ToRgba(a, r, g, b);
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
        public static int ColorR(int color) => color & 0xff;
        public static int ColorG(int color) => (color >> 8) & 0xff;
        public static int ColorB(int color) => (color >> 16) & 0xff;
        public static int ColorA(int color) => (color >> 24) & 0xff;
        public static double[] ToRGBADoubles(int color) => new double[] { ColorR(color) / 255.0, ColorG(color) / 255.0, ColorB(color) / 255.0, ColorA(color) / 255.0 };
    }
}
