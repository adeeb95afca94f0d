// Stand-in of the game's type Vintagestory.API.Common.EvolvingNatFloat: a value that evolves over time by a transform function.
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
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public EvolvingNatFloat() { }
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }
        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat(transform, factor);
        /// <summary>
        /// Only LINEAR and QUADRATIC are computed here, and every other transform returns
        /// firstvalue unchanged, while the game evaluates each transform function.
        /// </summary>
        public float nextFloat(float firstvalue, float sequence) => Transform switch
        {
            EnumTransformFunction.LINEAR => firstvalue + Factor * sequence,
            EnumTransformFunction.QUADRATIC => firstvalue + Factor * sequence * sequence,
            _ => firstvalue
        };
    }
}
