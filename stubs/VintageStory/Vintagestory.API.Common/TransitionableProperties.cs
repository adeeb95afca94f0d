// Stand-in of the game's type Vintagestory.API.Common.TransitionableProperties: how a collectible transitions (perishes, dries...).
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
    public class TransitionableProperties
    {
        public EnumTransitionType Type;
        /// <summary>
        /// FreshHours and TransitionHours are plain floats here, while the game declares them as
        /// NatFloat values.
        /// </summary>
        public float FreshHours = 36;
        public float TransitionHours = 12;
        public float TransitionRatio = 1;
        public JsonItemStack TransitionedStack;
    }
}
