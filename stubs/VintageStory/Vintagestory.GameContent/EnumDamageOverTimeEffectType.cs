// Stand-in of the game's type Vintagestory.GameContent.EnumDamageOverTimeEffectType: the kind of a damage-over-time effect.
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
    public enum EnumDamageOverTimeEffectType
    {
        Unknown = 0,
        Bleeding = 1,
        Poison = 2
    }
}
