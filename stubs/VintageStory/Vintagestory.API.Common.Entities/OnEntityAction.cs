// Stand-in of the game's type Vintagestory.API.Common.Entities.OnEntityAction: a control of an entity (or a mounted seat) was pressed or released.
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
    public delegate void OnEntityAction(EnumEntityAction action, bool on, ref EnumHandling handled);
}
