// Stand-in of the game's type Vintagestory.API.MathTools.Vec2f: a 2D float vector.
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
    public class Vec2f
    {
        public float X, Y;
        public Vec2f() { }
        public Vec2f(float x, float y) { X = x; Y = y; }
        public Vec2f Set(float x, float y) { X = x; Y = y; return this; }
    }
}
