// Stand-in of the game's type Vintagestory.API.MathTools.FastVec2i: a 2D int key with value equality.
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
    public struct FastVec2i : IEquatable<FastVec2i>
    {
        public int X, Y;
        public FastVec2i(int x, int y) { X = x; Y = y; }
        public bool Equals(FastVec2i other) => other.X == X && other.Y == Y;
        public override bool Equals(object obj) => obj is FastVec2i o && Equals(o);
        public override int GetHashCode() => HashCode.Combine(X, Y);
    }
}
