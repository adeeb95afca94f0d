// Stand-in of the game's type Vintagestory.API.Common.Entities.EntityFloatStats: the modifiers of one stat, by key, and their blended value.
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

namespace Vintagestory.API.Common.Entities
{
    public class EntityFloatStats
    {
        public Dictionary<string, EntityStat<float>> ValuesByKey = new Dictionary<string, EntityStat<float>>();
        public EnumStatBlendType BlendType = EnumStatBlendType.WeightedSum;
        public float BaseValue = 1f;

        /// <summary>The base plus the sum of every modifier (as EntityStats.GetBlended).</summary>
        public float GetBlended() => BaseValue + ValuesByKey.Values.Sum(v => v.Value);
    }
}
