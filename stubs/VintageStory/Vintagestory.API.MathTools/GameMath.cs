// Stand-in of the game's type Vintagestory.API.MathTools.GameMath: math helpers.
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
    public static class GameMath
    {
        public const float PI = (float)Math.PI, TWOPI = (float)(Math.PI * 2), PIHALF = (float)(Math.PI / 2), PI_HALF = (float)(Math.PI / 2);
        public const float DEG2RAD = (float)(Math.PI / 180), RAD2DEG = (float)(180 / Math.PI);
        public const double DEG2RAD_DOUBLE = Math.PI / 180, RAD2DEG_DOUBLE = 180 / Math.PI;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static double Clamp(double v, double min, double max) => v < min ? min : v > max ? max : v;
        public static long Clamp(long v, long min, long max) => v < min ? min : v > max ? max : v;
        public static int Mod(int k, int n) => ((k % n) + n) % n;
        public static float Mod(float k, float n) => ((k % n) + n) % n;
        public static double Mod(double k, double n) => ((k % n) + n) % n;
        public static float Lerp(float a, float b, float t) => a + (b - a) * t;
        public static double Lerp(double a, double b, double t) => a + (b - a) * t;
        public static float Sin(float v) => (float)Math.Sin(v);
        public static float Cos(float v) => (float)Math.Cos(v);
        public static float Sqrt(float v) => (float)Math.Sqrt(v);
        public static float Sqrt(double v) => (float)Math.Sqrt(v);
        public static float Min(params float[] v) => v.Min();
        public static float Max(params float[] v) => v.Max();
        public static int MurmurHash3(int x, int y, int z) { unchecked { int h = x * 73856093 ^ y * 19349663 ^ z * 83492791; h ^= h >> 16; h *= (int)0x85ebca6b; h ^= h >> 13; return h; } }
        public static int MurmurHash3Mod(int x, int y, int z, int mod) => Mod(MurmurHash3(x, y, z), mod);
        public static float AngleRadDistance(float start, float end) => Mod(end - start + PI, TWOPI) - PI;
        public static float NormaliseAngleRad(float a) => Mod(a, TWOPI);
        public static int RoundRandom(Random rand, float v) { int i = (int)Math.Floor(v); return rand.NextDouble() < v - i ? i + 1 : i; }
        public static float SmoothStep(float x) => x * x * (3 - 2 * x);
        public static int Max(int a, int b) => Math.Max(a, b);
    }
}
