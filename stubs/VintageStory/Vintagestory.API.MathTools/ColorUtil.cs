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
        /// <summary>Multiplies the three colour channels by the factor (clamped to 0..255), keeping alpha.</summary>
        public static int ColorMultiply3(int color, float multiplier) => (int)(color & 0xff000000) | (Math.Clamp((int)(ColorB(color) * multiplier), 0, 255) << 16) | (Math.Clamp((int)(ColorG(color) * multiplier), 0, 255) << 8) | Math.Clamp((int)(ColorR(color) * multiplier), 0, 255);
        public static int ColorG(int color) => (color >> 8) & 0xff;
        public static int ColorB(int color) => (color >> 16) & 0xff;
        public static int ColorA(int color) => (color >> 24) & 0xff;
    }
}
