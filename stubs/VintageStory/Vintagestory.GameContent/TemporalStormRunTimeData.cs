// Stand-in of the game's type Vintagestory.GameContent.TemporalStormRunTimeData: the schedule of the next temporal storm.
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
    /// <summary>
    /// Each public field is a protobuf member; a new instance schedules the next storm at total day
    /// 5.
    /// </summary>
    [ProtoBuf.ProtoContract(ImplicitFields = ProtoBuf.ImplicitFields.AllPublic)]
    public class TemporalStormRunTimeData
    {
        public bool nowStormActive;
        public int stormDayNotify = 99;
        public float stormGlitchStrength;
        public double stormActiveTotalDays;
        public double nextStormTotalDays = 5;
        public EnumTempStormStrength nextStormStrength;
        public double nextStormStrDouble;
    }
}
