// Stand-in of the game's type Vintagestory.API.MathTools.Vec2i: a 2D int vector.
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
    public class Vec2i : IEquatable<Vec2i>
    {
        public int X, Y;
        public Vec2i() { }
        public Vec2i(int x, int y) { X = x; Y = y; }
        public Vec2i Copy() => new Vec2i(X, Y);
        public bool Equals(Vec2i other) => other != null && other.X == X && other.Y == Y;
        public override bool Equals(object obj) => Equals(obj as Vec2i);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}
