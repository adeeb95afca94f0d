// Stand-in of the game's type Vintagestory.API.Client.EnumPosFlag: the screen spots that floating block dialogs take.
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

namespace Vintagestory.API.Client
{
    [Flags]
    public enum EnumPosFlag
    {
        RightMid = 1, RightTop = 2, RightBot = 4, LeftMid = 8, LeftTop = 16, LeftBot = 32
    }
}
