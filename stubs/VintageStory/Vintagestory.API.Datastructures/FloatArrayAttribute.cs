// Stand-in of the game's type Vintagestory.API.Datastructures.FloatArrayAttribute: an attribute holding a float array.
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
    public class FloatArrayAttribute : ScalarAttribute<float[]>
    {
        public FloatArrayAttribute() { }
        public FloatArrayAttribute(float[] value) : base(value) { }
        public override IAttribute Clone() => new FloatArrayAttribute(value == null ? null : (float[])value.Clone());
    }
}
