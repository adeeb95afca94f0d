// Stand-in of the game's type Vintagestory.API.MathTools.Vec2d: a 2D double vector.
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
    public class Vec2d
    {
        public double Length() => Math.Sqrt(X * X + Y * Y);
        public double X, Y;
        public Vec2d() { }
        public Vec2d(double x, double y) { X = x; Y = y; }
    }
}
