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
        public static readonly Vec4f WhiteArgbVec = new Vec4f(1, 1, 1, 1);

        /// <summary>The brighter of two HSV lights: the one with the higher value (third byte) wins, its hue and saturation with it.</summary>
        public static byte[] MergeLightHSV(byte[] a, byte[] b)
        {
            if (a == null) return b;
            if (b == null) return a;
            return (b.Length > 2 && a.Length > 2 && b[2] > a[2]) ? b : a;
        }

        /// <summary>"#RRGGBB" or "#AARRGGBB" to an int (alpha 255 when not given).</summary>
        public static int Hex2Int(string hex)
        {
            hex = (hex ?? "").TrimStart('#');
            uint v = Convert.ToUInt32(hex, 16);
            if (hex.Length <= 6) v |= 0xFF000000;
            return unchecked((int)v);
        }
        /// <summary>HSV (0..255 each) to an RGBA int with full alpha.</summary>
        public static int HsvToRgba(int h, int s, int v, int a = 255)
        {
            if (s == 0) return ToRgba(a, v, v, v);
            int region = h / 43, remainder = (h - region * 43) * 6;
            int p = (v * (255 - s)) >> 8, q = (v * (255 - ((s * remainder) >> 8))) >> 8, t = (v * (255 - ((s * (255 - remainder)) >> 8))) >> 8;
            return region switch { 0 => ToRgba(a, v, t, p), 1 => ToRgba(a, q, v, p), 2 => ToRgba(a, p, v, t), 3 => ToRgba(a, p, q, v), 4 => ToRgba(a, t, p, v), _ => ToRgba(a, v, p, q) };
        }
        /// <summary>The red, green and blue bytes of an RGBA int (red lowest) as 0..1 floats.</summary>
        public static Vec3f ToRGBVec3f(int color, ref Vec3f outVal)
        {
            outVal ??= new Vec3f();
            outVal.Set((color & 0xff) / 255f, ((color >> 8) & 0xff) / 255f, ((color >> 16) & 0xff) / 255f);
            return outVal;
        }
        /// <summary>The glow color of metal at a temperature (dark below 500 degrees, towards white at 1500).</summary>
        public static float[] GetIncandescenceColorAsColor4f(int temperature)
        {
            if (temperature < 500) return new float[] { 0, 0, 0, 0 };
            float f = Math.Min(1, (temperature - 500) / 1000f);
            return new float[] { 1, 0.3f + 0.7f * f * f, 0.1f + 0.9f * f * f * f, Math.Min(1, f * 2) };
        }
        public const int WhiteArgb = -1;
        public static readonly double[] WhiteArgbDouble = new double[] { 1, 1, 1, 1 };
        public static int ColorFromRgba(int r, int g, int b, int a) => ToRgba(a, r, g, b);
        /// <summary>"#rrggbb" or "#rrggbbaa" as r, g, b, a from 0 to 1.</summary>
        public static double[] Hex2Doubles(string hex)
        {
            string h = hex.TrimStart('#');
            int Part(int i) => i + 2 <= h.Length ? Convert.ToInt32(h.Substring(i, 2), 16) : 255;
            return new[] { Part(0) / 255.0, Part(2) / 255.0, Part(4) / 255.0, Part(6) / 255.0 };
        }
        public static int ToRgba(int a, int r, int g, int b) => (a << 24) | (b << 16) | (g << 8) | r;
        public static int ColorR(int color) => color & 0xff;
        /// <summary>Multiplies the three colour channels by the factor (clamped to 0..255), keeping alpha.</summary>
        public static int ColorMultiply3(int color, float multiplier) => (int)(color & 0xff000000) | (Math.Clamp((int)(ColorB(color) * multiplier), 0, 255) << 16) | (Math.Clamp((int)(ColorG(color) * multiplier), 0, 255) << 8) | Math.Clamp((int)(ColorR(color) * multiplier), 0, 255);
        public static int ColorG(int color) => (color >> 8) & 0xff;
        public static int ColorB(int color) => (color >> 16) & 0xff;
        public static int ColorA(int color) => (color >> 24) & 0xff;
        public static double[] ToRGBADoubles(int color) => new double[] { ColorR(color) / 255.0, ColorG(color) / 255.0, ColorB(color) / 255.0, ColorA(color) / 255.0 };
    }
}
