// Stand-in of the game's type Vintagestory.API.MathTools.Size3f: a float size in three dimensions.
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
    public class Size3f : ISize3
    {
        public float Width { get; set; }
        public float Height { get; set; }
        public float Length { get; set; }
        public Size3f() { }
        public Size3f(float width, float height, float length) { Width = width; Height = height; Length = length; }
        public Size3f Clone() => new Size3f(Width, Height, Length);
        public override bool Equals(object obj) => obj is Size3f o && o.Width == Width && o.Height == Height && o.Length == Length;
        public override int GetHashCode() => HashCode.Combine(Width, Height, Length);
        public override string ToString() => $"{Width}x{Height}x{Length}";
    }
}
