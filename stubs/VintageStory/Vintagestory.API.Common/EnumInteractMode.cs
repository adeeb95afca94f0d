// Stand-in of the game's type Vintagestory.API.Common.EnumInteractMode: a plain stand-in written from the parts' calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Vintagestory.API.Client;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common
{
    public enum EnumInteractMode { Interact, Hurt }
}
