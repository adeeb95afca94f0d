// Stand-in of the game's type Vintagestory.API.Datastructures.IntArrayAttribute: an attribute holding an int array.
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

namespace Vintagestory.API.Datastructures
{
    public class IntArrayAttribute : ScalarAttribute<int[]>
    {
        public IntArrayAttribute() { }
        public IntArrayAttribute(int[] value) : base(value) { }
        public IntArrayAttribute(uint[] value) : base(value == null ? null : Array.ConvertAll(value, v => unchecked((int)v))) { }
        public uint[] AsUint => value == null ? null : Array.ConvertAll(value, v => unchecked((uint)v));
        public override IAttribute Clone() => new IntArrayAttribute(value == null ? null : (int[])value.Clone());
    }
}
