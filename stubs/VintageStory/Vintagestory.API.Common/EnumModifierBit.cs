// Stand-in of the game's type Vintagestory.API.Common.EnumModifierBit: modifier keys held during a slot click.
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
    [Flags]
    public enum EnumModifierBit
    {
        Shift = 1,
        Ctrl = 2,
        Alt = 4
    }
}
