// Stand-in of the game's type Vintagestory.API.Common.WeightedFloat: a value with the weight it has when ambient modifiers are blended.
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

namespace Vintagestory.API.Common
{
    public class WeightedFloat
    {
        public float Value;
        public float Weight;
        public WeightedFloat() { }
        public WeightedFloat(float value, float weight) { Value = value; Weight = weight; }
    }
}
