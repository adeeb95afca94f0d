// Stand-in of the game's type Vintagestory.GameContent.TemporalStormConfig: the temporal storm settings the stability system schedules with.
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

namespace Vintagestory.GameContent
{
    public class TemporalStormConfig
    {
        public NatFloat Frequency = NatFloat.create(EnumDistribution.UNIFORM, 7.5f, 2.5f);
        public float StrengthIncrease = 0.025f;
        public float StrengthIncreaseCap = 0.25f;
    }
}
