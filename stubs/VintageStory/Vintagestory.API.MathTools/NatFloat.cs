// Stand-in of the game's type Vintagestory.API.MathTools.NatFloat: a number with an average and a spread; uniform spread drawn for real, other shapes as uniform.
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
    /// <summary>
    /// Every distribution is drawn as uniform in this stub, so dist changes nothing, unlike the
    /// game, where shapes such as GAUSSIAN or TRIANGLE change how draws spread.
    /// </summary>
    public class NatFloat
    {
        public float avg;
        public float var;
        public EnumDistribution dist;

        public NatFloat(float averagevalue, float variance, EnumDistribution distribution)
        {
            avg = averagevalue; var = variance; dist = distribution;
        }

        public static implicit operator NatFloat(float value) => new NatFloat(value, 0, EnumDistribution.UNIFORM);
        public static NatFloat create(EnumDistribution distribution, float avg, float var) => new NatFloat(avg, var, distribution);

        public float nextFloat(float multiplier = 1f, Random rand = null)
        {
            rand ??= new Random();
            return (avg + var * (2f * (float)rand.NextDouble() - 1f)) * multiplier;
        }
    }
}
