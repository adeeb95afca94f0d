// Stand-in of the game's type Vintagestory.API.Common.TransitionState: the state of one transition (perishing, drying...) of a stack.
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
    public class TransitionState
    {
        public TransitionableProperties Props;
        public float FreshHoursLeft;
        public float TransitionLevel;
        public float TransitionedHours;
        public float TransitionHours;
        public float FreshHours;
    }
}
