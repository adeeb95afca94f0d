// Stand-in of the game's type Vintagestory.API.MathTools.EvolvingNatFloat: a value that changes over a particle's life by a transform function and a factor.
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
    public class EvolvingNatFloat
    {
        public EnumTransformFunction Transform;
        public float Factor;
        public float? MaxValue;

        public EvolvingNatFloat() { }
        public EvolvingNatFloat(EnumTransformFunction transform, float factor) { Transform = transform; Factor = factor; }

        public static EvolvingNatFloat create(EnumTransformFunction transform, float factor) => new EvolvingNatFloat(transform, factor);

        /// <summary>The value at sequence (0..1 of the particle's life) for a base value.</summary>
        public float nextFloat(float firstValue, float sequence)
        {
            float v = Transform switch
            {
                EnumTransformFunction.LINEAR => firstValue + Factor * sequence,
                EnumTransformFunction.QUADRATIC => firstValue + Factor * sequence * sequence,
                EnumTransformFunction.SINUS => firstValue + Factor * (float)Math.Sin(sequence),
                EnumTransformFunction.COSINUS => firstValue + Factor * (float)Math.Cos(sequence),
                _ => firstValue,
            };
            return MaxValue is float max ? Math.Min(max, v) : v;
        }
    }
}
