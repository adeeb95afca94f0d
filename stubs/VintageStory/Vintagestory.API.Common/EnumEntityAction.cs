// Stand-in of the game's type Vintagestory.API.Common.EnumEntityAction: the control actions of an entity, indexes into EntityControls.Flags.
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
    /// <summary>
    /// Numbered without gaps from zero to fourteen, so fifteen actions.
    /// </summary>
    public enum EnumEntityAction
    {
        Forward = 0,
        Backward = 1,
        Left = 2,
        Right = 3,
        Jump = 4,
        Sneak = 5,
        Sprint = 6,
        Glide = 7,
        FloorSit = 8,
        LeftMouseDown = 9,
        RightMouseDown = 10,
        Up = 11,
        Down = 12,
        CtrlKey = 13,
        ShiftKey = 14
    }
}
