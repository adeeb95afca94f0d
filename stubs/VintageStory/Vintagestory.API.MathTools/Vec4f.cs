// Stand-in of the game's type Vintagestory.API.MathTools.Vec4f: a four-float vector.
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
        public Vec3f XYZ => new Vec3f(X, Y, Z);
        public Vec4f Set(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; return this; }
    }
}
