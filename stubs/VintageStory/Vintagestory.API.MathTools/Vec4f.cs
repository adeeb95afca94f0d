// Stand-in of the game's type Vintagestory.API.MathTools.Vec4f: a four-component float vector.
// Stand-in of the game's type Vintagestory.API.MathTools.Vec4f: a 4D float vector (used as a colour tint).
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
    public class Vec4f
    {
        public float X, Y, Z, W;
        public Vec4f() { }
        public Vec4f(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public float R { get => X; set => X = value; }
        public float G { get => Y; set => Y = value; }
        public float B { get => Z; set => Z = value; }
        public float A { get => W; set => W = value; }
        public override bool Equals(object obj) => obj is Vec4f v && v.X == X && v.Y == Y && v.Z == Z && v.W == W;
        public override int GetHashCode() => HashCode.Combine(X, Y, Z, W);
        public override string ToString() => $"x={X}, y={Y}, z={Z}, w={W}";
        public Vec4f Set(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; return this; }
    }
}
